/*
 * Collects a PIN of at least four characters in one of three modes chosen at construction:
 * checking it against a known PIN, setting a first PIN, or changing a PIN after the current one is
 * re-entered. Callers use a static ShowDialog overload, which blocks until the window closes and
 * then reads Success, EnteredPin and, optionally, PinReset. In check mode a forgot-PIN panel lets
 * the master PIN from ConfigService clear and save the stored parental PIN, closing with Success
 * and PinReset set and EnteredPin empty.
 */
using System.Windows;
using Microsoft.Win32;
using System.Windows.Input;
using nordaria.Services;

namespace nordaria.Views
{
    /// <summary>
    /// Frameless PIN entry dialog for parental control.
    /// </summary>
    public partial class PinEntryDialog : Window
    {
        /// <summary>
        /// The PIN the entry must match; in setup mode a non-empty value means an existing PIN is
        /// being changed and must be re-entered first.
        /// </summary>
        private string _correctPin;
        private bool _isSetup;

        /// <summary>
        /// Set true only after validation passes or the master reset succeeds; every other way of
        /// closing leaves it false.
        /// </summary>
        public bool Success { get; private set; } = false;
        public string EnteredPin { get; private set; } = "";

        /// <summary>
        /// True only when the master PIN cleared the stored parental PIN.
        /// </summary>
        public bool PinReset { get; private set; } = false;

        /// <summary>
        /// isSetup with an empty correctPin sets a first PIN, isSetup with a PIN shows the
        /// current-PIN field, and isSetup false shows the forgot-PIN button.
        /// </summary>
        public PinEntryDialog(string correctPin = "", bool isSetup = false)
        {
            InitializeComponent();
            _correctPin = correctPin;
            _isSetup = isSetup;

            if (_isSetup)
            {
                HeaderText.Text = App.GetResourceString("str_setup_pin");
                if (!string.IsNullOrEmpty(_correctPin))
                {
                    // Changing existing PIN: show current pin + new pin, localized labels
                    CurrentPinArea.Visibility = Visibility.Visible;
                    PinLabelText.Text = App.GetResourceString("str_new_pin");
                    PinLabelText.Visibility = Visibility.Visible;
                    MessageText.Visibility = Visibility.Collapsed;
                    CurrentPinBox.Focus();
                }
                else
                {
                    MessageText.Text = App.GetResourceString("str_setup_pin_desc");
                    PinBox.Focus();
                }
            }
            else
            {
                ForgotPinButton.Visibility = Visibility.Visible;
                PinBox.Focus();
            }
        }

        /// <summary>
        /// The result comes from Success rather than the window's DialogResult, so it is never
        /// null.
        /// </summary>
        public static bool? ShowDialog(Window owner, out string pin,
            string correctPin = "", bool isSetup = false)
        {
            var dialog = new PinEntryDialog(correctPin, isSetup);
            dialog.Owner = owner;
            dialog.ShowDialog();

            pin = dialog.EnteredPin;
            return dialog.Success;
        }

        /// <summary>
        /// A reset also returns true with an empty pin, so pinWasReset tells a reset apart from a
        /// newly entered PIN.
        /// </summary>
        public static bool? ShowDialog(Window owner, out string pin, out bool pinWasReset,
            string correctPin = "", bool isSetup = false)
        {
            var dialog = new PinEntryDialog(correctPin, isSetup);
            dialog.Owner = owner;
            dialog.ShowDialog();

            pin = dialog.EnteredPin;
            pinWasReset = dialog.PinReset;
            return dialog.Success;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            ValidateAndClose();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Success = false;
            Close();
        }

        /// <summary>
        /// Enter submits and Escape cancels, matching the OK and Cancel buttons.
        /// </summary>
        private void PinBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ValidateAndClose();
            }
            else if (e.Key == Key.Escape)
            {
                Success = false;
                Close();
            }
        }

        /// <summary>
        /// Each click toggles the master PIN panel and resizes the window to fit it.
        /// </summary>
        private void ForgotPin_Click(object sender, RoutedEventArgs e)
        {
			if (MasterPinArea.Visibility == Visibility.Visible)
			{
				MasterPinArea.Visibility = Visibility.Collapsed;
				this.Height = 500; // Resize back down
			}
			else
			{
				MasterPinArea.Visibility = Visibility.Visible;
				this.Height = 620; // Expand to fit the master PIN area
				MasterPinBox.Focus();
			}
		}

        private void BtnResetPin_Click(object sender, RoutedEventArgs e)
        {
            string master = MasterPinBox.Password;
            // Uses the same four-character minimum and message as the parental PIN.
            if (string.IsNullOrEmpty(master) || master.Length < 4)
            {
                ErrorText.Text = App.GetResourceString("str_pin_too_short");
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

			// Only a master PIN set in the settings resets the PIN; with none there is no reset code.
			string correctMasterPin = ConfigService.Instance.Settings.MasterPin;
			if (string.IsNullOrEmpty(correctMasterPin) || master != correctMasterPin)
			{
				ErrorText.Text = App.GetResourceString("str_wrong_master_pin");
				ErrorText.Visibility = Visibility.Visible;
				MasterPinBox.Password = "";
				MasterPinBox.Focus();
				return;
			}

			// Master PIN is correct — Reset the Parental PIN!
			ConfigService.Instance.GetCurrentParentalSettings().ParentalPin = ""; 
			ConfigService.Instance.Save();

			PinReset = true; // Passed back to caller
			Success = true;
			EnteredPin = ""; // Clears state
			Close();
        }

        private void ValidateAndClose()
        {
            string pin = PinBox.Password;
            // The length check runs before any comparison, so a short new PIN reports that error
            // even when the current PIN is also wrong.
            if (string.IsNullOrEmpty(pin) || pin.Length < 4)
            {
                ErrorText.Text = App.GetResourceString("str_pin_too_short");
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            // A PIN change checks only the re-entered current PIN, and the new PIN is accepted as
            // typed. A first-time setup skips both branches.
            if (_isSetup && !string.IsNullOrEmpty(_correctPin))
            {
                string currentPin = CurrentPinBox.Password;
                if (currentPin != _correctPin)
                {
                    ErrorText.Text = App.GetResourceString("str_wrong_pin");
                    ErrorText.Visibility = Visibility.Visible;
                    CurrentPinBox.Password = "";
                    CurrentPinBox.Focus();
                    return;
                }
            }
            else if (!_isSetup)
            {
                // The comparison is exact, and a mismatch clears the box so the next try starts
                // empty.
                if (pin != _correctPin)
                {
                    ErrorText.Text = App.GetResourceString("str_wrong_pin");
                    ErrorText.Visibility = Visibility.Visible;
                    PinBox.Password = "";
                    PinBox.Focus();
                    return;
                }
            }

            EnteredPin = pin;
            Success = true;
            Close();
        }
    }
}
