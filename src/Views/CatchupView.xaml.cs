using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using nordaria.Models;
using nordaria.Services;

namespace nordaria.Views
{
    /// <summary>
    /// The channels with archive, by category; a channel's past programmes within its archive days,
    /// newest first. Choosing one plays it through the catch-up (timeshift) address.
    /// </summary>
    public partial class CatchupView : Page
    {
        private List<LiveStream> _channels = new List<LiveStream>();
        private List<LiveStream> _shown = new List<LiveStream>();
        private LiveStream? _channel;
        /// <summary>
        /// While this is true, category changes are ignored; LiveChannels.Unlock sets it through
        /// ref while it changes the selection itself.
        /// </summary>
        private bool _reverting;

        public CatchupView() : this(null) { }

        /// <summary>From search, stream is the channel to select.</summary>
        public CatchupView(LiveStream? stream)
        {
            InitializeComponent();
            ChannelTitle.Text = App.GetResourceString("str_select_channel");
            PageClock.Attach(this, TimeText);
            // Not awaited; LoadAsync catches its own errors and shows them.
            LoadAsync(stream);
        }

        private async void LoadAsync(LiveStream? start)
        {
            LoadingText.Text = App.GetResourceString("str_channels_loading");
            try
            {
                (_channels, var categories) = await LiveChannels.LoadAsync(LiveChannels.HasArchive);
                EmptyText.Text = App.GetResourceString("str_no_channel_in_category");
                EmptyText.Visibility = _channels.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                CategoryList.ItemsSource = categories;
                LiveChannels.SelectStart(CategoryList, ChannelList, start);
            }
            catch (Exception ex)
            {
                LiveChannels.ShowError(ex, this);
            }
            finally
            {
                LoadingText.Visibility = Visibility.Collapsed;
            }
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_reverting || CategoryList.SelectedItem is not Category category) return;
            if (!LiveChannels.Unlock(CategoryList, category, e, this, ref _reverting)) return;
            _shown = LiveChannels.InCategory(_channels, category.CategoryId);
            ChannelList.ItemsSource = _shown;
        }

        private async void ChannelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _channel = ChannelList.SelectedItem as LiveStream;
            ProgrammeList.ItemsSource = null;
            EmptyText.Visibility = Visibility.Collapsed;
            ChannelTitle.Text = _channel?.Name ?? App.GetResourceString("str_select_channel");
            if (_channel == null) return;
            // The local copy lets the code after the await detect that a different channel was
            // chosen.
            var channel = _channel;
            try
            {
                var now = DateTime.Now;
                // From now back by the channel's archive days, so programmes that have not started
                // yet are excluded.
                var epg = await DatabaseService.Instance.GetEPGByStreamAsync(channel.StreamId!, now.AddDays(-LiveChannels.ArchiveDays(channel)), now);
                // Another channel was chosen while this one loaded, so the stale result is
                // dropped.
                if (_channel != channel) return;
                var culture = LocalizationService.GetCurrentCulture();
                var rows = epg.Select(p => LiveChannels.Row(p, channel, $"{p.StartTime.ToString("ddd dd.MM", culture)}  {p.Start} - {p.End}"))
                    .Where(r => r.IsArchived).Reverse().ToList();
                ProgrammeList.ItemsSource = rows;
                EmptyText.Text = App.GetResourceString("str_no_epg_for_channel");
                EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                LiveChannels.ShowError(ex, this);
            }
        }

        private void Programme_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the programme row it was created for.
            if (_channel == null || sender is not Button { Tag: ProgrammeRow row }) return;
            try
            {
                // ShowDialog blocks this page until the player closes.
                new PlayerWindow(_channel, row.Programme) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex)
            {
                LiveChannels.ShowError(ex, this);
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.GoBack();
        }
    }
}
