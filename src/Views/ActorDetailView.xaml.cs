/*
 * Shows a person's profile page: name, photo or initials, department, biography, birth facts and a
 * grid of local movies and series they appear in. The constructor fills the name and photo at
 * once, then starts an unawaited async load that first fetches person details, then fetches
 * credits and matches them against the local database, adding one clickable card per match. Each
 * card navigates to a movie or series detail page, and Back returns to the previous page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using nordaria.Models;
using nordaria.Services;

namespace nordaria.Views
{
    public partial class ActorDetailView : Page
    {
        /// <summary>
        /// Person id used for both the details request and the credits request.
        /// </summary>
        private int _tmdbPersonId;
        /// <summary>
        /// Source of the fallback initials when no photo can be shown.
        /// </summary>
        private string _actorName;
        private string _profilePath;

        public ActorDetailView(int tmdbPersonId, string actorName, string profilePath)
        {
            InitializeComponent();
            _tmdbPersonId = tmdbPersonId;
            _actorName = actorName;
            _profilePath = profilePath;
            ActorName.Text = actorName;

            // The photo is set before the async load starts, so the later details step only
            // reloads it when no photo brush was set here.
            LoadActorPhoto(profilePath);
            LoadActorDetailsAsync();
        }

        /// <summary>
        /// One bitmap feeds both the round portrait and the backdrop; a blank path or a malformed
        /// URI falls back to initials instead.
        /// </summary>
        private void LoadActorPhoto(string profilePath)
        {
            if (!string.IsNullOrEmpty(profilePath))
            {
                try
                {
                    string url = "https://image.tmdb.org/t/p/h632" + profilePath;
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(url);
                    // OnLoad reads the whole image into memory when it loads, so nothing stays
                    // tied to the source afterwards.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    
                    ActorPhotoEllipse.Fill = new ImageBrush { ImageSource = bitmap, Stretch = Stretch.UniformToFill };
                    BackdropImage.Source = bitmap;
                }
                catch
                {
                    ShowInitials();
                }
            }
            else
            {
                ShowInitials();
            }
        }

        /// <summary>
        /// Takes the first letter of the first two space-separated words: "Jean Reno" gives "JR",
        /// "Cher" gives "C", and a name with no words gives "?".
        /// </summary>
        private void ShowInitials()
        {
            var parts = _actorName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string initials = parts.Length >= 2 ? $"{parts[0][0]}{parts[1][0]}" : parts.Length == 1 ? $"{parts[0][0]}" : "?";
            ActorInitials.Text = initials.ToUpper();
            ActorInitials.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Async void so the constructor can start it without awaiting; in WPF the continuations
        /// resume on the UI thread, so controls are set directly, and every failure is caught
        /// below.
        /// </summary>
        private async void LoadActorDetailsAsync()
        {
            try
            {
                var detail = await TmdbService.Instance.GetPersonDetailsAsync(_tmdbPersonId);
                if (detail != null)
                {
                    if (!string.IsNullOrEmpty(detail.KnownForDepartment))
                    {
                        DepartmentText.Text = TranslateDepartment(detail.KnownForDepartment);
                    }
                    else
                    {
                        // An empty department hides the whole badge rather than showing a blank
                        // one.
                        DepartmentBorder.Visibility = Visibility.Collapsed;
                    }

                    BiographyText.Text = string.IsNullOrWhiteSpace(detail.Biography) ? 
                        App.GetResourceString("str_no_info") : detail.Biography;

                    // Birthday and birthplace badges only become visible when a value is present.
                    if (!string.IsNullOrEmpty(detail.Birthday))
                    {
                        BirthdayText.Text = detail.Birthday;
                        BirthdayBorder.Visibility = Visibility.Visible;
                    }

                    if (!string.IsNullOrEmpty(detail.PlaceOfBirth))
                    {
                        BirthplaceText.Text = detail.PlaceOfBirth;
                        BirthplaceBorder.Visibility = Visibility.Visible;
                    }

                    // Fill is still null here only when the first attempt fell back to initials,
                    // so this is a second chance to show a photo from the fetched details.
                    if (!string.IsNullOrEmpty(detail.FullProfileUrl) && ActorPhotoEllipse.Fill == null)
                    {
                        LoadActorPhoto(detail.ProfilePath);
                    }
                }
                else
                {
                    BiographyText.Text = App.GetResourceString("str_no_info");
                }

                var credits = await TmdbService.Instance.GetPersonCreditsAsync(_tmdbPersonId);
                // Only credits that match local catalogue entries come back, so the grid lists
                // what can actually be played.
                var matchedResults = await DatabaseService.Instance.MatchTmdbCreditsWithLocalAsync(credits);

                FilmographyLoading.Visibility = Visibility.Collapsed;

                // A null or empty match list shows the no-results text and ends the load.
                if (matchedResults == null || matchedResults.Count == 0)
                {
                    NoResultsText.Visibility = Visibility.Visible;
                    return;
                }

                foreach (var item in matchedResults)
                {
                    var card = CreateFilmographyCard(item);
                    FilmographyGrid.Items.Add(card);
                }
            }
            catch (Exception)
            {
                FilmographyLoading.Visibility = Visibility.Collapsed;
                BiographyText.Text = App.GetResourceString("str_no_info");
            }
        }

        /// <summary>
        /// Maps a department name to the current UI language; an unknown language falls to the
        /// English text and an unknown department comes back unchanged, e.g. "Acting" with "de"
        /// gives "Schauspieler", while "Lighting" stays "Lighting".
        /// </summary>
        private static string TranslateDepartment(string department)
        {
            if (string.IsNullOrWhiteSpace(department))
                return department;

            string lang = LocalizationService.CurrentLanguage;
            return department switch
            {
                "Acting" => lang switch { "tr" => "Oyuncu", "de" => "Schauspieler", "hu" => "Színész", _ => "Actor" },
                "Directing" => lang switch { "tr" => "Yönetmenlik", "de" => "Regie", "hu" => "Rendezés", _ => "Directing" },
                "Writing" => lang switch { "tr" => "Senaryo", "de" => "Drehbuch", "hu" => "Forgatókönyv", _ => "Writing" },
                "Production" => lang switch { "tr" => "Yapım", "de" => "Produktion", "hu" => "Gyártás", _ => "Production" },
                "Sound" => lang switch { "tr" => "Ses", "de" => "Ton", "hu" => "Hang", _ => "Sound" },
                "Camera" => lang switch { "tr" => "Kamera", "de" => "Kamera", "hu" => "Kamera", _ => "Camera" },
                "Editing" => lang switch { "tr" => "Kurgu", "de" => "Schnitt", "hu" => "Vágás", _ => "Editing" },
                "Art" => lang switch { "tr" => "Sanat", "de" => "Kunst", "hu" => "Művészet", _ => "Art" },
                "Costume & Make-Up" => lang switch { "tr" => "Kostüm ve Makyaj", "de" => "Kostüm und Make-up", "hu" => "Jelmez és smink", _ => "Costume & Make-Up" },
                "Visual Effects" => lang switch { "tr" => "Görsel Efektler", "de" => "Visuelle Effekte", "hu" => "Vizuális effektek", _ => "Visual Effects" },
                "Crew" => lang switch { "tr" => "Ekip", "de" => "Team", "hu" => "Stáb", _ => "Crew" },
                _ => department
            };
        }

        /// <summary>
        /// Builds a 140-wide card whose first row is a 200-high poster with a type badge over it
        /// and whose second row is the title.
        /// </summary>
        private FrameworkElement CreateFilmographyCard(SearchResultItem item)
        {
            var card = new Grid
            {
                Width = 140,
                Margin = new Thickness(0, 0, 12, 16),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(200) });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1a1a1a")),
                ClipToBounds = true,
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent
            };

            // With no image, or if the image fails to load, the border keeps its dark background
            // as a placeholder.
            if (!string.IsNullOrEmpty(item.Image))
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(item.Image);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // Decoding at 280 pixels, twice the card width, keeps each poster's memory
                    // bounded.
                    bitmap.DecodePixelWidth = 280;
                    bitmap.EndInit();
                    border.Child = new Image
                    {
                        Source = bitmap,
                        Stretch = Stretch.UniformToFill
                    };
                }
                catch { }
            }

            Grid.SetRow(border, 0);

            // Any type other than "VOD" gets the blue colour and the series label, but only "VOD"
            // and "SERIES" react to clicks below.
            var typeColor = item.Type == "VOD" ? "#E91E63" : "#2196F3";
            var typeText = item.Type == "VOD" ? App.GetResourceString("str_movies") : App.GetResourceString("str_series");
            
            var typeLabel = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(typeColor)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(6, 6, 0, 0)
            };
            typeLabel.Child = new TextBlock
            {
                Text = typeText,
                Foreground = Brushes.White,
                FontSize = 10,
                FontWeight = FontWeights.Bold
            };
            Grid.SetRow(typeLabel, 0);

            var titleBlock = new TextBlock
            {
                Text = item.Name,
                Foreground = Brushes.White,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                ToolTip = item.Name
            };
            Grid.SetRow(titleBlock, 1);

            // Children in the same grid cell draw in insertion order, so the badge is added after
            // the poster to sit on top of it.
            card.Children.Add(border);
            card.Children.Add(typeLabel);
            card.Children.Add(titleBlock);

            // Hover outlines the poster in the same colour as its type badge.
            card.MouseEnter += (s, e) =>
            {
                border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(item.Type == "VOD" ? "#E91E63" : "#2196F3"));
            };

            card.MouseLeave += (s, e) =>
            {
                border.BorderBrush = Brushes.Transparent;
            };

            card.MouseLeftButtonUp += (s, e) =>
            {
                if (item.Type == "VOD")
                {
                    // Only the fields the search result carries are filled; the detail page
                    // receives this partial stream.
                    var vod = new VodStream
                    {
                        StreamId = item.Id,
                        Name = item.Name,
                        StreamIcon = item.Image,
                        CategoryId = item.CategoryId
                    };
                    // NavigationService is null when the page is not hosted in a navigation
                    // container, so the click then does nothing.
                    NavigationService?.Navigate(new MovieDetailView(vod, 0L));
                }
                else if (item.Type == "SERIES")
                {
                    var series = new SeriesStream
                    {
                        SeriesId = item.Id,
                        Name = item.Name,
                        Cover = item.Image,
                        CategoryId = item.CategoryId
                    };
                    NavigationService?.Navigate(new SeriesDetailView(series));
                }
            };

            return card;
        }

        /// <summary>
        /// CanGoBack is checked because GoBack throws when there is no back history.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService != null && NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }
    }
}
