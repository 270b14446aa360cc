/*
 * Looks up movies, TV shows and people in the TMDB web API and maps the JSON replies, read with
 * Newtonsoft JObject, into small model classes. Every request goes through one shared HttpClient
 * with a 15 second timeout and uses the base URL from the settings. Each request also asks for
 * text in a language chosen from the app's current UI language. SearchMovieIdAsync and
 * SearchTvIdAsync clean noisy stream titles and try up to four searches in turn, returning the
 * first id found or 0. Public methods catch errors and return an empty list, 0 or null instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace nordaria.Services;

public class TmdbPerson
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string ProfilePath { get; set; }
    public string KnownForDepartment { get; set; }
}

public class TmdbPersonDetail
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Biography { get; set; }
    public string ProfilePath { get; set; }
    public string KnownForDepartment { get; set; }
    public string Birthday { get; set; }
    public string PlaceOfBirth { get; set; }
    /// <summary>
    /// Null when no path is stored. Otherwise the path is appended to the fixed image prefix.
    /// </summary>
    public string FullProfileUrl => string.IsNullOrEmpty(ProfilePath) ? null : "https://image.tmdb.org/t/p/h632" + ProfilePath;
}

public class TmdbCastMember
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Character { get; set; }
    public string ProfilePath { get; set; }
    public int Order { get; set; }
}

public class TmdbCreditItem
{
    public int Id { get; set; }
    public string Title { get; set; }
    public string Name { get; set; }
    public string OriginalTitle { get; set; }
    public string OriginalName { get; set; }
    public string MediaType { get; set; }
    public string PosterPath { get; set; }
    public string ReleaseDate { get; set; }
    /// <summary>
    /// Movie entries fill the title pair and other entries fill the name pair, so the media type
    /// picks the pair. The original-language value is used when the localized one is empty, and any
    /// type other than "movie" uses the name pair.
    /// </summary>
    public string DisplayTitle => MediaType == "movie" ? (string.IsNullOrEmpty(Title) ? OriginalTitle : Title) : (string.IsNullOrEmpty(Name) ? OriginalName : Name);
}

public class TmdbService
{
    private static TmdbService _instance;
    public static TmdbService Instance => _instance ??= new TmdbService();

    /// <summary>
    /// Shared by every call on the single instance. Its 15 second timeout makes a stalled request
    /// throw, and each caller catches that.
    /// </summary>
    private readonly HttpClient _httpClient;
    private const string API_KEY = "YOUR_TMDB_API_KEY";
    // Read from the settings (AppSettings.TmdbApiUrl) on every call.
    private static string BASE_URL => ConfigService.Instance.Settings.TmdbApiUrl;

    private TmdbService()
    {
        _httpClient = new HttpClient();
        _httpClient.Timeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>Returns TMDB language code based on app setting</summary>
    private static string GetTmdbLanguage()
    {
        // Any UI language other than the three mapped ones falls back to en-US, which also makes
        // the English retries below skip for it.
        return LocalizationService.CurrentLanguage switch
        {
            "tr" => "tr-TR",
            "de" => "de-DE",
            "hu" => "hu-HU",
            _ => "en-US"
        };
    }

    /// <summary>Clean IPTV stream titles for better TMDB search results</summary>
    private static string CleanTitleForSearch(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return "";

        // Remove country prefix like "TR | ", "US | ", "EN | "
        title = Regex.Replace(title, @"^[A-Za-z]{2,3}\s*\|\s*", "");

        // Remove year in parentheses or brackets: "(2023)", "[2023]"
        title = Regex.Replace(title, @"\s*[\(\[]\d{4}[\)\]]\s*", " ");

        // Remove quality tags: "[HD]", "(HD)", "[4K]", "(FHD)", etc.
        title = Regex.Replace(title, @"\s*[\(\[](HD|FHD|UHD|4K|SD|720p|1080p|2160p)[\)\]]\s*", " ", RegexOptions.IgnoreCase);

        // Remove trailing episode info like "- S01E01" or "S01 E01"
        title = Regex.Replace(title, @"\s*-?\s*S\d+E\d+.*$", "", RegexOptions.IgnoreCase);

        // Clean up multiple spaces
        title = Regex.Replace(title, @"\s+", " ");

        return title.Trim();
    }

    public async Task<List<TmdbPerson>> SearchPersonAsync(string query)
    {
        var results = new List<TmdbPerson>();
        try
        {
            // The query is escaped with Uri.EscapeDataString, and only the first page of results
            // is requested.
            string url = $"{BASE_URL}/search/person?api_key={API_KEY}&query={Uri.EscapeDataString(query)}&language={GetTmdbLanguage()}&page=1";
            var response = await _httpClient.GetStringAsync(url);
            var obj = JObject.Parse(response);

            if (obj["results"] is JArray items)
            {
                foreach (var item in items)
                {
                    // Missing string fields become empty strings rather than null, so callers can
                    // bind them without null checks.
                    results.Add(new TmdbPerson
                    {
                        Id = item.Value<int>("id"),
                        Name = item.Value<string>("name") ?? "",
                        ProfilePath = item.Value<string>("profile_path") ?? "",
                        KnownForDepartment = item.Value<string>("known_for_department") ?? ""
                    });
                }
            }
        }
        catch (Exception) { }
        return results;
    }

    public async Task<List<TmdbCreditItem>> GetPersonCreditsAsync(int personId)
    {
        var results = new List<TmdbCreditItem>();
        try
        {
            // Only the cast array of the combined credits is read. Crew entries are not returned.
            string url = $"{BASE_URL}/person/{personId}/combined_credits?api_key={API_KEY}&language={GetTmdbLanguage()}";
            var response = await _httpClient.GetStringAsync(url);
            var obj = JObject.Parse(response);

            if (obj["cast"] is JArray items)
            {
                foreach (var item in items)
                {
                    string mediaType = item.Value<string>("media_type") ?? "";
                    results.Add(new TmdbCreditItem
                    {
                        Id = item.Value<int>("id"),
                        Title = item.Value<string>("title") ?? "",
                        Name = item.Value<string>("name") ?? "",
                        OriginalTitle = item.Value<string>("original_title") ?? "",
                        OriginalName = item.Value<string>("original_name") ?? "",
                        MediaType = mediaType,
                        PosterPath = item.Value<string>("poster_path") ?? "",
                        ReleaseDate = item.Value<string>("release_date") ?? item.Value<string>("first_air_date") ?? ""
                    });
                }
            }
        }
        catch (Exception) { }
        return results;
    }

    /// <summary>Search movie on TMDB, with title cleaning + English fallback</summary>
    public async Task<int> SearchMovieIdAsync(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return 0;

        // Example: with a Turkish UI, "US | Dune (2021)" is tried as "Dune" in tr-TR, then as the
        // trimmed raw title in tr-TR, then as "Dune" in en-US, then through a multi search. The
        // first attempt giving a positive id wins.
        string cleanedTitle = CleanTitleForSearch(title);
        string lang = GetTmdbLanguage();

        // 1st attempt: cleaned title + current language
        int id = await TrySearchMovieAsync(cleanedTitle, lang);
        if (id > 0) return id;

        // 2nd attempt: original title + current language
        if (cleanedTitle != title.Trim())
        {
            id = await TrySearchMovieAsync(title.Trim(), lang);
            if (id > 0) return id;
        }

        // 3rd attempt: cleaned title + English
        if (lang != "en-US")
        {
            id = await TrySearchMovieAsync(cleanedTitle, "en-US");
            if (id > 0) return id;
        }

        // 4th attempt: multi search (catches TV shows mislabeled as movies)
        id = await TryMultiSearchAsync(cleanedTitle, "movie");
        return id;
    }

    /// <summary>Search TV show on TMDB, with title cleaning + English fallback</summary>
    public async Task<int> SearchTvIdAsync(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return 0;

        // Follows the same four steps as SearchMovieIdAsync, but against the TV search and with
        // "tv" as the type for the multi-search step.
        string cleanedTitle = CleanTitleForSearch(title);
        string lang = GetTmdbLanguage();

        // 1st attempt: cleaned title + current language
        int id = await TrySearchTvAsync(cleanedTitle, lang);
        if (id > 0) return id;

        // 2nd attempt: original title + current language
        if (cleanedTitle != title.Trim())
        {
            id = await TrySearchTvAsync(title.Trim(), lang);
            if (id > 0) return id;
        }

        // 3rd attempt: cleaned title + English
        if (lang != "en-US")
        {
            id = await TrySearchTvAsync(cleanedTitle, "en-US");
            if (id > 0) return id;
        }

        // 4th attempt: multi search
        id = await TryMultiSearchAsync(cleanedTitle, "tv");
        return id;
    }

    /// <summary>
    /// Takes the id of the top-ranked result only. A blank query, no results, or any request or
    /// parse error gives 0, which callers treat as not found.
    /// </summary>
    private async Task<int> TrySearchMovieAsync(string query, string language)
    {
        if (string.IsNullOrWhiteSpace(query)) return 0;
        try
        {
            string url = $"{BASE_URL}/search/movie?api_key={API_KEY}&query={Uri.EscapeDataString(query)}&language={language}&page=1";
            var response = await _httpClient.GetStringAsync(url);
            var obj = JObject.Parse(response);

            if (obj["results"] is JArray items && items.Count > 0)
                return items[0].Value<int>("id");
        }
        catch (Exception) { }
        return 0;
    }

    /// <summary>
    /// Same as TrySearchMovieAsync, but against the TV search endpoint.
    /// </summary>
    private async Task<int> TrySearchTvAsync(string query, string language)
    {
        if (string.IsNullOrWhiteSpace(query)) return 0;
        try
        {
            string url = $"{BASE_URL}/search/tv?api_key={API_KEY}&query={Uri.EscapeDataString(query)}&language={language}&page=1";
            var response = await _httpClient.GetStringAsync(url);
            var obj = JObject.Parse(response);

            if (obj["results"] is JArray items && items.Count > 0)
                return items[0].Value<int>("id");
        }
        catch (Exception) { }
        return 0;
    }

    /// <summary>
    /// Scans the results in ranked order for the first entry whose media_type equals the requested
    /// one, returning 0 when none matches.
    /// </summary>
    private async Task<int> TryMultiSearchAsync(string query, string mediaType)
    {
        if (string.IsNullOrWhiteSpace(query)) return 0;
        try
        {
            string url = $"{BASE_URL}/search/multi?api_key={API_KEY}&query={Uri.EscapeDataString(query)}&language={GetTmdbLanguage()}&page=1";
            var response = await _httpClient.GetStringAsync(url);
            var obj = JObject.Parse(response);

            if (obj["results"] is JArray items)
            {
                foreach (var r in items)
                {
                    if (r.Value<string>("media_type") == mediaType)
                        return r.Value<int>("id");
                }
            }
        }
        catch (Exception) { }
        return 0;
    }

    public async Task<List<TmdbCastMember>> GetCreditsAsync(int tmdbId, string mediaType)
    {
        var results = new List<TmdbCastMember>();
        try
        {
            // Any media type other than "tv" is treated as a movie.
            string type = mediaType == "tv" ? "tv" : "movie";
            string url = $"{BASE_URL}/{type}/{tmdbId}/credits?api_key={API_KEY}&language={GetTmdbLanguage()}";
            var response = await _httpClient.GetStringAsync(url);
            var obj = JObject.Parse(response);

            if (obj["cast"] is JArray items)
            {
                foreach (var item in items)
                {
                    // Cast members without an order value get 999, so sorting by Order puts them
                    // after the ranked ones.
                    results.Add(new TmdbCastMember
                    {
                        Id = item.Value<int>("id"),
                        Name = item.Value<string>("name") ?? "",
                        Character = item.Value<string>("character") ?? "",
                        ProfilePath = item.Value<string>("profile_path") ?? "",
                        Order = item.Value<int?>("order") ?? 999
                    });
                }
            }
        }
        catch (Exception) { }
        return results;
    }

    /// <summary>
    /// Returns null when the main request or its parsing fails. A failure in the English retry only
    /// leaves the biography empty.
    /// </summary>
    public async Task<TmdbPersonDetail> GetPersonDetailsAsync(int personId)
    {
        try
        {
            string url = $"{BASE_URL}/person/{personId}?api_key={API_KEY}&language={GetTmdbLanguage()}";
            var response = await _httpClient.GetStringAsync(url);
            var obj = JObject.Parse(response);

            var detail = new TmdbPersonDetail
            {
                Id = obj.Value<int>("id"),
                Name = obj.Value<string>("name") ?? "",
                Biography = obj.Value<string>("biography") ?? "",
                ProfilePath = obj.Value<string>("profile_path") ?? "",
                KnownForDepartment = obj.Value<string>("known_for_department") ?? "",
                Birthday = obj.Value<string>("birthday") ?? "",
                PlaceOfBirth = obj.Value<string>("place_of_birth") ?? ""
            };

            // Fallback to English if biography is empty
            if (string.IsNullOrWhiteSpace(detail.Biography) && GetTmdbLanguage() != "en-US")
            {
                try
                {
                    // The second request in en-US supplies only the biography. Every other field
                    // keeps the first request's language.
                    string enUrl = $"{BASE_URL}/person/{personId}?api_key={API_KEY}&language=en-US";
                    var enResponse = await _httpClient.GetStringAsync(enUrl);
                    var enObj = JObject.Parse(enResponse);
                    detail.Biography = enObj.Value<string>("biography") ?? "";
                }
                catch { }
            }

            return detail;
        }
        catch (Exception) { }
        return null;
    }
}
