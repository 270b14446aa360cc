/*
 * Runs the app's startup sequence on a WPF page: it checks the device status, checks for updates,
 * then tries to log in with the stored auto-login profile. On a successful login it activates the
 * profile and opens its database. It then either shows cached content counts and refreshes them in
 * the background, or runs a full forced sync while forwarding the sync service's events to the
 * progress display. A device that is not verified goes to the verification page; a failed login, a
 * missing auto-login profile or any exception goes to the login page. UpdateProgress and the three
 * event handlers share the status text and the animated progress bar.
 */
using nordaria.Models;
using nordaria.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace nordaria.Views
{
    /// <summary>
    /// Splash Screen - Auto-login + Data sync
    /// </summary>
    public partial class SplashView : Page
    {
        /// <summary>
        /// Holds the last percentage passed to UpdateProgress.
        /// </summary>
        private int _currentProgress = 0;

        public SplashView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This is an async void handler, so the outer catch handles anything thrown by the device,
        /// update, profile, database or UI steps: it shows the error dialog and goes to the login
        /// page. Login exceptions are caught inside the retry loop instead.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Device check
                var deviceStatus = await DeviceService.CheckStatus();

                // Any status other than the exact, case-sensitive string "verified" goes to
                // verification, and none of the later steps run.
                if (deviceStatus != "verified")
                {
                    NavigationService?.Navigate(new VerificationView());
                    return;
                }

                UpdateProgress(5, App.GetResourceString("str_checking_updates"));

                await UpdateService.Instance.LoadConfigAndCheckUpdateAsync();

                UpdateProgress(10, App.GetResourceString("str_checking_profiles"));

                var profileService = ProfileService.Instance;
                var autoLoginProfile = profileService.GetAutoLoginProfile();

                if (autoLoginProfile != null)
                {
                    UpdateProgress(15, App.GetResourceString("str_auto_logging_in"));

                    LoginResponse? response = null;
                    // With two attempts, the first runs at once. The second waits 1000 ms and
                    // shows a label such as "(2/2)".
                    int maxRetries = 2;
                    const int retryDelayMs = 1000;
                    string? errorMessage = null;

                    for (int attempt = 1; attempt <= maxRetries; attempt++)
                    {
                        try
                        {
                            if (attempt > 1)
                            {
                                UpdateProgress(15, $"{App.GetResourceString("str_auto_logging_in")} ({attempt}/{maxRetries})");
                                await Task.Delay(retryDelayMs);
                            }

                            response = await ApiService.Instance.LoginAsync(
                                autoLoginProfile.ServerUrl,
                                autoLoginProfile.Username,
                                autoLoginProfile.Password
                            );

                            // Only a response whose user info has Auth equal to 1 counts as
                            // success. A null response or another Auth value stores the generic
                            // failure text, and an exception stores its own message, so
                            // errorMessage always describes the last attempt.
                            if (response != null && response.UserInfo != null && response.UserInfo.Auth == 1)
                            {
                                break;
                            }
                            else
                            {
                                errorMessage = App.GetResourceString("str_login_failed");
                            }
                        }
                        catch (Exception ex)
                        {
                            errorMessage = ex.Message;
                        }
                    }

                    // The loop ends either by break or by running out of attempts, so the result
                    // of the last attempt is tested again here.
                    if (response != null && response.UserInfo != null && response.UserInfo.Auth == 1)
                    {
                        // The profile is made active before its database is initialized, and the
                        // updated profile is saved afterwards.
                        profileService.SetActiveProfile(autoLoginProfile.Id);
                        await DatabaseService.Instance.InitializeForProfileAsync(autoLoginProfile.Id);

                        autoLoginProfile.LastLogin = DateTime.Now;
                        // ExpDate is read as Unix seconds. For example, "86400" becomes one day
                        // after the epoch, as a UTC-based DateTime. An empty or non-numeric value
                        // leaves the stored expiration unchanged. An out-of-range number throws
                        // into the outer catch.
                        if (!string.IsNullOrEmpty(response.UserInfo.ExpDate) &&
                            long.TryParse(response.UserInfo.ExpDate, out long expTimestamp))
                        {
                            autoLoginProfile.ExpirationDate = DateTimeOffset.FromUnixTimeSeconds(expTimestamp).DateTime;
                        }
                        profileService.UpdateProfile(autoLoginProfile);

                        bool hasCachedData = await DatabaseService.Instance.HasCachedDataAsync();

                        // With cached data, the dashboard opens after a short pause. A non-forced
                        // sync runs in the background, and its exceptions are discarded so they
                        // never reach the UI.
                        if (hasCachedData)
                        {
                            UpdateProgress(100, App.GetResourceString("str_ready"));
                            await ShowStats();
                            await Task.Delay(800);

                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await DataSyncService.Instance.SyncAllDataAsync(forceRefresh: false);
                                }
                                catch (Exception) { }
                            });
                        }
                        else
                        {
                            // Without cached data, the page waits for a full forced sync and shows
                            // its progress through the subscribed handlers.
                            UpdateProgress(20, App.GetResourceString("str_syncing_data"));

                            DataSyncService.Instance.StatusChanged += OnStatusChanged;
                            DataSyncService.Instance.ProgressChanged += OnProgressChanged;
                            DataSyncService.Instance.DetailStatusChanged += OnDetailStatusChanged;

                            bool syncSuccess;
                            try
                            {
                                // Task.Run starts the sync off the UI thread, so the handlers may
                                // be raised from other threads; this is why each one dispatches to
                                // the UI.
                                syncSuccess = await Task.Run(() =>
                                    DataSyncService.Instance.SyncAllDataAsync(forceRefresh: true)
                                );
                            }
                            finally
                            {
                                // DataSyncService is a shared instance. Without unsubscribing, also
                                // when the sync throws, it would keep this page alive and keep
                                // calling these handlers during later syncs.
                                DataSyncService.Instance.StatusChanged -= OnStatusChanged;
                                DataSyncService.Instance.ProgressChanged -= OnProgressChanged;
                                DataSyncService.Instance.DetailStatusChanged -= OnDetailStatusChanged;
                            }

                            // A failed sync only skips the stats; the page still navigates to the
                            // dashboard.
                            if (syncSuccess)
                            {
                                await ShowStats();
                                await Task.Delay(1500);
                            }
                        }

                        NavigationService?.Navigate(new DashboardView());
                        return;
                    }

                    // The last error stays visible for two seconds, then control falls through to
                    // the login redirect below.
                    UpdateProgress(100, App.GetResourceString("str_login_failed_retry"));
                    StatusText.Text = errorMessage ?? App.GetResourceString("str_conn_failed_session_expired");
                    await Task.Delay(2000);

                    response = null;
                    errorMessage = null;
                }

                UpdateProgress(100, App.GetResourceString("str_redirecting_to_login"));
                await Task.Delay(500);
                NavigationService?.Navigate(new LoginView());
            }
            catch (Exception ex)
            {
                UpdateProgress(100, App.GetResourceString("str_conn_error"));
                StatusText.Text = ex.Message;

                // Show a styled connection error dialog
                ConnectionErrorDialog.Show(Window.GetWindow(this), ex.Message);

                NavigationService?.Navigate(new LoginView());
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the raising thread until the text is set on the UI thread.
        /// </summary>
        private void OnStatusChanged(string status)
        {
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = status;
            });
        }

        /// <summary>
        /// This passes no status, so UpdateProgress moves the bar and percentage but keeps the
        /// current text.
        /// </summary>
        private void OnProgressChanged(int progress)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateProgress(progress);
            });
        }

        private void OnDetailStatusChanged(string detail)
        {
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = detail;
            });
        }

        /// <summary>
        /// A null or empty status leaves the text as it is. Missing elements are skipped, and any
        /// error is swallowed so that progress updates never interrupt startup.
        /// </summary>
        private void UpdateProgress(int percentage, string? status = null)
        {
            try
            {
                _currentProgress = percentage;

                if (ProgressText != null)
                {
                    ProgressText.Text = $"{percentage}%";
                }

                if (!string.IsNullOrEmpty(status) && StatusText != null)
                {
                    StatusText.Text = status;
                }

                if (ProgressBar != null)
                {
                    double containerWidth = 350;
                    // The width scales linearly to a fixed 350 pixels. For example, 20 percent
                    // gives 0.2 × 350 = 70. Values are not clamped, so anything over 100 gives a
                    // bar wider than 350.
                    double newWidth = (percentage / 100.0) * containerWidth;

                    // Reading Width returns the currently animated value, so a new call starts
                    // from wherever an earlier animation has reached and does not jump.
                    DoubleAnimation widthAnimation = new DoubleAnimation
                    {
                        From = ProgressBar.Width,
                        To = newWidth,
                        Duration = TimeSpan.FromMilliseconds(300),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };

                    ProgressBar.BeginAnimation(FrameworkElement.WidthProperty, widthAnimation);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// This fetches the three content counts and formats them with group separators; for
        /// example, 12345 becomes "12,345" under an English culture. If anything fails, the error
        /// is swallowed and the stats panel is not made visible.
        /// </summary>
        private async Task ShowStats()
        {
            try
            {
                var (live, vod, series) = await DataSyncService.Instance.GetContentCountsAsync();

                LiveCountText.Text = live.ToString("N0");
                VodCountText.Text = vod.ToString("N0");
                SeriesCountText.Text = series.ToString("N0");

                StatsPanel.Visibility = Visibility.Visible;
            }
            catch
            {
            }
        }
    }
}
