/*
 * Talks to the panel and builds playback addresses. LoginAsync normalises the server address,
 * checks the credentials and, only when the panel answers auth 1, keeps that user in CurrentUser.
 * Every later panel call and stream address is built from that user's address, name and password;
 * before a login the panel calls return an empty list or null without sending a request. The sync
 * getters fetch whole panel lists. The category, movie and series getters used by pages return
 * cached rows mapped back to panel types. The detail calls parse loosely, trying alternative field
 * names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using nordaria.Models;

namespace nordaria.Services
{
    /// <summary>
    /// The Xtream-style panel (player_api.php) of the logged-in user, and the stream addresses the
    /// player opens. The category and stream getters read the SQLite cache that DataSyncService fills.
    /// </summary>
    public class ApiService
    {
        private static ApiService? _instance;
        /// <summary>
        /// Created on first use and then shared, so there is one CurrentUser for the whole app.
        /// </summary>
        public static ApiService Instance => _instance ??= new ApiService();

        /// <summary>
        /// One client serves all panel calls; a request that runs past 60 seconds fails with an
        /// exception, and none of these methods catch it.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public UserInfo? CurrentUser { get; private set; }

        private ApiService() { }

        public async Task<LoginResponse?> LoginAsync(string serverUrl, string username, string password)
        {
            var url = (serverUrl ?? "").Trim().TrimEnd('/');
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = "http://" + url;

            // The credentials are escaped so that characters such as & or + in a password don't
            // break the query.
            var json = await GetJsonAsync($"{url}/player_api.php?username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}").ConfigureAwait(false);
            // A body that is not JSON throws here; a reply without user_info gives a response
            // whose UserInfo is null, and it is returned as it is.
            var response = JsonConvert.DeserializeObject<LoginResponse>(json);
            if (response?.UserInfo?.Auth == 1)
            {
                // The panel's echo of the credentials is replaced with what the user typed, so
                // later addresses use exactly these values.
                response.UserInfo.LoginUrl = url;
                response.UserInfo.Username = username;
                response.UserInfo.Password = password;
                // A failed login leaves any earlier CurrentUser in place.
                CurrentUser = response.UserInfo;
            }
            return response;
        }

        public async Task<string> GetJsonAsync(string url)
        {
            return await _httpClient.GetStringAsync(url).ConfigureAwait(false);
        }

        /// <summary>The panel's player_api.php address for an action, with the credentials escaped.</summary>
        public static string PlayerApiUrl(string? loginUrl, string? username, string? password, string action) =>
            $"{loginUrl}/player_api.php?username={Uri.EscapeDataString(username ?? "")}&password={Uri.EscapeDataString(password ?? "")}&action={action}";

        /// <summary>
        /// Requires a logged-in user; every caller here checks CurrentUser before using it.
        /// </summary>
        private string ActionUrl(string action) =>
            PlayerApiUrl(CurrentUser!.LoginUrl, CurrentUser.Username, CurrentUser.Password, action);

        private async Task<List<T>> GetListAsync<T>(string action)
        {
            if (CurrentUser == null) return new List<T>();
            var json = await GetJsonAsync(ActionUrl(action)).ConfigureAwait(false);
            // A JSON null body gives an empty list; a body that is not a JSON array throws.
            return JsonConvert.DeserializeObject<List<T>>(json) ?? new List<T>();
        }

        /// <summary>
        /// Each call fetches the panel's whole list in one request, with no category filter.
        /// </summary>
        public Task<List<LiveStream>> GetAllLiveStreamsForSyncAsync() => GetListAsync<LiveStream>("get_live_streams");
        public Task<List<VodStream>> GetAllVodStreamsForSyncAsync() => GetListAsync<VodStream>("get_vod_streams");
        public Task<List<SeriesStream>> GetAllSeriesStreamsForSyncAsync() => GetListAsync<SeriesStream>("get_series");
        public Task<List<VpnServer>> GetVpnListAsync() => GetListAsync<VpnServer>("get_vpn_servers");

        public Task<List<Category>> GetLiveCategoriesAsync() => GetCachedCategoriesAsync("live");
        public Task<List<Category>> GetVodCategoriesAsync() => GetCachedCategoriesAsync("vod");
        public Task<List<Category>> GetSeriesCategoriesAsync() => GetCachedCategoriesAsync("series");

        /// <summary>
        /// Categories that SecurityService reports as hidden are dropped on each read, and the
        /// stored rows are mapped back to the panel's Category shape.
        /// </summary>
        private async Task<List<Category>> GetCachedCategoriesAsync(string type)
        {
            var cached = await DatabaseService.Instance.GetCategoriesAsync(type).ConfigureAwait(false);
            return cached.Where(c => !SecurityService.IsCategoryHidden(c.CategoryId))
                .Select(c => new Category { CategoryId = c.CategoryId, CategoryName = c.CategoryName ?? "", ParentId = c.ParentId })
                .ToList();
        }

        /// <summary>
        /// Streams are not filtered by hidden category here; ContainerExtension is not cached, so
        /// it stays null.
        /// </summary>
        public async Task<List<VodStream>> GetVodStreamsAsync(string? categoryId)
        {
            var cached = await DatabaseService.Instance.GetVodStreamsAsync(categoryId).ConfigureAwait(false);
            return cached.Select(m => new VodStream { StreamId = m.StreamId, Name = m.Name, StreamIcon = m.StreamIcon, CategoryId = m.CategoryId, Added = m.Added }).ToList();
        }

        public async Task<List<SeriesStream>> GetSeriesStreamsAsync(string? categoryId)
        {
            var cached = await DatabaseService.Instance.GetSeriesStreamsAsync(categoryId).ConfigureAwait(false);
            // ReleaseDate is not cached, so it stays null.
            return cached.Select(s => new SeriesStream { SeriesId = s.SeriesId, Name = s.Name, Cover = s.Cover, CategoryId = s.CategoryId, LastModified = s.LastModified }).ToList();
        }

        /// <summary>
        /// The panel's get_vod_info for one movie, as the movie page caches it.
        /// </summary>
        public async Task<CachedMovieDetail?> GetVodInfoAsync(string streamId)
        {
            if (CurrentUser == null) return null;
            // The body must be a JSON object; JObject.Parse throws otherwise, for example on an
            // empty reply.
            var root = JObject.Parse(await GetJsonAsync(ActionUrl("get_vod_info") + $"&vod_id={streamId}").ConfigureAwait(false));
            // A missing or non-object section becomes an empty object, so a lookup of a missing
            // key below gives null instead of throwing.
            var info = root["info"] as JObject ?? new JObject();
            var data = root["movie_data"] as JObject ?? new JObject();
            // Each field takes the first name the panel filled in. For example, the cover is
            // movie_image, else cover_big, and the name prefers movie_data over info.
            return new CachedMovieDetail
            {
                StreamId = streamId,
                Name = (string?)data["name"] ?? (string?)info["name"],
                Cover = (string?)info["movie_image"] ?? (string?)info["cover_big"],
                Plot = (string?)info["plot"] ?? (string?)info["description"],
                Genre = (string?)info["genre"],
                Director = (string?)info["director"],
                Cast = (string?)info["cast"] ?? (string?)info["actors"],
                ReleaseDate = (string?)info["releasedate"] ?? (string?)info["release_date"],
                Duration = (string?)info["duration"],
                Rating = (string?)info["rating"],
                Trailer = (string?)info["youtube_trailer"],
                ContainerExtension = (string?)data["container_extension"]
            };
        }

        /// <summary>
        /// The panel's get_series_info for one series: its details and every season's episodes.
        /// </summary>
        public async Task<CachedSeriesDetail?> GetSeriesInfoAsync(string seriesId)
        {
            if (CurrentUser == null) return null;
            var root = JObject.Parse(await GetJsonAsync(ActionUrl("get_series_info") + $"&series_id={seriesId}").ConfigureAwait(false));
            var info = root["info"] as JObject ?? new JObject();
            var episodes = new List<SeriesEpisode>();
            // Episodes come as an object keyed by season number, each key holding an array; any
            // other shape means no episodes.
            if (root["episodes"] is JObject seasons)
            {
                foreach (var season in seasons.Properties())
                {
                    // A season whose value is not an array is skipped.
                    if (season.Value is not JArray list) continue;
                    // A season key that is not an integer gives season 0.
                    int.TryParse(season.Name, out var seasonNum);
                    // Entries in a season's array that are not objects are skipped.
                    foreach (var ep in list.OfType<JObject>())
                    {
                        var epInfo = ep["info"] as JObject ?? new JObject();
                        episodes.Add(new SeriesEpisode
                        {
                            Id = (string?)ep["id"],
                            Season = seasonNum,
                            EpisodeNum = int.TryParse((string?)ep["episode_num"], out var n) ? n : 0,
                            Title = (string?)ep["title"],
                            ContainerExtension = (string?)ep["container_extension"],
                            Plot = (string?)epInfo["plot"],
                            Duration = (string?)epInfo["duration"],
                            Image = (string?)epInfo["movie_image"]
                        });
                    }
                }
            }
            // Episodes are stored in the order the panel listed the seasons and entries, without
            // sorting.
            return new CachedSeriesDetail
            {
                SeriesId = seriesId,
                Name = (string?)info["name"],
                Cover = (string?)info["cover"],
                Plot = (string?)info["plot"],
                Genre = (string?)info["genre"],
                Director = (string?)info["director"],
                Cast = (string?)info["cast"],
                ReleaseDate = (string?)info["releaseDate"] ?? (string?)info["release_date"],
                Rating = (string?)info["rating"],
                EpisodesJson = JsonConvert.SerializeObject(episodes)
            };
        }

        /// <summary>
        /// The path is server/kind/username/password, with the stored values inserted as they are;
        /// with no user, those parts are empty.
        /// </summary>
        private string StreamBase(string kind) => $"{CurrentUser?.LoginUrl}/{kind}/{CurrentUser?.Username}/{CurrentUser?.Password}";

        /// <summary>
        /// Uses the format from settings as the extension; for example, stream 42 with the format
        /// ts ends in /live/user/pass/42.ts.
        /// </summary>
        public string GetLiveStreamUrl(string streamId) =>
            $"{StreamBase("live")}/{streamId}.{ConfigService.Instance.Settings.StreamFormat}";

        /// <summary>
        /// An empty or null extension falls back to mp4.
        /// </summary>
        public string GetMovieUrl(string streamId, string? containerExtension) =>
            $"{StreamBase("movie")}/{streamId}.{(string.IsNullOrEmpty(containerExtension) ? "mp4" : containerExtension)}";

        public string GetEpisodeUrl(string episodeId, string? containerExtension) =>
            $"{StreamBase("series")}/{episodeId}.{(string.IsNullOrEmpty(containerExtension) ? "mp4" : containerExtension)}";

        /// <summary>
        /// The path is the duration in minutes, then the start formatted as yyyy-MM-dd:HH-mm in
        /// invariant culture, then always .ts. The start is used as given, with no time zone
        /// conversion; for example, 60 minutes from 20:05 gives /60/&lt;day&gt;:20-05/42.ts.
        /// </summary>
        public string GetCatchupUrl(string streamId, DateTime start, int durationMinutes) =>
            $"{StreamBase("timeshift")}/{durationMinutes}/{start.ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture)}/{streamId}.ts";
    }
}
