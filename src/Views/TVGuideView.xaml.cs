using System.Windows.Controls;
using nordaria.Models;

namespace nordaria.Views
{
    public partial class TVGuideView : Page
    {
        public TVGuideView(LiveStream? channel) { InitializeComponent(); }
    }
}
