/*
 * Keeps a local SQLite cache of a catalogue of categories, live channels, movies, series and their
 * details, together with programme guide entries, playback progress and favourites, and answers
 * queries over it. Every public method first awaits InitializeAsync, so a connection exists before
 * any query runs; InitializeForProfileAsync can instead point the service at a per-profile
 * database file. SearchGlobalAsync combines channel-name, guide-title, movie and series matches
 * into one grouped result list and keeps the last list briefly for repeated identical queries.
 * MatchTmdbCreditsWithLocalAsync links external credit entries to local movies and series through
 * the same title normalisation rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using SQLite;
using nordaria.Models;
using System.Windows;

namespace nordaria.Services
{
    public class DatabaseService
    {
        /// <summary>
        /// Null until one of the initialise methods opens a file, and set back to null by
        /// CloseConnectionAsync.
        /// </summary>
        private SQLiteAsyncConnection? _database;
        private static DatabaseService? _instance;
        /// <summary>
        /// The default tuple has null Results, so the first search always misses the cache.
        /// </summary>
        private (string Query, DateTime Time, List<SearchResultItem> Results) _searchCache;
        private const int SEARCH_CACHE_SECONDS = 5;
        /// <summary>
        /// Path of the open file, compared in InitializeForProfileAsync to tell a repeat call for
        /// the same profile from a switch.
        /// </summary>
        private string? _currentDbPath;
        /// <summary>
        /// Taken only by InitializeAsync.
        /// </summary>
        private readonly SemaphoreSlim _initLock = new(1, 1);

        /// <summary>
        /// Created lazily on first access; the public constructor still lets callers build separate
        /// instances with their own connections.
        /// </summary>
        public static DatabaseService Instance => _instance ?? (_instance = new DatabaseService());

        public DatabaseService()
        {
        }

        /// <summary>
        /// Opens the database file for the given profile, replacing any connection that is already
        /// open on another file.
        /// </summary>
        public async Task InitializeForProfileAsync(string profileId)
        {
            try
            {
                // An empty id leaves the current connection, if any, untouched.
                if (string.IsNullOrEmpty(profileId)) return;
                string newDbName = $"drarodor_{profileId}.db3";
                string newDbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), newDbName);
                string oldDbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "drarodor.db3");
                // A profile without its own file starts as a copy of the shared file; if the copy
                // throws, the error is ignored and the Create flag below yields a new empty file.
                if (!File.Exists(newDbPath) && File.Exists(oldDbPath))
                {
                    try { File.Copy(oldDbPath, newDbPath); } catch { }
                }
                // Same file already open: only make sure the tables and indexes exist, keeping the
                // connection.
                if (_database != null && _currentDbPath == newDbPath)
                {
                    await CreateTablesAsync();
                    return;
                }
                if (_database != null) await _database.CloseAsync();
                _currentDbPath = newDbPath;
                // DateTimes are stored as ticks. Range comparisons on StartTime/EndTime and the
                // prune cutoff therefore compare numbers. Without FullMutex sqlite-net takes its own
                // lock on every call, so the sync's parallel saves never interleave their transactions.
                _database = new SQLiteAsyncConnection(newDbPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create, storeDateTimeAsTicks: true);
                await _database.EnableWriteAheadLoggingAsync();
                await CreateTablesAsync();
            }
            catch (Exception)
            {
                throw;
            }
        }
        public async Task InitializeAsync()
        {
            // This returns as soon as any connection exists, including a profile one, so it never
            // switches a profile back to the shared file. Calls that arrive while the first one
            // creates the tables wait for it.
            await _initLock.WaitAsync();
            try
            {
                if (_database != null) return;
                string oldDbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "drarodor.db3");
                _currentDbPath = oldDbPath;
                _database = new SQLiteAsyncConnection(oldDbPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create, storeDateTimeAsTicks: true);
                await _database.EnableWriteAheadLoggingAsync();
                await CreateTablesAsync();
            }
            finally { _initLock.Release(); }
        }

        /// <summary>
        /// Creates each table if absent, then the indexes that back the CategoryId, Type and
        /// StreamId filters used by the getters below.
        /// </summary>
        private async Task CreateTablesAsync()
        {
            await _database!.CreateTableAsync<CachedCategory>();
            await _database.CreateTableAsync<CachedLiveStream>();
            await _database.CreateTableAsync<CachedVodStream>();
            await _database.CreateTableAsync<CachedSeriesStream>();
            await _database.CreateTableAsync<CachedMovieDetail>();
            await _database.CreateTableAsync<CachedSeriesDetail>();
            await _database.CreateTableAsync<PlaybackHistory>();
            await _database.CreateTableAsync<FavoriteItem>();
            await _database.CreateTableAsync<CachedEPGItem>();
            // Index creation errors are caught and dropped, so a failed index never stops
            // initialisation.
            try
            {
                await _database.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_live_category ON CachedLiveStream(CategoryId)");
                await _database.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_vod_category ON CachedVodStream(CategoryId)");
                await _database.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_series_category ON CachedSeriesStream(CategoryId)");
                await _database.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_category_type ON CachedCategory(Type)");
                await _database.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_history_type ON PlaybackHistory(Type)");
                await _database.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_favorite_type ON FavoriteItem(Type)");
                await _database.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_epg_stream ON CachedEPGItem(StreamId)");
                await _database.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_epg_title ON CachedEPGItem(Title)");
            }
            catch { }
        }

        /// <summary>
        /// After this, the next call to any method goes through InitializeAsync, which opens the
        /// shared file rather than a profile file unless InitializeForProfileAsync is called again.
        /// </summary>
        public async Task CloseConnectionAsync()
        {
            if (_database != null)
            {
                await _database.CloseAsync();
                _database = null;
            }
        }

        /// <summary>
        /// Adds the item only when no row with the same StreamId and Type exists, so adding twice
        /// keeps one row and its first AddedDate.
        /// </summary>
        public async Task AddFavoriteAsync(FavoriteItem item)
        {
            await InitializeAsync();
            if (!await IsFavoriteAsync(item.StreamId, item.Type))
            {
                // AddedDate drives the newest-first order of GetFavoritesAsync.
                item.AddedDate = DateTime.Now;
                await _database!.InsertAsync(item);
            }
        }

        /// <summary>
        /// Deletes only the first row that matches both StreamId and Type; with AddFavoriteAsync as
        /// the only writer there is at most one.
        /// </summary>
        public async Task RemoveFavoriteAsync(string streamId, string type)
        {
            await InitializeAsync();
            var item = await _database!.Table<FavoriteItem>().Where(f => f.StreamId == streamId && f.Type == type).FirstOrDefaultAsync();
            if (item != null)
            {
                await _database.DeleteAsync(item);
            }
        }

        public async Task<bool> IsFavoriteAsync(string streamId, string type)
        {
            await InitializeAsync();
            return await _database!.Table<FavoriteItem>().Where(f => f.StreamId == streamId && f.Type == type).CountAsync() > 0;
        }

        /// <summary>
        /// A null or empty type returns favourites of every type, newest first.
        /// </summary>
        public async Task<List<FavoriteItem>> GetFavoritesAsync(string? type = null)
        {
            await InitializeAsync();
            if (string.IsNullOrEmpty(type))
                return await _database!.Table<FavoriteItem>().OrderByDescending(f => f.AddedDate).ToListAsync();
            return await _database!.Table<FavoriteItem>().Where(f => f.Type == type).OrderByDescending(f => f.AddedDate).ToListAsync();
        }

        public async Task<CachedMovieDetail?> GetMovieDetailAsync(string streamId)
        {
            await InitializeAsync();
            return await _database!.Table<CachedMovieDetail>().Where(m => m.StreamId == streamId).FirstOrDefaultAsync();
        }

        /// <summary>
        /// InsertOrReplaceAsync overwrites an existing row with the same primary key instead of
        /// adding a second one.
        /// </summary>
        public async Task SaveMovieDetailAsync(CachedMovieDetail detail)
        {
            await InitializeAsync();
            await _database!.InsertOrReplaceAsync(detail);
        }

        public async Task<CachedSeriesDetail?> GetSeriesDetailAsync(string seriesId)
        {
            await InitializeAsync();
            return await _database!.Table<CachedSeriesDetail>().Where(s => s.SeriesId == seriesId).FirstOrDefaultAsync();
        }

        public async Task SaveSeriesDetailAsync(CachedSeriesDetail detail)
        {
            await InitializeAsync();
            await _database!.InsertOrReplaceAsync(detail);
        }

        public async Task<List<CachedCategory>> GetCategoriesAsync(string type)
        {
            await InitializeAsync();
            return await _database!.Table<CachedCategory>().Where(c => c.Type == type).OrderBy(c => c.Order).ToListAsync();
        }

        /// <summary>
        /// Replaces all categories of one type with the given list.
        /// </summary>
        public async Task SaveCategoriesAsync(List<Category> categories, string type)
        {
            await InitializeAsync();
            await _database!.ExecuteAsync("DELETE FROM CachedCategory WHERE Type = ?", type);
            var cached = new List<CachedCategory>();
            for (int i = 0; i < categories.Count; i++)
            {
                var cat = categories[i];
                // Order records the position in the incoming list, so GetCategoriesAsync returns
                // them in the order they were received.
                cached.Add(new CachedCategory { CategoryId = cat.CategoryId, CategoryName = cat.CategoryName, ParentId = cat.ParentId, Order = i, Type = type });
            }
            // The second argument runs all inserts in one transaction.
            await _database.InsertAllAsync(cached, true);
        }

        public async Task<List<CachedLiveStream>> GetLiveStreamsAsync(string? categoryId)
        {
            await InitializeAsync();
            if (string.IsNullOrEmpty(categoryId))
                return await _database!.Table<CachedLiveStream>().OrderBy(s => s.Order).ToListAsync();
            return await _database!.Table<CachedLiveStream>().Where(s => s.CategoryId == categoryId).OrderBy(s => s.Order).ToListAsync();
        }

        /// <summary>
        /// A null or empty categoryId empties the whole live-stream table; otherwise only that
        /// category's rows are replaced.
        /// </summary>
        public async Task SaveLiveStreamsAsync(List<LiveStream> streams, string? categoryId)
        {
            await InitializeAsync();
            if (string.IsNullOrEmpty(categoryId))
                await _database!.ExecuteAsync("DELETE FROM CachedLiveStream");
            else
                await _database!.ExecuteAsync("DELETE FROM CachedLiveStream WHERE CategoryId = ?", categoryId);
            var cached = new List<CachedLiveStream>();
            for (int i = 0; i < streams.Count; i++)
            {
                var s = streams[i];
                cached.Add(new CachedLiveStream
                {
                    StreamId = s.StreamId,
                    Num = s.Num,
                    Name = s.Name,
                    StreamIcon = s.StreamIcon,
                    CategoryId = s.CategoryId,
                    TvArchive = s.TvArchive,
                    TvArchiveDuration = s.TvArchiveDuration,
                    EpgChannelId = s.EpgChannelId,
                    Order = i
                });
            }
            await _database.InsertAllAsync(cached, true);
        }

        public async Task<List<CachedVodStream>> GetVodStreamsAsync(string? categoryId)
        {
            await InitializeAsync();
            if (string.IsNullOrEmpty(categoryId))
                return await _database!.Table<CachedVodStream>().OrderBy(s => s.Order).ToListAsync();
            return await _database!.Table<CachedVodStream>().Where(s => s.CategoryId == categoryId).OrderBy(s => s.Order).ToListAsync();
        }

        public async Task SaveVodStreamsAsync(List<VodStream> streams, string categoryId)
        {
            await InitializeAsync();
            await _database!.ExecuteAsync("DELETE FROM CachedVodStream WHERE CategoryId = ?", categoryId);
            var cached = new List<CachedVodStream>();
            for (int i = 0; i < streams.Count; i++)
            {
                var s = streams[i];
                cached.Add(new CachedVodStream
                {
                    StreamId = s.StreamId,
                    Name = s.Name,
                    StreamIcon = s.StreamIcon,
                    CategoryId = categoryId,
                    Added = s.Added,
                    Order = i
                });
            }
            await _database.InsertAllAsync(cached, true);
        }

        public async Task<List<CachedSeriesStream>> GetSeriesStreamsAsync(string? categoryId)
        {
            await InitializeAsync();
            if (string.IsNullOrEmpty(categoryId))
                return await _database!.Table<CachedSeriesStream>().OrderBy(s => s.Order).ToListAsync();
            return await _database!.Table<CachedSeriesStream>().Where(s => s.CategoryId == categoryId).OrderBy(s => s.Order).ToListAsync();
        }

        public async Task SaveSeriesStreamsAsync(List<SeriesStream> streams, string categoryId)
        {
            await InitializeAsync();
            // Old rows of the category are loaded and deleted one by one before the new list is
            // inserted.
            var existing = await _database!.Table<CachedSeriesStream>().Where(s => s.CategoryId == categoryId).ToListAsync();
            foreach (var e in existing) await _database.DeleteAsync(e);
            var cached = new List<CachedSeriesStream>();
            for (int i = 0; i < streams.Count; i++)
            {
                var s = streams[i];
                cached.Add(new CachedSeriesStream
                {
                    SeriesId = s.SeriesId,
                    Name = s.Name,
                    Cover = s.Cover,
                    CategoryId = categoryId,
                    LastModified = s.LastModified,
                    Order = i
                });
            }
            await _database.InsertAllAsync(cached, true);
        }

        /// <summary>
        /// Replaces the stored guide for one stream; a null or empty list returns before anything
        /// is deleted, keeping the old entries.
        /// </summary>
        public async Task SaveEPGAsync(string streamId, List<EPGItem> items)
        {
            if (items == null || items.Count == 0) return;
            await InitializeAsync();
            
            try {
                // Any exception from the delete or the insert is caught and not rethrown.
                await _database!.ExecuteAsync("DELETE FROM CachedEPGItem WHERE StreamId = ?", streamId);
                
                var cachedItems = items.Select(i => new CachedEPGItem {
                    StreamId = streamId,
                    Title = i.Title,
                    Description = i.Description,
                    StartTime = i.StartTime,
                    EndTime = i.EndTime,
                    HasArchive = i.HasArchive
                }).ToList();
                
                await _database.InsertAllAsync(cachedItems, true);
            } catch (Exception) { }
        }

        /// <summary>
        /// Returns every programme of the stream that overlaps the window, ordered by start. With a
        /// 10:00 to 12:00 window, a 09:30 to 10:30 programme is included because it ends after
        /// 10:00 and starts before 12:00.
        /// </summary>
        public async Task<List<EPGItem>> GetEPGByStreamAsync(string streamId, DateTime from, DateTime to)
        {
            await InitializeAsync();
            if (string.IsNullOrEmpty(streamId)) return new List<EPGItem>();

            var channel = await _database!.Table<CachedLiveStream>().Where(x => x.StreamId == streamId).FirstOrDefaultAsync();
            // A channel counts as archived when TvArchive is "1" or "true" in any letter case; the
            // same test appears in the search code.
            bool channelHasArchive = channel != null && (channel.TvArchive == "1" || channel.TvArchive?.ToLower() == "true");

            var results = await _database!.Table<CachedEPGItem>()
                .Where(x => x.StreamId == streamId && x.EndTime >= from && x.StartTime <= to)
                .OrderBy(x => x.StartTime)
                .ToListAsync();
            
            return results.Select(x => new EPGItem {
                Title = x.Title,
                Description = x.Description,
                StartTime = x.StartTime,
                EndTime = x.EndTime,
                Start = x.StartTime.ToString("HH:mm"),
                End = x.EndTime.ToString("HH:mm"),
                HasArchive = x.HasArchive || channelHasArchive
            }).ToList();
        }

        /// <summary>
        /// Deletes programmes that ended more than daysToKeep days before now. With the default 3
        /// and now at 12:00, anything that ended before 12:00 three days ago goes; 0 removes every
        /// programme that has already ended.
        /// </summary>
        public async Task PruneEPGAsync(int daysToKeep = 3)
        {
            await InitializeAsync();
            var cutoff = DateTime.Now.AddDays(-daysToKeep);
            await _database!.ExecuteAsync("DELETE FROM CachedEPGItem WHERE EndTime < ?", cutoff);
        }

        public async Task ClearEPGAsync()
        {
            await InitializeAsync();
            await _database!.DeleteAllAsync<CachedEPGItem>();
        }

        /// <summary>
        /// Gives the distinct stream ids that have at least one stored guide entry.
        /// </summary>
        public async Task<HashSet<string>> GetStreamIdsWithEPGAsync()
        {
            await InitializeAsync();
            var ids = await _database!.QueryScalarsAsync<string>("SELECT DISTINCT StreamId FROM CachedEPGItem");
            return new HashSet<string>(ids ?? new List<string>());
        }

        /// <summary>
        /// Clears the catalogue, details and guide; PlaybackHistory and FavoriteItem rows are kept.
        /// </summary>
        public async Task ClearAllDataAsync()
        {
            await InitializeAsync();
            await _database!.DeleteAllAsync<CachedCategory>();
            await _database.DeleteAllAsync<CachedLiveStream>();
            await _database.DeleteAllAsync<CachedVodStream>();
            await _database.DeleteAllAsync<CachedSeriesStream>();
            await _database.DeleteAllAsync<CachedMovieDetail>();
            await _database.DeleteAllAsync<CachedSeriesDetail>();
            await _database.DeleteAllAsync<CachedEPGItem>();
        }

        /// <summary>
        /// Any stored category, of any type, counts as cached data.
        /// </summary>
        public async Task<bool> HasCachedDataAsync()
        {
            await InitializeAsync();
            return await _database!.Table<CachedCategory>().CountAsync() > 0;
        }

        public async Task<int> GetTotalLiveStreamCountAsync()
        {
            await InitializeAsync();
            return await _database!.Table<CachedLiveStream>().CountAsync();
        }

        public async Task<int> GetTotalVodStreamCountAsync()
        {
            await InitializeAsync();
            return await _database!.Table<CachedVodStream>().CountAsync();
        }

        public async Task<int> GetTotalSeriesStreamCountAsync()
        {
            await InitializeAsync();
            return await _database!.Table<CachedSeriesStream>().CountAsync();
        }

        public async Task<int> GetTotalCategoryCountAsync(string type)
        {
            await InitializeAsync();
            return await _database!.Table<CachedCategory>().Where(c => c.Type == type).CountAsync();
        }

        /// <summary>
        /// Builds the grouped result list in four passes: channel names, guide titles, movie names
        /// and series names, then reorders by group.
        /// </summary>
        public async Task<List<SearchResultItem>> SearchGlobalAsync(string query)
        {
            await InitializeAsync();
            var results = new List<SearchResultItem>();
            var normalizeQuery = query.Trim();
            // A blank or whitespace-only query returns an empty list without touching the cache.
            if (string.IsNullOrEmpty(normalizeQuery)) return results;
            
            // The key is the trimmed query with its original casing, so "BBC" and "bbc" are cached
            // separately; a hit within 5 seconds returns the same list object.
            if (_searchCache.Results != null && _searchCache.Query == normalizeQuery)
            {
                if ((DateTime.Now - _searchCache.Time).TotalSeconds < SEARCH_CACHE_SECONDS)
                    return _searchCache.Results;
            }

            var queryLower = normalizeQuery.ToLowerInvariant();
            // Words are split on spaces only; a multi-word query must match every word, in any
            // order.
            var searchWords = queryLower.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            var now = DateTime.Now;

            List<CachedLiveStream> liveStreams;
            // One word: the name filter runs in the database query and stops at 60 channels.
            if (searchWords.Length <= 1)
            {
                liveStreams = await _database!.Table<CachedLiveStream>()
                    .Where(x => x.Name != null && x.Name.ToLower().Contains(queryLower))
                    .Take(60).ToListAsync();
            }
            else
            {
                // Several words: the database returns up to 300 channels whose name contains the
                // first word, and the other words are then checked in memory. For "bbc one hd",
                // only the first 300 names containing "bbc" are tested for "one" and "hd".
                var firstWord = searchWords[0];
                var containsFirst = await _database!.Table<CachedLiveStream>()
                    .Where(x => x.Name != null && x.Name.ToLower().Contains(firstWord))
                    .Take(300).ToListAsync();
                liveStreams = containsFirst
                    .Where(x => searchWords.All(w => x.Name!.ToLowerInvariant().Contains(w)))
                    .Take(60).ToList();
            }

            foreach (var item in liveStreams)
            {
                CachedEPGItem? currentEPG = null;
                try
                {
                    // The current programme is the first entry, by start time, whose span includes
                    // now; a failed lookup leaves it null and the channel is still listed.
                    var epgs = await _database!.Table<CachedEPGItem>().Where(e => e.StreamId == item.StreamId).OrderBy(e => e.StartTime).ToListAsync();
                    currentEPG = epgs.FirstOrDefault(e => e.StartTime <= now && e.EndTime >= now);
                }
                catch { }

                results.Add(new SearchResultItem 
                { 
                    Id = item.StreamId, 
                    Name = item.Name, 
                    Type = "LIVE", 
                    TypeDisplay = App.GetResourceString("str_live"), 
                    IsLiveNow = true,
                    Image = item.StreamIcon,
                    CategoryId = item.CategoryId,
                    Group = "LIVE",
                    CategoryName = App.GetResourceString("str_search_cat_live"),
                    TvArchive = item.TvArchive,
                    CurrentProgram = currentEPG?.Title,
                    TimeRange = currentEPG != null ? $"{currentEPG.StartTime:HH:mm} - {currentEPG.EndTime:HH:mm}" : ""
                });

                // Archived channels appear twice, once in the LIVE group and once in the CATCHUP
                // group.
                if (item.TvArchive == "1" || item.TvArchive?.ToLower() == "true")
                {
                    results.Add(new SearchResultItem 
                    { 
                        Id = item.StreamId, 
                        Name = item.Name, 
                        Type = "CATCHUP", 
                        TypeDisplay = App.GetResourceString("str_archive"), 
                        IsLiveNow = true,
                        Image = item.StreamIcon,
                        CategoryId = item.CategoryId,
                        Group = "CATCHUP",
                        CategoryName = App.GetResourceString("str_search_cat_catchup"),
                        TvArchive = item.TvArchive,
                        CurrentProgram = currentEPG?.Title,
                        TimeRange = currentEPG != null ? $"{currentEPG.StartTime:HH:mm} - {currentEPG.EndTime:HH:mm}" : ""
                    });
                }
            }

            try 
            {
                // Guide entries that have not ended are loaded, then kept only if they start
                // within the next three days.
                var epgAll = await _database!.Table<CachedEPGItem>()
                    .Where(e => e.EndTime >= now)
                    .OrderBy(e => e.StartTime).ToListAsync();
                var epgMaxDate = now.AddDays(3);
                var epgList = epgAll.Where(e => e.StartTime <= epgMaxDate).ToList();
                
                List<CachedEPGItem> epgMatches;
                if (searchWords.Length <= 1)
                {
                    epgMatches = epgList.Where(e => e.Title != null && e.Title.ToLowerInvariant().Contains(queryLower)).Take(150).ToList();
                }
                else
                {
                    epgMatches = epgList
                        .Where(e => e.Title != null && searchWords.All(w => e.Title.ToLowerInvariant().Contains(w)))
                        .Take(150).ToList();
                }
                // Up to 150 title matches are taken first; the ones airing now then move to the
                // front, and the rest follow by start time.
                epgMatches = epgMatches.OrderByDescending(e => e.StartTime <= now && e.EndTime >= now).ThenBy(e => e.StartTime).ToList();
                
                // All channels are loaded once so each guide match can find its channel in memory;
                // matches whose stream id has no channel are skipped.
                var allStreams = await _database!.Table<CachedLiveStream>().ToListAsync();
                foreach (var epg in epgMatches)
                {
                    var stream = allStreams.FirstOrDefault(s => s.StreamId == epg.StreamId);
                    if (stream != null)
                    {
                        var combinedName = $"{stream.Name} - {epg.Title}";
                        // The name-only entries added above never share this combined name, so
                        // this check only drops repeated airings of the same title on the same
                        // channel, keeping the first in the order above.
                        if (!results.Any(r => r.Id == stream.StreamId && r.Name == combinedName))
                        {
                            bool hasArchive = stream.TvArchive == "1" || stream.TvArchive?.ToLower() == "true";
                            bool isLive = epg.StartTime <= now && epg.EndTime >= now;
                            string timeInfo;
                            // Label examples: airing now gives a red dot and the time range, later
                            // today or tomorrow gives the localised day word and start time, and
                            // anything further out gives day/month and start time.
                            if (isLive)
                                timeInfo = $"🔴 {epg.StartTime:HH:mm} - {epg.EndTime:HH:mm}";
                            else if (epg.StartTime.Date == now.Date)
                                timeInfo = $"📅 {App.GetResourceString("str_today")} {epg.StartTime:HH:mm}";
                            else if (epg.StartTime.Date == now.Date.AddDays(1))
                                timeInfo = $"📅 {App.GetResourceString("str_tomorrow")} {epg.StartTime:HH:mm}";
                            else
                                timeInfo = $"📅 {epg.StartTime:dd/MM} {epg.StartTime:HH:mm}";

                            // On archived channels a guide match goes in the CATCHUP group, and is
                            // shown as live only while it airs; otherwise it goes in the LIVE
                            // group.
                            if (hasArchive)
                            {
                                results.Add(new SearchResultItem 
                                { 
                                    Id = stream.StreamId, 
                                    Name = combinedName, 
                                    Type = "CATCHUP", 
                                    TypeDisplay = isLive ? App.GetResourceString("str_live") : App.GetResourceString("str_archive"), 
                                    IsLiveNow = isLive,
                                    EpgInfo = timeInfo,
                                    Image = stream.StreamIcon,
                                    CategoryId = stream.CategoryId,
                                    Group = "CATCHUP",
                                    CategoryName = App.GetResourceString("str_search_cat_catchup"),
                                    TvArchive = stream.TvArchive,
                                    EpgStartTime = epg.StartTime
                                });
                            }
                            else
                            {
                                results.Add(new SearchResultItem 
                                { 
                                    Id = stream.StreamId, 
                                    Name = combinedName, 
                                    Type = "LIVE", 
                                    TypeDisplay = App.GetResourceString("str_live"), 
                                    IsLiveNow = isLive,
                                    EpgInfo = timeInfo,
                                    Image = stream.StreamIcon,
                                    CategoryId = stream.CategoryId,
                                    Group = "LIVE",
                                    CategoryName = App.GetResourceString("str_search_cat_live"),
                                    TvArchive = stream.TvArchive,
                                    EpgStartTime = epg.StartTime
                                });
                            }
                        }
                    }
                }
            }
            catch { }

            List<CachedVodStream> vodStreams;
            // Movies use the same one-word and multi-word scheme as channels, capped at 40.
            if (searchWords.Length <= 1)
            {
                vodStreams = await _database!.Table<CachedVodStream>()
                    .Where(x => x.Name != null && x.Name.ToLower().Contains(queryLower))
                    .Take(40).ToListAsync();
            }
            else
            {
                var firstWord = searchWords[0];
                var containsFirst = await _database!.Table<CachedVodStream>()
                    .Where(x => x.Name != null && x.Name.ToLower().Contains(firstWord))
                    .Take(300).ToListAsync();
                vodStreams = containsFirst
                    .Where(x => searchWords.All(w => x.Name!.ToLowerInvariant().Contains(w)))
                    .Take(40).ToList();
            }

            foreach (var item in vodStreams)
                results.Add(new SearchResultItem { Id = item.StreamId, Name = item.Name, Type = "VOD", TypeDisplay = App.GetResourceString("str_movie_label"), Image = item.StreamIcon, CategoryId = item.CategoryId, Group = "VOD", CategoryName = App.GetResourceString("str_search_cat_vod") });

            List<CachedSeriesStream> seriesStreams;
            // Series follow the same scheme with a cap of 40, using SeriesId and Cover in the
            // result.
            if (searchWords.Length <= 1)
            {
                seriesStreams = await _database!.Table<CachedSeriesStream>()
                    .Where(x => x.Name != null && x.Name.ToLower().Contains(queryLower))
                    .Take(40).ToListAsync();
            }
            else
            {
                var firstWord = searchWords[0];
                var containsFirst = await _database!.Table<CachedSeriesStream>()
                    .Where(x => x.Name != null && x.Name.ToLower().Contains(firstWord))
                    .Take(300).ToListAsync();
                seriesStreams = containsFirst
                    .Where(x => searchWords.All(w => x.Name!.ToLowerInvariant().Contains(w)))
                    .Take(40).ToList();
            }

            foreach (var item in seriesStreams)
                results.Add(new SearchResultItem { Id = item.SeriesId, Name = item.Name, Type = "SERIES", TypeDisplay = App.GetResourceString("str_series_label"), Image = item.Cover, CategoryId = item.CategoryId, Group = "SERIES", CategoryName = App.GetResourceString("str_search_cat_series") });

            var liveContent = new List<SearchResultItem>();
            
            // Channel-name matches have no EpgInfo and guide matches do, which is how the two
            // kinds are told apart here.
            var liveWithProgram = results.Where(r => r.Group == "LIVE" && !string.IsNullOrEmpty(r.EpgInfo)).ToList();
            var liveWithoutProgram = results.Where(r => r.Group == "LIVE" && string.IsNullOrEmpty(r.EpgInfo)).ToList();
            
            liveContent.AddRange(liveWithoutProgram);
            // Guide matches airing now come first, then the rest by start; a missing start time
            // sorts last.
            liveContent.AddRange(liveWithProgram
                .OrderByDescending(r => r.IsLiveNow)
                .ThenBy(r => r.EpgStartTime ?? DateTime.MaxValue));
            
            var catchupContent = new List<SearchResultItem>();
            
            var catchupWithProgram = results.Where(r => r.Group == "CATCHUP" && !string.IsNullOrEmpty(r.EpgInfo)).ToList();
            var catchupWithoutProgram = results.Where(r => r.Group == "CATCHUP" && string.IsNullOrEmpty(r.EpgInfo)).ToList();
            
            catchupContent.AddRange(catchupWithoutProgram);
            catchupContent.AddRange(catchupWithProgram
                .OrderByDescending(r => r.IsLiveNow)
                .ThenBy(r => r.EpgStartTime ?? DateTime.MaxValue));
            
            var vodContent = results.Where(r => r.Group == "VOD").ToList();
            var seriesContent = results.Where(r => r.Group == "SERIES").ToList();
            
            // The final order is LIVE, CATCHUP, VOD, then SERIES, and this list is what the cache
            // keeps.
            results.Clear();
            results.AddRange(liveContent);
            results.AddRange(catchupContent);
            results.AddRange(vodContent);
            results.AddRange(seriesContent);

            _searchCache = (normalizeQuery, DateTime.Now, results);
            
            return results;
        }

        /// <summary>
        /// Keeps one history row per StreamId and Type, updating it in place when it exists.
        /// </summary>
        public async Task SavePlaybackProgressAsync(string type, string streamId, string name, string? image, long position, long duration, string? categoryId = null, string? seriesId = null)
        {
            await InitializeAsync();
            var existing = await _database!.Table<PlaybackHistory>()
                .Where(h => h.StreamId == streamId && h.Type == type)
                .FirstOrDefaultAsync();

            if (existing != null)
            {
                existing.Position = position;
                existing.Duration = duration;
                existing.Name = name;
                existing.Image = image;
                existing.LastWatched = DateTime.Now;
                // A null categoryId or seriesId leaves the stored value as it was.
                if (categoryId != null) existing.CategoryId = categoryId;
                if (seriesId != null) existing.SeriesId = seriesId;
                
                await _database.UpdateAsync(existing);
            }
            else
            {
                // When a new episode of a series is recorded, rows for the series' other episodes
                // are deleted first, so the history keeps only the latest episode per series; a
                // failed delete is ignored.
                if (type == "series" && !string.IsNullOrEmpty(seriesId))
                {
                    try
                    {
                        await _database!.ExecuteAsync("DELETE FROM PlaybackHistory WHERE Type = 'series' AND SeriesId = ? AND StreamId != ?", seriesId, streamId);
                    }
                    catch { }
                }

                var history = new PlaybackHistory
                {
                    Type = type,
                    StreamId = streamId,
                    SeriesId = seriesId,
                    Name = name,
                    Image = image,
                    Position = position,
                    Duration = duration,
                    CategoryId = categoryId,
                    LastWatched = DateTime.Now
                };
                await _database.InsertAsync(history);
            }
        }

        public async Task<PlaybackHistory?> GetPlaybackProgressAsync(string type, string streamId)
        {
            await InitializeAsync();
            return await _database!.Table<PlaybackHistory>()
                .Where(h => h.StreamId == streamId && h.Type == type)
                .FirstOrDefaultAsync();
        }

        public async Task<List<PlaybackHistory>> GetHistoryAsync(string type)
        {
            await InitializeAsync();
            return await _database!.Table<PlaybackHistory>()
                .Where(h => h.Type == type)
                .OrderByDescending(h => h.LastWatched)
                .ToListAsync();
        }

        /// <summary>
        /// A null or empty type clears the whole history.
        /// </summary>
        public async Task ClearHistoryAsync(string? type = null)
        {
            await InitializeAsync();
            if (string.IsNullOrEmpty(type))
            {
                await _database!.DeleteAllAsync<PlaybackHistory>();
            }
            else
            {
                await _database!.ExecuteAsync("DELETE FROM PlaybackHistory WHERE Type = ?", type);
            }
        }

        /// <summary>
        /// Fetches progress for many streams in one query; an empty or null id list returns an
        /// empty list.
        /// </summary>
        public async Task<List<PlaybackHistory>> GetBulkPlaybackProgressAsync(string type, List<string> streamIds)
        {
            await InitializeAsync();
            var results = new List<PlaybackHistory>();
            if (streamIds == null || streamIds.Count == 0) return results;

            try
            {
                // One placeholder per id: three ids give "IN (?,?,?)" with parameters type, id1,
                // id2, id3, in that order to line up with the SQL.
                var placeholders = string.Join(",", Enumerable.Range(0, streamIds.Count).Select(i => "?"));
                var sql = $"SELECT * FROM PlaybackHistory WHERE Type = ? AND StreamId IN ({placeholders})";
                
                var parameters = new List<object> { type };
                parameters.AddRange(streamIds);
                
                // A failing query is caught and an empty list is returned.
                results = await _database!.QueryAsync<PlaybackHistory>(sql, parameters.ToArray());
            }
            catch (Exception)
            {

            }
            return results;
        }

        /// <summary>
        /// For each credit, in credit order, finds at most one local movie or series by normalised
        /// title and returns each local item once.
        /// </summary>
        public async Task<List<SearchResultItem>> MatchTmdbCreditsWithLocalAsync(List<TmdbCreditItem> credits)
        {
            await InitializeAsync();
            var results = new List<SearchResultItem>();
            if (credits == null || credits.Count == 0) return results;
            
            var allVod = await _database!.Table<CachedVodStream>().ToListAsync();
            var allSeries = await _database!.Table<CachedSeriesStream>().ToListAsync();
            
            // Local names are normalised once up front; names under two characters after
            // normalising are dropped and can never match.
            var vodWithNormalized = new List<(CachedVodStream Stream, string NormalizedName)>();
            foreach (var v in allVod)
            {
                var n = NormalizeTitleForMatch(v.Name);
                if (!string.IsNullOrEmpty(n) && n.Length >= 2)
                    vodWithNormalized.Add((v, n));
            }
            
            var seriesWithNormalized = new List<(CachedSeriesStream Stream, string NormalizedName)>();
            foreach (var s in allSeries)
            {
                var n = NormalizeTitleForMatch(s.Name);
                if (!string.IsNullOrEmpty(n) && n.Length >= 2)
                    seriesWithNormalized.Add((s, n));
            }
            
            foreach (var credit in credits)
            {
                var searchTitles = GetCreditSearchTitles(credit);
                if (searchTitles.Count == 0) continue;
                
                // Movie credits are matched only against movies and tv credits only against
                // series; any other MediaType is skipped.
                if (credit.MediaType == "movie")
                {
                    CachedVodStream? match = null;
                    // Search titles are tried in order, display title first, and for each title
                    // the first local item that passes IsTitleMatch wins.
                    foreach (var title in searchTitles)
                    {
                        foreach (var v in vodWithNormalized)
                        {
                            if (IsTitleMatch(v.NormalizedName, title))
                            {
                                match = v.Stream;
                                break;
                            }
                        }
                        if (match != null) break;
                    }
                    
                    if (match != null && !results.Any(r => r.Id == match.StreamId && r.Type == "VOD"))
                    {
                        results.Add(new SearchResultItem
                        {
                            Id = match.StreamId,
                            Name = match.Name,
                            Type = "VOD",
                            TypeDisplay = App.GetResourceString("str_movie_label"),
                            Image = match.StreamIcon,
                            CategoryId = match.CategoryId,
                            Group = "VOD",
                            CategoryName = App.GetResourceString("str_search_cat_vod")
                        });
                    }
                }
                else if (credit.MediaType == "tv")
                {
                    CachedSeriesStream? match = null;
                    foreach (var title in searchTitles)
                    {
                        foreach (var s in seriesWithNormalized)
                        {
                            if (IsTitleMatch(s.NormalizedName, title))
                            {
                                match = s.Stream;
                                break;
                            }
                        }
                        if (match != null) break;
                    }
                    
                    if (match != null && !results.Any(r => r.Id == match.SeriesId && r.Type == "SERIES"))
                    {
                        results.Add(new SearchResultItem
                        {
                            Id = match.SeriesId,
                            Name = match.Name,
                            Type = "SERIES",
                            TypeDisplay = App.GetResourceString("str_series_label"),
                            Image = match.Cover,
                            CategoryId = match.CategoryId,
                            Group = "SERIES",
                            CategoryName = App.GetResourceString("str_search_cat_series")
                        });
                    }
                }
            }
            
            return results;
        }
        
        /// <summary>
        /// Returns the normalised display title and, when it differs, the normalised original
        /// title, skipping any shorter than two characters; the original is OriginalTitle for
        /// movies and OriginalName otherwise.
        /// </summary>
        private static List<string> GetCreditSearchTitles(TmdbCreditItem credit)
        {
            var titles = new List<string>();
            
            var displayNorm = NormalizeTitleForMatch(credit.DisplayTitle);
            if (!string.IsNullOrEmpty(displayNorm) && displayNorm.Length >= 2)
                titles.Add(displayNorm);
            
            var originalTitle = credit.MediaType == "movie"
                ? NormalizeTitleForMatch(credit.OriginalTitle)
                : NormalizeTitleForMatch(credit.OriginalName);
            if (!string.IsNullOrEmpty(originalTitle) && originalTitle.Length >= 2 && originalTitle != displayNorm)
                titles.Add(originalTitle);
            
            return titles;
        }
        
        /// <summary>
        /// Titles match when equal, or when one contains the other and the shorter is at least 85%
        /// as long. "blade runner 2" (14) and "blade runner" (12) match since 12 ≥ 11.9; "aliens"
        /// (6) and "alien" (5) do not since 5 &lt; 5.1.
        /// </summary>
        private static bool IsTitleMatch(string localTitle, string searchTitle)
        {
            if (localTitle == searchTitle) return true;
            if (localTitle.Contains(searchTitle) || searchTitle.Contains(localTitle))
            {
                var shorter = Math.Min(localTitle.Length, searchTitle.Length);
                var longer = Math.Max(localTitle.Length, searchTitle.Length);
                if (shorter >= longer * 0.85) return true;
            }
            return false;
        }

        /// <summary>
        /// Strips a four-digit year in parentheses or brackets, drops colons and en dashes, turns
        /// hyphens into spaces, collapses whitespace, trims and lowercases. "Spider-Man: No Way
        /// Home (2021)" becomes "spider man no way home"; null or empty gives "".
        /// </summary>
        private static string NormalizeTitleForMatch(string? title)
        {
            if (string.IsNullOrEmpty(title)) return "";
            var noYear = Regex.Replace(title, @"\s*[\(\[]\d{4}[\)\]]\s*", "");
            var noDash = noYear.Replace(":", "").Replace("–", "").Replace("-", " ");
            var noDoubleSpace = Regex.Replace(noDash, @"\s+", " ");
            return noDoubleSpace.Trim().ToLowerInvariant();
        }
    }
}
