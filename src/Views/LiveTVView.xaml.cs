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
    /// Live channels by category ("All Channels" first). Choosing a channel shows its current and next
    /// programme and plays it with the shown list for previous, next and the player's sidebar.
    /// </summary>
    public partial class LiveTVView : Page
    {
        private List<LiveStream> _channels = new List<LiveStream>();
        private List<LiveStream> _categoryChannels = new List<LiveStream>();
        private List<LiveStream> _shown = new List<LiveStream>();
        private bool _reverting;

        /// <summary>From search, streamId and categoryId select that category and play that channel.</summary>
        public LiveTVView(string? streamId, string? categoryId)
        {
            InitializeComponent();
            ChannelSearchPlaceholder.Text = App.GetResourceString("str_search_channels");
            NowLabel.Text = App.GetResourceString("str_select_channel");
            NowTitle.Text = App.GetResourceString("str_select_channel_desc");
            PageClock.Attach(this, TimeText);
            LoadAsync(streamId, categoryId);
        }

        private async void LoadAsync(string? streamId, string? categoryId)
        {
            LoadingText.Text = App.GetResourceString("str_channels_loading");
            try
            {
                (_channels, var categories) = await LiveChannels.LoadAsync(c => true);
                CategoryList.ItemsSource = categories;
                var start = LiveChannels.SelectStart(CategoryList, ChannelList, categoryId, streamId);
                if (start != null) PlayChannel(start);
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
            _categoryChannels = LiveChannels.InCategory(_channels, category.CategoryId);
            CategoryTitle.Text = category.CategoryName;
            ApplySearch();
        }

        private void ChannelSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ChannelSearchPlaceholder.Visibility = string.IsNullOrEmpty(ChannelSearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            ApplySearch();
        }

        private void ApplySearch()
        {
            var query = ChannelSearchBox.Text.Trim();
            _shown = _categoryChannels.Where(c => query.Length == 0 || (c.Name?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
            ChannelList.ItemsSource = _shown;
            ChannelCountText.Text = string.Format(App.GetResourceString("str_channels_count"), _shown.Count);
            EmptyText.Text = App.GetResourceString("str_no_channel_in_category");
            EmptyText.Visibility = _shown.Count == 0 && CategoryList.SelectedItem != null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Channel_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: LiveStream channel }) PlayChannel(channel);
        }

        private async void PlayChannel(LiveStream channel)
        {
            var channels = _shown;
            ChannelList.SelectedItem = channel;
            InfoPanel.DataContext = channel;
            try
            {
                var now = DateTime.Now;
                var epg = await DatabaseService.Instance.GetEPGByStreamAsync(channel.StreamId ?? "", now, now.AddDays(1));
                var current = epg.FirstOrDefault(p => p.StartTime <= now && p.EndTime > now);
                var next = epg.FirstOrDefault(p => p.StartTime > now);
                NowLabel.Text = App.GetResourceString("str_now_playing");
                NowTitle.Text = current != null ? $"{current.Start} - {current.End}  {current.Title}" : App.GetResourceString("str_no_epg");
                NowDescription.Text = current?.Description ?? "";
                NextLabel.Text = next != null ? App.GetResourceString("str_upcoming") : "";
                NextTitle.Text = next != null ? $"{next.Start} - {next.End}  {next.Title}" : "";
                new PlayerWindow(channel, channels) { Owner = Window.GetWindow(this) }.ShowDialog();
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
