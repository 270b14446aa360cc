using System.Windows.Controls;
using nordaria.Models;

namespace nordaria.Views
{
    public partial class LiveTVView : Page
    {
        public LiveTVView(string? streamId, string? categoryId) { InitializeComponent(); }
    }
}
