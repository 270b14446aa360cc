/*
 * Fetches a remote configuration at startup, hands it to ConfigManager, and then uses it to offer
 * an update and show an announcement. LoadConfigAndCheckUpdateAsync downloads JSON from the
 * address produced by the Base64 helper, with a 5 second timeout. It strips a leading byte order
 * mark or zero-width space and deserializes the text into RemoteConfig with case-insensitive
 * names. When the remote version is newer than the executing assembly, a dialog is shown on the UI
 * thread. Accepting it, or any mandatory update, opens the download link in the browser and shuts
 * the application down. Exceptions at each step are caught, so startup continues.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using nordaria.Views;

namespace nordaria.Services
{
    public class UpdateService
    {
        private static UpdateService? _instance;
        public static UpdateService Instance => _instance ??= new UpdateService();

        /// <summary>
        /// Turns the Base64 constant into a UTF-8 string. A decoding failure returns an empty
        /// string, and the caller then returns without sending a request.
        /// </summary>
        private string GetObfuscatedUrl()
        {
            string base64 = "aHR0cHM6Ly9ldXJvdHVya3R2cGxheWVyLmNvbS93ZWJwYW5lbGV1cm90dXJraXB0di9hcGkucGhwP2FwcD1ldXJvdHVya2lwdHY=";
            try {
                var bytes = Convert.FromBase64String(base64);
                return System.Text.Encoding.UTF8.GetString(bytes);
            } catch { return ""; }
        }

        public async Task LoadConfigAndCheckUpdateAsync()
        {
            try 
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    // Daha ciddi performans ve güvenlik için UserAgent ekleyelim (Bazı sunucular bunu zorunlu tutabilir)
                    var apiKey = "YOUR_API_KEY";
                    // Both headers go on the client's default headers, so they travel with the
                    // single GET below.
                    client.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("DRARODOR-NativeApp-SecureAgent-v1.0");
                    string url = GetObfuscatedUrl();
                    
                    
                    if(string.IsNullOrEmpty(url)) return;
                    
                    var jsonString = await client.GetStringAsync(url);
                    // BOM ve görünmez karakterleri temizle
                    if (jsonString.Length > 0 && jsonString[0] == 0xFEFF)
                        jsonString = jsonString.Substring(1);
                    // TrimStart removes any remaining run of BOM and zero-width space characters,
                    // so the deserializer starts at the first real JSON character.
                    jsonString = jsonString.TrimStart('\uFEFF', '\u200B');
                    // Case-insensitive matching accepts keys in any casing, such as "version" for
                    // Version.
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var remoteConfig = JsonSerializer.Deserialize<RemoteConfig>(jsonString, options);

                    // A body holding the literal null gives a null config, and then nothing else
                    // happens.
                    if (remoteConfig != null)
                    {
                        // Config başarıyla çekildi, geri kalan sistem bunu okuyacak
                        ConfigManager.SetConfig(remoteConfig);

                        // AYRICA GÜNCELLEMESİNİ DE KONTROL ET
                        if (remoteConfig.Version != null)
                        {
                            // CheckVersion runs before the announcement block, so any update
                            // prompt appears first.
                            CheckVersion(remoteConfig.Version);
                        }

                        // AYRICA DUYURU MESAJI (Uygulama öncesi pop-up)
                        if (!string.IsNullOrEmpty(remoteConfig.AnnouncementMsg))
                        {
                            // Invoke runs the dialog on the UI thread, whichever thread this
                            // continuation is running on.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // A missing title falls back to the localized announcement string,
                                // and the message is shown through ModernDialog.ShowError.
                                string title = remoteConfig.AnnouncementTitle ?? App.GetResourceString("str_announcement");
                                ModernDialog.ShowError(remoteConfig.AnnouncementMsg, title, Application.Current.MainWindow);
                            });
                        }
                    }
                }
            }
            catch
            {
                // Uygulama açılışını bozmamak için hataları (kapalı sunucu, internet yok vs.) yut
            }
        }

        private void CheckVersion(VersionInfo info)
        {
            try 
            {
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                if (System.Version.TryParse(info.Number, out var remoteVersion))
                {
                    if (remoteVersion > currentVersion)
                    {
                        Application.Current.Dispatcher.Invoke(() => {
                            ShowUpdateDialog(info, remoteVersion.ToString());
                        });
                    }
                }
            }
            catch { }
        }

        private void ShowUpdateDialog(VersionInfo info, string versionStr)
        {
            try
            {
                string title = App.GetResourceString("str_update_title");
                string body = App.GetResourceString("str_update_msg_new_version");
                string changelogTitle = App.GetResourceString("str_update_msg_changelog");
                
                // The message is the localized body with the version, then the changelog heading
                // and text, then the closing prompt added below.
                string msg = $"{body} v{versionStr}\n\n{changelogTitle}\n{info.Changelog}\n\n";
                
                // A mandatory update gives no choice: StartUpdateProcess is called right after
                // ShowError.
                if (info.Mandatory)
                {
                    msg += App.GetResourceString("str_update_mandatory");
                    msg += "\n\n" + App.GetResourceString("str_update_install_now");
                    ModernDialog.ShowError(msg, title, Application.Current.MainWindow, 600, 450);
                    StartUpdateProcess(info.Url);
                }
                else
                {
                    msg += "\n" + App.GetResourceString("str_update_ask");
                    // For an optional update, a true answer from ShowQuestion is the only way to
                    // the download. Declining keeps the app running.
                    var result = ModernDialog.ShowQuestion(msg, title, Application.Current.MainWindow, 600, 450);

                    if (result)
                    {
                        StartUpdateProcess(info.Url);
                    }
                }
            }
            catch {}
        }

        private void StartUpdateProcess(string downloadUrl)
        {
            try
            {
                // Panelden gelen indirme bağlantısını tarayıcıda açar
                if (string.IsNullOrEmpty(downloadUrl)) return;
                // Only absolute http or https addresses are opened. Anything else returns quietly
                // and the app keeps running.
                if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var downloadUri) ||
                    (downloadUri.Scheme != Uri.UriSchemeHttp && downloadUri.Scheme != Uri.UriSchemeHttps))
                    return;
                
                // UseShellExecute lets the operating system open the address in the default
                // browser. Shutdown follows only if this call did not throw.
                Process.Start(new ProcessStartInfo 
                { 
                    FileName = downloadUri.AbsoluteUri,
                    UseShellExecute = true 
                });
                
                // Uygulamayı Kapat (Sürüm atlatmak)
                Application.Current.Shutdown();
            }
            catch
            {
                 // Shown when opening the browser or shutting down throws, and the app is left
                 // running.
                 ModernDialog.ShowError(App.GetResourceString("str_update_error"), App.GetResourceString("str_error"), Application.Current.MainWindow);
            }
        }
    }
}
