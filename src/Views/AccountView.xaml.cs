/*
 * Fills the account page when it loads. Each field prefers the active profile's value, falls back
 * to the panel's user_info from the last login, and shows "-" when neither has one. The
 * subscription button appears only when the remote config has a link. Clicking it opens that link
 * with the system's default handler and reports a failure in a dialog.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using nordaria.Services;

namespace nordaria.Views
{
    /// <summary>
    /// The active profile and the panel's user_info from its last login.
    /// </summary>
    public partial class AccountView : Page
    {
        public AccountView() { InitializeComponent(); }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var profile = ProfileService.Instance.ActiveProfile;
            var user = ApiService.Instance.CurrentUser;

            ProfileNameText.Text = profile?.Name ?? "-";
            UsernameText.Text = profile?.Username ?? user?.Username ?? "-";
            // Only the exact text "Active" counts as active; any other status, or no user at all,
            // shows inactive.
            StatusText.Text = App.GetResourceString(user?.Status == "Active" ? "str_active" : "str_inactive");
            // exp_date is Unix seconds; the panel sends none for an account without an end.
            ExpiryText.Text = long.TryParse(user?.ExpDate, out long exp)
                ? DateTimeOffset.FromUnixTimeSeconds(exp).LocalDateTime.ToString("dd MMM yyyy")
                : App.GetResourceString("str_unlimited");
            MaxConnectionsText.Text = user?.MaxConnections ?? "-";
            ActiveConnectionsText.Text = user?.ActiveCons ?? "-";
            ServerText.Text = profile?.ServerUrl ?? user?.LoginUrl ?? "-";
            // No sync yet shows "-"; otherwise the time is formatted with the current culture's
            // month names.
            LastSyncText.Text = ProfileService.Instance.Data.LastDataSync?.ToString("dd MMM yyyy HH:mm") ?? "-";

            ExtendButton.Visibility = string.IsNullOrWhiteSpace(ConfigManager.RemoteConfig?.ExtendSubscriptionUrl) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Extend_Click(object sender, RoutedEventArgs e)
        {
            var url = ConfigManager.RemoteConfig?.ExtendSubscriptionUrl;
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                // UseShellExecute passes the address to the shell, which opens it in the default
                // browser or app.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError(App.GetResourceString("str_link_open_error") + " " + ex.Message, App.GetResourceString("str_error"), Window.GetWindow(this));
            }
        }

        /// <summary>
        /// NavigationService is null when the page is not hosted in a frame, and then nothing
        /// happens.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e) => NavigationService?.GoBack();
    }
}
