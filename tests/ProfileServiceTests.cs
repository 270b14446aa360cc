using System;
using System.IO;
using System.Threading.Tasks;
using nordaria.Services;
using Xunit;

namespace nordaria.Tests
{
    [Collection("Services")]
    public class ProfileServiceTests
    {
        [Fact]
        public void Profiles_are_saved_encrypted_and_read_back()
        {
            var profile = new UserProfile { Name = "Home", ServerUrl = Setup.PanelUrl, Username = "alice", Password = "pa55-word" };
            ProfileService.Instance.AddProfile(profile);

            // The whole temporary data folder is searched, so the test holds whatever subfolder
            // the file is in; Assert.Single then requires exactly one such file.
            var file = Directory.GetFiles(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "profiles.json", SearchOption.AllDirectories);
            var text = File.ReadAllText(Assert.Single(file));
            // Neither the password nor the username may appear as plain text.
            Assert.DoesNotContain("pa55-word", text);
            Assert.DoesNotContain("alice", text);

            var read = new ProfileService().Data.Profiles.Find(p => p.Id == profile.Id)!;
            Assert.Equal(("Home", Setup.PanelUrl, "alice", "pa55-word"), (read.Name, read.ServerUrl, read.Username, read.Password));

            // A credential that can't be decrypted leaves the list empty, but the file is kept.
            File.WriteAllText(file[0], text.Replace("\"Password\": \"", "\"Password\": \"#"));
            // The damaged text is kept to compare with the backup.
            var unreadable = File.ReadAllText(file[0]);
            var reloaded = new ProfileService();
            // Once this Save is done, the unreadable content must be in profiles.json.bak.
            reloaded.Save();
            Assert.Empty(reloaded.Data.Profiles);
            Assert.Equal(unreadable, File.ReadAllText(file[0] + ".bak"));
            // The singleton still holds the good profiles in memory; saving it rewrites a readable
            // file for later tests.
            ProfileService.Instance.Save();
        }

        [Fact]
        public void Auto_login_stays_only_on_the_profile_last_saved_with_it()
        {
            UserProfile Auto(string name) => new UserProfile { Name = name, ServerUrl = Setup.PanelUrl, Username = "demo", Password = "demo", AutoLogin = true };
            var first = Auto("Living room");
            var second = Auto("Bedroom");
            ProfileService.Instance.AddProfile(first);
            ProfileService.Instance.AddProfile(second);
            // Both profiles were added with AutoLogin; only the one saved last keeps it in the
            // file.
            Assert.Equal(second.Id, new ProfileService().GetAutoLoginProfile()!.Id);

            first.AutoLogin = true;
            // The check is on the same second object that was added, so updating the first must
            // clear the flag on the instance the service holds.
            ProfileService.Instance.UpdateProfile(first);
            Assert.False(second.AutoLogin);
            Assert.Equal(first.Id, new ProfileService().GetAutoLoginProfile()!.Id);
        }

        [Fact]
        public void Parental_settings_belong_to_the_active_profile()
        {
            // The first profile is kept to switch back to it later.
            var first = Setup.UseNewProfile("Parent");
            var parental = ConfigService.Instance.GetCurrentParentalSettings();
            parental.HiddenCategories.Add("5");
            parental.LockedCategories.Add("6");
            Assert.True(SecurityService.IsCategoryHidden("5"));
            Assert.True(SecurityService.IsCategoryLocked("6"));
            // Hidden and locked are separate lists: category 5 is hidden but not locked.
            Assert.False(SecurityService.IsCategoryLocked("5"));

            Setup.UseNewProfile("Child");
            Assert.False(SecurityService.IsCategoryHidden("5"));
            // The Child profile has its own settings, so category 6 is not restricted there;
            // switching back to the first profile restores it.
            Assert.False(SecurityService.IsCategoryRestricted("6"));

            ProfileService.Instance.SetActiveProfile(first.Id);
            Assert.True(SecurityService.IsCategoryRestricted("6"));
        }
    }

    [Collection("Services")]
    public class DeviceServiceTests
    {
        [Fact]
        public async Task Device_check_is_refused_by_the_stand_in_and_errors_without_a_server()
        {
            var settings = ConfigService.Instance.Settings;
            try
            {
                settings.DeviceVerificationUrl = Setup.PanelUrl + "/device.php";
                Assert.Equal("blocked", await DeviceService.CheckStatus());

                // With no address, the result is expected to start with "error" rather than throw;
                // the finally block empties the address again for later tests.
                settings.DeviceVerificationUrl = "";
                Assert.StartsWith("error", await DeviceService.CheckStatus());
            }
            finally { settings.DeviceVerificationUrl = ""; }
        }
    }
}
