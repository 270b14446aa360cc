/*
 * A settings page that fills its controls from the shared configuration singleton when it is
 * built. It writes them back and saves only when Save is pressed; Cancel just navigates back and
 * leaves the settings object as loaded. Radio buttons map to fixed values and combo items carry
 * codes in their Tag, while Tab_Click shows one panel at a time. Separate handlers change the
 * parental PIN, run a network speed test off the UI thread while streaming progress text, and
 * delete local data files before restarting the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using nordaria.Services;

namespace nordaria.Views
{
    public partial class SettingsView : Page
    {
        public SettingsView()
        {
            // InitTimeCombos must run before LoadSettings, because the load selects hour and
            // minute items by their string, and those items must already exist for the selection
            // to take effect.
            InitializeComponent();
            InitTimeCombos();
            LoadSettings();
        }

        private void InitTimeCombos()
        {
            // Items are zero-padded strings "00" to "23" and "00" to "59", so they match
            // t.Hours.ToString("D2") on load and can be joined straight into "HH:mm" on save.
            for (int i = 0; i < 24; i++) UpdateHourCombo.Items.Add(i.ToString("D2"));
            for (int i = 0; i < 60; i++) UpdateMinuteCombo.Items.Add(i.ToString("D2"));
        }

        /// <summary>
        /// Reads settings into controls without changing them; a stored value that matches no
        /// choice falls back to a default choice instead of leaving a control unset.
        /// </summary>
        private void LoadSettings()
        {
            var s = ConfigService.Instance.Settings;
            // Only "m3u8" selects index 1; any other value, including null, shows index 0, which
            // SaveSettings stores back as "ts".
            FormatCombo.SelectedIndex = (s.StreamFormat == "m3u8") ? 1 : 0;
            TimeCombo.SelectedIndex = s.Is24HourFormat ? 1 : 0;

            // Language
            LanguageCombo.Items.Clear();
            // The language list is rebuilt on each load, with the code in Tag and the display name
            // in Content; if the saved code matches no entry, the first one is selected so the
            // combo is not left empty.
            var langs = LocalizationService.GetAvailableLanguages();
            foreach (var lang in langs)
            {
                var item = new ComboBoxItem { Content = lang.Value, Tag = lang.Key };
                LanguageCombo.Items.Add(item);
                if (lang.Key == s.Language)
                    LanguageCombo.SelectedItem = item;
            }
            if (LanguageCombo.SelectedItem == null && LanguageCombo.Items.Count > 0)
                LanguageCombo.SelectedIndex = 0;

            AutoUpdateCheck.IsChecked = s.AutoUpdateEnabled;
            // Example: "07:30" parses to 7 hours and 30 minutes, selecting "07" and "30". An
            // unparseable value selects index 4 ("04") and "00", the same 04:00 that SaveSettings
            // uses when nothing is selected.
            if (TimeSpan.TryParse(s.AutoUpdateTime, out var t))
            {
                UpdateHourCombo.SelectedItem = t.Hours.ToString("D2");
                UpdateMinuteCombo.SelectedItem = t.Minutes.ToString("D2");
            }
            else
            {
                UpdateHourCombo.SelectedIndex = 4;
                UpdateMinuteCombo.SelectedIndex = 0;
            }

            var pset = ConfigService.Instance.GetCurrentParentalSettings();
            // A non-empty PIN labels the button as change; null or empty labels it as setup.
            if (!string.IsNullOrEmpty(pset.ParentalPin))
            {
                BtnChangePin.Content = App.GetResourceString("str_change_pin");
            }
            else
            {
                BtnChangePin.Content = App.GetResourceString("str_setup_pin");
            }

            // Only the listed values map to their buttons. Any other value, say 1500, checks the
            // 3000 button, so the next save replaces it with 3000.
            switch (s.VlcNetworkCaching)
            {
                case 300: Buffer300.IsChecked = true; break;
                case 1000: Buffer1000.IsChecked = true; break;
                case 2000: Buffer2000.IsChecked = true; break;
                case 5000: Buffer5000.IsChecked = true; break;
                default: Buffer3000.IsChecked = true; break;
            }

            // Any unlisted ratio, including "Default", checks Best Fit, which SaveSettings writes
            // as "Default".
            switch (s.VlcAspectRatio)
            {
                case "16:9": Zoom169.IsChecked = true; break;
                case "4:3": Zoom43.IsChecked = true; break;
                case "Fill": ZoomFill.IsChecked = true; break;
                default: ZoomBestFit.IsChecked = true; break;
            }

            if (s.VlcSubtitlesEnabled) SubYes.IsChecked = true; else SubNo.IsChecked = true;

            // Volumes other than 60, 70, 80 or 90 show as 100 and are saved as 100.
            switch (s.VlcDefaultVolume)
            {
                case 60: Vol60.IsChecked = true; break;
                case 70: Vol70.IsChecked = true; break;
                case 80: Vol80.IsChecked = true; break;
                case 90: Vol90.IsChecked = true; break;
                default: Vol100.IsChecked = true; break;
            }

            if (s.VlcHardwareDecoding) HwYes.IsChecked = true; else HwNo.IsChecked = true;

            if (s.AutoSelectAudioSubtitleEnabled) AutoTrackYes.IsChecked = true; else AutoTrackNo.IsChecked = true;

            // The first item whose Tag text equals the saved code is selected; if none matches,
            // index 0 is used.
            foreach (ComboBoxItem item in PreferredAudioCombo.Items)
            {
                if (item.Tag?.ToString() == s.PreferredAudioLanguage)
                {
                    PreferredAudioCombo.SelectedItem = item;
                    break;
                }
            }
            if (PreferredAudioCombo.SelectedItem == null) PreferredAudioCombo.SelectedIndex = 0;

            foreach (ComboBoxItem item in PreferredSubtitleCombo.Items)
            {
                if (item.Tag?.ToString() == s.PreferredSubtitleLanguage)
                {
                    PreferredSubtitleCombo.SelectedItem = item;
                    break;
                }
            }
            if (PreferredSubtitleCombo.SelectedItem == null) PreferredSubtitleCombo.SelectedIndex = 0;

            foreach (ComboBoxItem item in EpgTimeshiftCombo.Items)
            {
                // The integer offset is compared as text, so a stored -2 matches an item tagged
                // "-2".
                if (item.Tag?.ToString() == s.EpgTimeshift.ToString())
                {
                    EpgTimeshiftCombo.SelectedItem = item;
                    break;
                }
            }
            if (EpgTimeshiftCombo.SelectedItem == null) EpgTimeshiftCombo.SelectedIndex = 12;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
            // NavigationService is null when the page is not hosted in a navigation container;
            // settings are then saved but nothing navigates.
            NavigationService?.GoBack();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.GoBack();
        }

        /// <summary>
        /// Mutates the shared settings object in place and persists it once at the end, so nothing
        /// is written to disk until every field has been copied.
        /// </summary>
        private void SaveSettings()
        {
            var s = ConfigService.Instance.Settings;
            s.StreamFormat = (FormatCombo.SelectedIndex == 1) ? "m3u8" : "ts";
            s.Is24HourFormat = TimeCombo.SelectedIndex == 1;
            if (LanguageCombo.SelectedItem is ComboBoxItem selLang && selLang.Tag != null)
            {
                string langCode = selLang.Tag.ToString()!;
                // App.SetLanguage runs only when the code actually changes, so saving with the
                // same language does not re-apply it.
                if (s.Language != langCode)
                {
                    s.Language = langCode;
                    App.SetLanguage(langCode);
                }
            }
            s.AutoUpdateEnabled = AutoUpdateCheck.IsChecked == true;
            // Example: hour "21" and minute "05" give "21:05"; a missing selection falls back to
            // "04" or "00".
            string hh = UpdateHourCombo.SelectedItem?.ToString() ?? "04";
            string mm = UpdateMinuteCombo.SelectedItem?.ToString() ?? "00";
            s.AutoUpdateTime = $"{hh}:{mm}";
            // Buttons are tested in order and the first checked one wins; if none is checked, 3000
            // is stored, matching the load default.
            if (Buffer300.IsChecked == true) s.VlcNetworkCaching = 300;
            else if (Buffer1000.IsChecked == true) s.VlcNetworkCaching = 1000;
            else if (Buffer2000.IsChecked == true) s.VlcNetworkCaching = 2000;
            else if (Buffer5000.IsChecked == true) s.VlcNetworkCaching = 5000;
            else s.VlcNetworkCaching = 3000;

            if (Zoom169.IsChecked == true) s.VlcAspectRatio = "16:9";
            else if (Zoom43.IsChecked == true) s.VlcAspectRatio = "4:3";
            else if (ZoomFill.IsChecked == true) s.VlcAspectRatio = "Fill";
            else s.VlcAspectRatio = "Default";

            s.VlcSubtitlesEnabled = SubYes.IsChecked == true;

            if (Vol60.IsChecked == true) s.VlcDefaultVolume = 60;
            else if (Vol70.IsChecked == true) s.VlcDefaultVolume = 70;
            else if (Vol80.IsChecked == true) s.VlcDefaultVolume = 80;
            else if (Vol90.IsChecked == true) s.VlcDefaultVolume = 90;
            else s.VlcDefaultVolume = 100;

            s.VlcHardwareDecoding = HwYes.IsChecked == true;
            // HardwareAcceleration is copied from the same choice, so both flags agree after every
            // save.
            s.HardwareAcceleration = s.VlcHardwareDecoding;

            s.AutoSelectAudioSubtitleEnabled = AutoTrackYes.IsChecked == true;
            // The preference is overwritten only when the selected item has a Tag; otherwise the
            // previous value is kept.
            if (PreferredAudioCombo.SelectedItem is ComboBoxItem selAudio && selAudio.Tag != null)
                s.PreferredAudioLanguage = selAudio.Tag.ToString()!;

            if (PreferredSubtitleCombo.SelectedItem is ComboBoxItem selSub && selSub.Tag != null)
                s.PreferredSubtitleLanguage = selSub.Tag.ToString()!;

            if (EpgTimeshiftCombo.SelectedItem is ComboBoxItem selEpg && selEpg.Tag != null)
            {
                // EpgTimeshiftUserSet becomes true only when the tag parses as an integer; a
                // non-numeric tag leaves both fields unchanged.
                if (int.TryParse(selEpg.Tag.ToString(), out int epgOffset))
                {
                    s.EpgTimeshift = epgOffset;
                    s.EpgTimeshiftUserSet = true;
                }
            }

            ConfigService.Instance.Save();
        }

        private void HiddenContent_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new HiddenContentSettingsView());
        }

        private void Tab_Click(object sender, RoutedEventArgs e)
        {
            // Hides all six panels, then shows the one whose field name equals the button's Tag.
            // Each panel is null-checked, so a call made before a panel field is assigned skips
            // that panel instead of throwing. A tag matching no case leaves every panel hidden.
            if (sender is RadioButton rb && rb.Tag is string panelName)
            {
                if (AppearancePanel != null) AppearancePanel.Visibility = Visibility.Collapsed;
                if (PlayerPanel != null) PlayerPanel.Visibility = Visibility.Collapsed;
                if (ContentPanel != null) ContentPanel.Visibility = Visibility.Collapsed;
                if (UpdatesPanel != null) UpdatesPanel.Visibility = Visibility.Collapsed;
                if (NetworkPanel != null) NetworkPanel.Visibility = Visibility.Collapsed;
                if (AudioSubtitlePanel != null) AudioSubtitlePanel.Visibility = Visibility.Collapsed;

                switch (panelName)
                {
                    case "AppearancePanel": if (AppearancePanel != null) AppearancePanel.Visibility = Visibility.Visible; break;
                    case "PlayerPanel": if (PlayerPanel != null) PlayerPanel.Visibility = Visibility.Visible; break;
                    case "ContentPanel": if (ContentPanel != null) ContentPanel.Visibility = Visibility.Visible; break;
                    case "UpdatesPanel": if (UpdatesPanel != null) UpdatesPanel.Visibility = Visibility.Visible; break;
                    case "NetworkPanel": if (NetworkPanel != null) NetworkPanel.Visibility = Visibility.Visible; break;
                    case "AudioSubtitlePanel": if (AudioSubtitlePanel != null) AudioSubtitlePanel.Visibility = Visibility.Visible; break;
                }
            }
        }

        private void BtnChangePin_Click(object sender, RoutedEventArgs e)
        {
            var pset = ConfigService.Instance.GetCurrentParentalSettings();
            string current = pset.ParentalPin;
            string? newPin;
            // The dialog receives the current PIN; only a confirmed, non-empty new PIN is stored
            // and saved, while cancelling or entering nothing keeps the old PIN and the button
            // label.
            bool ok = PinEntryDialog.ShowDialog(Window.GetWindow(this), out newPin, current, true) == true;
            if (ok && !string.IsNullOrEmpty(newPin))
            {
                pset.ParentalPin = newPin;
                ConfigService.Instance.Save();
                ModernDialog.ShowMessage(App.GetResourceString("str_pin_setup_success"), App.GetResourceString("str_info"), Window.GetWindow(this));
                BtnChangePin.Content = App.GetResourceString("str_change_pin");
            }
        }

        private async void BtnSpeedTest_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled during the run so a second click cannot start an overlapping
            // test; the result fields are reset to "-".
            BtnSpeedTest.IsEnabled = false;
            BtnSpeedTest.Content = App.GetResourceString("str_test_running");
            BtnSpeedTest.Background = (Brush)new BrushConverter().ConvertFrom("#444");

            TxtDownload.Text = "-";
            TxtUpload.Text = "-";
            TxtPing.Text = "-";
            TxtJitter.Text = "-";
            TxtStatus.Text = App.GetResourceString("str_connecting_servers");

            Action<string>? progressHandler = null;
            try
            {
                var service = SpeedTestService.Instance;

                // Progress may be raised from the worker thread, so the handler marshals the text
                // update onto the UI thread through Dispatcher.Invoke.
                progressHandler = (msg) => Dispatcher.Invoke(() => TxtStatus.Text = msg);
                service.OnProgress += progressHandler;

                // Task.Run keeps the test off the UI thread, and the await resumes on the UI
                // context, so the result fields below are set directly.
                var result = await Task.Run(() => service.RunTestAsync());

                TxtDownload.Text = result.DownloadSpeed.ToString("0.0");
                TxtUpload.Text = result.UploadSpeed.ToString("0.0");
                // A negative ping, for example -1, shows the error string instead of the number.
                TxtPing.Text = (result.Ping >= 0) ? result.Ping.ToString() : App.GetResourceString("str_error");
                TxtJitter.Text = result.Jitter.ToString();
                TxtStatus.Text = App.GetResourceString("str_test_complete");
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"{App.GetResourceString("str_error")}: {ex.Message}";
            }
            finally
            {
                BtnSpeedTest.IsEnabled = true;
                BtnSpeedTest.Content = App.GetResourceString("str_restart_test");
                BtnSpeedTest.Background = (Brush)new BrushConverter().ConvertFrom("#d41f38");
                // The same delegate instance that was subscribed is removed, so repeated runs do
                // not stack handlers on the singleton service.
                SpeedTestService.Instance.OnProgress -= progressHandler;
            }
        }

        private async void ResetApp_Click(object sender, RoutedEventArgs e)
        {
            // On confirmation, the database, settings file and data folder are deleted, a new
            // instance is started, and this one shuts down. Any exception shows an error and the
            // app keeps running, and files deleted before the failure stay deleted.
            var result = ModernDialog.ShowQuestion(
                App.GetResourceString("str_reset_confirm_msg"),
                App.GetResourceString("str_reset_confirm_title"),
                Window.GetWindow(this));

            if (result)
            {
                try
                {
                    // The connection is closed first because the database file is deleted next,
                    // and deletion fails while a connection holds it open.
                    await DatabaseService.Instance.CloseConnectionAsync();

                    string localDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string settingsPath = Path.Combine(localDir, "drarodor_settings.json");
                    if (File.Exists(settingsPath)) File.Delete(settingsPath);

                    string dbPath = Path.Combine(localDir, "drarodor.db3");
                    if (File.Exists(dbPath)) File.Delete(dbPath);

                    string dataDir = Path.Combine(localDir, "DRARODOR");
                    // The data folder is deleted recursively, including everything inside it.
                    if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true);

                    var exePath = Environment.ProcessPath;
                    // ProcessPath can be null; in that case no new instance starts and the app
                    // only shuts down.
                    if (exePath != null) Process.Start(exePath);
                    Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    ModernDialog.ShowError($"{App.GetResourceString("str_reset_error")} {ex.Message}", App.GetResourceString("str_error"), Window.GetWindow(this));
                }
            }
        }
    }
}
