/*
 * A movie-browsing page: a sidebar lists three built-in entries plus the categories fetched from
 * the API, and choosing one loads that category's movies into a paged grid. Selecting a category
 * fills _allMovies. ApplyFilters then applies the search text and sort order to produce
 * _filteredMovies and resets paging. LoadMoreMovies appends the next 30 items to _displayedMovies
 * when a filter changes or the user scrolls near the bottom. A header clock ticks every second
 * while the page is loaded. Categories that SecurityService reports as locked stay selected only
 * after a successful parental PIN check.
 */
#pragma warning disable CS1591

using nordaria.Models;
using nordaria.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace nordaria.Views
{
    public partial class MoviesView : Page
    {
        private System.Windows.Threading.DispatcherTimer _clockTimer;
        /// <summary>
        /// Server categories without the built-in entries; it stays null until LoadCategories
        /// succeeds, and sidebar search does nothing until then.
        /// </summary>
        private List<Category> _allCategories;
        /// <summary>
        /// Unfiltered movies of the current category; every search or sort starts again from this
        /// list.
        /// </summary>
        private List<VodStream> _allMovies;
        /// <summary>
        /// The items shown so far and bound as the grid's ItemsSource; it grows by PAGE_SIZE per
        /// loaded page.
        /// </summary>
        private List<VodStream> _displayedMovies;
        /// <summary>
        /// Count of pages already appended; the next slice starts at _currentPage * PAGE_SIZE.
        /// </summary>
        private int _currentPage;
        private const int PAGE_SIZE = 30;
        /// <summary>
        /// Keeps LoadMoreMovies from appending a page while it is already running.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Set before any await, so a load that finishes late can compare it with its own category
        /// and discard its result.
        /// </summary>
        private string _currentCategoryId;
        /// <summary>
        /// True while the code itself reverts the selection, so the SelectionChanged event raised
        /// by that change is ignored.
        /// </summary>
        private bool _isInternalSelection;
        private List<VodStream> _filteredMovies;
        /// <summary>
        /// Lowercased and trimmed, to match names with ToLowerInvariant in ApplyFilters.
        /// </summary>
        private string _searchQuery = "";
        /// <summary>
        /// Matches the sort combo's Tag values "DateDesc", "AZ" and "ZA"; any other value keeps the
        /// source order.
        /// </summary>
        private string _sortOrder = "DateDesc";
        public MoviesView()
        {
            InitializeComponent();
            // Runs after InitializeComponent, because StartClock writes to TimeText straight away.
            StartClock();
            // The clock stops while another page is shown and starts again on the way back.
            Loaded += (s, e) => _clockTimer?.Start();
            Unloaded += (s, e) => _clockTimer?.Stop();
            SetupSearchBox();
            // LoadCategories is async void, so the constructor does not wait for it and the empty
            // state appears before categories arrive.
            LoadCategories();
            ShowEmptyState();
        }
        private void SetupSearchBox()
        {
            // Only the placeholder is toggled here; the sidebar filtering happens in
            // SearchBox_TextChanged.
            SearchBox.TextChanged += (s, e) =>
            {
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            };
        }
        /// <summary>
        /// The first text always uses 24-hour format; from the first tick on, the setting applies,
        /// so with the 12-hour setting 14:05 becomes 02:05 followed by the culture's PM designator.
        /// </summary>
        private void StartClock()
        {
            _clockTimer = new System.Windows.Threading.DispatcherTimer();
            _clockTimer.Interval = TimeSpan.FromSeconds(1.0);
            _clockTimer.Tick += (s, e) =>
            {
                var settings = ConfigService.Instance.Settings;
                // If no settings are loaded, the clock falls back to 12-hour format.
                string format = ((settings != null && settings.Is24HourFormat) ? "HH:mm" : "hh:mm tt");
                TimeText.Text = DateTime.Now.ToString(format);
            };
            _clockTimer.Start();
            TimeText.Text = DateTime.Now.ToString("HH:mm");
        }
        /// <summary>
        /// Errors from the API call are shown in a dialog instead of being thrown, because nothing
        /// awaits this async void method.
        /// </summary>
        private async void LoadCategories()
        {
            SidebarLoading.Visibility = Visibility.Visible;
            try
            {
                _allCategories = await ApiService.Instance.GetVodCategoriesAsync();
                var fullCategories = new List<Category>
                {
                    new Category
                    {
                        // The ids "favorites", "history" and "all" are matched in
                        // CategoryList_SelectionChanged to pick a local data source instead of the
                        // API.
                        CategoryId = "favorites",
                        CategoryName = "⭐ " + App.GetResourceString("str_favorites")
                    },
                    new Category
                    {
                        CategoryId = "history",
                        CategoryName = "🕒 " + App.GetResourceString("str_history")
                    },
                    new Category
                    {
                        CategoryId = "all",
                        CategoryName = "🎬 " + App.GetResourceString("str_all_movies")
                    }
                };
                // A null result from the API leaves the sidebar with only the three built-in
                // entries.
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
                // The sidebar spinner is hidden after both success and failure.
                SidebarLoading.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// The sidebar search matches a case-insensitive substring against server categories only,
        /// so the built-in entries disappear while text is entered; for example "act" keeps
        /// "Action". Clearing the text rebuilds the full list with the built-in entries first.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string searchText = SearchBox.Text.ToLowerInvariant().Trim();
            if (_allCategories == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(searchText))
            {
                var favoritesCategory = new Category
                {
                    CategoryId = "favorites",
                    CategoryName = "⭐ " + App.GetResourceString("str_favorites")
                };
                var fullCategories = new List<Category>
                {
                    favoritesCategory,
                    new Category
                    {
                        CategoryId = "history",
                        CategoryName = "🕒 " + App.GetResourceString("str_history")
                    },
                    new Category
                    {
                        CategoryId = "all",
                        CategoryName = "🎬 " + App.GetResourceString("str_all_movies")
                    }
                };
                fullCategories.AddRange(_allCategories);
                CategoryList.ItemsSource = fullCategories;
            }
            else
            {
                var filtered = _allCategories.Where(c => c.CategoryName != null && c.CategoryName.ToLowerInvariant().Contains(searchText)).ToList();
                CategoryList.ItemsSource = filtered;
            }
        }
        /// <summary>
        /// Besides its use as the event handler, ClearHistory_Click calls this method with a null
        /// event argument to reload the history.
        /// </summary>
        private async void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInternalSelection)
            {
                return;
            }
            var selectedCategory = CategoryList.SelectedItem as Category;
            if (selectedCategory == null)
            {
                return;
            }
            // If the PIN check fails, the previously selected item is restored, or the selection
            // is cleared when there was none. The flag makes the SelectionChanged event raised by
            // that change return at once.
            if (SecurityService.IsCategoryLocked(selectedCategory.CategoryId) && !SecurityService.VerifyParentalPin(Window.GetWindow(this)))
            {
                _isInternalSelection = true;
                // The event argument is null when ClearHistory_Click calls this method.
                if (e != null && e.RemovedItems.Count > 0)
                {
                    CategoryList.SelectedItem = e.RemovedItems[0];
                }
                else
                {
                    CategoryList.SelectedIndex = -1;
                }
                _isInternalSelection = false;
                return;
            }
            _currentCategoryId = selectedCategory.CategoryId;
            // The emoji prefixes of the built-in entries are removed for the title.
            SelectedCategoryTitle.Text = selectedCategory.CategoryName.Replace("⭐ ", "").Replace("🕒 ", "").Replace("🎬 ", "");
            ClearHistoryButton.Visibility = Visibility.Collapsed;
            // Paging state and the grid are reset before loading, so movies from the previous
            // category don't stay visible during the await.
            _currentPage = 0;
            _displayedMovies = new List<VodStream>();
            MoviesGrid.ItemsSource = null;
            EmptyState.Visibility = Visibility.Collapsed;
            MoviesScrollViewer.ScrollToTop();
            try
            {
                if (selectedCategory.CategoryId == "favorites")
                {
                    ContentLoading.Visibility = Visibility.Visible;
                    var favs = await DatabaseService.Instance.GetFavoritesAsync("movie");
                    // A load overtaken by another category's selection leaves the grid to that one.
                    if (_currentCategoryId != selectedCategory.CategoryId) return;
                    // As in "all", movies of restricted categories are left out.
                    _allMovies = favs.Where(f => !SecurityService.IsCategoryRestricted(f.CategoryId)).Select(f => new VodStream
                    {
                        StreamId = f.StreamId,
                        Name = f.Name,
                        StreamIcon = f.Image,
                        CategoryId = f.CategoryId,
                        Added = f.AddedDate.Ticks.ToString()
                    }).ToList();
                    ContentLoading.Visibility = Visibility.Collapsed;
                    ApplyFilters();
                }
                else if (selectedCategory.CategoryId == "history")
                {
                    ClearHistoryButton.Visibility = Visibility.Visible;
                    ContentLoading.Visibility = Visibility.Visible;
                    var history = await DatabaseService.Instance.GetHistoryAsync("movie");
                    if (_currentCategoryId != selectedCategory.CategoryId) return;
                    // Added holds the LastWatched ticks, so the newest-first sort orders history
                    // by most recent viewing.
                    _allMovies = history.Where(h => !SecurityService.IsCategoryRestricted(h.CategoryId)).Select(h => new VodStream
                    {
                        StreamId = h.StreamId,
                        Name = h.Name,
                        StreamIcon = h.Image,
                        Added = h.LastWatched.Ticks.ToString()
                    }).ToList();
                    ContentLoading.Visibility = Visibility.Collapsed;
                    ApplyFilters();
                }
                else if (selectedCategory.CategoryId == "all")
                {
                    ContentLoading.Visibility = Visibility.Visible;
                    // "all" reads from the local database with a null filter, copying only the
                    // listed fields into new VodStream objects.
                    var streams = await DatabaseService.Instance.GetVodStreamsAsync(null);
                    if (_currentCategoryId != selectedCategory.CategoryId) return;
                    _allMovies = streams.Where(m => !SecurityService.IsCategoryRestricted(m.CategoryId)).Select(m => new VodStream
                    {
                        StreamId = m.StreamId,
                        Name = m.Name,
                        StreamIcon = m.StreamIcon,
                        CategoryId = m.CategoryId,
                        Added = m.Added
                    }).ToList();
                    ContentLoading.Visibility = Visibility.Collapsed;
                    ApplyFilters();
                }
                else
                {
                    ContentLoading.Visibility = Visibility.Visible;
                    // Server categories come from the API, and the returned list is stored as it
                    // is.
                    var movies = await ApiService.Instance.GetVodStreamsAsync(_currentCategoryId);
                    if (_currentCategoryId != selectedCategory.CategoryId) return;
                    _allMovies = movies;
                    ContentLoading.Visibility = Visibility.Collapsed;
                    ApplyFilters();
                }
            }
            catch (Exception ex)
            {
                // Hides the spinner that was left visible when the load threw.
                ContentLoading.Visibility = Visibility.Collapsed;
                ModernDialog.ShowError(string.Format(App.GetResourceString("str_unexpected_error"), ex.Message), App.GetResourceString("str_error"), Window.GetWindow(this));
            }
        }
        private void ContentSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ContentSearchPlaceholder.Visibility = string.IsNullOrEmpty(ContentSearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            // The search works on _allMovies, so deleting text brings back movies hidden by an
            // earlier query.
            _searchQuery = ContentSearchBox.Text.ToLowerInvariant().Trim();
            ApplyFilters();
        }
        private void SortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items without a Tag are ignored and leave the current order in place.
            if (SortCombo.SelectedItem is ComboBoxItem comboBoxItem && comboBoxItem.Tag != null)
            {
                _sortOrder = comboBoxItem.Tag.ToString();
                ApplyFilters();
            }
        }
        /// <summary>
        /// Filters by name, sorts, turns the result into a list and restarts paging from the first
        /// page. It returns at once if no category has been loaded yet.
        /// </summary>
        private void ApplyFilters()
        {
            if (_allMovies == null)
            {
                return;
            }
            IEnumerable<VodStream> result = _allMovies.AsEnumerable();
            if (!string.IsNullOrEmpty(_searchQuery))
            {
                result = result.Where(m => m.Name != null && m.Name.ToLowerInvariant().Contains(_searchQuery));
            }
            // The date sort key tries Added as raw ticks, then as date text, then StreamId as an
            // int, and uses 0 otherwise. For example, an item with no Added value and StreamId 42
            // gets key 42 and sorts below items with real tick values.
            result = _sortOrder switch
            {
                "DateDesc" => result.OrderByDescending(m =>
                {
                    if (long.TryParse(m.Added, out var ticks))
                    {
                        return ticks;
                    }
                    if (DateTime.TryParse(m.Added, out var date))
                    {
                        return date.Ticks;
                    }
                    if (int.TryParse(m.StreamId?.ToString(), out var id))
                    {
                        return id;
                    }
                    return 0L;
                }),
                "AZ" => result.OrderBy(m => m.Name),
                "ZA" => result.OrderByDescending(m => m.Name),
                _ => result,
            };
            _filteredMovies = result.ToList();
            _currentPage = 0;
            _displayedMovies = new List<VodStream>();
            MoviesGrid.ItemsSource = null;
            LoadMoreMovies();
        }
        /// <summary>
        /// Appends the next slice of _filteredMovies. For an empty result it shows the empty state
        /// and a count of 0.
        /// </summary>
        private void LoadMoreMovies()
        {
            if (_isLoading)
            {
                return;
            }
            if (_filteredMovies == null || _filteredMovies.Count == 0)
            {
                ShowEmptyState();
                MovieCountText.Text = string.Format(App.GetResourceString("str_movies_count"), 0);
                return;
            }
            _isLoading = true;
            try
            {
                // The bottom indicator appears only for later pages; the first page has the
                // content spinner.
                if (_currentPage > 0)
                {
                    LoadingMoreIndicator.Visibility = Visibility.Visible;
                }
                int skipCount = _currentPage * PAGE_SIZE;
                // All items are already shown; the finally block still resets the flag and the
                // indicator.
                if (skipCount >= _filteredMovies.Count)
                {
                    return;
                }
                // For example, with 75 filtered movies, page 2 skips 60 and adds the last 15,
                // making the count text "75/75".
                var newItems = _filteredMovies.Skip(skipCount).Take(PAGE_SIZE).ToList();
                _displayedMovies.AddRange(newItems);
                // The same list instance is assigned again, so Items.Refresh is what makes the
                // grid show the appended items.
                MoviesGrid.ItemsSource = _displayedMovies;
                MoviesGrid.Items.Refresh();
                MovieCountText.Text = string.Format(App.GetResourceString("str_movies_count"), _displayedMovies.Count.ToString() + "/" + _filteredMovies.Count);
                _currentPage++;
                EmptyState.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError(App.GetResourceString("str_episodes_loading_error").Replace("{0}", ex.Message), App.GetResourceString("str_error"), Window.GetWindow(this));
            }
            finally
            {
                _isLoading = false;
                LoadingMoreIndicator.Visibility = Visibility.Collapsed;
            }
        }
        private void MoviesScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // A page loads when the view is within 100 pixels of the bottom; with an extent of
            // 2000 and a viewport of 600, that is an offset of 1300 or more.
            if (e.VerticalOffset >= e.ExtentHeight - e.ViewportHeight - 100.0 && !_isLoading && _filteredMovies != null && _displayedMovies.Count < _filteredMovies.Count)
            {
                LoadMoreMovies();
            }
        }
        private void ShowEmptyState()
        {
            EmptyState.Visibility = Visibility.Visible;
            // The content spinner is hidden as well, so the two never show together.
            ContentLoading.Visibility = Visibility.Collapsed;
        }
        private void Movie_Click(object sender, RoutedEventArgs e)
        {
            // Each movie button carries its VodStream in Tag; buttons without one do nothing.
            if (sender is Button button && button.Tag is VodStream movie)
            {
                NavigationService?.Navigate(new MovieDetailView(movie, 0L));
            }
        }
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Stopped here as well as in Unloaded, so no tick runs after leaving the page.
            _clockTimer?.Stop();
            NavigationService?.GoBack();
        }
        private async void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            // After the user confirms, the movie history is deleted. If the history is still the
            // current category, the selection handler runs again, with its usual checks, to show
            // the empty list.
            if (ModernDialog.ShowQuestion(App.GetResourceString("str_clear_history_confirm"), App.GetResourceString("str_confirm"), Window.GetWindow(this)))
            {
                await DatabaseService.Instance.ClearHistoryAsync("movie");
                if (_currentCategoryId == "history")
                {
                    CategoryList_SelectionChanged(CategoryList, null);
                }
            }
        }
    }
}
