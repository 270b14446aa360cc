/*
 * Shows series as a paged, searchable grid grouped by category, with a sidebar of categories and a
 * clock in the header. Categories come from ApiService, with favorites, history and all entries
 * placed ahead of them. Choosing a category loads its complete list into _allSeries: the built-in
 * entries read from DatabaseService, the others from ApiService. ApplyFilters then narrows and
 * sorts that list into _filteredSeries, and LoadMoreSeries appends it in pages of 30 to
 * _displayedSeries, the list bound to the grid. Scrolling near the bottom asks for the next page,
 * and clicking a series opens its detail view.
 */
using nordaria.Models;
using nordaria.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace nordaria.Views
{
    public partial class SeriesView : Page
    {
        private System.Windows.Threading.DispatcherTimer? _clockTimer;
        private List<Category>? _allCategories;
        /// <summary>
        /// Complete list for the current category before search and sort; each category load
        /// replaces it.
        /// </summary>
        private List<SeriesStream>? _allSeries;
        /// <summary>
        /// Items shown in the grid so far; it grows by one page per LoadMoreSeries call and starts
        /// over on every category change or filter change.
        /// </summary>
        private List<SeriesStream>? _displayedSeries;
        /// <summary>
        /// Number of pages already appended, so the next page starts at _currentPage * PAGE_SIZE.
        /// </summary>
        private int _currentPage = 0;
        private const int PAGE_SIZE = 30;
        /// <summary>
        /// Set while a page is being appended so that scroll events raised meanwhile do not start a
        /// second append.
        /// </summary>
        private bool _isLoading = false;
        /// <summary>
        /// Checked after each await so that a load overtaken by a newer selection leaves the grid
        /// alone.
        /// </summary>
        private string? _currentCategoryId;
        /// <summary>
        /// True while the handler itself changes the selection, so the SelectionChanged event that
        /// change raises is ignored.
        /// </summary>
        private bool _isInternalSelection = false;
        
        // Filter & Sort state
        private string _searchQuery = "";
        /// <summary>
        /// ApplyFilters recognises "DateDesc", "AZ", "ZA" and "Default"; any other value leaves the
        /// list in loaded order.
        /// </summary>
        private string _sortOrder = "DateDesc";
        private List<SeriesStream>? _filteredSeries;

        /// <summary>
        /// The category load returns at its first await, so the empty state shows until categories
        /// arrive and one is chosen.
        /// </summary>
        public SeriesView()
        {
            InitializeComponent();
            StartClock();
            // The clock stops while another page is shown and starts again on the way back.
            Loaded += (s, e) => _clockTimer?.Start();
            Unloaded += (s, e) => _clockTimer?.Stop();
            SetupSearchBox();
            LoadCategories();
            ShowEmptyState();
        }

        private void SetupSearchBox()
        {
            // Only toggles the placeholder; the category filtering is done in
            // SearchBox_TextChanged.
            SearchBox.TextChanged += (s, e) =>
            {
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) 
                    ? Visibility.Visible 
                    : Visibility.Collapsed;
            };
        }

        /// <summary>
        /// The first text is written in 24-hour form, and the user's format setting takes effect
        /// from the first tick, one second later.
        /// </summary>
        private void StartClock()
        {
            _clockTimer = new System.Windows.Threading.DispatcherTimer();
            _clockTimer.Interval = TimeSpan.FromSeconds(1);
            _clockTimer.Tick += (s, e) =>
            {
                var settings = ConfigService.Instance.Settings;
                // With no settings loaded, the 12-hour form with AM/PM is used.
                var format = settings != null && settings.Is24HourFormat ? "HH:mm" : "hh:mm tt";
                TimeText.Text = DateTime.Now.ToString(format);
            };
            _clockTimer.Start();
            TimeText.Text = DateTime.Now.ToString("HH:mm");
        }

        /// <summary>
        /// On an exception no list is bound and an error dialog is shown; when the API returns
        /// null, only the three built-in entries are listed.
        /// </summary>
        private async void LoadCategories()
        {
            SidebarLoading.Visibility = Visibility.Visible;

            try
            {
                _allCategories = await ApiService.Instance.GetSeriesCategoriesAsync();
                var fullCategories = new List<Category>
                {
                    new Category { CategoryId = "favorites", CategoryName = "⭐ " + App.GetResourceString("str_favorites") },
                    new Category { CategoryId = "history", CategoryName = "🕒 " + App.GetResourceString("str_history") },
                    new Category { CategoryId = "all", CategoryName = "📺 " + App.GetResourceString("str_all_series") }
                };
                if (_allCategories != null)
                {
                    fullCategories.AddRange(_allCategories);
                }
                CategoryList.ItemsSource = fullCategories;
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError(string.Format(App.GetResourceString("str_unexpected_error"), ex.Message), App.GetResourceString("str_error"), Window.GetWindow(this));
            }
            finally
            {
                SidebarLoading.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Filters the sidebar by category name, ignoring case. Nothing happens until categories
        /// have loaded.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var searchText = SearchBox.Text.ToLowerInvariant().Trim();

            if (_allCategories == null) return;

            // Empty text rebuilds the full sidebar, built-in entries first, as LoadCategories
            // does.
            if (string.IsNullOrEmpty(searchText))
            {
                var favoritesCategory = new Category { CategoryId = "favorites", CategoryName = "⭐ " + App.GetResourceString("str_favorites") };
                var fullCategories = new List<Category> { favoritesCategory };
                fullCategories.Add(new Category { CategoryId = "history", CategoryName = "🕒 " + App.GetResourceString("str_history") });
                fullCategories.Add(new Category { CategoryId = "all", CategoryName = "📺 " + App.GetResourceString("str_all_series") });
                fullCategories.AddRange(_allCategories);
                CategoryList.ItemsSource = fullCategories;
                return;
            }

            // While text is entered, only API categories can match; for "dra", both "Drama" and
            // "Melodrama" stay and the built-in entries are hidden.
            var filtered = _allCategories.Where(c =>
                c.CategoryName != null && c.CategoryName.ToLowerInvariant().Contains(searchText)).ToList();

            CategoryList.ItemsSource = filtered;
        }

        /// <summary>
        /// Also called with a null e by ClearHistory_Click to reload the history list.
        /// </summary>
        private async void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs? e)
        {
            if (_isInternalSelection) return;

            if (CategoryList.SelectedItem is Category category)
            {
                // Security Check
                if (SecurityService.IsCategoryLocked(category.CategoryId))
                {
                    // When the PIN is refused, the selection goes back to the previously selected
                    // item, or is cleared when there was none; the flag stops the SelectionChanged
                    // raised by that change from running this check again.
                    if (!SecurityService.VerifyParentalPin(Window.GetWindow(this)))
                    {
                        _isInternalSelection = true;
                        if (e != null && e.RemovedItems.Count > 0)
                            CategoryList.SelectedItem = e.RemovedItems[0];
                        else
                            CategoryList.SelectedIndex = -1;
                        _isInternalSelection = false;
                        return;
                    }
                }

                _currentCategoryId = category.CategoryId;
                // Removes the icon prefixes that the built-in entries carry so the title shows the
                // plain name.
                SelectedCategoryTitle.Text = category.CategoryName.Replace("⭐ ", "").Replace("🕒 ", "").Replace("📺 ", "");
                ClearHistoryButton.Visibility = Visibility.Collapsed;

                // Paging and grid are reset before loading so items from the previous category are
                // not shown while the new list loads.
                _currentPage = 0;
                _displayedSeries = new List<SeriesStream>();
                SeriesGrid.ItemsSource = null;
                EmptyState.Visibility = Visibility.Collapsed;
                
                // Scroll to top when loading new category
                SeriesScrollViewer.ScrollToTop();

                try
                {
                    if (category.CategoryId == "favorites")
                    {
                        ContentLoading.Visibility = Visibility.Visible;
                        // Favorites are mapped to SeriesStream with the date added, as ticks, in
                        // LastModified, so the DateDesc sort orders them newest first.
                        var favs = await DatabaseService.Instance.GetFavoritesAsync("series");
                        // A load overtaken by another category's selection leaves the grid to that one.
                        if (_currentCategoryId != category.CategoryId) return;
                        // As in "all", series of restricted categories are left out.
                        _allSeries = favs.Where(f => !SecurityService.IsCategoryRestricted(f.CategoryId)).Select(f => new SeriesStream {
                            SeriesId = f.StreamId,
                            Name = f.Name,
                            Cover = f.Image,
                            CategoryId = f.CategoryId,
                            LastModified = f.AddedDate.Ticks.ToString() // SORTING BY ADDED DATE by default
                        }).ToList();
                        ContentLoading.Visibility = Visibility.Collapsed;
                        ApplyFilters();
                        return;
                    }

                    if (category.CategoryId == "history")
                    {
                        ClearHistoryButton.Visibility = Visibility.Visible;
                        ContentLoading.Visibility = Visibility.Visible;
                        var history = await DatabaseService.Instance.GetHistoryAsync("series");
                        if (_currentCategoryId != category.CategoryId) return;
                        history = history.Where(h => !SecurityService.IsCategoryRestricted(h.CategoryId)).ToList();
                        // Keeps one entry per series, the most recently watched: three entries for
                        // series 12 watched Monday, Wednesday and Tuesday leave only Wednesday's.
                        var seriesMap = history.Where(h => !string.IsNullOrEmpty(h.SeriesId))
                            .GroupBy(h => h.SeriesId)
                            .Select(g => g.OrderByDescending(x => x.LastWatched).First())
                            .ToList();
                    
                        // Entries without a SeriesId are kept one by one and appended after the
                        // grouped series.
                        var nonSeriesHistory = history.Where(h => string.IsNullOrEmpty(h.SeriesId)).ToList();
                        seriesMap.AddRange(nonSeriesHistory);

                        // Cuts the name at the last " - E": "A - Epic - E03" becomes "A - Epic".
                        // Names without it stay unchanged.
                        _allSeries = seriesMap.Select(h => {
                            var name = h.Name;
                            // Remove the episode suffix starting at the last " - E"
                            if (name.Contains(" - E")) 
                            {
                                name = name.Substring(0, name.LastIndexOf(" - E"));
                            }
                        
                            return new SeriesStream {
                                SeriesId = string.IsNullOrEmpty(h.SeriesId) ? h.StreamId : h.SeriesId,
                                Name = name,
                                Cover = h.Image,
                                LastModified = h.LastWatched.Ticks.ToString() // SORTING BY WATCHED DATE by default
                            };
                        }).ToList();

                        ContentLoading.Visibility = Visibility.Collapsed;
                        ApplyFilters();
                        return;
                    }

                    if (category.CategoryId == "all")
                    {
                        ContentLoading.Visibility = Visibility.Visible;
                        var all = await DatabaseService.Instance.GetSeriesStreamsAsync(null);
                        if (_currentCategoryId != category.CategoryId) return;
                    
                        // Only id, name, cover, category and date are carried into the new
                        // objects; series of restricted categories are dropped.
                        _allSeries = all
                            .Where(s => !SecurityService.IsCategoryRestricted(s.CategoryId))
                            .Select(s => new SeriesStream {
                                SeriesId = s.SeriesId,
                                Name = s.Name,
                                Cover = s.Cover,
                                CategoryId = s.CategoryId,
                                LastModified = s.LastModified
                            }).ToList();
                    
                        ContentLoading.Visibility = Visibility.Collapsed;
                        ApplyFilters();
                        return;
                    }

                    // Any other category is loaded from the API, and its result is used as
                    // returned.
                    ContentLoading.Visibility = Visibility.Visible;
                    var series = await ApiService.Instance.GetSeriesStreamsAsync(_currentCategoryId);
                    if (_currentCategoryId != category.CategoryId) return;
                    _allSeries = series;
                    ContentLoading.Visibility = Visibility.Collapsed;

                    ApplyFilters();
                }
                catch (Exception ex)
                {
                    // The spinner is hidden here too, since the return paths above hide it only on
                    // success.
                    ContentLoading.Visibility = Visibility.Collapsed;
                    ModernDialog.ShowError(string.Format(App.GetResourceString("str_unexpected_error"), ex.Message), App.GetResourceString("str_error"), Window.GetWindow(this));
                }
            }
        }

        private void ContentSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ContentSearchPlaceholder.Visibility = string.IsNullOrEmpty(ContentSearchBox.Text) 
                ? Visibility.Visible 
                : Visibility.Collapsed;
            // Stored lowercased and trimmed to match the lowercased names compared in
            // ApplyFilters.
            _searchQuery = ContentSearchBox.Text.ToLowerInvariant().Trim();
            ApplyFilters();
        }

        private void SortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items without a Tag are ignored and the current order stays.
            if (SortCombo.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                _sortOrder = item.Tag.ToString() ?? "DateDesc";
                ApplyFilters();
            }
        }

        /// <summary>
        /// Runs the search filter, then the sort, over the loaded list and restarts paging from the
        /// first page. It does nothing before a category has loaded.
        /// </summary>
        private void ApplyFilters()
        {
            if (_allSeries == null) return;

            IEnumerable<SeriesStream> result = _allSeries;

            // Filter by search text
            if (!string.IsNullOrEmpty(_searchQuery))
            {
                result = result.Where(s => s.Name != null && s.Name.ToLowerInvariant().Contains(_searchQuery));
            }

            // Client-side sort
            switch (_sortOrder)
            {
                // The key is LastModified read as a number, else ReleaseDate parsed as a date,
                // else SeriesId as an integer, else 0. An item with an empty LastModified and
                // ReleaseDate "2020-05-01" sorts by that date's ticks.
                case "DateDesc": result = result.OrderByDescending(s => {
                        if (long.TryParse(s.LastModified, out long ticks)) return ticks;
                        if (DateTime.TryParse(s.ReleaseDate, out var date)) return date.Ticks;
                        if (int.TryParse(s.SeriesId?.ToString(), out int idVal)) return (long)idVal;
                        return 0L;
                    }); break;
                // Uses the default string comparer, so a null name sorts first in A to Z and last
                // in Z to A.
                case "AZ": result = result.OrderBy(s => s.Name); break;
                case "ZA": result = result.OrderByDescending(s => s.Name); break;
                case "Default": break;
            }

            // Materialised once so every page is cut from the same snapshot rather than re-running
            // the query.
            _filteredSeries = result.ToList();
            
            // Reset pagination and display
            _currentPage = 0;
            _displayedSeries = new List<SeriesStream>();
            // Unbinding first makes the grid drop the old items before the new first page is
            // bound.
            SeriesGrid.ItemsSource = null;
            
            LoadMoreSeries();
        }

        /// <summary>
        /// Appends the next PAGE_SIZE items of _filteredSeries to the grid and updates the
        /// shown/total count.
        /// </summary>
        private void LoadMoreSeries()
        {
            if (_isLoading) return;
            // With nothing to show, the empty state appears and the count reads 0.
            if (_filteredSeries == null || _filteredSeries.Count == 0)
            {
                ShowEmptyState();
                SeriesCountText.Text = string.Format(App.GetResourceString("str_series_count"), 0);
                return;
            }

            _isLoading = true;

            try
            {
                if (_currentPage > 0)
                {
                    LoadingMoreIndicator.Visibility = Visibility.Visible;
                }

                // On page 2, 60 items are skipped; with 75 filtered items the remaining 15 are
                // taken and the count reads "75/75".
                var skipCount = _currentPage * PAGE_SIZE;
                // When every item is already shown, the finally block still clears the flag and
                // the indicator.
                if (skipCount >= _filteredSeries.Count)
                {
                    return;
                }

                var newItems = _filteredSeries.Skip(skipCount).Take(PAGE_SIZE).ToList();
                _displayedSeries.AddRange(newItems);
                
                // The same list instance is bound again, and since List<T> raises no change
                // notifications, Refresh is needed to show the appended items.
                SeriesGrid.ItemsSource = _displayedSeries;
                SeriesGrid.Items.Refresh();

                SeriesCountText.Text = string.Format(
                    App.GetResourceString("str_series_count"),
                    $"{_displayedSeries.Count}/{_filteredSeries.Count}"
                );
                _currentPage++;

                EmptyState.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError(
                    App.GetResourceString("str_episodes_loading_error")
                        .Replace("{0}", ex.Message),
                    App.GetResourceString("str_error"),
                    Window.GetWindow(this)
                );
            }
            finally
            {
                _isLoading = false;
                LoadingMoreIndicator.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Loads the next page when the view is within 100 units of the bottom: with an extent of
        /// 2000 and a viewport of 800, at an offset of 1100 or more.
        /// </summary>
        private void SeriesScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Infinite scroll: load the next page near the bottom
            if (e.VerticalOffset >= e.ExtentHeight - e.ViewportHeight - 100 &&
                !_isLoading && _filteredSeries != null && _displayedSeries.Count < _filteredSeries.Count)
            {
                LoadMoreSeries();
            }
        }

        private void ShowEmptyState()
        {
            EmptyState.Visibility = Visibility.Visible;
            ContentLoading.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The button's Tag carries the SeriesStream of its grid item, and that object is passed to
        /// the detail view.
        /// </summary>
        private void Series_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is SeriesStream series)
            {
                // Navigate to series detail view
                NavigationService?.Navigate(new SeriesDetailView(series));
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Stops the clock before leaving; the Unloaded handler also stops it.
            _clockTimer?.Stop();
            NavigationService?.GoBack();
        }

        private async void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            // The history list is reloaded after clearing only when history is the category being
            // shown.
            if (ModernDialog.ShowQuestion(App.GetResourceString("str_clear_history_confirm"), App.GetResourceString("str_confirm"), Window.GetWindow(this)))
            {
                await DatabaseService.Instance.ClearHistoryAsync("series");
                if (_currentCategoryId == "history") CategoryList_SelectionChanged(CategoryList, null);
            }
        }
    }
}
