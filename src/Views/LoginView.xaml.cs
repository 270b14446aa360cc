using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using nordaria.Services;

namespace nordaria.Views
{
    /// <summary>
    /// Profile list and form, and sign-in with the chosen profile (the same steps as SplashView's
    /// auto-login, plus making the profile the active one).
    /// </summary>
    public partial class LoginView : Page
    {
        // The profile being edited; null while the form adds a new one.
        private UserProfile? _editing;

        public LoginView() { InitializeComponent(); }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SignupButton.Visibility = string.IsNullOrWhiteSpace(ConfigManager.RemoteConfig?.SignupUrl) ? Visibility.Collapsed : Visibility.Visible;
            ServerBox.ItemsSource = ConfigManager.GetServers();
            LoadProfiles();
            if (!ProfileService.Instance.HasProfiles) ShowForm(null);
        }

        private void LoadProfiles()
        {
            var profiles = ProfileService.Instance.Data.Profiles;
            ProfileList.ItemsSource = profiles.ToList();
            ProfileList.SelectedItem = ProfileService.Instance.ActiveProfile ?? profiles.FirstOrDefault();
        }

        private void ShowForm(UserProfile? profile)
        {
            _editing = profile;
            FormTitle.Text = App.GetResourceString(profile == null ? "str_add_new_profile" : "str_edit_profile");
            ProfileNameBox.Text = profile?.Name ?? "";
            ServerBox.Text = profile?.ServerUrl ?? ConfigManager.GetServers().FirstOrDefault() ?? "";
            UsernameBox.Text = profile?.Username ?? "";
            PasswordBox.Password = profile?.Password ?? "";
            AutoLoginBox.IsChecked = profile?.AutoLogin ?? false;
            ProfilesPanel.Visibility = Visibility.Collapsed;
            FormPanel.Visibility = Visibility.Visible;
        }

        private void ShowProfiles()
        {
            FormPanel.Visibility = Visibility.Collapsed;
            BusyPanel.Visibility = Visibility.Collapsed;
            ProfilesPanel.Visibility = Visibility.Visible;
        }

        private void AddProfile_Click(object sender, RoutedEventArgs e) => ShowForm(null);

        private void EditProfile_Click(object sender, RoutedEventArgs e)
        {
            if (ProfileList.SelectedItem is UserProfile profile) ShowForm(profile);
        }

        private void BackToProfiles_Click(object sender, RoutedEventArgs e) => ShowProfiles();

        private void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            string name = ProfileNameBox.Text.Trim();
            string? error = null;
            if (name.Length == 0) error = "str_enter_profile_name";
            else if (UsernameBox.Text.Trim().Length == 0) error = "str_enter_username";
            else if (PasswordBox.Password.Length == 0) error = "str_enter_password";
            else if (ProfileService.Instance.Data.Profiles.Any(p => p != _editing && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                error = "str_profile_name_exists";
            if (error != null)
            {
                ModernDialog.ShowError(App.GetResourceString(error), App.GetResourceString("str_error"), Window.GetWindow(this));
                return;
            }

            var profile = _editing ?? new UserProfile();
            profile.Name = name;
            profile.ServerUrl = ServerBox.Text.Trim();
            profile.Username = UsernameBox.Text.Trim();
            profile.Password = PasswordBox.Password;
            profile.AutoLogin = AutoLoginBox.IsChecked == true;
            if (_editing == null) ProfileService.Instance.AddProfile(profile);
            else ProfileService.Instance.UpdateProfile(profile);

            LoadProfiles();
            ProfileList.SelectedItem = profile;
            ShowProfiles();
        }

        private void DeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            if (ProfileList.SelectedItem is not UserProfile profile) return;
            var owner = Window.GetWindow(this);
            if (!ModernDialog.ShowQuestion(string.Format(App.GetResourceString("str_delete_profile_confirm"), profile.Name), App.GetResourceString("str_delete_profile"), owner))
                return;
            ProfileService.Instance.RemoveProfile(profile.Id);
            LoadProfiles();
            ModernDialog.ShowMessage(string.Format(App.GetResourceString("str_profile_deleted"), profile.Name), App.GetResourceString("str_info"), owner);
            if (!ProfileService.Instance.HasProfiles) ShowForm(null);
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            if (ProfileList.SelectedItem is not UserProfile profile) return;

            ProfilesPanel.Visibility = Visibility.Collapsed;
            BusyPanel.Visibility = Visibility.Visible;
            SyncProgress.IsIndeterminate = true;
            BusyText.Text = App.GetResourceString("str_connecting");

            try
            {
                var response = await ApiService.Instance.LoginAsync(profile.ServerUrl, profile.Username, profile.Password);
                if (response?.UserInfo?.Auth != 1)
                {
                    ShowProfiles();
                    ModernDialog.ShowError(App.GetResourceString("str_login_failed"), App.GetResourceString("str_error"), Window.GetWindow(this));
                    return;
                }

                // A sync of another profile must not keep writing while this one takes over.
                if (DataSyncService.Instance.IsSyncing && ProfileService.Instance.Data.ActiveProfileId != profile.Id)
                    DataSyncService.Instance.StopSync();

                profile.LastLogin = DateTime.Now;
                if (long.TryParse(response.UserInfo.ExpDate, out long expTimestamp))
                {
                    profile.ExpirationDate = DateTimeOffset.FromUnixTimeSeconds(expTimestamp).DateTime;
                }
                ProfileService.Instance.UpdateProfile(profile);
                ProfileService.Instance.SetActiveProfile(profile.Id);

                await DatabaseService.Instance.InitializeForProfileAsync(profile.Id);

                if (!await DatabaseService.Instance.HasCachedDataAsync())
                {
                    SyncProgress.IsIndeterminate = false;
                    SyncProgress.Value = 0;
                    BusyText.Text = App.GetResourceString("str_syncing_data");

                    var sync = DataSyncService.Instance;
                    sync.StatusChanged += OnStatusChanged;
                    sync.ProgressChanged += OnProgressChanged;
                    string syncError = App.GetResourceString("str_sync_failed");
                    bool syncSuccess = false;
                    try
                    {
                        syncSuccess = await Task.Run(() => sync.SyncAllDataAsync(forceRefresh: true));
                    }
                    catch (Exception ex)
                    {
                        syncError += "\n" + ex.Message;
                    }
                    finally
                    {
                        sync.StatusChanged -= OnStatusChanged;
                        sync.ProgressChanged -= OnProgressChanged;
                    }

                    // As in SplashView, the dashboard opens even after a failed first sync.
                    if (!syncSuccess)
                    {
                        ModernDialog.ShowError(syncError, App.GetResourceString("str_error"), Window.GetWindow(this));
                    }
                }
                else
                {
                    // As in SplashView, the cached catalogue opens at once and the refresh (the daily
                    // guide, the lists after 24 hours) runs in the background; its failure is not shown.
                    _ = Task.Run(async () =>
                    {
                        try { await DataSyncService.Instance.SyncAllDataAsync(forceRefresh: false); }
                        catch (Exception) { }
                    });
                }

                NavigationService?.Navigate(new DashboardView());
            }
            catch (Exception ex)
            {
                ShowProfiles();
                ModernDialog.ShowError(ex.Message, App.GetResourceString("str_error"), Window.GetWindow(this));
            }
        }

        // DataSyncService raises these on the dispatcher.
        private void OnStatusChanged(string status) => BusyText.Text = status;

        private void OnProgressChanged(int progress) => SyncProgress.Value = progress;

        private void Signup_Click(object sender, RoutedEventArgs e)
        {
            var url = ConfigManager.RemoteConfig?.SignupUrl;
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError(App.GetResourceString("str_link_open_error") + " " + ex.Message, App.GetResourceString("str_error"), Window.GetWindow(this));
            }
        }
    }
}
