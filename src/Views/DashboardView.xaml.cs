/*
 * Code-behind for the home page: it shows profile and subscription data, a ticking clock, recently
 * watched movies and series, a VPN button with a server list, a debounced global search overlay,
 * social links and EPG load progress, and it navigates to the other pages. Page_Loaded attaches
 * handlers to VpnService, DataSyncService and the main window, and DashboardView_Unloaded detaches
 * them, so each visit holds one subscription of each. Service events are pushed through
 * Dispatcher.Invoke before they touch controls. Search runs from GlobalSearchBox_TextChanged
 * through a 300 ms debounce timer into PerformSearch and ends in
 * GlobalSearchResultsList_SelectionChanged. A static flag shows the expiry popup once per process
 * until Logout_Click resets it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using nordaria.Models;
using nordaria.Services;

namespace nordaria.Views
{
    public partial class DashboardView : Page
    {
        /// <summary>
        /// Clock timer created once in the constructor; Page_Loaded starts it and
        /// DashboardView_Unloaded and Logout_Click stop it, so it only ticks while the page is
        /// shown.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Static, so it is shared by every DashboardView instance: after the popup has opened
        /// once, later visits to the page skip it until Logout_Click sets this back to false.
        /// </summary>
        private static bool _hasShownExpirationWarning = false;
        /// <summary>
        /// The clock is started here, before Loaded, so the time and date texts are filled even
        /// before the page is first shown.
        /// </summary>
        public DashboardView()
        {
            InitializeComponent();
            StartClock();
            this.Unloaded += DashboardView_Unloaded;
        }

        private void DashboardView_Unloaded(object sender, RoutedEventArgs e)
        {
            // The handlers on longer-lived objects are detached and the clock stops, so a page left
            // behind is not kept alive; Page_Loaded attaches them again and restarts the clock.
            DataSyncService.Instance.DetailStatusChanged -= OnEpgDetailStatusChanged;
            // Each removal here mirrors a subscription made in Page_Loaded; removing a handler
            // that is not attached does nothing, so this is harmless after a partial load.
            VpnService.Instance.PropertyChanged -= VpnService_PropertyChanged;
            // The main window is taken from Application.Current here because the page may already
            // be detached from its window when Unloaded fires.
            if (Application.Current.MainWindow is MainWindow mainWin)
            {
                mainWin.StateChanged -= Window_StateChanged;
                mainWin.OnGlobalEscapePressed -= MainWindow_OnGlobalEscapePressed;
            }
            _timer?.Stop();
        }
        
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Every back entry is removed, so the dashboard becomes the root of the journal and
            // Back cannot return to the login or loading page that led here.
            while (NavigationService?.CanGoBack == true)
            {
                NavigationService.RemoveBackEntry();
            }
            // Restarts the clock after a previous Unloaded stopped it; on the first load the timer
            // is already running and Start has no further effect.
            _timer?.Start();

            // Önce çık, sonra abone ol (çift aboneliği önler)
            VpnService.Instance.PropertyChanged -= VpnService_PropertyChanged;
            // The remove-then-add pair keeps one handler attached even when Loaded fires again for
            // the same instance, which would otherwise call UpdateVpnUI twice per change.
            VpnService.Instance.PropertyChanged += VpnService_PropertyChanged;

            // Force initial UI update
            // Eğer Template henüz yüklenmediyse burası hata verebilir, Loaded içinde olduğu için genelde sorun yok
            // VPN butonunun template'ine erişmek için
            BtnVpn.ApplyTemplate();
            // UpdateVpnUI looks up named parts inside the button template and returns early if
            // they are missing, which is why ApplyTemplate is forced just before this call.
            UpdateVpnUI(); // Parametresiz çağırıyoruz ki servisten okusun
            
            // Unsubscribe first to avoid duplicates
            DataSyncService.Instance.DetailStatusChanged -= OnEpgDetailStatusChanged;
            DataSyncService.Instance.DetailStatusChanged += OnEpgDetailStatusChanged;

            // These calls read the services synchronously; only LoadRecentlyWatched is awaited, so
            // the window-state and Escape hooks below are attached after the history query
            // finishes.
            LoadUserInfo();
            CheckExpiration();
            UpdateSocialButtonsVisibility();
            await LoadRecentlyWatched();

            // Pencere state değişikliklerini dinle
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.StateChanged -= Window_StateChanged;
                // Same remove-then-add pairing as for the services; the margin is then set from
                // the current state so a page loaded into a maximized window is right from the
                // start.
                window.StateChanged += Window_StateChanged;
                
                // İlk açılışta da kontrol et
                UpdateLayoutMargin(window.WindowState);

                // Global ESC hook'unu bağla
                if (window is MainWindow mainWin)
                {
                    mainWin.OnGlobalEscapePressed -= MainWindow_OnGlobalEscapePressed;
                    mainWin.OnGlobalEscapePressed += MainWindow_OnGlobalEscapePressed;
                }
            }
        }

        /// <summary>
        /// Raised by MainWindow for an Escape press; Dispatcher.Invoke runs the body on the UI
        /// thread whatever thread the event comes from.
        /// </summary>
        private void MainWindow_OnGlobalEscapePressed()
        {
            Dispatcher.Invoke(() =>
            {
                // The press is only consumed when the search overlay was open: the overlay is
                // closed and the window's EscapeHandledByView flag set; otherwise the flag is left
                // untouched.
                if (GlobalSearchOverlay.Visibility == Visibility.Visible)
                {
                    CloseSearch_Click(null, null);
                    
                    if (Window.GetWindow(this) is MainWindow win)
                    {
                        win.EscapeHandledByView = true;
                    }
                }
            });
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (sender is Window window)
            {
                // Only the window's state is passed on; the margin depends on nothing else.
                UpdateLayoutMargin(window.WindowState);
            }
        }

        private void UpdateLayoutMargin(WindowState windowState)
        {
            if (windowState == WindowState.Maximized)
            {
                // Tam ekranda sağ buton görünmüyordu, sağ ve alttan payı artırdık
                MainLayoutGrid.Margin = new Thickness(40, 40, 40, 60);
            }
            else
            {
                // Example: Maximized gives left 40, top 40, right 40, bottom 60; Normal or
                // Minimized gives 40 on every side.
                MainLayoutGrid.Margin = new Thickness(40);
            }
        }

        /// <summary>
        /// Fills the user name, initial, expiry date and last sync time. With no active profile,
        /// name and expiry keep their current text and only the sync time can change.
        /// </summary>
        private void LoadUserInfo()
        {
            var profile = ProfileService.Instance;
            var activeProfile = profile.ActiveProfile;
            var userInfo = ApiService.Instance.CurrentUser;

            if (activeProfile != null)
            {
                UserNameText.Text = activeProfile.Name;
                // Initial is the first character upper-cased, e.g. "maria" gives "M"; an empty
                // name shows "U".
                UserInitial.Text = activeProfile.Name.Length > 0 ? activeProfile.Name[0].ToString().ToUpper() : "U";
                
                // Use profile exp date, fallback to UserInfo if missing
                if (activeProfile.ExpirationDate.HasValue)
                {
                    ExpirationText.Text = activeProfile.ExpirationDate.Value.ToString("dd MMM yyyy");
                }
                else if (userInfo != null && !string.IsNullOrEmpty(userInfo.ExpDate))
                {
                    // ExpDate is parsed as Unix seconds. If it is not a number, the account is
                    // shown as unlimited; if ExpDate is empty, ExpirationText is left unchanged.
                    if (long.TryParse(userInfo.ExpDate, out long exp))
                    {
                        // FromUnixTimeSeconds gives a UTC offset, and .DateTime takes its clock
                        // time without converting to local time.
                        DateTime expDate = DateTimeOffset.FromUnixTimeSeconds(exp).DateTime;
                        ExpirationText.Text = expDate.ToString("dd MMM yyyy");
                    }
                    else
                    {
                        ExpirationText.Text = App.GetResourceString("str_unlimited");
                    }
                }
            }
            
            // Last Sync Formatting
            if (profile.Data.LastDataSync.HasValue)
            {
                // Refresh_Click writes LastDataSync and calls this method again, so the text
                // follows each manual update; with no sync recorded the text is not touched.
                LastSyncText.Text = profile.Data.LastDataSync.Value.ToString("dd MMM yyyy HH:mm");
            }
        }

        /// <summary>
        /// Decides the alert icon and the one-time popup from the time left on the account. Only
        /// ApiService.CurrentUser.ExpDate is read here, not the profile's ExpirationDate used in
        /// LoadUserInfo.
        /// </summary>
        private void CheckExpiration()
        {
            var userInfo = ApiService.Instance.CurrentUser;
            if (userInfo != null && !string.IsNullOrEmpty(userInfo.ExpDate))
            {
                if (long.TryParse(userInfo.ExpDate, out long exp))
                {
                    DateTime expDate = DateTimeOffset.FromUnixTimeSeconds(exp).DateTime;
                    // TotalDays is fractional, e.g. 36 hours left gives 1.5.
                    TimeSpan diff = expDate - DateTime.Now;
                    
                    // Trial is recognised only by the exact string "1"; any other value takes the
                    // regular-member thresholds.
                    bool isTrial = userInfo.IsTrial == "1";
                    
                    // 1. Hesap ikonu paneli her zaman 5 gün ve altı kaldığında görünsün
                    if (diff.TotalDays <= 0)
                    {
                        AccountAlertBorder.Visibility = Visibility.Collapsed; // Süre bitince (buna kod 0 veya expiry geldiği için LoginView dönüyor zaten ama emniyet)
                        // Already expired (zero or fewer days): the icon is hidden and the popup
                        // is never considered.
                        return;
                    }

                    bool showIcon = false; 
                    bool showPopup = false;

                    // Trial thresholds: 0.5 days left shows both icon and popup, 1.5 days shows
                    // neither. Regular thresholds: 3.5 days shows the icon only, 1.5 days shows
                    // both, 6 days shows neither.
                    if (isTrial)
                    {
                        // Deneme Sürümü: 1 gün ve altı
                        if (diff.TotalDays <= 1)
                        {
                            showIcon = true;
                            showPopup = true;
                        }
                    }
                    else
                    {
                        // Normal Üyelik: 5 gün ve altı Uyarı İkonu
                        if (diff.TotalDays <= 5) { showIcon = true; }
                        
                        // 2 gün ve altı Popup
                        if (diff.TotalDays <= 2) { showPopup = true; }
                    }

                    AccountAlertBorder.Visibility = showIcon ? Visibility.Visible : Visibility.Collapsed;

                    // The static flag is set before scheduling, so a second load in the same
                    // process does not queue another popup.
                    if (showPopup && !_hasShownExpirationWarning)
                    {
                         _hasShownExpirationWarning = true;
                         // BeginInvoke at Loaded priority waits until layout has run; the popup is
                         // then opened and the shake starts 100 ms later, once the popup content
                         // exists to animate.
                         Dispatcher.BeginInvoke(new Action(async () =>
                         {
                             ExpirationWarningPopup.IsOpen = true;
                             await Task.Delay(100); // Render bekle
                             ShakePopup(); // Sallama Animasyonu
                         }), DispatcherPriority.Loaded);
                    }
                }
            }
        }

        private void ShakePopup()
        {
            try 
            {
                // Popup içindeki Border'a eriş
                // Popup.Child pratikte Border'dır (XAML'de Border"u child olarak verdim)
                if (ExpirationWarningPopup.Child is Border popupContent)
                {
                    // A new TranslateTransform replaces any previous RenderTransform on the border
                    // each time, so repeated shakes start from offset 0.
                    var transform = new TranslateTransform();
                    popupContent.RenderTransform = transform;

                    // Sallama Animasyonu: Soldan Sağa Zigzag
                    var shake = new DoubleAnimationUsingKeyFrames();
                    // Keyframes move X to -10, 10, -10, 10, then -5, 5 and back to 0, one step
                    // every 50 ms, for 350 ms in all; the final 0 leaves the border in its resting
                    // place.
                    shake.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0))));
                    shake.KeyFrames.Add(new LinearDoubleKeyFrame(-10, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(50))));
                    shake.KeyFrames.Add(new LinearDoubleKeyFrame(10, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100))));
                    shake.KeyFrames.Add(new LinearDoubleKeyFrame(-10, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
                    shake.KeyFrames.Add(new LinearDoubleKeyFrame(10, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
                    shake.KeyFrames.Add(new LinearDoubleKeyFrame(-5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(250))));
                    shake.KeyFrames.Add(new LinearDoubleKeyFrame(5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))));
                    shake.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(350))));

                    // The empty catch below means a failed animation only skips the shake; the
                    // popup stays open.
                    transform.BeginAnimation(TranslateTransform.XProperty, shake);
                }
            }
            catch {}
        }

        private void PopupExtend_Click(object sender, RoutedEventArgs e)
        {
             // Hemen kapat
             ExpirationWarningPopup.IsOpen = false;
             
             // Remote config'den uzatma linki al
             var config = ConfigManager.RemoteConfig;
             // With a remote URL set, the shell opens it (UseShellExecute hands it to the default
             // handler); otherwise the Account page is shown instead.
             if (!string.IsNullOrWhiteSpace(config?.ExtendSubscriptionUrl))
             {
                 try
                 {
                     var psi = new ProcessStartInfo
                     {
                         FileName = config.ExtendSubscriptionUrl,
                         UseShellExecute = true
                     };
                     Process.Start(psi);
                 }
                 catch (Exception ex)
                 {
                     // Start failures are reported in a dialog with the exception message appended
                     // to the localized text.
                     ModernDialog.ShowError(App.GetResourceString("str_link_open_error") + " " + ex.Message, App.GetResourceString("str_error"), Window.GetWindow(this));
                 }
             }
             else
             {
                 // Fallback: Hesabım sayfasına git
                 NavigationService?.Navigate(new AccountView());
             }
        }

        /// <summary>
        /// Ticks every second on the UI thread. The first call fills the clock at once, before the
        /// first tick. Leaving the page stops the timer, and coming back starts it again.
        /// </summary>
        private void StartClock()
        {
            // The interval is one second and the text is rebuilt in full on each tick, so the
            // displayed minute changes within a second of the real one.
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += (s, e) => UpdateDateDisplay();
            _timer.Start();
            // Called directly once so the texts are not blank during the first second.
            UpdateDateDisplay();
        }

        private void UpdateDateDisplay()
        {
            var settings = ConfigService.Instance.Settings;
            var currentCulture = LocalizationService.GetCurrentCulture();
            
            // Missing settings fall back to the 12-hour pattern. Example at 14:05: "HH:mm" gives
            // "14:05", "hh:mm tt" gives "02:05" followed by the culture's PM designator.
            string timeFormat = settings != null && settings.Is24HourFormat ? "HH:mm" : "hh:mm tt";
            TimeText.Text = DateTime.Now.ToString(timeFormat, currentCulture);
            // The date uses the full month name of the current culture, e.g. "07 March 2025" under
            // an English culture.
            DateText.Text = DateTime.Now.ToString("dd MMMM yyyy", currentCulture);
        }

        /// <summary>
        /// Each tile click creates a fresh page instance; NavigationService is null-checked because
        /// the page may not be hosted in a frame.
        /// </summary>
        private void LiveTV_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new LiveTVView(null, null));
        private void Movies_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new MoviesView());
        private void Series_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new SeriesView());
        private void TVGuide_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new TVGuideView(null));
        private void CatchUp_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new CatchupView());
        private void Account_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new AccountView());
        private void Settings_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new SettingsView());
        
        /// <summary>
        /// The same button opens and closes the popup. Servers are fetched only while the list is
        /// empty, so a failed fetch leaves it empty and the next open tries again.
        /// </summary>
        private async void Vpn_Click(object sender, RoutedEventArgs e)
        {
            // Popup toggles
            if (VpnPopup.IsOpen) 
            {
                VpnPopup.IsOpen = false;
                return;
            }

            VpnPopup.IsOpen = true;
            
            // Eğer liste boşsa yükle
            if (VpnList.Items.Count == 0)
            {
                try 
                {
                    TxtVpnMsg.Text = App.GetResourceString("str_vpn_loading_servers");
                    // While the request runs the message shows the loading text; the list is bound
                    // before the connected flags are set.
                    var servers = await ApiService.Instance.GetVpnListAsync();
                    VpnList.ItemsSource = servers;
                    
                    // Mevcut bağlantı durumunu işaretle
                    var current = VpnService.Instance.CurrentServer;
                    if(current != null) 
                    {
                         // The server whose Id matches VpnService.CurrentServer is flagged
                         // connected; Ids are compared, not object references, since the list is
                         // new objects from the API.
                         foreach(var s in servers) 
                         {
                             if(s.Id == current.Id) s.IsConnected = true; // Visual hint
                         }
                    }
                    
                    VpnList.ItemsSource = servers; // Refresh
                    // An empty server list shows the no-servers text instead of the selection
                    // hint.
                    TxtVpnMsg.Text = servers.Count > 0 ? App.GetResourceString("str_vpn_select_to_connect") : App.GetResourceString("str_vpn_no_servers");
                }
                catch (Exception ex)
                {
                    // Errors show the raw exception message behind a fixed "Error: " prefix, not a
                    // localized string.
                    TxtVpnMsg.Text = "Error: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Selection works as a one-shot click: it is cleared at once, which raises this handler
        /// again with no item and falls through the type check.
        /// </summary>
        private async void VpnList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (VpnList.SelectedItem is VpnServer server)
            {
                VpnList.SelectedItem = null; // Reset selection
                VpnPopup.IsOpen = false; // Close popup
                
                // Choosing the server already connected only closes the popup; any other server is
                // passed to Connect, and the button updates through VpnService_PropertyChanged
                // rather than from here.
                if (VpnService.Instance.IsConnected && VpnService.Instance.CurrentServer?.Id == server.Id)
                {
                    return;
                }

                await VpnService.Instance.Connect(server);
            }
        }

        private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            // The popup closes right away; the button state follows when the service raises its
            // property changes.
            VpnService.Instance.Disconnect();
            VpnPopup.IsOpen = false;
        }
        private void VpnService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Status and IsConnected changes redraw the button; other property names are
            // ignored.
            Dispatcher.Invoke(() => 
            {
                if (e.PropertyName == "Status" || e.PropertyName == "IsConnected")
                {
                    UpdateVpnUI();
                }
            });
        }

        // VPN UI Durum Güncelleme (Overload yerine default parametre yerine Service kullanıyoruz)
        private void UpdateVpnUI(string status = null) 
        {
             // The controls live inside BtnVpn's template, so they are found by name at each call;
             // GraphCanvas and border are optional, while the status text and icon are required.
             var txtStatus = BtnVpn.Template?.FindName("TxtVpnStatus", BtnVpn) as TextBlock;
             var icon = BtnVpn.Template?.FindName("VpnIcon", BtnVpn) as System.Windows.Shapes.Path;
             var graphCanvas = BtnVpn.Template?.FindName("GraphCanvas", BtnVpn) as Canvas;
             var borderTemplate = BtnVpn.Template?.FindName("border", BtnVpn) as Border; // Klasik border

             if (txtStatus == null || icon == null) return;

             bool isConn = VpnService.Instance.IsConnected;
             string currentStatus = VpnService.Instance.Status;

             // Translation logic
             string translatedStatus = currentStatus;
             // Known service statuses are mapped to localized texts; any status starting with
             // "Error" gets one generic error text, and any other status is shown as the service
             // sent it.
             if (currentStatus == "Connected") translatedStatus = App.GetResourceString("str_vpn_connected");
             else if (currentStatus == "Disconnected") translatedStatus = App.GetResourceString("str_vpn_disconnected");
             else if (currentStatus == "Connecting...") translatedStatus = App.GetResourceString("str_vpn_connecting");
             else if (currentStatus == "Disconnecting...") translatedStatus = App.GetResourceString("str_vpn_disconnecting");
             else if (currentStatus.StartsWith("Error")) translatedStatus = App.GetResourceString("str_vpn_error");

             txtStatus.Text = translatedStatus;
             
             // Connected: status and icon take the connected brush, the disconnect button and
             // graph appear and the popup message names the current server, or the unknown text if
             // there is none.
             if (isConn) 
             {
                 // CONNECTED STATE
                 txtStatus.Foreground = (Brush)new BrushConverter().ConvertFrom("#2ecc71");
                 BtnDisconnect.Visibility = Visibility.Visible; // Show disconnect option
                 TxtVpnMsg.Text = App.GetResourceString("str_vpn_connected") + ": " + (VpnService.Instance.CurrentServer?.Name ?? App.GetResourceString("str_unknown"));
                 
                 icon.Fill = (Brush)new BrushConverter().ConvertFrom("#2ecc71");
                 
                 if (graphCanvas != null) 
                 {
                     graphCanvas.Visibility = Visibility.Visible;
                 }
                     
                 if (borderTemplate != null) borderTemplate.Background = (Brush)new BrushConverter().ConvertFrom("#112ecc71");
             }
             else
             {
                 // DISCONNECTED STATE
                 // Check error color
                 if (currentStatus.Contains("Error"))
                     txtStatus.Foreground = (Brush)new BrushConverter().ConvertFrom("#e74c3c");
                 else
                     txtStatus.Foreground = (Brush)new BrushConverter().ConvertFrom("#888");
                     
                 BtnDisconnect.Visibility = Visibility.Collapsed;
                 TxtVpnMsg.Text = App.GetResourceString("str_vpn_select_to_connect");
                 
                 icon.Fill = Brushes.White;
                 
                 if (graphCanvas != null) 
                 {
                     graphCanvas.Visibility = Visibility.Collapsed;
                 }
                     
                 if (borderTemplate != null) borderTemplate.Background = (Brush)new BrushConverter().ConvertFrom("#1a1a1a");
             }

             // Listeyi güncelle (Seçili olanı işaretle)
             if (VpnList.ItemsSource is List<VpnServer> servers)
             {
                 var curId = VpnService.Instance.CurrentServer?.Id;
                 foreach (var server in servers)
                 {
                     server.IsConnected = isConn && server.Id == curId;
                 }
                 // Items.Refresh re-reads the items so the item templates show the updated flags.
                 VpnList.Items.Refresh();
             }
        }
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // The overlay opens first and is closed on success and in the catch, so it never stays
            // on screen after an exception.
            UpdateOverlay.Visibility = Visibility.Visible;
            UpdateStatusText.Text = App.GetResourceString("str_loading");
            UpdateProgressText.Text = "0%";
            UpdateProgressBar.Width = 0; // Reset width/animation

            try
            {
                // The bar width is a share of 350 px, e.g. 15% is 52.5 px. Only ClearCacheAsync
                // and SyncAllDataAsync do work; the steps between them change the label and width
                // on short delays.
                double maxWidth = 350;
                UpdateStatusText.Text = App.GetResourceString("str_loading");
                UpdateProgressBar.Width = maxWidth * 0.05;
                UpdateProgressText.Text = "5%";
                await Task.Delay(200);
                
                await DataSyncService.Instance.ClearCacheAsync();
                UpdateStatusText.Text = App.GetResourceString("str_loading");
                UpdateProgressBar.Width = maxWidth * 0.15;
                UpdateProgressText.Text = "15%";
                 await Task.Delay(100);
                
                // Loading steps visually
                UpdateStatusText.Text = App.GetResourceString("str_live_tv") + " " + App.GetResourceString("str_loading");
                UpdateProgressBar.Width = maxWidth * 0.30;
                UpdateProgressText.Text = "30%";
                await Task.Delay(100);
                
                UpdateStatusText.Text = App.GetResourceString("str_movies") + " " + App.GetResourceString("str_loading");
                UpdateProgressBar.Width = maxWidth * 0.55;
                UpdateProgressText.Text = "55%";
                await Task.Delay(100);
                
                UpdateStatusText.Text = App.GetResourceString("str_series") + " " + App.GetResourceString("str_loading");
                UpdateProgressBar.Width = maxWidth * 0.75;
                UpdateProgressText.Text = "75%";
                await Task.Delay(100);

                // ForceRefresh = true ile tüm verileri senkronize et
                await DataSyncService.Instance.SyncAllDataAsync(true, false);
                
                UpdateStatusText.Text = App.GetResourceString("str_ready");
                UpdateProgressBar.Width = maxWidth * 0.95;
                UpdateProgressText.Text = "95%";
                await Task.Delay(200);
                
                // Saved only after the sync finished without an exception, so a failed update
                // keeps the previous last-sync time.
                ProfileService.Instance.Data.LastDataSync = DateTime.Now; // Artık her zaman şimdi
                ProfileService.Instance.Save();
                
                // Update visual
                LoadUserInfo();
                
                UpdateProgressBar.Width = maxWidth;
                UpdateProgressText.Text = "100%";
                UpdateStatusText.Text = App.GetResourceString("str_update_complete");
                await Task.Delay(1000);
                UpdateOverlay.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                UpdateOverlay.Visibility = Visibility.Collapsed;
                // The localized error text is a format string that gets the exception message as
                // its first argument.
                ModernDialog.ShowError(string.Format(App.GetResourceString("str_update_error_desc"), ex.Message), App.GetResourceString("str_error"), Window.GetWindow(this));
            }
        }

        private void Profile_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicking the avatar toggles the profile menu; each menu action closes it before
            // navigating.
            ProfilePopup.IsOpen = !ProfilePopup.IsOpen;
        }

        private void MenuProfile_Click(object sender, RoutedEventArgs e)
        {
            ProfilePopup.IsOpen = false;
            // Goes to LoginView without the profile changes that Logout_Click makes.
            NavigationService?.Navigate(new LoginView());
        }

        private void MenuAnnouncements_Click(object sender, RoutedEventArgs e)
        {
            ProfilePopup.IsOpen = false;
            NavigationService?.Navigate(new AnnouncementsView());
        }

        /// <summary>
        /// Created on the first search text change or actor-mode toggle; each text change restarts
        /// it, so a search runs 300 ms after the last keystroke.
        /// </summary>
        private DispatcherTimer _searchDebounceTimer;

        private void InitializeSearchBehavior()
        {
            // Example: typing "abc" within 300 ms stops and restarts the timer three times and
            // leads to one search, for "abc".
            _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _searchDebounceTimer.Tick += PerformSearch;
        }

        private void GlobalSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows whenever the box is empty, including after CloseSearch_Click
            // clears it.
            GlobalSearchPlaceholder.Visibility = string.IsNullOrEmpty(GlobalSearchBox.Text) 
                ? Visibility.Visible 
                : Visibility.Collapsed;
            
            // Cancel previous delay
            _searchDebounceTimer?.Stop();
            
            // Create the timer on first use
            if (_searchDebounceTimer == null)
            {
                InitializeSearchBehavior();
            }
            
            // Text of only spaces counts as empty: no search is scheduled and the overlay is
            // hidden at once.
            if(GlobalSearchBox.Text.Trim().Length > 0)
            {
                _searchDebounceTimer.Start();
            }
            else
            {
                // Immediately hide overlay if empty
                 GlobalSearchOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private async void PerformSearch(object sender, EventArgs e)
        {
            // Stopping the timer makes each debounce tick run one search; the next keystroke
            // starts it again.
            _searchDebounceTimer.Stop();
            
            string query = GlobalSearchBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(query)) return;
            
            // The overlay opens with both the list and the no-results text hidden while the query
            // runs.
            GlobalSearchOverlay.Visibility = Visibility.Visible;
            NoResultsText.Visibility = Visibility.Collapsed;
            GlobalSearchResultsList.Visibility = Visibility.Collapsed;

            List<SearchResultItem> results;

            if (ActorSearchToggle.IsChecked == true)
            {
                // TMDB Oyuncu Arama
                results = await PerformActorSearchAsync(query);
            }
            else
            {
                // Normal Lokal Arama
                results = await DatabaseService.Instance.SearchGlobalAsync(query);
            }
            // A search overtaken by newer typing leaves the list to the newer one.
            if (query != GlobalSearchBox.Text.Trim()) return;

            // A null or empty result shows the no-results text, which is also what a failed actor
            // search produces.
            if (results != null && results.Count > 0)
            {
                // The flag makes GlobalSearchResultsList_SelectionChanged ignore selection events
                // raised while the source is swapped, so new results do not navigate by
                // themselves.
                _isUpdatingResults = true;
                GlobalSearchResultsList.SelectedIndex = -1;
                // Gruplama için CollectionViewSource güncelle
                var cvs = this.Resources["SearchResultsGrouped"] as CollectionViewSource;
                if (cvs != null)
                {
                    cvs.Source = results;
                }
                else
                {
                    GlobalSearchResultsList.ItemsSource = results;
                }
                _isUpdatingResults = false;
                GlobalSearchResultsList.Visibility = Visibility.Visible;
            }
            else
            {
                NoResultsText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns titles from the local playlist linked to one actor: only the first person TMDB
        /// returns is used, and every miss or exception gives an empty list rather than null.
        /// </summary>
        private async Task<List<SearchResultItem>> PerformActorSearchAsync(string query)
        {
            try 
            {
                // 1. TMDB üzerinden Person bul
                var persons = await TmdbService.Instance.SearchPersonAsync(query);

                if (persons == null || persons.Count == 0)
                {
                    // Bulunamazsa boş liste döndür
                    return new List<SearchResultItem>();
                }

                // En popüler/ilk sonucu al
                var person = persons[0];

                // 2. O oyuncunun filmlerini/dizilerini çek
                var credits = await TmdbService.Instance.GetPersonCreditsAsync(person.Id);

                if (credits == null || credits.Count == 0)
                {
                    return new List<SearchResultItem>();
                }

                // 3. TMDB eşleştirmesi üzerinden bu başlıkları yerel playliste eşle
                return await DatabaseService.Instance.MatchTmdbCreditsWithLocalAsync(credits);
            }
            catch (Exception ex)
            {
                // Hata olursa sessizce algıla veya log at
                Debug.WriteLine($"Actor search error: {ex.Message}");
                return new List<SearchResultItem>();
            }
        }

        /// <summary>
        /// Switching mode updates the placeholder and, if text is present, schedules a new search
        /// through the same debounce timer so the results match the new mode.
        /// </summary>
        private void ActorSearchToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Toggle değiştiğinde placeholder'ı da değiştirelim
            if (ActorSearchToggle.IsChecked == true)
            {
                GlobalSearchPlaceholder.Text = App.GetResourceString("str_search_by_actor");
            }
            else
            {
                // A resource reference is used here, so the default placeholder follows later
                // language changes, unlike the actor text set once.
                GlobalSearchPlaceholder.SetResourceReference(TextBlock.TextProperty, "str_search_placeholder");
            }

            // Eğer arama kutusunda metin varsa yeni moda göre tekrar ara
            if (!string.IsNullOrWhiteSpace(GlobalSearchBox.Text))
            {
                _searchDebounceTimer?.Stop();
                if (_searchDebounceTimer == null)
                {
                    InitializeSearchBehavior();
                }
                _searchDebounceTimer.Start();
            }
        }

        /// <summary>
        /// Clearing the text raises GlobalSearchBox_TextChanged, which also stops any pending
        /// debounce, so a search in flight at closing does not reopen the overlay with a stale
        /// list.
        /// </summary>
        private void CloseSearch_Click(object sender, RoutedEventArgs e)
        {
            GlobalSearchOverlay.Visibility = Visibility.Collapsed;
            GlobalSearchBox.Text = "";
            GlobalSearchResultsList.SelectedItem = null;
        }

        /// <summary>
        /// Set around programmatic changes to the results list so its SelectionChanged handler does
        /// not treat them as a user's choice.
        /// </summary>
        private bool _isUpdatingResults = false;

        private void GlobalSearchResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingResults) return;

            // Type decides the target page; CATCHUP and LIVE use a stream id, VOD, MOVIE and
            // GOLABAL_MOVIE open movie detail, SERIES opens series detail. Any other type only
            // closes the overlay.
            if (GlobalSearchResultsList.SelectedItem is SearchResultItem item)
            {
                if (item.Type == "CATCHUP")
                {
                    var stream = new LiveStream { StreamId = item.Id, Name = item.Name, StreamIcon = item.Image, CategoryId = item.CategoryId, TvArchive = item.TvArchive };
                    NavigationService?.Navigate(new CatchupView(stream));
                }
                else if (item.Type == "LIVE")
                {
                    NavigationService?.Navigate(new LiveTVView(item.Id, item.CategoryId));
                }
                else if (item.Type == "VOD" || item.Type == "MOVIE" || item.Type == "GOLABAL_MOVIE")
                {
                    var vod = new VodStream { StreamId = item.Id, Name = item.Name, StreamIcon = item.Image, CategoryId = item.CategoryId };
                    NavigationService?.Navigate(new MovieDetailView(vod));
                }
                else if (item.Type == "SERIES")
                {
                    var series = new SeriesStream { SeriesId = item.Id, Name = item.Name, Cover = item.Image, CategoryId = item.CategoryId };
                    NavigationService?.Navigate(new SeriesDetailView(series));
                }

                // Hide overlay
                GlobalSearchOverlay.Visibility = Visibility.Collapsed;
                // The selection is cleared under the guard so the same result can be picked again
                // later without this handler acting on the reset.
                GlobalSearchBox.Text = "";
                _isUpdatingResults = true;
                GlobalSearchResultsList.SelectedItem = null;
                _isUpdatingResults = false;
            }
        }

        // Dışarı tıklanınca kapat (Arka planda)
        private void GlobalSearchOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 1. Safety Check
            if (GlobalSearchResultsBorder == null) return;

            // 2. Get accurate original source
            var source = e.OriginalSource as DependencyObject;
            // OriginalSource is the deepest element hit, so a click on any child of the results
            // box counts as inside.
            if (source == null) return;

            // 3. Check if the original source is within the results border
            if (!IsDescendant(source, GlobalSearchResultsBorder))
            {
                // Clicked outside results box
                CloseSearch_Click(null, null);
            }
        }

        /// <summary>
        /// Walks up the visual tree from child; returns true when parent is child itself or one of
        /// its ancestors, false once the root is passed.
        /// </summary>
        private static bool IsDescendant(DependencyObject child, DependencyObject parent)
        {
            var current = child;
            while (current != null)
            {
                if (current == parent) return true;
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            ProfilePopup.IsOpen = false;
             if (ModernDialog.ShowQuestion(
                 App.GetResourceString("str_logout_confirm"), 
                 App.GetResourceString("str_logout"), 
                 Window.GetWindow(this)))
             {
                 // Logout turns off AutoLogin on the active profile and clears ActiveProfileId
                 // before saving, so the next start does not sign in again by itself.
                 var prof = ProfileService.Instance.ActiveProfile;
                 if (prof != null)
                 {
                     prof.AutoLogin = false;
                     ProfileService.Instance.UpdateProfile(prof);
                 }
                 // ActiveProfileId null yaparak başlatıcıya kendisini sormasını söyle
                 ProfileService.Instance.Data.ActiveProfileId = null;
                 
                 ProfileService.Instance.Save();
                 
                 _timer?.Stop();
                 // Resetting the static flag lets the expiry popup appear again for the next
                 // sign-in in the same process.
                 _hasShownExpirationWarning = false;
                 // Back and Escape must not return to the signed-out dashboard, so the back stack
                 // is emptied once the login page has loaded, as Page_Loaded does here.
                 var nav = NavigationService;
                 // NavigationService is kept in a local because it may be null for this page once
                 // the navigation has moved on.
                 if (nav == null) return;
                 LoadCompletedEventHandler? clearBackStack = null;
                 clearBackStack = (s, args) =>
                 {
                     // The handler removes itself first, so it runs for this one navigation only.
                     nav.LoadCompleted -= clearBackStack;
                     while (nav.CanGoBack) nav.RemoveBackEntry();
                 };
                 nav.LoadCompleted += clearBackStack;
                 nav.Navigate(new LoginView());
             }
        }
        /// <summary>
        /// Fills the recently watched strip from the history tables; any exception while reading
        /// hides the whole section.
        /// </summary>
        private async Task LoadRecentlyWatched()
        {
            try
            {
                 // Sadece Film ve Dizi göster
                 var movies = await DatabaseService.Instance.GetHistoryAsync("movie");
                 var seriesRaw = await DatabaseService.Instance.GetHistoryAsync("series");

                 // Group series by SeriesId to avoid showing multiple episodes
                 var groupedSeries = seriesRaw
                     .GroupBy(s => string.IsNullOrEmpty(s.SeriesId) ? s.StreamId : s.SeriesId)
                     .Select(g => g.OrderByDescending(x => x.LastWatched).First())
                     .ToList();
                 
                 // Up to 5 items of movies and series together, newest first, leaving out those of
                 // restricted categories as the lists do.
                 var mixed = movies.Concat(groupedSeries)
                                   .Where(x => !SecurityService.IsCategoryRestricted(x.CategoryId))
                                   .OrderByDescending(x => x.LastWatched)
                                   .Take(5)
                                   .ToList();
                 
                 if (mixed.Count > 0)
                 {
                     RecentlyWatchedSection.Visibility = Visibility.Visible;
                     var viewModels = new List<RecentlyWatchedViewModel>();
                     
                     foreach (var item in mixed)
                     {
                         try
                         {
                             // Calc Progress
                             int percent = 0;
                             // Progress is Position as a share of Duration, truncated, e.g. 1800
                             // of 3600 gives 50; a duration of zero or less leaves 0 to avoid
                             // dividing by zero.
                             if (item.Duration > 0)
                                percent = (int)((double)item.Position / item.Duration * 100);

                             viewModels.Add(new RecentlyWatchedViewModel
                             {
                                 Type = item.Type,
                                 Id = item.StreamId,
                                 SeriesId = item.SeriesId,
                                 Name = item.Name,
                                 Image = item.Image,
                                 ProgressPercent = percent,
                                 Position = item.Position
                             });
                         }
                         catch {}
                     }
                     
                     // Items that fail to convert are skipped by the inner catch, so the list can
                     // hold fewer items than were read.
                     RecentlyWatchedList.ItemsSource = viewModels;
                 }
                 else
                 {
                     RecentlyWatchedSection.Visibility = Visibility.Collapsed;
                 }
            }
            catch
            {
                 RecentlyWatchedSection.Visibility = Visibility.Collapsed;
            }
        }

        private void RecentlyWatchedList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RecentlyWatchedList.SelectedItem is RecentlyWatchedViewModel item)
            {
                try
                {
                    // Movies open at the saved position. Series open with the saved position and
                    // the episode's stream id; when the entry has no SeriesId, the episode id is
                    // used as the series id too.
                    if (item.Type == "movie")
                    {
                         var vod = new VodStream { StreamId = item.Id, Name = item.Name, StreamIcon = item.Image };
                         NavigationService.Navigate(new MovieDetailView(vod, item.Position));
                    }
                    else if (item.Type == "series")
                    {
                         // Dizi ID'si yoksa bölüm ID'sini kullan
                         string seriesId = item.SeriesId;
                         if (string.IsNullOrEmpty(seriesId)) seriesId = item.Id;

                         var series = new SeriesStream { SeriesId = seriesId, Name = item.Name, Cover = item.Image };
                         NavigationService.Navigate(new SeriesDetailView(series, item.Position, item.Id));
                    }
                }
                catch { /* Navigasyon hatalarını görmezden gel */ }
                
                // Clearing the selection lets the same entry be clicked again; the
                // SelectionChanged this raises carries no item and does nothing.
                RecentlyWatchedList.SelectedItem = null;
            }
        }
        
        private async void ClearDashboardHistory_Click(object sender, RoutedEventArgs e)
        {
            if (ModernDialog.ShowQuestion(
                App.GetResourceString("str_clear_history_confirm"), 
                App.GetResourceString("str_confirm"), 
                Window.GetWindow(this)))
            {
                // The strip is reloaded after clearing, which hides the section once no history is
                // left.
                await DatabaseService.Instance.ClearHistoryAsync();
                await LoadRecentlyWatched();
            }
        }
        
        private void Social_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag picks the URL; an unknown tag leaves the URL empty and leads to the
            // link-not-defined error. A missing remote config is replaced by an empty
            // RemoteConfig.
            if (sender is Button btn && btn.Tag is string type)
            {
                string? url = "";
                var config = ConfigManager.RemoteConfig ?? new RemoteConfig();
                switch (type)
                {
                    case "whatsapp": url = config.WhatsappUrl; break;
                    case "telegram": url = config.TelegramUrl; break;
                    case "apk": url = config.ApkUrl; break;
                    case "website": url = config.WebsiteUrl; break;
                }
                
                if (!string.IsNullOrEmpty(url))
                {
                    try
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = url,
                            UseShellExecute = true
                        };
                        Process.Start(psi);
                    }
                    catch (Exception ex)
                    {
                        ModernDialog.ShowError(App.GetResourceString("str_link_open_error") + " " + ex.Message, App.GetResourceString("str_error"), Window.GetWindow(this));
                    }
                }
                else
                {
                    ModernDialog.ShowError(App.GetResourceString("str_link_not_defined"), App.GetResourceString("str_error"), Window.GetWindow(this));
                }
            }
        }

        private void UpdateSocialButtonsVisibility()
        {
             var config = ConfigManager.RemoteConfig;
             // With no remote config the buttons keep the visibility set in the XAML; otherwise
             // each shows only when its URL has text.
             if (config == null) return;

             BtnWhatsapp.Visibility = string.IsNullOrWhiteSpace(config.WhatsappUrl) ? Visibility.Collapsed : Visibility.Visible;
             BtnTelegram.Visibility = string.IsNullOrWhiteSpace(config.TelegramUrl) ? Visibility.Collapsed : Visibility.Visible;
             BtnApk.Visibility = string.IsNullOrWhiteSpace(config.ApkUrl) ? Visibility.Collapsed : Visibility.Visible;
             BtnWebsite.Visibility = string.IsNullOrWhiteSpace(config.WebsiteUrl) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Set once the EPG is reported done; after that, later EPG progress messages no longer
        /// show the bar on this page instance.
        /// </summary>
        private bool _epgFirstLoadDone = false;

        private void OnEpgDetailStatusChanged(string detail)
        {
             Dispatcher.Invoke(() =>
             {
                 // The done check comes first because "EPG_DONE" also starts with "EPG" and would
                 // otherwise be read as a progress message. A message containing "kayıt" is
                 // treated as done as well.
                 if (detail == "EPG_DONE" || (detail != null && detail.Contains("kayıt")))
                 {
                     _epgFirstLoadDone = true;
                     EpgProgressBar.Width = 140;
                     EpgSubtitle.Text = (string)FindResource("str_epg");
                     EpgProgressContainer.Visibility = Visibility.Collapsed;
                 }
                 else if (detail != null && detail.StartsWith("EPG"))
                 {
                     if (_epgFirstLoadDone) return; // İlk sefer işlendiyse bekleme

                     EpgProgressContainer.Visibility = Visibility.Visible;
                     
                     try 
                     {
                         // Format: "EPG: 5/10 (50%)"
                         
                         int colonIndex = detail.IndexOf(':');
                         // Trace for "EPG: 5/10 (50%)": the colon is at 3 and the slash at 6, so
                         // current is "5"; the next space is at 9, so total is "10".
                         int slashIndex = detail.IndexOf('/');
                          
                         if (slashIndex > 0 && colonIndex >= 0)
                         {
                             string currStr = detail.Substring(colonIndex + 1, slashIndex - colonIndex - 1).Trim();
                             
                             int endIndex = detail.IndexOfAny(new[]{' ', '('}, slashIndex + 1);
                             string totalStr = endIndex > 0 ? detail.Substring(slashIndex + 1, endIndex - slashIndex - 1).Trim() : detail.Substring(slashIndex+1).Trim();
                             
                             // A total of zero or an unparsable number leaves the bar as it was.
                             // For 5 of 10 the percentage is 50 and the bar animates over 200 ms
                             // to 70 of its 140 px.
                             if(int.TryParse(currStr, out int curr) && int.TryParse(totalStr, out int total) && total > 0)
                             {
                                 int pct = (int)((double)curr / total * 100);
                                 EpgSubtitle.Text = $"EPG: {pct}%";
                                 
                                 var anim = new DoubleAnimation(140.0 * pct / 100.0, TimeSpan.FromMilliseconds(200)) 
                                 { 
                                     EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } 
                                 };
                                 
                                 EpgProgressBar.BeginAnimation(WidthProperty, anim);
                             }
                         }
                     } catch {}
                 }
             });
        }
    }
}
