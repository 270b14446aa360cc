/*
 * Pulls live channels, movies, series and their categories from the player API into the local
 * database, then downloads programme guide data for each channel, reporting status and progress to
 * the UI through events posted on the dispatcher. SyncAllDataAsync drives the whole run. It uses
 * profile timestamps to decide whether content is skipped (synced within 24 hours) or refetched,
 * fetches the three category lists in parallel, saves live streams, then saves movies and series
 * concurrently in separate progress bands, and finally runs the guide download either awaited or
 * in the background. The singleton shares one busy flag and one cancellation source across runs,
 * and StopSync cancels the current run's token. For each channel the guide download tries two API
 * actions, parses Unix or text times, shifts them by a configured hour offset, and base64-decodes
 * text fields that look encoded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using nordaria.Models;
using static nordaria.Services.DebugLogger;

namespace nordaria.Services
{
    /// <summary>
    /// TÜM İÇERİĞİ (Canlı TV, Filmler, Diziler) SQLite veritabanına senkronize eder.
    /// Bellek yerine disk kullanır.
    /// </summary>
    public class DataSyncService
    {
        /// <summary>
        /// Backing field for the lazily created singleton; the private constructor means every
        /// caller shares this one object and its sync state.
        /// </summary>
        private static DataSyncService? _instance;
        public static DataSyncService Instance => _instance ??= new DataSyncService();

        /// <summary>
        /// Set under _syncLock when a run starts and cleared when a run returns, fails or is
        /// stopped through StopSync; while it is true, SyncAllDataAsync returns false at once.
        /// </summary>
        private bool _isSyncing;
        /// <summary>
        /// A fresh source is created for each run; a background guide task keeps the token of the
        /// run that started it.
        /// </summary>
        private CancellationTokenSource? _syncCts;
        
        // Thread safety için lock
        private readonly object _syncLock = new object();

        // Progress events
        public event Action<string>? StatusChanged;
        /// <summary>
        /// Percent values come from the fixed stage bands in SyncAllDataAsync: 5, then 20, then
        /// 20–40, 40–65, 65–90, and 100.
        /// </summary>
        public event Action<int>? ProgressChanged;
        public event Action<string>? DetailStatusChanged; // Detaylı durum mesajı

        public bool IsSyncing => _isSyncing;
        
        /// <summary>
        /// Cancels the running sync's token and clears the busy flag immediately, so a new
        /// SyncAllDataAsync can start before the cancelled run has unwound.
        /// </summary>
        public void StopSync()
        {
            _syncCts?.Cancel();
            _isSyncing = false; // Hemen false yap ki yeni sync başlatılabilsin
        }
        
        // UI güncelleme throttling için
        private int _lastProgressUpdate = -1;
        /// <summary>
        /// Time of the last status message that got through; status messages within 100 ms of it
        /// are discarded, not queued.
        /// </summary>
        private DateTime _lastUIUpdate = DateTime.MinValue;

        private DataSyncService() { }

        /// <summary>
        /// Posts to the UI thread with BeginInvoke, so the sync thread never waits on the UI. When
        /// there is no Application or dispatcher, the message is silently dropped.
        /// </summary>
        private void RaiseStatusChanged(string status)
        {
            // UI thread kontrolü - throttle UI updates (max 10/sec)
            if ((DateTime.Now - _lastUIUpdate).TotalMilliseconds < 100) return;
            _lastUIUpdate = DateTime.Now;
            
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(() => StatusChanged?.Invoke(status));
            }
        }

        /// <summary>
        /// Raises only when the value differs from the last one sent. SyncAllDataAsync resets the
        /// remembered value to -1, so the first value of a new run is never skipped.
        /// </summary>
        private void RaiseProgressChanged(int progress)
        {
            // Sadece değişimde UI güncelle (performans için)
            if (progress == _lastProgressUpdate) return;
            _lastProgressUpdate = progress;
            
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(() => ProgressChanged?.Invoke(progress));
            }
        }

        /// <summary>
        /// Not throttled, so the EPG_DONE marker sent at the end of SyncEpgAsync cannot be dropped
        /// by a time filter.
        /// </summary>
        private void RaiseDetailStatusChanged(string detail)
        {
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(() => DetailStatusChanged?.Invoke(detail));
            }
        }

        /// <summary>
        /// TÜM İÇERİĞİ API'den çekip SQLite veritabanına kaydeder
        /// </summary>
        public async Task<bool> SyncAllDataAsync(bool forceRefresh = false, bool waitForEpg = true)
        {
            // Checking and setting under the lock stops two concurrent callers from both starting
            // a run; the second caller gets false.
            lock (_syncLock)
            {
                if (_isSyncing) return false;
                _isSyncing = true;
            }
            // Without this reset, a run whose first value matched the previous run's last value
            // would not report it.
            _lastProgressUpdate = -1; // Reset progress tracking
            _isSyncing = true;
            _syncCts = new CancellationTokenSource();
            var token = _syncCts.Token;

            try
            {
                // Guide data is refreshed at most once per local calendar day, or whenever
                // forceRefresh is set. Content is refreshed when forceRefresh is set, when no
                // previous sync is recorded, or when the last sync is at least 24 hours old.
                var profileService = ProfileService.Instance;

                // EPG: Günde 1 kez sync - yerel saat ile kontrol
                // Son EPG sync tarihi bugün değilse EPG dahil tam sync yap
                var shouldSyncEpgToday = forceRefresh || 
                    !profileService.Data.LastEpgSyncDate.HasValue ||
                    profileService.Data.LastEpgSyncDate.Value.Date < DateTime.Now.Date;
                
                // 24 saat kontrolü - Son sync 24 saatten az ise ve force refresh yoksa
                bool tooSoon = false;
                // Example: a last sync 23.5 hours ago gives TotalHours 23.5 < 24, so content is
                // skipped; at 24 hours or more it is fetched again.
                if (!forceRefresh && profileService.Data.LastDataSync.HasValue)
                {
                    var timeSinceLastSync = DateTime.Now - profileService.Data.LastDataSync.Value;
                    if (timeSinceLastSync.TotalHours < 24)
                    {
                        tooSoon = true;
                    }
                }

                // Cancellation is checked between stages. A cancelled run returns false here and
                // at the later checks, before any timestamp is saved.
                if (token.IsCancellationRequested) return false;

                // İçerik sync'i atlıyoruz (24h cache) ama EPG gerekiyorsa yapıyoruz
                if (tooSoon)
                {
                    DebugLogger.Log("SYNC: İçerik sync atlanıyor (24h cache), sadece EPG güncelleniyor");
                    // The guide date is stamped before the download starts, so a guide run that
                    // fails or is cancelled is not repeated on the same day unless forceRefresh is
                    // used.
                    if (shouldSyncEpgToday)
                    {
                        // EPG'yi hemen dene, arka planda
                        profileService.Data.LastEpgSyncDate = DateTime.Now;
                        profileService.Save();
                        // Fire-and-forget: any error is swallowed, and the method returns true
                        // while the guide download may still be running.
                        _ = Task.Run(async () => {
                            try { await SyncEpgAsync(token).ConfigureAwait(false); } catch { }
                        }, token);
                    }
                    // The busy flag is cleared before the background guide task ends, so a new
                    // sync may start alongside it.
                    _isSyncing = false;
                    return true;
                }

                // Eski cache'i temizle (force refresh ise)
                if (forceRefresh)
                {
                    RaiseStatusChanged(App.GetResourceString("str_loading"));
                    // The cached data is cleared before any category fetch, not after a successful
                    // one.
                    await DatabaseService.Instance.ClearAllDataAsync().ConfigureAwait(false);
                }

                if (token.IsCancellationRequested) return false;

                RaiseStatusChanged(App.GetResourceString("str_loading"));
                RaiseProgressChanged(5);

                // Kategorileri paralel çek
                var catResults = await Task.WhenAll(new[]
                {
                    FetchAndSaveCategoriesAsync("get_live_categories", "live"),
                    FetchAndSaveCategoriesAsync("get_vod_categories", "vod"),
                    FetchAndSaveCategoriesAsync("get_series_categories", "series")
                }).ConfigureAwait(false);

                // Task.WhenAll returns results in the order the tasks were given, so index 0 is
                // live, 1 is movies and 2 is series.
                var liveCategories = catResults[0];
                var vodCategories = catResults[1];
                var seriesCategories = catResults[2];

                // FetchAndSaveCategoriesAsync returns an empty list instead of throwing, so an
                // empty live list is the only failure signal here. This exception reaches the
                // general catch below and is rethrown with its message wrapped.
                if (liveCategories == null || liveCategories.Count == 0)
                {
                    throw new Exception(App.GetResourceString("str_conn_lost"));
                }

                RaiseProgressChanged(20);

                if (token.IsCancellationRequested) return false;

                // CANLI YAYINLARI ÇEK
                RaiseStatusChanged(App.GetResourceString("str_live_tv") + " " + App.GetResourceString("str_loading"));
                // Live streams use progress 20 to 40. Errors from this stage propagate and fail
                // the whole run.
                await SyncAllLiveStreamsAsync(liveCategories, 20, 40).ConfigureAwait(false);

                if (token.IsCancellationRequested) return false;

                // VOD VE DİZİLERİ PARALEL ÇEK
                RaiseStatusChanged(App.GetResourceString("str_loading") + " (" + App.GetResourceString("str_movies") + ", " + App.GetResourceString("str_series") + ", EPG)");
                // Movies use the band 40–65 and series 65–90. Both stages swallow their own
                // errors, so a failure there does not stop the run.
                await Task.WhenAll(new[]
                {
                    SyncAllVodStreamsAsync(vodCategories, 40, 65),
                    SyncAllSeriesStreamsAsync(seriesCategories, 65, 90)
                }).ConfigureAwait(false);

                if (token.IsCancellationRequested) return false;

                if (shouldSyncEpgToday)
                {
                    profileService.Data.LastEpgSyncDate = DateTime.Now;
                    profileService.Save();
                    // With waitForEpg the guide download finishes before the run is stamped;
                    // otherwise it runs in the background, and the run completes without waiting
                    // for it.
                    if (waitForEpg)
                    {
                        await SyncEpgAsync(token).ConfigureAwait(false);
                    }
                    else
                    {
                        _ = Task.Run(async () => {
                            try { await SyncEpgAsync(token).ConfigureAwait(false); } catch { }
                        }, token);
                    }
                }

                // A run stopped during the guide is not stamped as synced either.
                if (token.IsCancellationRequested) return false;

                // Sync timestamp kaydet ve Yükleme tamamlandı olarak işaretle
                await Application.Current.Dispatcher.InvokeAsync(() => {
                    // Profile fields are written on the UI thread, as in ClearCacheAsync. Awaiting
                    // InvokeAsync ensures they are saved before ready and 100 are reported.
                    profileService.Data.LastDataSync = DateTime.Now;
                    profileService.Data.FirstLaunchComplete = true;
                    profileService.Save();
                });

                RaiseStatusChanged(App.GetResourceString("str_ready"));
                RaiseProgressChanged(100);

                _isSyncing = false;
                return true;
            }
            catch (TaskCanceledException)
            {
                _isSyncing = false;
                // HttpClient reports a timeout as TaskCanceledException. With the run's token set,
                // this is treated as a user stop; otherwise it becomes the localized timeout
                // error.
                if (token.IsCancellationRequested)
                {
                    return false; // Kullanıcı iptal etti, sessizce çık
                }
                throw new Exception(App.GetResourceString("str_timeout_error"));
            }
            catch (OperationCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException, so it must be
                // caught first to reach the timeout branch.
                _isSyncing = false;
                return false; // Kullanıcı iptal etti, sessizce çık
            }
            catch (HttpRequestException)
            {
                _isSyncing = false;
                // HTTP failures lose their detail here and surface only as the localized
                // connection error.
                throw new Exception(App.GetResourceString("str_conn_error"));
            }
            catch (Exception ex)
            {
                _isSyncing = false;
                // Every other exception, including the empty live category case, is rethrown with
                // its message placed into the str_api_error_desc format string.
                throw new Exception(string.Format(App.GetResourceString("str_api_error_desc"), ex.Message));
            }
        }

        /// <summary>
        /// Fetches one category list with the given API action and stores it under the given type.
        /// A missing user, network error or bad JSON all yield an empty list, and an empty result
        /// is not saved, so this method leaves stored categories of that type untouched.
        /// </summary>
        private async Task<List<Category>> FetchAndSaveCategoriesAsync(string action, string type)
        {
            try
            {
                var user = ApiService.Instance.CurrentUser;
                if (user == null) return new List<Category>();

                var url = ApiService.PlayerApiUrl(user.LoginUrl, user.Username, user.Password, action);
                var json = await ApiService.Instance.GetJsonAsync(url).ConfigureAwait(false);
                // Case-insensitive matching lets the JSON keys differ in case from the Category
                // property names.
                var categories = JsonSerializer.Deserialize<List<Category>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (categories != null && categories.Count > 0)
                {
                    await DatabaseService.Instance.SaveCategoriesAsync(categories, type).ConfigureAwait(false);
                }

                return categories ?? new List<Category>();
            }
            catch
            {
                return new List<Category>();
            }
        }

        private async Task SyncAllLiveStreamsAsync(List<Category> categories, int startProgress, int endProgress)
        {
            // The category list serves only as a guard. Streams come from one all-streams request
            // and are grouped by their own CategoryId, so streams whose category is missing from
            // the list are still saved.
            if (categories == null || categories.Count == 0) return;
            
            try
            {
                // Tek seferde TÜM canlı yayınları çek
                RaiseDetailStatusChanged(App.GetResourceString("str_sync_live_channels"));
                var allStreams = await ApiService.Instance.GetAllLiveStreamsForSyncAsync().ConfigureAwait(false);
                if (allStreams == null || allStreams.Count == 0) return;

                // Kaydetmeden önce kategoriye göre grupla
                RaiseDetailStatusChanged(App.GetResourceString("str_sync_saving"));
                // Streams without a CategoryId are dropped; each remaining category's streams are
                // saved in a single call.
                var byCategory = new Dictionary<string, List<LiveStream>>();
                foreach (var stream in allStreams)
                {
                    if (string.IsNullOrEmpty(stream.CategoryId)) continue;
                    if (!byCategory.ContainsKey(stream.CategoryId))
                        byCategory[stream.CategoryId] = new List<LiveStream>();
                    byCategory[stream.CategoryId].Add(stream);
                }

                var total = byCategory.Count;
                var current = 0;
                foreach (var kvp in byCategory)
                {
                    // Saves run one category at a time, each awaited before the next.
                    await DatabaseService.Instance.SaveLiveStreamsAsync(kvp.Value, kvp.Key).ConfigureAwait(false);
                    current++;

                    // Progress is raised every tenth category and after the last one. Example:
                    // band 20–40 with 25 categories gives 20 + 20*10/25 = 28, then 20 + 20*20/25 =
                    // 36, then 40; integer division truncates.
                    if (current % 10 == 0 || current == total)
                    {
                        var progress = startProgress + ((endProgress - startProgress) * current / total);
                        RaiseProgressChanged(progress);
                    }
                }
            }
            catch (Exception)
            {
                // Live streams are required like their categories: a failed download or save fails
                // the run, so LastDataSync is not stamped over a missing or partial live cache.
                throw;
            }
        }

        /// <summary>
        /// Same grouping and progress scheme as the live stage, but any exception is swallowed, so
        /// a failed movie download or save still lets the run be stamped as synced.
        /// </summary>
        private async Task SyncAllVodStreamsAsync(List<Category> categories, int startProgress, int endProgress)
        {
            if (categories == null || categories.Count == 0) return;
            
            try
            {
                // Tek seferde TÜM VOD içeriklerini çek
                RaiseDetailStatusChanged(App.GetResourceString("str_movies") + " " + App.GetResourceString("str_loading"));
                var allVod = await ApiService.Instance.GetAllVodStreamsForSyncAsync().ConfigureAwait(false);
                if (allVod == null || allVod.Count == 0) return;

                RaiseDetailStatusChanged(App.GetResourceString("str_movies") + " " + App.GetResourceString("str_loading"));
                var byCategory = new Dictionary<string, List<VodStream>>();
                foreach (var stream in allVod)
                {
                    if (string.IsNullOrEmpty(stream.CategoryId)) continue;
                    if (!byCategory.ContainsKey(stream.CategoryId))
                        byCategory[stream.CategoryId] = new List<VodStream>();
                    byCategory[stream.CategoryId].Add(stream);
                }

                var total = byCategory.Count;
                var current = 0;
                foreach (var kvp in byCategory)
                {
                    await DatabaseService.Instance.SaveVodStreamsAsync(kvp.Value, kvp.Key).ConfigureAwait(false);
                    current++;

                    if (current % 10 == 0 || current == total)
                    {
                        var progress = startProgress + ((endProgress - startProgress) * current / total);
                        RaiseProgressChanged(progress);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same scheme as the movie stage, applied to series; failures are swallowed here as well.
        /// </summary>
        private async Task SyncAllSeriesStreamsAsync(List<Category> categories, int startProgress, int endProgress)
        {
            if (categories == null || categories.Count == 0) return;

            try
            {
                // Tek seferde TÜM dizileri çek
                RaiseDetailStatusChanged(App.GetResourceString("str_sync_series"));
                var allSeries = await ApiService.Instance.GetAllSeriesStreamsForSyncAsync().ConfigureAwait(false);
                if (allSeries == null || allSeries.Count == 0) return;

                // Kaydetmeden önce kategoriye göre grupla
                RaiseDetailStatusChanged(App.GetResourceString("str_sync_saving"));
                var byCategory = new Dictionary<string, List<SeriesStream>>();
                foreach (var stream in allSeries)
                {
                    if (string.IsNullOrEmpty(stream.CategoryId)) continue;
                    if (!byCategory.ContainsKey(stream.CategoryId))
                        byCategory[stream.CategoryId] = new List<SeriesStream>();
                    byCategory[stream.CategoryId].Add(stream);
                }

                var total = byCategory.Count;
                var current = 0;
                foreach (var kvp in byCategory)
                {
                    await DatabaseService.Instance.SaveSeriesStreamsAsync(kvp.Value, kvp.Key).ConfigureAwait(false);
                    current++;

                    if (current % 10 == 0 || current == total)
                    {
                        var progress = startProgress + ((endProgress - startProgress) * current / total);
                        RaiseProgressChanged(progress);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Downloads guide data for every distinct stream id in the stored live channels. A first
        /// pass allows up to 30 requests at once with a 30 second timeout, and a second pass
        /// retries the failures with up to 10 at once and 45 seconds. Cancellation returns quietly,
        /// other errors are logged, and EPG_DONE is sent from the finally block as the last detail
        /// message.
        /// </summary>
        private async Task SyncEpgAsync(CancellationToken token)
        {
            try
            {
                DebugLogger.Log("=== EPG SYNC BAŞLADI (get_simple_data_table paralel) ===");
                RaiseDetailStatusChanged("EPG " + App.GetResourceString("str_loading"));

                // DB'deki TÜM kanalların stream_id listesi
                var allChannels = await DatabaseService.Instance.GetLiveStreamsAsync(null);
                if (allChannels == null || allChannels.Count == 0 || token.IsCancellationRequested)
                {
                    DebugLogger.Log("EPG: Kanal listesi boş veya iptal edildi");
                    return;
                }

                // Duplicate ids are removed, so a channel stored in several rows is fetched only
                // once.
                var streamIds = allChannels
                    .Where(c => !string.IsNullOrEmpty(c.StreamId))
                    .Select(c => c.StreamId)
                    .Distinct()
                    .ToList();

                DebugLogger.Log($"EPG: {streamIds.Count} kanal için EPG indiriliyor...");

                var loginUrl = ApiService.Instance.CurrentUser?.LoginUrl;
                var username = ApiService.Instance.CurrentUser?.Username;
                var password = ApiService.Instance.CurrentUser?.Password;

                if (string.IsNullOrEmpty(loginUrl))
                {
                    DebugLogger.Log("EPG: LoginUrl boş");
                    return;
                }

                // Hour offset added to every parsed programme time.
                var shift = ConfigService.Instance.Settings.EpgTimeshift;
                int withEpg = 0, totalItems = 0;
                var sw = Stopwatch.StartNew();

                // Paralel EPG indirme - 30 concurrent connection
                var failedIds = new ConcurrentBag<string>();
                int completed = 0;
                // This client belongs to the method and is disposed when the method ends.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var sem = new SemaphoreSlim(30); // 30 paralel - hızlı indirme

                // İlk tur: Tüm kanalları paralel indir
                await Task.WhenAll(streamIds.Select(async streamId =>
                {
                    // WaitAsync sits before the try, so Release in finally runs only for a slot
                    // that was actually acquired. Once the token is cancelled, WaitAsync throws
                    // OperationCanceledException, and Task.WhenAll passes it to the catch below,
                    // which skips the retry pass.
                    if (token.IsCancellationRequested) return;
                    await sem.WaitAsync(token);
                    try
                    {
                        var items = await FetchEpgForChannel(client, loginUrl, username, password, streamId, shift);
                        // An empty or null result is treated like an exception, and the channel
                        // goes to the retry list.
                        if (items != null && items.Count > 0)
                        {
                            await DatabaseService.Instance.SaveEPGAsync(streamId, items);
                            // Many lambdas update these counters concurrently, hence Interlocked.
                            Interlocked.Add(ref totalItems, items.Count);
                            Interlocked.Increment(ref withEpg);
                        }
                        else
                        {
                            failedIds.Add(streamId);
                        }
                    }
                    catch
                    {
                        failedIds.Add(streamId);
                    }
                    finally
                    {
                        sem.Release();
                        var c = Interlocked.Increment(ref completed);
                        // A detail message is sent every 50 completed channels and for the last
                        // one.
                        if (c % 50 == 0 || c == streamIds.Count)
                            RaiseDetailStatusChanged($"EPG: {c}/{streamIds.Count} ({withEpg} EPG)");
                    }
                }));

                DebugLogger.Log($"EPG TUR 1: {withEpg} başarılı, {failedIds.Count} başarısız");

                // Retry tur: Başarısız olanları düşük paralellik ile tekrar dene
                if (failedIds.Count > 0 && !token.IsCancellationRequested)
                {
                    // Snapshot of the failed ids. The retry pass only counts successes, and
                    // channels that fail again are not recorded anywhere.
                    var retryList = failedIds.ToList();
                    DebugLogger.Log($"EPG TUR 2: {retryList.Count} kanal için retry (10 paralel, 45s timeout)...");
                    int retryCompleted = 0;
                    using var retryClient = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
                    var retrySem = new SemaphoreSlim(10);

                    await Task.WhenAll(retryList.Select(async streamId =>
                    {
                        if (token.IsCancellationRequested) return;
                        await retrySem.WaitAsync(token);
                        try
                        {
                            var items = await FetchEpgForChannel(retryClient, loginUrl, username, password, streamId, shift);
                            if (items != null && items.Count > 0)
                            {
                                await DatabaseService.Instance.SaveEPGAsync(streamId, items);
                                Interlocked.Add(ref totalItems, items.Count);
                                Interlocked.Increment(ref withEpg);
                            }
                        }
                        catch { }
                        finally
                        {
                            retrySem.Release();
                            var c = Interlocked.Increment(ref retryCompleted);
                            // The numerator continues the first pass's count. Example: with 1000
                            // ids and 120 retried, the first retry completion shows 1000 - 120 + 1
                            // = 881/1000.
                            if (c % 50 == 0 || c == retryList.Count)
                                RaiseDetailStatusChanged($"EPG: {streamIds.Count - retryList.Count + c}/{streamIds.Count} ({withEpg} EPG)");
                        }
                    }));
                }

                sw.Stop();
                
                // Counts channels without guide data after both passes, including any not reached
                // before a cancellation.
                var withoutEpg = streamIds.Count - withEpg;
                
                // DEBUG LOG - Sonucu dosyaya yaz
                DebugLogger.Log("=== EPG SYNC SONUÇ ===");
                DebugLogger.Log($"  Süre: {sw.Elapsed.TotalSeconds:N1}s");
                DebugLogger.Log($"  Toplam kanal: {streamIds.Count}");
                DebugLogger.Log($"  EPG bulunan: {withEpg}");
                DebugLogger.Log($"  Toplam EPG kayıt: {totalItems}");
                DebugLogger.Log($"  EPG bulunamayan: {withoutEpg}");
                DebugLogger.Log("======================");
                
                RaiseDetailStatusChanged($"EPG: {totalItems:N0} kayıt ({sw.Elapsed.TotalSeconds:N1}s)");
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"EPG HATA: {ex.GetType().Name}: {ex.Message}");
                DebugLogger.Log($"EPG HATA StackTrace: {ex.StackTrace}");
                RaiseDetailStatusChanged("EPG hata");
            }
            finally
            {
                // Sent on success, error and cancellation alike, so listeners can treat it as the
                // end of the guide run.
                RaiseDetailStatusChanged("EPG_DONE");
            }
        }

        /// <summary>
        /// Tek bir kanal için EPG indir: get_simple_data_table (öncelikli, şifresiz base64) 
        /// veya get_short_epg fallback
        /// </summary>
        private static async Task<List<EPGItem>?> FetchEpgForChannel(
            HttpClient client, string loginUrl, string? username, string? password,
            string streamId, int shift)
        {
            // Tries get_simple_data_table first, then get_short_epg with limit=200 if the first
            // throws or yields no items. The result is null only when both requests throw;
            // otherwise it is a list that may be empty.
            List<EPGItem>? items = null;
            
            // 1. get_simple_data_table (base64 encoded but not encrypted)
            try
            {
                var url = ApiService.PlayerApiUrl(loginUrl, username, password, $"get_simple_data_table&stream_id={streamId}");
                var json = await client.GetStringAsync(url);
                items = ParseEpgJson(json, streamId, shift);
            }
            catch { }
            
            // 2. Fallback: get_short_epg
            if (items == null || items.Count == 0)
            {
                try
                {
                    var url = ApiService.PlayerApiUrl(loginUrl, username, password, $"get_short_epg&stream_id={streamId}&limit=200");
                    var json = await client.GetStringAsync(url);
                    items = ParseEpgJson(json, streamId, shift);
                }
                catch { }
            }
            
            return items;
        }

        /// <summary>
        /// Unix timestamp tabanlı EPG JSON parser
        /// </summary>
        private static List<EPGItem> ParseEpgJson(string json, string streamId, int shiftHours)
        {
            // Returns an empty list for empty input, a missing epg_listings array, or a parse
            // error at the start. An error partway through keeps the items already added.
            var items = new List<EPGItem>();
            if (string.IsNullOrEmpty(json)) return items;

            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("epg_listings", out var el)) return items;

                foreach (var item in el.EnumerateArray())
                {
                    // Entries whose title is empty after decoding are skipped.
                    var title = DecodeBase64(GetJsonString(item, "title"));
                    if (string.IsNullOrEmpty(title)) continue;

                    var desc = DecodeBase64(GetJsonString(item, "description"));
                    
                    // has_archive kontrolü - Xtream API'de "1", "0", "true", "false" olabilir
                    bool hasArchive = false;
                    var archiveStr = GetJsonString(item, "has_archive");
                    if (!string.IsNullOrEmpty(archiveStr))
                    {
                        // GetJsonString returns numbers as text, so a numeric 1 matches too; the
                        // comparison with "true" ignores case.
                        hasArchive = archiveStr == "1" || archiveStr.ToLower() == "true";
                    }

                    // Unix timestamp ile tam tarih hesaplama - shift ile bölge saatine çevir
                    var startDt = ParseTimestamp(
                        GetJsonString(item, "start_timestamp"),
                        GetJsonString(item, "start"),
                        shiftHours);
                    var endDt = ParseTimestamp(
                        GetJsonString(item, "stop_timestamp"),
                        GetJsonString(item, "end"),
                        shiftHours);

                    // Only the start time is required. An unparsed end stays DateTime.MinValue
                    // with an empty End text, and a non-numeric stream id is stored as 0.
                    if (startDt != DateTime.MinValue)
                    {
                        items.Add(new EPGItem
                        {
                            StreamId = int.TryParse(streamId, out var sId) ? sId : 0,
                            Title = title,
                            Description = desc,
                            StartTime = startDt,
                            EndTime = endDt,
                            Start = startDt.ToString("HH:mm"),
                            End = endDt != DateTime.MinValue ? endDt.ToString("HH:mm") : "",
                            HasArchive = hasArchive
                        });
                    }
                }
            }
            catch
            {
                // JSON parse failed
            }

            return items;
        }

        /// <summary>
        /// timestamp string'den DateTime oluştur + shift uygula
        /// </summary>
        private static DateTime ParseTimestamp(string timestampField, string fallbackField, int shiftHours)
        {
            // Unix timestamp varsa kullan (tam tarih+saat bilgisi içerir)
            if (!string.IsNullOrEmpty(timestampField) && long.TryParse(timestampField, out var unixTs) && unixTs > 0)
            {
                // Epoch seconds are converted to the machine's local time and then shifted; a
                // value of 0 or less is rejected by the test above. Example: with shift 2, a
                // programme at 20:00 local time becomes 22:00.
                var dt = DateTimeOffset.FromUnixTimeSeconds(unixTs).LocalDateTime;
                return dt.AddHours(shiftHours);
            }

            // Fallback: datetime string parse (eski portallar)
            if (!string.IsNullOrEmpty(fallbackField))
            {
                // Unix timestamp olarak parse dene
                if (long.TryParse(fallbackField, out var dateUnix) && dateUnix > 0)
                {
                    // Some entries carry epoch seconds in the text field, so a numeric value is
                    // tried first.
                    var dt = DateTimeOffset.FromUnixTimeSeconds(dateUnix).LocalDateTime;
                    return dt.AddHours(shiftHours);
                }
                
                // String datetime
                if (DateTime.TryParse(fallbackField, null, DateTimeStyles.RoundtripKind, out var strDt))
                {
                    // Non-numeric text is parsed with the current culture and RoundtripKind, then
                    // shifted.
                    return strDt.AddHours(shiftHours);
                }
            }

            // DateTime.MinValue signals "no time", and ParseEpgJson tests for it.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Strings are returned as is and numbers as their raw JSON text. A missing key or any
        /// other kind, such as null or a boolean, gives an empty string, so a JSON boolean
        /// has_archive counts as false.
        /// </summary>
        private static string GetJsonString(JsonElement el, string key)
        {
            if (el.TryGetProperty(key, out var prop))
            {
                if (prop.ValueKind == JsonValueKind.String) return prop.GetString() ?? "";
                if (prop.ValueKind == JsonValueKind.Number) return prop.ToString();
            }
            return "";
        }

        /// <summary>
        /// Base64 decode - geçersizse düz metin döndürür
        /// </summary>
        private static string DecodeBase64(string input)
        {
            // Text is decoded only if it could be base64: no spaces, a length that is a multiple
            // of 4, and only letters, digits, +, / and =. A short plain word whose length is a
            // multiple of four can therefore pass this test.
            if (string.IsNullOrEmpty(input)) return input;
            
            // Base64 olmayan karakterler varsa direkt döndür
            if (input.Contains(" ") || input.Length % 4 != 0) return input;
            
            // base64 karakterleri kontrol et
            foreach (char c in input)
            {
                if (!char.IsLetterOrDigit(c) && c != '+' && c != '/' && c != '=')
                    return input; // Base64 değil, aynen döndür
            }
            
            try
            {
                // The bytes are read as UTF-8, and the result is used only if it contains at least
                // one letter; otherwise, or if decoding throws, the input is returned unchanged.
                var bytes = Convert.FromBase64String(input);
                var decoded = Encoding.UTF8.GetString(bytes);
                
                // Decode sonucu anlamlıysa döndür
                if (decoded.Any(char.IsLetter))
                    return decoded;
            }
            catch { }
            
            return input;
        }

        /// <summary>
        /// Tüm cache'i temizler
        /// </summary>
        public async Task ClearCacheAsync()
        {
            // After the database is cleared, both sync timestamps are reset on the UI thread, so
            // the next SyncAllDataAsync fetches both content and guide again.
            await DatabaseService.Instance.ClearAllDataAsync().ConfigureAwait(false);
            
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ProfileService.Instance.Data.LastDataSync = null;
                ProfileService.Instance.Data.LastEpgSyncDate = null;
                ProfileService.Instance.Save();
            });
        }

        /// <summary>
        /// Mevcut cache durumunu döndürür
        /// </summary>
        public async Task<(int live, int vod, int series)> GetContentCountsAsync()
        {
            // The three counts are read one after another; the tuple order is live, movies,
            // series.
            var live = await DatabaseService.Instance.GetTotalLiveStreamCountAsync().ConfigureAwait(false);
            var vod = await DatabaseService.Instance.GetTotalVodStreamCountAsync().ConfigureAwait(false);
            var series = await DatabaseService.Instance.GetTotalSeriesStreamCountAsync().ConfigureAwait(false);
            return (live, vod, series);
        }
    }
}
