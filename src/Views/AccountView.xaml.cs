using System.Windows.Controls;
using nordaria.Models;

namespace nordaria.Views
{
    public partial class AccountView : Page
    {
        public AccountView() { InitializeComponent(); }
    }
}
