/*
 * Answers parental-control questions for a category id, using the current parental settings from
 * ConfigService. It also guards actions behind a PIN dialog: VerifyParentalPin asks for a first
 * PIN when none is stored, and otherwise checks the entered one. The user can also ask for a reset
 * and enter a replacement PIN. Any new PIN is kept through ConfigService.Instance.Save.
 */
using System.Windows;
using nordaria.Views;

namespace nordaria.Services;

public static class SecurityService
{
    public static bool IsCategoryLocked(string categoryId)
    {
        // A null or empty id is never hidden or locked.
        if (string.IsNullOrEmpty(categoryId)) return false;
        
        var config = ConfigService.Instance.GetCurrentParentalSettings();
        if (config.LockedCategories == null) return false;
        
        return config.LockedCategories.Contains(categoryId);
    }

    public static bool IsCategoryHidden(string categoryId)
    {
        if (string.IsNullOrEmpty(categoryId)) return false;
        
        var config = ConfigService.Instance.GetCurrentParentalSettings();
        if (config.HiddenCategories == null) return false;
        
        return config.HiddenCategories.Contains(categoryId);
    }
    
    public static bool IsCategoryRestricted(string categoryId)
    {
        // True when the id is in either the hidden list or the locked list.
        return IsCategoryHidden(categoryId) || IsCategoryLocked(categoryId);
    }

    public static bool VerifyParentalPin(Window owner)
    {
        var config = ConfigService.Instance.GetCurrentParentalSettings();
        if (string.IsNullOrEmpty(config.ParentalPin))
        {
            // If no PIN is set, prompt to set an initial one.
            var newPinResult = PinEntryDialog.ShowDialog(owner, out string newPin, "", true);
            // Cancelling, or confirming an empty PIN, leaves the PIN unset and denies access.
            if (newPinResult == true && !string.IsNullOrEmpty(newPin))
            {
                config.ParentalPin = newPin;
                ConfigService.Instance.Save();
                return true;
            }
            return false;
        }

        // Verify
        var pinResult = PinEntryDialog.ShowDialog(owner, out string enteredPin, out bool requestedReset, config.ParentalPin, false);
        // A reset request ignores the first dialog's result. A new non-empty PIN replaces the
        // stored one and counts as a successful check.
        if (requestedReset)
        {
            var resetPinResult = PinEntryDialog.ShowDialog(owner, out string resetPin, "", true);
            if (resetPinResult == true && !string.IsNullOrEmpty(resetPin))
            {
                config.ParentalPin = resetPin;
                ConfigService.Instance.Save();
                return true;
            }
            return false;
        }
        
        return pinResult == true;
    }
}
