/*
 * Shows the single announcement held in the remote config, or an empty state when there is none,
 * and re-fetches that config when Refresh is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using nordaria.Services;

namespace nordaria.Views
{
    public partial class AnnouncementsView : Page
    {
        public AnnouncementsView()
        {
            InitializeComponent();
            // Runs on every Loaded, so returning to the page redraws from the current config.
            Loaded += AnnouncementsView_Loaded;
        }

        private void AnnouncementsView_Loaded(object sender, RoutedEventArgs e)
        {
            LoadAnnouncement();
        }

        private void LoadAnnouncement()
        {
            var cfg = ConfigManager.RemoteConfig;
            // The content panel needs a non-empty message; a missing title falls back to the
            // generic heading.
            if (cfg != null && !string.IsNullOrEmpty(cfg.AnnouncementMsg))
            {
                TitleText.Text = cfg.AnnouncementTitle ?? App.GetResourceString("str_announcements");
                MessageText.Text = cfg.AnnouncementMsg;
                // Shows the time of display, not a time taken from the announcement.
                DateText.Text = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                ContentPanel.Visibility = Visibility.Visible;
                EmptyPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                ContentPanel.Visibility = Visibility.Collapsed;
                EmptyPanel.Visibility = Visibility.Visible;
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reloads the remote config before redrawing; on any failure the previous display
                // stays as it was.
                await UpdateService.Instance.LoadConfigAndCheckUpdateAsync();
                LoadAnnouncement();
            }
            catch { }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.GoBack();
        }
    }
}
