/*
 * Keeps the sign-in profiles in a profiles.json file inside a folder named after the entry
 * assembly, under the user's local application data folder. The shared Instance is created on
 * first use, and its constructor loads the file straight away. Save writes a copy in which the
 * server address, user name and password go through EncryptionService.Encrypt, and Load runs the
 * same three fields back through EncryptionService.Decrypt. The add, update, remove and set-active
 * methods change Data and then save it. The active profile is tracked by Id, and SetActiveProfile
 * raises ProfileChanged after saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace nordaria.Services;

public class UserProfile
{
    /// <summary>
    /// Each new profile gets a fresh GUID string as its Id. ActiveProfileId, UpdateProfile,
    /// RemoveProfile and the auto-login rule all match on this value, and Save copies it so it
    /// survives a reload.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; }
    public string ServerUrl { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public bool AutoLogin { get; set; }
    public DateTime LastLogin { get; set; }
    public DateTime? ExpirationDate { get; set; }

    /// <summary>
    /// Initial is derived from Name and left out of the JSON. A null or empty name gives "?", and
    /// "x-ray" gives "X".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Initial => string.IsNullOrEmpty(Name) ? "?" : Name.Substring(0, 1).ToUpper();
}

public class ProfileData
{
    public List<UserProfile> Profiles { get; set; } = new();
    public string ActiveProfileId { get; set; }
    public bool FirstLaunchComplete { get; set; }
    public DateTime? LastDataSync { get; set; }
    public DateTime? LastEpgSyncDate { get; set; }
}

public class ProfileService
{
    private static ProfileService _instance;
    public static ProfileService Instance => _instance ??= new ProfileService();
    
    public ProfileData Data { get; private set; }
    
    private string _filePath;
    
    public event EventHandler ProfileChanged;
    
    /// <summary>
    /// Null when Data is null or when no profile's Id equals ActiveProfileId, for example after the
    /// active profile was removed.
    /// </summary>
    public UserProfile ActiveProfile => Data?.Profiles.Find(p => p.Id == Data.ActiveProfileId);

    public ProfileService()
    {
        // The folder name comes from the entry assembly, so the file location follows whichever
        // executable started the process.
        string appName = Assembly.GetEntryAssembly().GetName().Name;
        string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
        
        if (!Directory.Exists(appDataPath))
            Directory.CreateDirectory(appDataPath);
            
        _filePath = Path.Combine(appDataPath, "profiles.json");
        // Load runs here, so the file is read once, when Instance is first used.
        Load();
    }

    public void Load()
    {
        if (File.Exists(_filePath))
        {
            try
            {
                string json = File.ReadAllText(_filePath);
                // Deserialize yields null for a file holding the JSON literal null, which is why
                // the loop below checks Data first.
                Data = JsonSerializer.Deserialize<ProfileData>(json);
                // Decrypt credentials after loading
                if (Data != null && Data.Profiles != null)
                {
                    foreach (var profile in Data.Profiles)
                    {
                        // Only these three fields are stored encrypted. Every other field is kept
                        // as plain JSON.
                        profile.ServerUrl = EncryptionService.Decrypt(profile.ServerUrl);
                        profile.Username = EncryptionService.Decrypt(profile.Username);
                        profile.Password = EncryptionService.Decrypt(profile.Password);
                    }
                }
            }
            catch
            {
                // The unreadable file is kept beside the new one, so the next Save does not wipe
                // the stored profiles.
                try { File.Copy(_filePath, _filePath + ".bak", true); } catch { }
                // After a failed read or parse, Data starts empty. The next Save then writes a
                // fresh profiles.json in place of the broken one.
                Data = new ProfileData();
            }
        }
        else
        {
            Data = new ProfileData();
        }
    }

    public void Save()
    {
        // A separate ProfileData is written so the profiles held in Data keep their decrypted
        // values. Any field added to ProfileData or UserProfile must also be copied here, or it
        // will not reach the file.
        try
        {
            // Encrypt credentials before saving
            var encryptedData = new ProfileData
            {
                ActiveProfileId = Data.ActiveProfileId,
                FirstLaunchComplete = Data.FirstLaunchComplete,
                LastDataSync = Data.LastDataSync,
                LastEpgSyncDate = Data.LastEpgSyncDate,
                Profiles = new List<UserProfile>()
            };
            
            foreach (var profile in Data.Profiles)
            {
                encryptedData.Profiles.Add(new UserProfile
                {
                    Id = profile.Id,
                    Name = profile.Name,
                    AutoLogin = profile.AutoLogin,
                    LastLogin = profile.LastLogin,
                    ExpirationDate = profile.ExpirationDate,
                    ServerUrl = EncryptionService.Encrypt(profile.ServerUrl),
                    Username = EncryptionService.Encrypt(profile.Username),
                    Password = EncryptionService.Encrypt(profile.Password)
                });
            }
            
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(encryptedData, options);
            // WriteAllText replaces the whole file. Any exception in this block is caught and
            // dropped, so Save returns normally either way.
            File.WriteAllText(_filePath, json);
        }
        catch { }
    }

    public void AddProfile(UserProfile profile)
    {
        // The profile is appended as given, without checking whether its Id is already in the
        // list.
        Data.Profiles.Add(profile);
        KeepAutoLoginOnlyOn(profile);
        Save();
    }

    public void UpdateProfile(UserProfile profile)
    {
        // The stored object is replaced by the passed one at the same index, so list order is
        // kept. An unknown Id changes nothing and nothing is saved.
        var existing = Data.Profiles.Find(p => p.Id == profile.Id);
        if (existing != null)
        {
            int index = Data.Profiles.IndexOf(existing);
            Data.Profiles[index] = profile;
            KeepAutoLoginOnlyOn(profile);
            Save();
        }
    }

    // Only one profile signs in by itself: saving one with auto login on turns it off on the others.
    private void KeepAutoLoginOnlyOn(UserProfile profile)
    {
        // Example: with profiles A (auto login on) and B, saving B with AutoLogin true sets A to
        // false and B to true. Saving B with AutoLogin false leaves A untouched.
        if (profile.AutoLogin) Data.Profiles.ForEach(p => p.AutoLogin = p.Id == profile.Id);
    }

    public void RemoveProfile(string profileId)
    {
        // RemoveAll drops every profile with that Id. The active id is cleared only when it
        // pointed at the removed profile.
        Data.Profiles.RemoveAll(p => p.Id == profileId);
        if (Data.ActiveProfileId == profileId)
        {
            Data.ActiveProfileId = null;
        }
        Save();
    }

    public void SetActiveProfile(string profileId)
    {
        // The Id is stored without checking that a profile has it. ProfileChanged fires only after
        // Save has run.
        Data.ActiveProfileId = profileId;
        Save();
        ProfileChanged?.Invoke(this, EventArgs.Empty);
    }
    
    public UserProfile GetAutoLoginProfile()
    {
        // Returns the first profile in list order with AutoLogin set, or null when there is none.
        return Data.Profiles.Find(p => p.AutoLogin);
    }

    public bool HasProfiles => Data.Profiles.Count > 0;
    public bool HasAutoLoginProfile => GetAutoLoginProfile() != null;
}
