using System.Windows.Controls;
using nordaria.Models;

namespace nordaria.Views
{
    public partial class CatchupView : Page
    {
        public CatchupView() { InitializeComponent(); }
        public CatchupView(LiveStream stream) : this() { }
    }
}
