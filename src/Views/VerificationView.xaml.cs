/*
 * Shows this device's code and polls DeviceService every five seconds until the device is
 * verified, then moves to SplashView. Each result sets the localized status text and its color.
 * The timer starts when the page loads and stops either on verification or when the page unloads.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using nordaria.Services;

namespace nordaria.Views
{
    public partial class VerificationView : Page
    {
        private DispatcherTimer _timer;

        public VerificationView()
        {
            InitializeComponent();
            // A six-character code is split in the middle for readability, e.g. "ABC123" becomes
            // "ABC 123". Codes of any other length are shown unchanged.
            CodeText.Text = FormatCode(DeviceService.GetDeviceCode());
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateLanguage();
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(5);
            _timer.Tick += async (s, args) => await CheckStatus();
            _timer.Start();
            // Checks once right away so the user need not wait five seconds for the first tick.
            await CheckStatus();
        }

        private void UpdateLanguage()
        {
            TitleText.Text = App.GetResourceString("str_device_verification_title");
            DescText1.Text = App.GetResourceString("str_device_not_verified");
            DescText2.Text = App.GetResourceString("str_provide_code");
            StatusLabel.Text = App.GetResourceString("str_status_label");
            ExitButton.Content = App.GetResourceString("str_btn_exit");
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_timer != null)
            {
                _timer.Stop();
                // Clearing the field makes the later _timer?.Stop() in CheckStatus a no-op once
                // the page is gone.
                _timer = null;
            }
        }

        private async void Timer_Tick(object sender, EventArgs e)
        {
            await CheckStatus();
        }

        private async Task CheckStatus()
        {
            try
            {
                // Shown before every request, so it briefly replaces the previous result on each
                // poll.
                StatusText.Text = App.GetResourceString("str_status_checking");
                string res = await DeviceService.CheckStatus();
                
                if (res == "verified")
                {
                    StatusText.Text = App.GetResourceString("str_status_verified");
                    // Stopping before navigating keeps further ticks from polling and navigating
                    // again from a page that is leaving.
                    _timer?.Stop();
                    NavigationService?.Navigate(new SplashView());
                }
                else if (res == "blocked")
                {
                    StatusText.Text = App.GetResourceString("str_status_blocked");
                    StatusText.Foreground = Brushes.Red;
                }
                else if (res.StartsWith("error"))
                {
                    // Any result that begins with "error" is treated as a connection problem.
                    StatusText.Text = App.GetResourceString("str_status_connection_error");
                    StatusText.Foreground = Brushes.Red;
                }
                else
                {
                    // Any other result, including unexpected strings, counts as still waiting.
                    StatusText.Text = App.GetResourceString("str_status_waiting");
                    StatusText.Foreground = Brushes.Orange;
                }
            }
            catch
            {
                // Exceptions show the same message as error results but keep the current text
                // color.
                StatusText.Text = App.GetResourceString("str_status_connection_error");
            }
        }

        private string FormatCode(string code)
        {
            if (code.Length == 6)
            {
                return code.Substring(0, 3) + " " + code.Substring(3, 3);
            }
            return code;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
