/*
 * Runs a once-a-day background data sync at a configured local clock time. After Start, a
 * thread-pool timer fires every 30 seconds and the callback reads the shared settings. When the
 * current hour and minute equal AutoUpdateTime and no run is recorded for today, it awaits the
 * full data sync, then stamps LastAutoUpdate and saves settings on the UI dispatcher. A flag
 * guarded by a lock stops overlapping ticks from starting a second sync. The same file also holds
 * the classes that remote JSON configuration deserializes into, and a static holder that hands out
 * the server list with a built-in fallback.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using nordaria.Services;

namespace nordaria.Services
{
    // GECE YARISI OTO GÜNCELLEME (AUTO-UPDATE SERVICE)
    // - Timer her 30 saniyede ayarlanan saati kontrol eder.
    // - Kilit mekanizması eşzamanlı çalışmayı engeller.
    public class AutoUpdateService
    {
        private static AutoUpdateService? _instance;
        /// <summary>
        /// Creates the shared instance on first access; the constructor is public, so other
        /// instances can still be made, each with its own timer.
        /// </summary>
        public static AutoUpdateService Instance => _instance ?? (_instance = new AutoUpdateService());

        /// <summary>
        /// Created stopped by the constructor; Start and Stop only change its schedule, and Dispose
        /// releases it.
        /// </summary>
        private Timer? _timer;
        // Çakışmayı (paralel çalışmayı) önlemek için senkronizasyon kilidi
        private readonly object _lock = new object();
        /// <summary>
        /// Set under _lock by the tick that wins the check, and cleared in that tick's finally
        /// block, so every exit path of a running tick releases it.
        /// </summary>
        private bool _isUpdating = false;

        public AutoUpdateService()
        {
            // Timer Start çağrılana kadar devre dışı olarak oluşturulur
            _timer = new Timer(TimerCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Both the first due time and the interval are 30 seconds, so each clock minute gets about
        /// two ticks; the per-day LastAutoUpdate check, not the minute match alone, stops a second
        /// run in the same minute.
        /// </summary>
        public void Start()
        {
            // UI thread üzerinde çalışan ana ekranı bloklamamak için Timer 30 sn sonra başlatılır
            _timer?.Change(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }

        public void Stop()
        {
            // Infinite due time and period halt ticks without disposing the timer, so Start can
            // re-arm it later.
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on thread-pool threads and can overlap when a previous tick is still awaiting the
        /// sync; the try block catches every exception, so nothing escapes this async void method.
        /// </summary>
        private async void TimerCallback(object? state)
        {
            // Timer (zamanlayıcı) üst üste tetiklendiğinde senkronizasyon çakışmasını engelle
            lock (_lock)
            {
                // This return sits before the try, so the finally block does not run and the flag
                // stays owned by the tick that is already running.
                if (_isUpdating) return;
                _isUpdating = true;
            }

            try
            {
                // Settings are read on every tick, so changes to AutoUpdateEnabled or
                // AutoUpdateTime on the shared settings object apply at the next tick without
                // restarting the timer.
                var settings = ConfigService.Instance.Settings;
                if (!settings.AutoUpdateEnabled) 
                {
                    _isUpdating = false;
                    return;
                }

                // AutoUpdateTime (Saat:Dakika) parse edilmesi başarılı olursa bu değer saatle karşılaştırılır
                if (!TimeSpan.TryParse(settings.AutoUpdateTime, out var targetTime))
                {
                    // TimeSpan.TryParse treats a bare number as days: "4" gives four days with
                    // Hours and Minutes both 0, so that value would match at midnight, not at
                    // 04:00.
                    _isUpdating = false;
                    return;
                }

                // Local time is compared, so with the default "04:00" ticks at 04:00:10 and
                // 04:00:40 match, and one at 04:01:05 does not.
                var now = DateTime.Now;
                
                // Saat ve dakika tam uyuşuyorsa gün içinde bugün henüz çalışmamış olmalı
                bool isTimeMatch = now.Hour == targetTime.Hours && now.Minute == targetTime.Minutes;
                // Only dates are compared; the default DateTime.MinValue never equals today, so
                // the first matching tick runs. Because the stamp is taken when the sync finishes,
                // a sync that runs past midnight records the next day and skips that day's run.
                bool hasRunToday = settings.LastAutoUpdate.Date == now.Date;

                if (isTimeMatch && !hasRunToday)
                {
                    // The sync runs on the thread pool and is awaited, so the flag stays set for
                    // its whole duration and later ticks in the same minute return at the flag
                    // check.
                    await Task.Run(async () => 
                    {
                        // Tüm verileri arka planda senkronize et
                        await DataSyncService.Instance.SyncAllDataAsync().ConfigureAwait(false);
                    }).ConfigureAwait(false);

                    // Senkronizasyon tamamlandıktan sonra UI thread üzerinde last update kaydedilir
                    await Application.Current.Dispatcher.InvokeAsync(() => 
                    {
                        // The stamp is written on the UI thread, and Save serializes the whole
                        // settings object, so any other changes made to it so far are written as
                        // well.
                        settings.LastAutoUpdate = DateTime.Now;
                        ConfigService.Instance.Save();
                    });
                }
            }
            catch(Exception){}
            finally
            {
                // İşlem bitimi senkronizasyon kilidinin finally bloğunda açılması
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Releases the timer for good, unlike Stop, which only pauses it.
        /// </summary>
        public void Dispose()
        {
            _timer?.Dispose();
        }
    }

/// <summary>
/// Deserialization target for remote configuration JSON, with each property bound to the snake_case
/// key in its attribute. Servers starts as an empty list, so a payload without "servers" still
/// yields a non-null list unless it sends null explicitly.
/// </summary>
public class RemoteConfig
{
    [JsonPropertyName("servers")]
    public List<string> Servers { get; set; } = new List<string>();

    [JsonPropertyName("announcement_title")]
    public string? AnnouncementTitle { get; set; }
    [JsonPropertyName("announcement_msg")]
    public string? AnnouncementMsg { get; set; }
    [JsonPropertyName("announcement_date")]
    public string? AnnouncementDate { get; set; }
    
    [JsonPropertyName("version")]
    public VersionInfo? Version { get; set; }
    
    [JsonPropertyName("whatsapp_url")]
    public string? WhatsappUrl { get; set; }
    
    [JsonPropertyName("telegram_url")]
    public string? TelegramUrl { get; set; }

    [JsonPropertyName("apk_url")]
    public string? ApkUrl { get; set; }

    [JsonPropertyName("signup_url")]
    public string? SignupUrl { get; set; }
    
    [JsonPropertyName("website_url")]
    public string? WebsiteUrl { get; set; }

    [JsonPropertyName("extend_subscription_url")]
    public string? ExtendSubscriptionUrl { get; set; }
}

/// <summary>
/// Nested under the "version" key; Mandatory is false when the key is absent.
/// </summary>
public class VersionInfo
{
    [JsonPropertyName("number")]
    public string? Number { get; set; }
    [JsonPropertyName("url")]
    public string? Url { get; set; }
    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }
    [JsonPropertyName("changelog")]
    public string? Changelog { get; set; }
}

/// <summary>
/// Holds the last config passed to SetConfig and loads nothing itself, so GetServers returns the
/// fallback list until SetConfig runs.
/// </summary>
public static class ConfigManager
{
    public static RemoteConfig? RemoteConfig { get; private set; }

    public static void SetConfig(RemoteConfig config)
    {
        RemoteConfig = config;
    }

    public static List<string> GetServers()
    {
        // A null config, a null list or an empty list all fall through to the fallback, so callers
        // get at least one entry. The configured list is returned by reference, so edits a caller
        // makes to it change RemoteConfig.Servers.
        if (RemoteConfig != null && RemoteConfig.Servers != null && RemoteConfig.Servers.Count > 0)
        {
            return RemoteConfig.Servers;
        }
        
        // Fallback servers
        return new List<string>
        {
            "http://stream-server.example:8080"
        };
    }
}
}
