using System.Collections.Generic;
using System.Windows;
using nordaria.Models;

namespace nordaria.Views
{
    /// <summary>
    /// The player. Pages open it with ShowDialog; positions are in milliseconds.
    /// </summary>
    public partial class PlayerWindow : Window
    {
        /// <summary>A live channel, with the list it was chosen from for previous, next and the sidebar.</summary>
        public PlayerWindow(LiveStream channel, List<LiveStream> channels) { InitializeComponent(); }

        /// <summary>A past programme of a channel with archive, through the catch-up (timeshift) address.</summary>
        public PlayerWindow(LiveStream channel, EPGItem programme) { InitializeComponent(); }

        /// <summary>A movie, from startPosition.</summary>
        public PlayerWindow(VodStream movie, string? containerExtension, long startPosition = 0) { InitializeComponent(); }

        /// <summary>An episode, with its season's episodes for previous and next, from startPosition.</summary>
        public PlayerWindow(SeriesStream series, SeriesEpisode episode, List<SeriesEpisode> seasonEpisodes, long startPosition = 0) { InitializeComponent(); }
    }
}
