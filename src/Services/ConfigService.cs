/*
 * Keeps the application's settings in one JSON file in the user's local application data folder.
 * The shared instance loads the file in its constructor, Load repairs and migrates the values it
 * reads, and Save writes the whole AppSettings object back and raises SettingsChanged. A missing
 * file yields defaults that are saved at once, while an unreadable or invalid file yields defaults
 * in memory only. Parental settings live in a dictionary keyed by profile id: the top-level lists
 * move into it once profiles exist, and GetCurrentParentalSettings returns the active profile's
 * entry, creating it on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace nordaria.Services
{
    /// <summary>
    /// One profile's parental data; a newly created entry starts with empty lists and an empty pin,
    /// so it needs no null checks.
    /// </summary>
    public class ProfileParentalSettings
    {
        public List<string> HiddenCategories { get; set; } = new List<string>();
        public List<string> LockedCategories { get; set; } = new List<string>();
        public string ParentalPin { get; set; } = "";
    }

    /// <summary>
    /// Serialized whole, with property names as JSON keys; a key missing from the file keeps the
    /// initializer value shown here.
    /// </summary>
    public class AppSettings
    {
        public bool AutoUpdateEnabled { get; set; } = false;
        public bool AutoSelectAudioSubtitleEnabled { get; set; } = false;
        public int EpgTimeshift { get; set; } = 0;
        public bool EpgTimeshiftUserSet { get; set; } = false; // default: saatler kaymasın
        public string StreamFormat { get; set; } = "ts";
        public bool Is24HourFormat { get; set; } = true;
        public bool HardwareAcceleration { get; set; } = true;
        public DateTime LastAutoUpdate { get; set; } = DateTime.MinValue;
        /// <summary>
        /// The migration copies these top-level lists and ParentalPin into ProfileParentalControl
        /// and then empties them.
        /// </summary>
        public List<string> HiddenCategories { get; set; } = new List<string>();
        public List<string> LockedCategories { get; set; } = new List<string>();
        public string ParentalPin { get; set; } = "";
        public string MasterPin { get; set; } = "";
        /// <summary>
        /// Keyed by profile id; Load replaces a null read from the file with an empty dictionary.
        /// </summary>
        public Dictionary<string, ProfileParentalSettings> ProfileParentalControl { get; set; } = new Dictionary<string, ProfileParentalSettings>();
        public string Language { get; set; } = "tr";
        /// <summary>
        /// Read by the auto-update timer through TimeSpan.TryParse, whose hours and minutes are
        /// compared with local time.
        /// </summary>
        public string AutoUpdateTime { get; set; } = "04:00";
        public int VlcNetworkCaching { get; set; } = 3000;
        public string VlcAspectRatio { get; set; } = "Default";
        public bool VlcHardwareDecoding { get; set; } = true;
        public int VlcDefaultVolume { get; set; } = 100;
        public bool VlcSubtitlesEnabled { get; set; } = true;
        public string PreferredAudioLanguage { get; set; } = "off";
        public string PreferredSubtitleLanguage { get; set; } = "off";
        public string DeviceVerificationUrl { get; set; } = "";
        public string TmdbApiUrl { get; set; } = "https://api.themoviedb.org/3";
        public string SpeedTestPingAddress { get; set; } = "1.1.1.1";
        public string SpeedTestUrl { get; set; } = "http://speed.cloudflare.com";
    }

    public class ConfigService
    {
        private static ConfigService? _instance;
        /// <summary>
        /// The first access constructs the service, which reads the file and, when it is missing,
        /// writes it.
        /// </summary>
        public static ConfigService Instance => _instance ?? (_instance = new ConfigService());

        private string _filePath;
        public AppSettings Settings { get; private set; }
        public event EventHandler? SettingsChanged;

        public ConfigService()
        {
            // A fixed file name directly inside the local application data folder, so all profiles
            // share one settings file.
            _filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "drarodor_settings.json"
            );
            Load();
        }

        public void Load()
        {
            if (File.Exists(_filePath))
            {
                try
                {
                    var json = File.ReadAllText(_filePath);
                    // A JSON literal null deserializes to null and is replaced with defaults.
                    Settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                    // EPG saat kayması: kullanıcı EpgTimeshiftUserSet bayrağı olmadan 2 saat
                    // vermiş olabilir (eski versiyonun zorunlu varsayılanı) — onaylanmış
                    // kullanıcı değeri değilse 0'a sabitle; gerçek ayar her zaman kullanıcının
                    // yaptığı gibi (Ayarlar > Genel > EPG Zaman Dilimi).
                    if (!Settings.EpgTimeshiftUserSet)
                        Settings.EpgTimeshift = 0;
                    // ProfileParentalControl yoksa veya null ise sıfırla
                    if (Settings.ProfileParentalControl == null)
                        Settings.ProfileParentalControl = new Dictionary<string, ProfileParentalSettings>();
                    // Migrasyon: eski genel ebeveyn ayarları varsa profillere aktar
                    MigrateLegacyParentalSettings();
                }
                catch
                {
                    // Any read, parse or migration exception lands here and swaps in defaults
                    // without writing, so the bad file stays on disk until a later Save overwrites
                    // it.
                    Settings = new AppSettings();
                }
            }
            else
            {
                // Saving immediately creates the file, if the write succeeds, so later loads take
                // the parsing branch.
                Settings = new AppSettings { EpgTimeshift = 0 };
                Save();
            }
        }

        /// <summary>
        /// Eski genel ebeveyn ayarlarını (Settings.HiddenCategories vb.) profile bazlı yapıya aktarır
        /// </summary>
        private void MigrateLegacyParentalSettings()
        {
            // Legacy data means a non-empty top-level hidden or locked list, or a non-empty
            // top-level pin.
            bool hasLegacyData = (Settings.HiddenCategories != null && Settings.HiddenCategories.Count > 0) ||
                                 (Settings.LockedCategories != null && Settings.LockedCategories.Count > 0) ||
                                 !string.IsNullOrEmpty(Settings.ParentalPin);
            
            // Migration runs only when legacy data exists and the per-profile dictionary is still
            // empty; once any profile entry exists, leftover top-level values are left where they
            // are.
            if (!hasLegacyData) return;
            
            // Eğer ProfileParentalControl doluysa zaten migrasyon yapılmış
            if (Settings.ProfileParentalControl.Count > 0) return;
            
            // Tüm profillere aktar
            var profiles = ProfileService.Instance?.Data?.Profiles;
            // With no profiles available yet, the legacy values stay in place, so the migration is
            // tried again on the next Load.
            if (profiles == null || profiles.Count == 0) return;
            
            foreach (var profile in profiles)
            {
                // Each profile gets its own copies of the lists, so editing one profile's lists
                // does not change another's.
                Settings.ProfileParentalControl[profile.Id] = new ProfileParentalSettings
                {
                    HiddenCategories = new List<string>(Settings.HiddenCategories ?? new List<string>()),
                    LockedCategories = new List<string>(Settings.LockedCategories ?? new List<string>()),
                    ParentalPin = Settings.ParentalPin ?? ""
                };
            }
            
            // Eski ayarları temizle (artık profile bazlı kullanılıyor)
            Settings.HiddenCategories = new List<string>();
            Settings.LockedCategories = new List<string>();
            Settings.ParentalPin = "";
            // Persists the moved values; when reached from the constructor, no handler can be
            // attached yet, so SettingsChanged has no listeners then.
            Save();
        }

        public void Save()
        {
            try
            {
                // Errors are swallowed, so callers get no signal when the write fails, and
                // SettingsChanged is raised only after a successful write.
                var json = JsonSerializer.Serialize(Settings);
                File.WriteAllText(_filePath, json);
                SettingsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Aktif profile ait ebeveyn kontrol ayarlarını döndürür
        /// </summary>
        public ProfileParentalSettings GetCurrentParentalSettings()
        {
            // With no active profile, a fresh detached object is returned, and changes made to it
            // are not kept.
            var profileId = ProfileService.Instance?.ActiveProfile?.Id;
            if (string.IsNullOrEmpty(profileId))
                return new ProfileParentalSettings(); // Boş ayarlar döndür
            
            if (Settings.ProfileParentalControl == null)
                Settings.ProfileParentalControl = new Dictionary<string, ProfileParentalSettings>();
            
            // A missing entry is created and stored in memory only; it reaches the file with the
            // next Save.
            if (!Settings.ProfileParentalControl.TryGetValue(profileId, out var parental))
            {
                parental = new ProfileParentalSettings();
                Settings.ProfileParentalControl[profileId] = parental;
            }
            
            // Returns the stored instance, so callers edit it in place and then call Save to
            // persist the change.
            return parental;
        }
    }
}
