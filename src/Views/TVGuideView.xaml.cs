/*
 * Lists only channels that have guide data, by category, and shows a chosen channel's programmes
 * for one day. LoadAsync fills the categories. A category choice (after LiveChannels.Unlock allows
 * it) fills the channels. A channel choice loads all its stored programmes and builds a day list,
 * and a day choice shows that day's rows. Clicking a live row plays the channel live with the
 * shown list; an archived row plays as catch-up; other rows do nothing.
 */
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
    /// The channels that have guide data, by category; a channel's programmes of one day, marked live,
    /// upcoming or archived. A live one plays live, an archived one as catch-up.
    /// </summary>
    public partial class TVGuideView : Page
    {
        /// <summary>
        /// Every channel with guide data; _shown is the selected category's and goes to the player
        /// for previous and next.
        /// </summary>
        private List<LiveStream> _channels = new List<LiveStream>();
        private List<LiveStream> _shown = new List<LiveStream>();
        private List<EPGItem> _epg = new List<EPGItem>();
        private LiveStream? _channel;
        /// <summary>
        /// Passed by ref to LiveChannels.Unlock. While it is set, category selection changes are
        /// ignored.
        /// </summary>
        private bool _reverting;

        /// <summary>A channel (or null) to select at the start.</summary>
        public TVGuideView(LiveStream? channel)
        {
            InitializeComponent();
            ChannelTitle.Text = App.GetResourceString("str_select_channel");
            PageClock.Attach(this, TimeText);
            LoadAsync(channel);
        }

        private async void LoadAsync(LiveStream? start)
        {
            LoadingText.Text = App.GetResourceString("str_channels_loading");
            try
            {
                var withEpg = await DatabaseService.Instance.GetStreamIdsWithEPGAsync();
                (_channels, var categories) = await LiveChannels.LoadAsync(c => c.StreamId != null && withEpg.Contains(c.StreamId));
                EmptyText.Text = App.GetResourceString("str_no_channel_epg");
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
            // Clears the old channel's days and rows before loading, so they don't show under the
            // new title.
            _epg = new List<EPGItem>();
            DayCombo.ItemsSource = null;
            ProgrammeList.ItemsSource = null;
            EmptyText.Visibility = Visibility.Collapsed;
            ChannelTitle.Text = _channel?.Name ?? App.GetResourceString("str_select_channel");
            if (_channel == null) return;
            // Captured so the result can be dropped if another channel was picked during the
            // await.
            var channel = _channel;
            try
            {
                // The full stored range, so every day of the data is available.
                var epg = await DatabaseService.Instance.GetEPGByStreamAsync(channel.StreamId!, DateTime.MinValue, DateTime.MaxValue);
                if (_channel != channel) return;
                _epg = epg;
            }
            catch (Exception ex)
            {
                LiveChannels.ShowError(ex, this);
                return;
            }
            // Days from the first to the last day of the data, today always among them.
            var today = DateTime.Today;
            // Data on the 3rd to the 5th with today the 7th gives the 3rd to the 7th: five days
            // with today at index 4. Days without programmes are included.
            var first = _epg.Select(p => p.StartTime.Date).Append(today).Min();
            var last = _epg.Select(p => p.StartTime.Date).Append(today).Max();
            DayCombo.ItemsSource = Enumerable.Range(0, (last - first).Days + 1)
                .Select(i => new ComboBoxItem { Content = DayLabel(first.AddDays(i)), Tag = first.AddDays(i) }).ToList();
            // Setting the index raises DayCombo_SelectionChanged, which fills the programme list.
            DayCombo.SelectedIndex = (today - first).Days;
        }

        /// <summary>
        /// Today gets its own label; other days are formatted in the app's current culture.
        /// </summary>
        private static string DayLabel(DateTime day) =>
            day == DateTime.Today ? App.GetResourceString("str_today") : day.ToString("ddd dd.MM", LocalizationService.GetCurrentCulture());

        private void DayCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_channel == null || DayCombo.SelectedItem is not ComboBoxItem { Tag: DateTime day }) return;
            var rows = _epg.Where(p => p.StartTime.Date == day).Select(p => LiveChannels.Row(p, _channel, $"{p.Start} - {p.End}")).ToList();
            ProgrammeList.ItemsSource = rows;
            // With no data at all, a plain message. Otherwise the message lists the days that do
            // have programmes.
            if (_epg.Count == 0)
                EmptyText.Text = App.GetResourceString("str_no_epg_for_channel");
            else
                EmptyText.Text = string.Format(App.GetResourceString("str_no_data_for_date_available"),
                    string.Join(", ", _epg.Select(p => p.StartTime.Date).Distinct().Select(DayLabel)));
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            var live = rows.FirstOrDefault(r => r.IsLive);
            // Scrolls to the running programme, if it is on the shown day.
            if (live != null) ProgrammeList.ScrollIntoView(live);
        }

        private void Programme_Click(object sender, RoutedEventArgs e)
        {
            // Upcoming rows, neither live nor archived, do nothing.
            if (_channel == null || sender is not Button { Tag: ProgrammeRow row }) return;
            try
            {
                // Live plays the channel itself, with the category's list for previous and next.
                if (row.IsLive)
                    new PlayerWindow(_channel, _shown) { Owner = Window.GetWindow(this) }.ShowDialog();
                else if (row.IsArchived)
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
