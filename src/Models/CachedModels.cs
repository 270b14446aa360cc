/*
 * Row shapes for the SQLite cache. The list tables are flat copies of the panel's categories,
 * live, movie and series entries and guide entries. They use an auto-increment Id as key, so the
 * panel's own ids are plain columns and nothing here stops the same panel id appearing twice. The
 * two detail tables are keyed by the panel's stream or series id instead. Episodes have no table
 * of their own; they are serialised into the series detail row.
 */
using System;
using SQLite;

namespace nordaria.Models
{
    // SQLite tables of the profile's cache (DatabaseService).
    public class CachedCategory
    {
        /// <summary>
        /// Surrogate key local to the cache; the panel's id is kept in CategoryId.
        /// </summary>
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string? CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public int ParentId { get; set; }
        public int Order { get; set; }
        /// <summary>
        /// Which list the category belongs to; ApiService reads it back with "live", "vod" or
        /// "series".
        /// </summary>
        public string? Type { get; set; }
    }

    public class CachedLiveStream
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string? StreamId { get; set; }
        public string? Num { get; set; }
        public string? Name { get; set; }
        public string? StreamIcon { get; set; }
        public string? CategoryId { get; set; }
        /// <summary>
        /// Kept as the panel's text, the same as in LiveStream, rather than parsed into a number or
        /// a flag.
        /// </summary>
        public string? TvArchive { get; set; }
        public string? TvArchiveDuration { get; set; }
        public string? EpgChannelId { get; set; }
        public int Order { get; set; }
    }

    public class CachedVodStream
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string? StreamId { get; set; }
        public string? Name { get; set; }
        public string? StreamIcon { get; set; }
        public string? CategoryId { get; set; }
        /// <summary>
        /// Kept as text, as the panel sent it.
        /// </summary>
        public string? Added { get; set; }
        public int Order { get; set; }
    }

    public class CachedSeriesStream
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string? SeriesId { get; set; }
        public string? Name { get; set; }
        public string? Cover { get; set; }
        public string? CategoryId { get; set; }
        public string? LastModified { get; set; }
        public int Order { get; set; }
    }

    public class CachedEPGItem
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string? StreamId { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Unlike EPGItem, which also carries Start and End strings, only the parsed times are
        /// stored here.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool HasArchive { get; set; }
    }

    // A movie's details from the panel's get_vod_info, as the movie page shows them.
    public class CachedMovieDetail
    {
        /// <summary>
        /// Keyed by the panel's stream id, so there is at most one row per movie.
        /// </summary>
        [PrimaryKey] public string? StreamId { get; set; }
        public string? Name { get; set; }
        public string? Cover { get; set; }
        public string? Plot { get; set; }
        public string? Genre { get; set; }
        public string? Director { get; set; }
        public string? Cast { get; set; }
        public string? ReleaseDate { get; set; }
        public string? Duration { get; set; }
        public string? Rating { get; set; }
        public string? Trailer { get; set; }
        /// <summary>
        /// Feeds the movie address, where GetMovieUrl falls back to mp4 when this is empty.
        /// </summary>
        public string? ContainerExtension { get; set; }
    }

    // A series' details and episodes from the panel's get_series_info; EpisodesJson holds the episode list.
    public class CachedSeriesDetail
    {
        /// <summary>
        /// Keyed by the panel's series id, so there is at most one detail row per series.
        /// </summary>
        [PrimaryKey] public string? SeriesId { get; set; }
        public string? Name { get; set; }
        public string? Cover { get; set; }
        public string? Plot { get; set; }
        public string? Genre { get; set; }
        public string? Director { get; set; }
        public string? Cast { get; set; }
        public string? ReleaseDate { get; set; }
        public string? Rating { get; set; }
        /// <summary>
        /// A JSON array of SeriesEpisode, written by ApiService.GetSeriesInfoAsync with
        /// Newtonsoft.Json; a series with no episodes is stored as [].
        /// </summary>
        public string? EpisodesJson { get; set; }
    }

    // One episode of a series, kept in CachedSeriesDetail.EpisodesJson.
    public class SeriesEpisode
    {
        public string? Id { get; set; }
        /// <summary>
        /// Taken from the name of the season group; a name that is not an integer gives 0.
        /// </summary>
        public int Season { get; set; }
        /// <summary>
        /// 0 when the panel's episode_num is missing or is not an integer.
        /// </summary>
        public int EpisodeNum { get; set; }
        public string? Title { get; set; }
        public string? ContainerExtension { get; set; }
        public string? Plot { get; set; }
        public string? Duration { get; set; }
        public string? Image { get; set; }
    }
}
