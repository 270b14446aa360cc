/*
 * Checks DatabaseService's storage rules through its singleton: favourites without duplicates,
 * categories replaced per type, concurrent saves, EPG windows, one history row per series, and
 * what ClearAllDataAsync keeps. The tests share the singleton, so each uses ids of its own, such
 * as fav-1, 9001 or keep-1, to stay clear of other tests' rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using nordaria.Models;
using nordaria.Services;
using Xunit;

namespace nordaria.Tests
{
    [Collection("Services")]
    public class DatabaseServiceTests
    {
        private static DatabaseService Db => DatabaseService.Instance;

        [Fact]
        public async Task A_favourite_is_stored_once()
        {
            await Db.AddFavoriteAsync(new FavoriteItem { StreamId = "fav-1", Type = "movie", Name = "The Long Road" });
            // The same id and type a second time must not add a row; the assertion allows the
            // second add to be ignored or to replace the first, but not both rows.
            await Db.AddFavoriteAsync(new FavoriteItem { StreamId = "fav-1", Type = "movie", Name = "The Long Road" });
            Assert.Single(await Db.GetFavoritesAsync("movie"), f => f.StreamId == "fav-1");

            await Db.RemoveFavoriteAsync("fav-1", "movie");
            Assert.False(await Db.IsFavoriteAsync("fav-1", "movie"));
        }

        [Fact]
        public async Task Categories_of_a_type_are_replaced_in_the_given_order()
        {
            Category C(string id) => new Category { CategoryId = id, CategoryName = "Cat " + id };
            await Db.SaveCategoriesAsync(new List<Category> { C("1"), C("2"), C("3") }, "live");
            await Db.SaveCategoriesAsync(new List<Category> { C("9") }, "series");
            // A second save of live replaces its whole set: category 2 disappears, the order is 3
            // then 1 as given rather than by id, and the series set saved between is untouched.
            await Db.SaveCategoriesAsync(new List<Category> { C("3"), C("1") }, "live");

            Assert.Equal(new[] { "3", "1" }, (await Db.GetCategoriesAsync("live")).Select(c => c.CategoryId));
            Assert.Equal("9", (await Db.GetCategoriesAsync("series")).Single().CategoryId);
        }

        [Fact]
        public async Task Categories_of_the_three_types_can_be_saved_at_once_as_the_sync_does()
        {
            await Db.InitializeForProfileAsync("parallel-sync");
            List<Category> Cats(int count) => Enumerable.Range(1, count).Select(i => new Category { CategoryId = i.ToString(), CategoryName = "Cat " + i }).ToList();
            for (int round = 0; round < 50; round++)
            {
                // The three types are saved at the same time, as the sync does; with 400, 300 and
                // 200 rows over 50 rounds the saves are likely to interleave, and the exact counts
                // show that none loses rows or deletes those of another type.
                await Task.WhenAll(Db.SaveCategoriesAsync(Cats(400), "live"), Db.SaveCategoriesAsync(Cats(300), "vod"), Db.SaveCategoriesAsync(Cats(200), "series"));
                Assert.Equal((400, 300, 200), ((await Db.GetCategoriesAsync("live")).Count, (await Db.GetCategoriesAsync("vod")).Count, (await Db.GetCategoriesAsync("series")).Count));
            }
        }

        [Fact]
        public async Task Epg_window_keeps_overlapping_programmes_and_takes_the_channel_archive_flag()
        {
            await Db.SaveLiveStreamsAsync(new List<LiveStream>
            {
                new LiveStream { StreamId = "9001", Name = "Archived", TvArchive = "1" },
                new LiveStream { StreamId = "9002", Name = "Plain", TvArchive = "0" }
            }, null);
            // A fixed date keeps the window independent of the current time.
            var t = new DateTime(2030, 1, 1, 10, 0, 0);
            List<EPGItem> Hours(params int[] starts) =>
                starts.Select(h => new EPGItem { Title = "P" + h, StartTime = t.AddHours(h), EndTime = t.AddHours(h + 1) }).ToList();
            // Channel 9001 gets programmes at 9–10, 10–11, 11–12 and 13–14.
            await Db.SaveEPGAsync("9001", Hours(-1, 0, 1, 3));
            await Db.SaveEPGAsync("9002", Hours(0));

            // For the window 10:30–11:30, P-1 ends at 10:00, before the start, and P3 starts at
            // 13:00, after the end; P0 and P1 overlap it, so a programme is kept when it overlaps,
            // not only when it starts inside.
            var archived = await Db.GetEPGByStreamAsync("9001", t.AddMinutes(30), t.AddMinutes(90));
            Assert.Equal(new[] { "P0", "P1" }, archived.Select(p => p.Title));
            // The items were saved without an archive flag, so HasArchive must come from the
            // channel's TvArchive "1".
            Assert.All(archived, p => Assert.True(p.HasArchive));
            // Channel 9002 has TvArchive "0", so its programme has no archive.
            Assert.False((await Db.GetEPGByStreamAsync("9002", t, t.AddHours(1))).Single().HasArchive);
        }

        [Fact]
        public async Task Playback_history_keeps_one_row_per_series()
        {
            await Db.SavePlaybackProgressAsync("series", "ep-1", "Harbour Lights - E1", null, 1000, 5000, "5", "s-1");
            await Db.SavePlaybackProgressAsync("series", "ep-2", "Harbour Lights - E2", null, 2000, 5000, "5", "s-1");
            // This call gives no category or series id; the row still shows category "5", so the
            // save keeps the stored values, and ep-2 has taken ep-1's place in the series row.
            await Db.SavePlaybackProgressAsync("series", "ep-2", "Harbour Lights - E2", null, 3000, 5000);

            var row = Assert.Single(await Db.GetHistoryAsync("series"), h => h.SeriesId == "s-1");
            Assert.Equal(("ep-2", 3000L, "5"), (row.StreamId, row.Position, row.CategoryId));
        }

        [Fact]
        public async Task Clearing_all_data_keeps_favourites_and_history()
        {
            await Db.SaveCategoriesAsync(new List<Category> { new Category { CategoryId = "1", CategoryName = "News" } }, "live");
            await Db.AddFavoriteAsync(new FavoriteItem { StreamId = "keep-1", Type = "series", Name = "Deep Water" });
            await Db.SavePlaybackProgressAsync("movie", "keep-2", "Little Fox", null, 10, 100);

            // HasCachedDataAsync is expected to turn false while favourites and history remain, so
            // it looks only at catalogue data such as the categories.
            await Db.ClearAllDataAsync();

            Assert.False(await Db.HasCachedDataAsync());
            Assert.True(await Db.IsFavoriteAsync("keep-1", "series"));
            Assert.NotNull(await Db.GetPlaybackProgressAsync("movie", "keep-2"));
        }
    }
}
