/*
 * The shapes of the panel's JSON for Newtonsoft.Json: live, movie and series list entries, the VPN
 * server list, and the login response with its user_info. EPGItem has no JSON attributes.
 * VpnServer.IsConnected and UserInfo.LoginUrl are skipped by the serializer and are set by the app
 * instead.
 */
using System;
using Newtonsoft.Json;

namespace nordaria.Models
{
    // The panel's lists, read with Newtonsoft.Json, which takes the panel's numbers into these strings.
    public class LiveStream
    {
        [JsonProperty("stream_id")] public string? StreamId { get; set; }
        [JsonProperty("num")] public string? Num { get; set; }
        [JsonProperty("name")] public string? Name { get; set; }
        [JsonProperty("stream_icon")] public string? StreamIcon { get; set; }
        [JsonProperty("category_id")] public string? CategoryId { get; set; }
        [JsonProperty("tv_archive")] public string? TvArchive { get; set; }
        [JsonProperty("tv_archive_duration")] public string? TvArchiveDuration { get; set; }
        [JsonProperty("epg_channel_id")] public string? EpgChannelId { get; set; }
    }

    public class VodStream
    {
        [JsonProperty("stream_id")] public string? StreamId { get; set; }
        [JsonProperty("name")] public string? Name { get; set; }
        [JsonProperty("stream_icon")] public string? StreamIcon { get; set; }
        [JsonProperty("category_id")] public string? CategoryId { get; set; }
        [JsonProperty("added")] public string? Added { get; set; }
        /// <summary>
        /// CachedVodStream has no such column, so movies read back from the cache have this as
        /// null.
        /// </summary>
        [JsonProperty("container_extension")] public string? ContainerExtension { get; set; }
    }

    public class SeriesStream
    {
        [JsonProperty("series_id")] public string? SeriesId { get; set; }
        [JsonProperty("name")] public string? Name { get; set; }
        [JsonProperty("cover")] public string? Cover { get; set; }
        [JsonProperty("category_id")] public string? CategoryId { get; set; }
        [JsonProperty("last_modified")] public string? LastModified { get; set; }
        /// <summary>
        /// The only camelCase key here; CachedSeriesStream does not keep it, so series read from
        /// the cache have it as null.
        /// </summary>
        [JsonProperty("releaseDate")] public string? ReleaseDate { get; set; }
    }

    public class EPGItem
    {
        /// <summary>
        /// An int here, while CachedEPGItem keeps the stream id as a string.
        /// </summary>
        public int StreamId { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string? Start { get; set; }
        public string? End { get; set; }
        public bool HasArchive { get; set; }
    }

    public class VpnServer
    {
        [JsonProperty("id")] public string? Id { get; set; }
        [JsonProperty("name")] public string? Name { get; set; }
        /// <summary>
        /// The full OpenVPN configuration text, which VpnService.Connect writes to a temporary
        /// file.
        /// </summary>
        [JsonProperty("config")] public string? Config { get; set; }
        /// <summary>
        /// Excluded from JSON, so the panel's reply can never set it.
        /// </summary>
        [JsonIgnore] public bool IsConnected { get; set; }
    }

    public class LoginResponse
    {
        [JsonProperty("user_info")] public UserInfo? UserInfo { get; set; }
    }

    public class UserInfo
    {
        [JsonProperty("username")] public string? Username { get; set; }
        /// <summary>
        /// Overwritten by LoginAsync with the password the user typed.
        /// </summary>
        [JsonProperty("password")] public string? Password { get; set; }
        /// <summary>
        /// ApiService.LoginAsync keeps the user only when this is 1.
        /// </summary>
        [JsonProperty("auth")] public int Auth { get; set; }
        [JsonProperty("status")] public string? Status { get; set; }
        /// <summary>
        /// Unix seconds as text; AccountView shows it as a date when it parses, and as unlimited
        /// otherwise.
        /// </summary>
        [JsonProperty("exp_date")] public string? ExpDate { get; set; }
        [JsonProperty("is_trial")] public string? IsTrial { get; set; }
        [JsonProperty("active_cons")] public string? ActiveCons { get; set; }
        [JsonProperty("max_connections")] public string? MaxConnections { get; set; }
        // The normalised server address this user logged in to; set by ApiService.LoginAsync.
        [JsonIgnore] public string? LoginUrl { get; set; }
    }
}
