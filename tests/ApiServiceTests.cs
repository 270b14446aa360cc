using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using nordaria.Models;
using nordaria.Services;
using Xunit;

namespace nordaria.Tests
{
    [Collection("Services")]
    public class ApiServiceTests
    {
        private static ApiService Api => ApiService.Instance;

        [Fact]
        public async Task Login_is_accepted_for_a_panel_user_and_refused_otherwise()
        {
            var refused = await Api.LoginAsync(Setup.PanelUrl, "demo", "wrong");
            Assert.Equal(0, refused!.UserInfo!.Auth);

            var ok = await Api.LoginAsync(Setup.PanelUrl.Replace("http://", "") + "/", "demo", "demo");
            Assert.Equal(1, ok!.UserInfo!.Auth);
            Assert.Equal(Setup.PanelUrl, Api.CurrentUser!.LoginUrl);
            Assert.True(long.Parse(ok.UserInfo.ExpDate!) > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        [Fact]
        public async Task Sync_fetchers_read_the_panel_lists()
        {
            await Api.LoginAsync(Setup.PanelUrl, "demo", "demo");
            var live = await Api.GetAllLiveStreamsForSyncAsync();
            var vod = await Api.GetAllVodStreamsForSyncAsync();
            var series = await Api.GetAllSeriesStreamsForSyncAsync();

            Assert.Equal(new[] { "1001", "1002", "1003" }, live.Select(s => s.StreamId));
            Assert.Equal("1", live[0].TvArchive);
            Assert.Equal("3", live[0].TvArchiveDuration);
            Assert.Equal("mkv", vod.Single(v => v.StreamId == "2002").ContainerExtension);
            Assert.Equal(new[] { "3001", "3002" }, series.Select(s => s.SeriesId));
            Assert.Equal("5", series[0].CategoryId);

            // A password with characters that a query string reserves is sent escaped.
            await Api.LoginAsync(Setup.PanelUrl, "guest", "p&ss=1");
            Assert.Equal(3, (await Api.GetAllLiveStreamsForSyncAsync()).Count);
        }

        [Fact]
        public async Task Category_getters_leave_out_hidden_categories()
        {
            await Api.LoginAsync(Setup.PanelUrl, "demo", "demo");
            var json = await Api.GetJsonAsync($"{Setup.PanelUrl}/player_api.php?username=demo&password=demo&action=get_vod_categories");
            await DatabaseService.Instance.SaveCategoriesAsync(System.Text.Json.JsonSerializer.Deserialize<List<Category>>(json)!, "vod");
            // Under a new active profile, hidden categories added by earlier tests don't apply, so
            // both saved categories are expected.
            Setup.UseNewProfile("Categories");
            Assert.Equal(new[] { "3", "4" }, (await Api.GetVodCategoriesAsync()).Select(c => c.CategoryId));

            // Hiding category 3 on the active profile must drop it from the getter's result,
            // leaving only category 4.
            ConfigService.Instance.GetCurrentParentalSettings().HiddenCategories.Add("3");
            var shown = await Api.GetVodCategoriesAsync();
            Assert.Equal("Kids", shown.Single().CategoryName);
        }

        [Fact]
        public async Task Stream_addresses_are_answered_with_the_clip()
        {
            await Api.LoginAsync(Setup.PanelUrl, "demo", "demo");
            var clip = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "sample.ts"));
            using var http = new HttpClient();
            foreach (var url in new[]
            {
                Api.GetLiveStreamUrl("1001"), Api.GetMovieUrl("2001", "mp4"), Api.GetEpisodeUrl("4001", null),
                Api.GetCatchupUrl("1001", DateTime.Now.AddHours(-3), 60)
            })
                Assert.Equal(clip, await http.GetByteArrayAsync(url));
        }

        [Fact]
        public async Task Vod_and_series_info_are_read_from_the_panel()
        {
            await Api.LoginAsync(Setup.PanelUrl, "demo", "demo");
            var movie = await Api.GetVodInfoAsync("2001");
            Assert.Equal("Mara Holt", movie!.Director);
            Assert.Equal("mp4", movie.ContainerExtension);

            var series = await Api.GetSeriesInfoAsync("3001");
            // Episodes are kept as a JSON string and read back here with Newtonsoft.
            var episodes = JsonConvert.DeserializeObject<List<SeriesEpisode>>(series!.EpisodesJson!)!;
            Assert.Equal("Harbour Lights", series.Name);
            // Groups are ordered by season, so { 2, 1 } means two episodes in season 1 and one in
            // season 2.
            Assert.Equal(new[] { 2, 1 }, episodes.GroupBy(e => e.Season).OrderBy(g => g.Key).Select(g => g.Count()));
            Assert.Equal("4003", episodes.Single(e => e.Season == 2 && e.EpisodeNum == 1).Id);
        }
    }
}
