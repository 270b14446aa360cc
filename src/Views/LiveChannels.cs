using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using nordaria.Models;
using nordaria.Services;

namespace nordaria.Views
{
    /// <summary>
    /// What LiveTVView, TVGuideView and CatchupView share: the cached channels, their categories with
    /// "All Channels" first, the parental lock on a category choice, the clock and programme rows.
    /// </summary>
    internal static class LiveChannels
    {
        public const string AllId = "all";

        public static bool HasArchive(LiveStream channel) =>
            channel.TvArchive == "1" || string.Equals(channel.TvArchive, "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>Days the panel keeps the channel's archive; 0 when it does not say.</summary>
        public static int ArchiveDays(LiveStream channel) =>
            int.TryParse(channel.TvArchiveDuration, out var days) && days > 0 ? days : 0;

        /// <summary>
        /// The cached channels that pass the filter, and the live categories that hold any of them, with
        /// "All Channels" first. ApiService leaves out hidden categories.
        /// </summary>
        public static async Task<(List<LiveStream> Channels, List<Category> Categories)> LoadAsync(Func<LiveStream, bool> filter)
        {
            var cached = await DatabaseService.Instance.GetLiveStreamsAsync(null);
            var channels = cached.Select(c => new LiveStream
            {
                StreamId = c.StreamId, Num = c.Num, Name = c.Name, StreamIcon = c.StreamIcon, CategoryId = c.CategoryId,
                TvArchive = c.TvArchive, TvArchiveDuration = c.TvArchiveDuration, EpgChannelId = c.EpgChannelId
            }).Where(filter).ToList();
            var used = new HashSet<string?>(channels.Select(c => c.CategoryId));
            var categories = new List<Category> { new Category { CategoryId = AllId, CategoryName = App.GetResourceString("str_all_channels") } };
            categories.AddRange((await ApiService.Instance.GetLiveCategoriesAsync()).Where(c => used.Contains(c.CategoryId)));
            return (channels, categories);
        }

        /// <summary>A category's channels; "All Channels" leaves out those of hidden or locked categories.</summary>
        public static List<LiveStream> InCategory(List<LiveStream> channels, string? categoryId) =>
            categoryId == AllId
                ? channels.Where(c => !SecurityService.IsCategoryRestricted(c.CategoryId)).ToList()
                : channels.Where(c => c.CategoryId == categoryId).ToList();

        /// <summary>
        /// Asks the parental PIN when a locked category was chosen. On refusal the previous choice (or
        /// none) comes back and false is returned; reverting is set meanwhile so the handler ignores that change.
        /// </summary>
        public static bool Unlock(Selector list, Category category, SelectionChangedEventArgs e, Page page, ref bool reverting)
        {
            if (!SecurityService.IsCategoryLocked(category.CategoryId) || SecurityService.VerifyParentalPin(Window.GetWindow(page)))
                return true;
            reverting = true;
            if (e.RemovedItems.Count > 0) list.SelectedItem = e.RemovedItems[0];
            else list.SelectedIndex = -1;
            reverting = false;
            return false;
        }

        /// <summary>
        /// Selects the start channel's category (else "All Channels") and then the channel, when that
        /// category lists it; returns the channel found.
        /// </summary>
        public static LiveStream? SelectStart(ListBox categoryList, ListBox channelList, string? categoryId, string? streamId)
        {
            var categories = (List<Category>)categoryList.ItemsSource;
            categoryList.SelectedItem = categories.FirstOrDefault(c => categoryId != null && c.CategoryId == categoryId) ?? categories[0];
            var found = (channelList.ItemsSource as IEnumerable<LiveStream>)?.FirstOrDefault(c => streamId != null && c.StreamId == streamId);
            if (found != null)
            {
                channelList.SelectedItem = found;
                channelList.ScrollIntoView(found);
            }
            return found;
        }

        public static LiveStream? SelectStart(ListBox categoryList, ListBox channelList, LiveStream? start) =>
            SelectStart(categoryList, channelList, start?.CategoryId, start?.StreamId);

        /// <summary>
        /// A programme as a row: live (airing now), upcoming, or archived (past, on a channel with archive,
        /// within its archive days).
        /// </summary>
        public static ProgrammeRow Row(EPGItem programme, LiveStream channel, string time)
        {
            var now = DateTime.Now;
            if (int.TryParse(channel.StreamId, out var id)) programme.StreamId = id;
            bool live = programme.StartTime <= now && programme.EndTime > now;
            bool archived = programme.EndTime <= now && HasArchive(channel) && programme.StartTime >= now.AddDays(-ArchiveDays(channel));
            return new ProgrammeRow
            {
                Programme = programme,
                Time = time,
                IsLive = live,
                IsArchived = archived,
                Mark = live ? App.GetResourceString("str_live_indicator") : programme.StartTime > now ? App.GetResourceString("str_upcoming") : archived ? App.GetResourceString("str_archive") : "",
                MarkColor = live ? "#E50914" : archived ? "#4CAF50" : "#888888",
                Action = live ? App.GetResourceString("str_watch_live") : archived ? App.GetResourceString("str_watch_catchup") : ""
            };
        }

        public static void ShowError(Exception ex, Page page) =>
            ModernDialog.ShowError(string.Format(App.GetResourceString("str_unexpected_error"), ex.Message), App.GetResourceString("str_error"), Window.GetWindow(page));
    }

    internal class ProgrammeRow
    {
        public EPGItem Programme { get; set; } = new EPGItem();
        public string Time { get; set; } = "";
        public string Mark { get; set; } = "";
        public string MarkColor { get; set; } = "";
        public string Action { get; set; } = "";
        public bool IsLive { get; set; }
        public bool IsArchived { get; set; }
        public string? Title => Programme.Title;
        public string? Description => Programme.Description;
    }
}
