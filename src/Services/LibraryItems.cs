/*
 * Row types for the library. SearchResultItem is one row of search results, holding display
 * fields. PlaybackHistory and FavoriteItem are SQLite tables; both are keyed by an auto-increment
 * Id, so the stream id is an ordinary column.
 */
using System;
using SQLite;

namespace nordaria.Services
{
    // One row of the global and actor search results.
    public class SearchResultItem
    {
        /// <summary>
        /// A plain class with no SQLite attributes; it carries both identification fields and
        /// ready-to-show text.
        /// </summary>
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
        public string? TypeDisplay { get; set; }
        public bool IsLiveNow { get; set; }
        public string? Image { get; set; }
        public string? CategoryId { get; set; }
        public string? Group { get; set; }
        public string? CategoryName { get; set; }
        public string? TvArchive { get; set; }
        public string? CurrentProgram { get; set; }
        public string? TimeRange { get; set; }
        public string? EpgInfo { get; set; }
        public DateTime? EpgStartTime { get; set; }
    }

    // SQLite table: how far a movie ("movie") or an episode ("series") was watched.
    public class PlaybackHistory
    {
        /// <summary>
        /// A surrogate key only; nothing in the table itself stops two rows for the same StreamId
        /// and Type.
        /// </summary>
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string? Type { get; set; }
        public string? StreamId { get; set; }
        public string? SeriesId { get; set; }
        public string? Name { get; set; }
        public string? Image { get; set; }
        public long Position { get; set; }
        public long Duration { get; set; }
        public string? CategoryId { get; set; }
        public DateTime LastWatched { get; set; }
    }

    // SQLite table: a favourite movie ("movie") or series ("series").
    public class FavoriteItem
    {
        /// <summary>
        /// A surrogate key, so the same StreamId and Type can be stored more than once unless the
        /// caller checks first.
        /// </summary>
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string? StreamId { get; set; }
        public string? Type { get; set; }
        public string? Name { get; set; }
        public string? Image { get; set; }
        public string? CategoryId { get; set; }
        public DateTime AddedDate { get; set; }
    }
}
