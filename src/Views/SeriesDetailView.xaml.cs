/*
 * Shows a series' details and its episodes season by season, and opens the player for an episode.
 * The constructor fills the title and cover and starts LoadAsync. LoadAsync reads the detail from
 * the cache or the API, fills the page and the season combo, and selecting a season lists its
 * episodes with the progress the player saved. An episode click picks a start position and opens
 * the player modally; afterwards the progress and favourite state are read again. _series is one
 * shared object: its name and cover are adjusted here and then used by the player's history and by
 * the favourite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using nordaria.Models;
using nordaria.Services;

namespace nordaria.Views
{
    /// <summary>An episode of the shown season with its saved position and watched percentage.</summary>
    public record EpisodeRow(SeriesEpisode Episode, string Label, long Position, double Percent)
    {
        /// <summary>
        /// The progress bar stays hidden until the episode has any saved progress.
        /// </summary>
        public Visibility ProgressVisibility => Percent > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public partial class SeriesDetailView : Page
    {
        private readonly SeriesStream _series;
        // An episode and position handed in from recently watched; that episode's first play resumes there.
        private readonly string? _episodeId;
        /// <summary>
        /// Cleared after its first use in Episode_Click.
        /// </summary>
        private long _position;
        private bool _isFavorite;
        private CachedSeriesDetail? _detail;
        /// <summary>
        /// Every episode of the detail, all seasons.
        /// </summary>
        private List<SeriesEpisode> _episodes = new();
        /// <summary>
        /// The selected season sorted by episode number. It is also handed to the player for
        /// previous and next.
        /// </summary>
        private List<SeriesEpisode> _seasonEpisodes = new();

        public SeriesDetailView(SeriesStream series, long position = 0, string? episodeId = null)
        {
            InitializeComponent();
            _series = series;
            _position = position;
            _episodeId = episodeId;
            // From recently watched the name is the history's "<series> - E<number>".
            if (episodeId != null && series.Name != null && series.Name.Contains(" - E"))
                series.Name = series.Name.Substring(0, series.Name.LastIndexOf(" - E"));
            TitleText.Text = series.Name;
            DetailPage.SetCover(CoverImage, BackdropImage, series.Cover);
            PageClock.Attach(this, TimeText);
            // Not awaited: the constructor returns at once, and LoadAsync catches its own load
            // errors.
            LoadAsync();
        }

        /// <summary>Details and episodes from the cache, else from the panel (then cached); then the seasons and the TMDB cast.</summary>
        private async void LoadAsync()
        {
            try
            {
                await RefreshFavoriteAsync();
                _detail = await DatabaseService.Instance.GetSeriesDetailAsync(_series.SeriesId);
                if (_detail == null)
                {
                    // Only on a cache miss. A null result is not saved and leaves the page without
                    // a description.
                    _detail = await ApiService.Instance.GetSeriesInfoAsync(_series.SeriesId);
                    if (_detail != null) await DatabaseService.Instance.SaveSeriesDetailAsync(_detail);
                }
                if (_detail != null) ShowDetail(_detail);
                else PlotText.Text = App.GetResourceString("str_no_description");
            }
            catch (Exception ex)
            {
                PlotText.Text = App.GetResourceString("str_no_description");
                ModernDialog.ShowError(string.Format(App.GetResourceString("str_episodes_loading_error"), ex.Message), App.GetResourceString("str_error"), Window.GetWindow(this));
            }
            // Outside the try, so the cast loads even when the details failed. It uses the name
            // ShowDetail may have corrected.
            var cast = await DetailPage.LoadCastAsync(_series.Name, true);
            CastList.ItemsSource = cast;
            CastHeader.Visibility = cast.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowDetail(CachedSeriesDetail d)
        {
            // The player names the history entry after the series, and the favourite keeps its name and cover.
            if (!string.IsNullOrEmpty(d.Name)) _series.Name = d.Name;
            // The detail's name always replaces the series name, but its cover is only used when
            // the series has none.
            if (string.IsNullOrEmpty(_series.Cover)) _series.Cover = d.Cover;
            TitleText.Text = _series.Name;
            if (!string.IsNullOrEmpty(d.Cover)) DetailPage.SetCover(CoverImage, BackdropImage, d.Cover);
            DetailPage.FillMeta(MetaPanel, d.Genre, d.ReleaseDate, string.IsNullOrEmpty(d.Rating) ? null : "★ " + d.Rating);
            PlotText.Text = string.IsNullOrWhiteSpace(d.Plot) ? App.GetResourceString("str_no_description") : d.Plot;
            DetailPage.SetLabelled(DirectorText, "str_director", d.Director);
            DetailPage.SetLabelled(CastText, "str_cast", d.Cast);

            // A null EpisodesJson or a null result both give an empty list.
            _episodes = JsonConvert.DeserializeObject<List<SeriesEpisode>>(d.EpisodesJson ?? "[]") ?? new();
            // Distinct seasons in ascending order: episodes in seasons 2, 1, 2 give [1, 2].
            var seasons = _episodes.Select(e => e.Season).Distinct().OrderBy(s => s).ToList();
            foreach (var s in seasons)
                SeasonCombo.Items.Add(new ComboBoxItem { Content = $"{App.GetResourceString("str_season")} {s}", Tag = s });
            // The season of the episode handed in, else the first; selecting it shows its episodes.
            var start = _episodes.FirstOrDefault(e => e.Id == _episodeId);
            // Setting SelectedIndex raises SeasonCombo_SelectionChanged, which fills the list. The
            // handed-in episode comes from _episodes, so its season is always in the list.
            if (seasons.Count > 0) SeasonCombo.SelectedIndex = start != null ? seasons.IndexOf(start.Season) : 0;
        }

        private async void SeasonCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SeasonCombo.SelectedItem is not ComboBoxItem { Tag: int season }) return;
            _seasonEpisodes = _episodes.Where(ep => ep.Season == season).OrderBy(ep => ep.EpisodeNum).ToList();
            await ShowEpisodesAsync();
        }

        /// <summary>The shown season's episodes with the progress the player saved for them.</summary>
        private async Task ShowEpisodesAsync()
        {
            var episodes = _seasonEpisodes;
            // Missing ids are sent as empty strings.
            var progress = await DatabaseService.Instance.GetBulkPlaybackProgressAsync("series", episodes.Select(ep => ep.Id ?? "").ToList());
            // Another season was chosen meanwhile.
            if (episodes != _seasonEpisodes) return;
            EpisodeList.ItemsSource = episodes.Select(ep =>
            {
                var p = progress.FirstOrDefault(h => h.StreamId == ep.Id);
                // Capped at 100. With 30 of 45 minutes watched, 100 * 30 / 45 gives about 66.7.
                double percent = p != null && p.Duration > 0 ? Math.Min(100, 100.0 * p.Position / p.Duration) : 0;
                return new EpisodeRow(ep, $"{App.GetResourceString("str_episode")} {ep.EpisodeNum}" + (string.IsNullOrEmpty(ep.Title) ? "" : " - " + ep.Title), p?.Position ?? 0, percent);
            }).ToList();
        }

        private async void Episode_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not EpisodeRow row) return;
            long start = 0;
            // The handed-in position is used once, only for that episode, without asking.
            if (_position > 0 && row.Episode.Id == _episodeId)
            {
                start = _position;
                _position = 0;
            }
            else if (row.Position > 0 &&
                     ModernDialog.ShowQuestion(App.GetResourceString("str_resume_prompt"), App.GetResourceString("str_resume"), Window.GetWindow(this)))
            {
                start = row.Position;
            }
            try
            {
                // ShowDialog blocks until the player closes. Then the progress the player saved is
                // shown.
                new PlayerWindow(_series, row.Episode, _seasonEpisodes, start) { Owner = Window.GetWindow(this) }.ShowDialog();
                await ShowEpisodesAsync();
                await RefreshFavoriteAsync();
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError(string.Format(App.GetResourceString("str_playing_error"), ex.Message), App.GetResourceString("str_error"), Window.GetWindow(this));
            }
        }

        private async Task RefreshFavoriteAsync()
        {
            _isFavorite = await DatabaseService.Instance.IsFavoriteAsync(_series.SeriesId, "series");
            FavoriteButton.Content = (_isFavorite ? "★ " : "☆ ") + App.GetResourceString("str_fav_add_remove");
        }

        private async void Favorite_Click(object sender, RoutedEventArgs e)
        {
            // Adds or removes according to the last state read, then reads it again, so the star
            // follows the database.
            if (_isFavorite)
                await DatabaseService.Instance.RemoveFavoriteAsync(_series.SeriesId, "series");
            else
                await DatabaseService.Instance.AddFavoriteAsync(new FavoriteItem { StreamId = _series.SeriesId, Type = "series", Name = _series.Name, Image = _series.Cover, CategoryId = _series.CategoryId });
            await RefreshFavoriteAsync();
        }

        private void Cast_Click(object sender, RoutedEventArgs e) => DetailPage.OpenActor(this, sender);

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when there is no page to go back to.
            if (NavigationService != null && NavigationService.CanGoBack) NavigationService.GoBack();
        }
    }
}
