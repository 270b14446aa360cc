using System.Windows.Controls;
using nordaria.Models;

namespace nordaria.Views
{
    public partial class LoginView : Page
    {
        public LoginView() { InitializeComponent(); }
    }
}
