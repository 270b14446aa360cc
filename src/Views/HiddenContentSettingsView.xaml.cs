/*
 * Shows every live, movie and series category with a visible flag and a locked flag, taken from
 * the current parental settings, and writes those flags back when saved. Page_Loaded queries each
 * category type in turn, sorts it by name and binds it to its list. The same item lists are kept
 * in fields for Save_Click. Save_Click collects hidden and locked IDs from all three lists and
 * asks for the existing PIN before any lock is removed. When locks are being set and no PIN
 * exists, it asks for a new one, then stores both lists, saves the config and navigates back.
 */
using nordaria.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace nordaria.Views
{
    public partial class HiddenContentSettingsView : Page
    {
        /// <summary>
        /// One row per category. Save_Click reads IsVisible and IsLocked back from these same
        /// objects, so their values at save time decide what is stored.
        /// </summary>
        public class CategoryVisibilityItem
        {

            public string CategoryId { get; set; }
            public string CategoryName { get; set; }
            public bool IsVisible { get; set; }
            public bool IsLocked { get; set; }
        }

        private List<CategoryVisibilityItem> _liveItems;
        private List<CategoryVisibilityItem> _movieItems;
        private List<CategoryVisibilityItem> _seriesItems;

        public HiddenContentSettingsView()
        {
            InitializeComponent();
            this.Loaded += Page_Loaded;
        }

        /// <summary>
        /// The three queries run one after another, and each list is bound as soon as its own query
        /// returns, so the live list can appear while the others are still loading.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var settings = ConfigService.Instance.GetCurrentParentalSettings();
            // Null lists in the settings are treated as empty, so every category starts visible
            // and unlocked.
            var hidden = settings.HiddenCategories ?? new List<string>();
            var locked = settings.LockedCategories ?? new List<string>();

            var live = await DatabaseService.Instance.GetCategoriesAsync("live");
            // Hidden and locked are separate flags: an ID found in both lists gives IsVisible
            // false and IsLocked true.
            _liveItems = live
                .Select(c => new CategoryVisibilityItem { CategoryId = c.CategoryId, CategoryName = c.CategoryName, IsVisible = !hidden.Contains(c.CategoryId), IsLocked = locked.Contains(c.CategoryId) })
                .OrderBy(x => x.CategoryName)
                .ToList();
            LiveList.ItemsSource = _liveItems;

            var movies = await DatabaseService.Instance.GetCategoriesAsync("vod");
            _movieItems = movies
                .Select(c => new CategoryVisibilityItem { CategoryId = c.CategoryId, CategoryName = c.CategoryName, IsVisible = !hidden.Contains(c.CategoryId), IsLocked = locked.Contains(c.CategoryId) })
                .OrderBy(x => x.CategoryName)
                .ToList();
            MovieList.ItemsSource = _movieItems;

            var series = await DatabaseService.Instance.GetCategoriesAsync("series");
            _seriesItems = series
                .Select(c => new CategoryVisibilityItem { CategoryId = c.CategoryId, CategoryName = c.CategoryName, IsVisible = !hidden.Contains(c.CategoryId), IsLocked = locked.Contains(c.CategoryId) })
                .OrderBy(x => x.CategoryName)
                .ToList();
            SeriesList.ItemsSource = _seriesItems;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The lists stay null until loading finishes. Saving waits for all three, so the
            // hidden and locked entries of a tab not yet loaded are not dropped.
            if (_liveItems == null || _movieItems == null || _seriesItems == null) return;
            // A category that is both unchecked and locked goes into both lists.
            var newHiddenList = new List<string>();
            var newLockedList = new List<string>();
            if (_liveItems != null)
            {
                newHiddenList.AddRange(_liveItems.Where(x => !x.IsVisible).Select(x => x.CategoryId));
                newLockedList.AddRange(_liveItems.Where(x => x.IsLocked).Select(x => x.CategoryId));
            }
            if (_movieItems != null)
            {
                newHiddenList.AddRange(_movieItems.Where(x => !x.IsVisible).Select(x => x.CategoryId));
                newLockedList.AddRange(_movieItems.Where(x => x.IsLocked).Select(x => x.CategoryId));
            }
            if (_seriesItems != null)
            {
                newHiddenList.AddRange(_seriesItems.Where(x => !x.IsVisible).Select(x => x.CategoryId));
                newLockedList.AddRange(_seriesItems.Where(x => x.IsLocked).Select(x => x.CategoryId));
            }

            var settings = ConfigService.Instance.GetCurrentParentalSettings();

            // Removing lock (lock -> none / hidden)? Ask for current PIN first.
            var removedLocks = (settings.LockedCategories ?? new List<string>()).Where(id => !newLockedList.Contains(id)).ToList();
            if (removedLocks.Count > 0 && !string.IsNullOrEmpty(settings.ParentalPin))
            {
                // A failed check returns before anything is written, and the page stays open.
                if (!SecurityService.VerifyParentalPin(Window.GetWindow(this))) return;
            }

            // Setting lock (hidden -> locked, or none -> locked)? Ask for new password/PIN.
            if (newLockedList.Count > 0 && string.IsNullOrEmpty(settings.ParentalPin))
            {
                // The new PIN is accepted only when the dialog returns true with a non-empty
                // value.
                if (PinEntryDialog.ShowDialog(Window.GetWindow(this), out var newPin, "", true) == true && !string.IsNullOrEmpty(newPin))
                {
                    settings.ParentalPin = newPin;
                }
                else
                {
                    // Without a new PIN, every lock is dropped, but the hidden list is still saved
                    // below.
                    newLockedList.Clear();
                }
            }

            // The settings object read above is changed in place, and then
            // ConfigService.Instance.Save() is called.
            settings.HiddenCategories = newHiddenList;
            settings.LockedCategories = newLockedList;
            ConfigService.Instance.Save();
            this.NavigationService?.GoBack();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService?.GoBack();
        }
    }
}
