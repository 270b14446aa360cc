using System.Windows.Controls;
using nordaria.Models;

namespace nordaria.Views
{
    public partial class SeriesDetailView : Page
    {
        public SeriesDetailView(SeriesStream series, long position = 0, string? episodeId = null) { InitializeComponent(); }
    }
}
