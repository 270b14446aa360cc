#pragma warning disable CS1591

using System.Linq;

namespace nordaria.Views
{
    public partial class MoviesView : System.Windows.Controls.Page
    {
        private System.Windows.Threading.DispatcherTimer _clockTimer;
        private System.Collections.Generic.List<nordaria.Models.Category> _allCategories;
        private System.Collections.Generic.List<nordaria.Models.VodStream> _allMovies;
        private System.Collections.Generic.List<nordaria.Models.VodStream> _displayedMovies;
        private int _currentPage;
        private const int PAGE_SIZE = 30;
        private bool _isLoading;
        private string _currentCategoryId;
        private bool _isInternalSelection;
        private System.Collections.Generic.List<nordaria.Models.VodStream> _filteredMovies;
        private string _searchQuery = "";
        private string _sortOrder = "DateDesc";
        /// <summary>
        /// The clock and search handlers are set up before the category load starts. That load runs
        /// asynchronously, and the constructor continues while it is still pending.
        /// </summary>
        public MoviesView()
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
            ((System.Windows.Controls.Primitives.TextBoxBase)SearchBox).TextChanged += new System.Windows.Controls.TextChangedEventHandler(delegate (object s, System.Windows.Controls.TextChangedEventArgs e)
            {
                ((System.Windows.UIElement)SearchPlaceholder).Visibility = (string.IsNullOrEmpty(SearchBox.Text) ? ((System.Windows.Visibility)0) : ((System.Windows.Visibility)2));
            });
        }
        private void StartClock()
        {
            _clockTimer = new System.Windows.Threading.DispatcherTimer();
            _clockTimer.Interval = System.TimeSpan.FromSeconds(1.0);
            _clockTimer.Tick += new System.EventHandler(delegate (object s, System.EventArgs e)
            {
                nordaria.Services.AppSettings settings = nordaria.Services.ConfigService.Instance.Settings;
                // When there are no settings, the clock uses the 12-hour format.
                string format = ((settings != null && settings.Is24HourFormat) ? "HH:mm" : "hh:mm tt");
                TimeText.Text = System.DateTime.Now.ToString(format);
            });
            _clockTimer.Start();
            TimeText.Text = System.DateTime.Now.ToString("HH:mm");
        }
        private async void LoadCategories()
        {
            ((System.Windows.UIElement)SidebarLoading).Visibility = (System.Windows.Visibility)0;
            try
            {
                _allCategories = await nordaria.Services.ApiService.Instance.GetVodCategoriesAsync();
                System.Collections.Generic.List<nordaria.Models.Category> list = new System.Collections.Generic.List<nordaria.Models.Category>
                {
                    new nordaria.Models.Category
                    {
                        CategoryId = "favorites",
                        CategoryName = "⭐ " + App.GetResourceString("str_favorites")
                    },
                    new nordaria.Models.Category
                    {
                        CategoryId = "history",
                        CategoryName = "🕒 " + App.GetResourceString("str_history")
                    },
                    new nordaria.Models.Category
                    {
                        CategoryId = "all",
                        CategoryName = "🎬 " + App.GetResourceString("str_all_movies")
                    }
                };
                // A null category result still leaves the three built-in entries.
                if (_allCategories != null)
                {
                    list.AddRange(_allCategories);
                }
                ((System.Windows.Controls.ItemsControl)CategoryList).ItemsSource = list;
            }
            catch (System.Exception ex)
            {
                ModernDialog.ShowError(string.Format(App.GetResourceString("str_unexpected_error"), ex.Message), App.GetResourceString("str_error"), System.Windows.Window.GetWindow(this));
            }
            finally
            {
                ((System.Windows.UIElement)SidebarLoading).Visibility = (System.Windows.Visibility)2;
            }
        }
        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string searchText = SearchBox.Text.ToLowerInvariant().Trim();
            // Categories have not loaded yet, so there is nothing to filter.
            if (_allCategories == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(searchText))
            {
                nordaria.Models.Category item = new nordaria.Models.Category
                {
                    CategoryId = "favorites",
                    CategoryName = "⭐ " + App.GetResourceString("str_favorites")
                };
                System.Collections.Generic.List<nordaria.Models.Category> list = new System.Collections.Generic.List<nordaria.Models.Category>
                {
                    item,
                    new nordaria.Models.Category
                    {
                        CategoryId = "history",
                        CategoryName = "🕒 " + App.GetResourceString("str_history")
                    },
                    new nordaria.Models.Category
                    {
                        CategoryId = "all",
                        CategoryName = "🎬 " + App.GetResourceString("str_all_movies")
                    }
                };
                list.AddRange(_allCategories);
                ((System.Windows.Controls.ItemsControl)CategoryList).ItemsSource = list;
            }
            else
            {
                // While a search is active, only real categories are matched. The favourites,
                // history and all entries are hidden.
                System.Collections.Generic.List<nordaria.Models.Category> value = _allCategories.Where((nordaria.Models.Category c) => c.CategoryName != null && c.CategoryName.ToLowerInvariant().Contains(searchText)).ToList();
                ((System.Windows.Controls.ItemsControl)CategoryList).ItemsSource = value;
            }
        }
        private async void CategoryList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isInternalSelection)
            {
                return;
            }
            nordaria.Models.Category selectedCategory = ((System.Windows.Controls.Primitives.Selector)CategoryList).SelectedItem as nordaria.Models.Category;
            if (selectedCategory == null)
            {
                return;
            }
            // The PIN is asked only for locked categories. If it is refused, the selection goes
            // back to the previous item, or to nothing, and no movies load.
            if (nordaria.Services.SecurityService.IsCategoryLocked(selectedCategory.CategoryId) && !nordaria.Services.SecurityService.VerifyParentalPin(System.Windows.Window.GetWindow(this)))
            {
                // Setting the selection back raises SelectionChanged again. This flag makes that
                // nested call return at once, so the PIN prompt does not open a second time.
                _isInternalSelection = true;
                if (e != null && e.RemovedItems.Count > 0)
                {
                    ((System.Windows.Controls.Primitives.Selector)CategoryList).SelectedItem = e.RemovedItems[0];
                }
                else
                {
                    ((System.Windows.Controls.Primitives.Selector)CategoryList).SelectedIndex = -1;
                }
                _isInternalSelection = false;
                return;
            }
            _currentCategoryId = selectedCategory.CategoryId;
            // Removes the icon prefixes added to the built-in entries, so the title shows only the
            // name.
            SelectedCategoryTitle.Text = selectedCategory.CategoryName.Replace("⭐ ", "").Replace("🕒 ", "").Replace("🎬 ", "");
            ((System.Windows.UIElement)ClearHistoryButton).Visibility = (System.Windows.Visibility)2;
            _currentPage = 0;
            // Clears the previous category's grid before the new data arrives, so old movies are
            // not shown under the new title.
            _displayedMovies = new System.Collections.Generic.List<nordaria.Models.VodStream>();
            MoviesGrid.ItemsSource = null;
            ((System.Windows.UIElement)EmptyState).Visibility = (System.Windows.Visibility)2;
            MoviesScrollViewer.ScrollToTop();
            try
            {
                if (selectedCategory.CategoryId == "favorites")
                {
                    ((System.Windows.UIElement)ContentLoading).Visibility = (System.Windows.Visibility)0;
                    // Favourites and history hold only a few fields, so they are mapped to VodStream
                    // to reuse the same grid and filters. The stored date ticks become Added, which
                    // the newest-first sort uses.
                    System.Collections.Generic.List<nordaria.Services.FavoriteItem> favs = await nordaria.Services.DatabaseService.Instance.GetFavoritesAsync("movie");
                    // A load overtaken by another category's selection leaves the grid to that one.
                    if (_currentCategoryId != selectedCategory.CategoryId) return;
                    // As in "all", movies of restricted categories are left out.
                    _allMovies = favs.Where((nordaria.Services.FavoriteItem f) => !nordaria.Services.SecurityService.IsCategoryRestricted(f.CategoryId)).Select((nordaria.Services.FavoriteItem f) => new nordaria.Models.VodStream
                    {
                        StreamId = f.StreamId,
                        Name = f.Name,
                        StreamIcon = f.Image,
                        CategoryId = f.CategoryId,
                        Added = f.AddedDate.Ticks.ToString()
                    }).ToList();
                    ((System.Windows.UIElement)ContentLoading).Visibility = (System.Windows.Visibility)2;
                    ApplyFilters();
                }
                else if (selectedCategory.CategoryId == "history")
                {
                    ((System.Windows.UIElement)ClearHistoryButton).Visibility = (System.Windows.Visibility)0;
                    ((System.Windows.UIElement)ContentLoading).Visibility = (System.Windows.Visibility)0;
                    System.Collections.Generic.List<nordaria.Services.PlaybackHistory> history = await nordaria.Services.DatabaseService.Instance.GetHistoryAsync("movie");
                    if (_currentCategoryId != selectedCategory.CategoryId) return;
                    _allMovies = history.Where((nordaria.Services.PlaybackHistory h) => !nordaria.Services.SecurityService.IsCategoryRestricted(h.CategoryId)).Select((nordaria.Services.PlaybackHistory h) => new nordaria.Models.VodStream
                    {
                        StreamId = h.StreamId,
                        Name = h.Name,
                        StreamIcon = h.Image,
                        Added = h.LastWatched.Ticks.ToString()
                    }).ToList();
                    ((System.Windows.UIElement)ContentLoading).Visibility = (System.Windows.Visibility)2;
                    ApplyFilters();
                }
                else if (selectedCategory.CategoryId == "all")
                {
                    ((System.Windows.UIElement)ContentLoading).Visibility = (System.Windows.Visibility)0;
                    System.Collections.Generic.List<nordaria.Models.CachedVodStream> streams = await nordaria.Services.DatabaseService.Instance.GetVodStreamsAsync(null);
                    if (_currentCategoryId != selectedCategory.CategoryId) return;
                    // The "all" view has no PIN prompt of its own, so movies from restricted
                    // categories are left out here.
                    _allMovies = streams.Where((nordaria.Models.CachedVodStream m) => !nordaria.Services.SecurityService.IsCategoryRestricted(m.CategoryId)).Select((nordaria.Models.CachedVodStream m) => new nordaria.Models.VodStream
                    {
                        StreamId = m.StreamId,
                        Name = m.Name,
                        StreamIcon = m.StreamIcon,
                        CategoryId = m.CategoryId,
                        Added = m.Added
                    }).ToList();
                    ((System.Windows.UIElement)ContentLoading).Visibility = (System.Windows.Visibility)2;
                    ApplyFilters();
                }
                else
                {
                    ((System.Windows.UIElement)ContentLoading).Visibility = (System.Windows.Visibility)0;
                    System.Collections.Generic.List<nordaria.Models.VodStream> movies = await nordaria.Services.ApiService.Instance.GetVodStreamsAsync(_currentCategoryId);
                    if (_currentCategoryId != selectedCategory.CategoryId) return;
                    _allMovies = movies;
                    ((System.Windows.UIElement)ContentLoading).Visibility = (System.Windows.Visibility)2;
                    ApplyFilters();
                }
            }
            catch (System.Exception ex)
            {
                ((System.Windows.UIElement)ContentLoading).Visibility = (System.Windows.Visibility)2;
                ModernDialog.ShowError(string.Format(App.GetResourceString("str_unexpected_error"), ex.Message), App.GetResourceString("str_error"), System.Windows.Window.GetWindow(this));
            }
        }
        private void ContentSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ((System.Windows.UIElement)ContentSearchPlaceholder).Visibility = (string.IsNullOrEmpty(ContentSearchBox.Text) ? ((System.Windows.Visibility)0) : ((System.Windows.Visibility)2));
            _searchQuery = ContentSearchBox.Text.ToLowerInvariant().Trim();
            ApplyFilters();
        }
        private void SortCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (((System.Windows.Controls.Primitives.Selector)SortCombo).SelectedItem is System.Windows.Controls.ComboBoxItem comboBoxItem && comboBoxItem.Tag != null)
            {
                _sortOrder = comboBoxItem.Tag.ToString();
                ApplyFilters();
            }
        }
        private void ApplyFilters()
        {
            // Nothing has loaded yet because no category has been chosen.
            if (_allMovies == null)
            {
                return;
            }
            System.Collections.Generic.IEnumerable<nordaria.Models.VodStream> value = _allMovies.AsEnumerable();
            if (!string.IsNullOrEmpty(_searchQuery))
            {
                value = value.Where((nordaria.Models.VodStream m) => m.Name != null && m.Name.ToLowerInvariant().Contains(_searchQuery));
            }
            value = _sortOrder switch
            {
                "DateDesc" => value.OrderByDescending(delegate (nordaria.Models.VodStream m)
                {
                    // The sort key tries three sources in turn: a numeric Added value, then Added
                    // parsed as a date, then StreamId as an integer. Items matching none of these
                    // get 0 and end up last. For example, Added "2023-05-01" sorts by that date's
                    // ticks.
                    if (long.TryParse(m.Added, out var result3))
                    {
                        return result3;
                    }
                    if (System.DateTime.TryParse(m.Added, out var result4))
                    {
                        return result4.Ticks;
                    }
                    if (int.TryParse(m.StreamId?.ToString(), out var result5))
                    {
                        return result5;
                    }
                    return 0L;
                }),
                "AZ" => value.OrderBy((nordaria.Models.VodStream m) => m.Name),
                "ZA" => value.OrderByDescending((nordaria.Models.VodStream m) => m.Name),
                _ => value,
            };
            _filteredMovies = value.ToList();
            // Any change to search or sort rebuilds the list from the first page.
            _currentPage = 0;
            _displayedMovies = new System.Collections.Generic.List<nordaria.Models.VodStream>();
            MoviesGrid.ItemsSource = null;
            LoadMoreMovies();
        }
        private void LoadMoreMovies()
        {
            // Prevents overlapping loads, since scroll events can arrive while a page is still
            // being added.
            if (_isLoading)
            {
                return;
            }
            // An empty result shows the empty placeholder and a count of 0 instead of the grid.
            if (_filteredMovies == null || _filteredMovies.Count == 0)
            {
                ShowEmptyState();
                MovieCountText.Text = string.Format(App.GetResourceString("str_movies_count"), 0);
                return;
            }
            _isLoading = true;
            try
            {
                if (_currentPage > 0)
                {
                    ((System.Windows.UIElement)LoadingMoreIndicator).Visibility = (System.Windows.Visibility)0;
                }
                // Offset of the page to add. Page 2 skips 60 items and takes the next 30.
                int num = _currentPage * 30;
                // Every page has already been added.
                if (num >= _filteredMovies.Count)
                {
                    return;
                }
                System.Collections.Generic.List<nordaria.Models.VodStream> collection = _filteredMovies.Skip(num).Take(30).ToList();
                _displayedMovies.AddRange(collection);
                // The same list instance is set again after appending to it, so the control does
                // not notice the change. The Refresh below makes the new items appear.
                MoviesGrid.ItemsSource = _displayedMovies;
                ((System.Windows.Data.CollectionView)MoviesGrid.Items).Refresh();
                // Shows loaded versus total, for example "60/143".
                MovieCountText.Text = string.Format(App.GetResourceString("str_movies_count"), _displayedMovies.Count.ToString() + "/" + _filteredMovies.Count);
                _currentPage++;
                ((System.Windows.UIElement)EmptyState).Visibility = (System.Windows.Visibility)2;
            }
            catch (System.Exception ex)
            {
                ModernDialog.ShowError(App.GetResourceString("str_episodes_loading_error").Replace("{0}", ex.Message) ?? "", App.GetResourceString("str_error"), System.Windows.Window.GetWindow(this));
            }
            finally
            {
                _isLoading = false;
                ((System.Windows.UIElement)LoadingMoreIndicator).Visibility = (System.Windows.Visibility)2;
            }
        }
        private void MoviesScrollViewer_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            // Loads the next page once the view is within 100 pixels of the bottom. The count
            // check stops any further loading after the last item is shown, even while the user
            // keeps scrolling at the end.
            if (e.VerticalOffset >= e.ExtentHeight - e.ViewportHeight - 100.0 && !_isLoading && _filteredMovies != null && _displayedMovies.Count < _filteredMovies.Count)
            {
                LoadMoreMovies();
            }
        }
        private void ShowEmptyState()
        {
            ((System.Windows.UIElement)EmptyState).Visibility = (System.Windows.Visibility)0;
            ((System.Windows.UIElement)ContentLoading).Visibility = (System.Windows.Visibility)2;
        }
        private void Movie_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button && button.Tag is nordaria.Models.VodStream movie)
            {
                // Opens the detail page with a start position of 0.
                NavigationService?.Navigate(new MovieDetailView(movie, 0L));
            }
        }
        private void Back_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Stops the timer so it stops updating this page after navigating away.
            _clockTimer?.Stop();
            NavigationService?.GoBack();
        }
        private async void ClearHistory_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ModernDialog.ShowQuestion(App.GetResourceString("str_clear_history_confirm"), App.GetResourceString("str_confirm"), System.Windows.Window.GetWindow(this)))
            {
                await nordaria.Services.DatabaseService.Instance.ClearHistoryAsync("movie");
                if (_currentCategoryId == "history")
                {
                    // Passes null event args to reload the history. The handler accepts a null
                    // argument because of its e != null check.
                    CategoryList_SelectionChanged(CategoryList, null);
                }
            }
        }
    }
}
