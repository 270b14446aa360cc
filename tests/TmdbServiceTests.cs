using System.Linq;
using System.Threading.Tasks;
using nordaria.Services;
using Xunit;

namespace nordaria.Tests
{
    // TmdbService against the stand-in panel's TMDB part (stubs/panel, under /3/).
    [Collection("Services")]
    public class TmdbServiceTests
    {
        private static TmdbService Tmdb => TmdbService.Instance;

        // The dashboard then hands these credits to DatabaseService.MatchTmdbCreditsWithLocalAsync,
        // which builds its results with App.GetResourceString, a WPF type, so it can't run here.
        [Fact]
        public async Task Actor_search_gives_the_first_person_with_the_catalogue_titles_they_play_in()
        {
            // The search ignores case, and the first person found is used.
            var person = (await Tmdb.SearchPersonAsync("VALE"))[0];
            var credits = await Tmdb.GetPersonCreditsAsync(person.Id);

            Assert.Equal("Tom Vale", person.Name);
            // Credits keep the returned order. DisplayTitle and ReleaseDate are filled for both
            // movies and TV.
            Assert.Equal(new[] { ("The Long Road", "movie", "2020-05-01"), ("Harbour Lights", "tv", "2021-03-01") },
                credits.Select(c => (c.DisplayTitle, c.MediaType, c.ReleaseDate)));
        }

        [Fact]
        public async Task Cast_of_a_catalogue_title_with_a_quality_tag_comes_with_the_characters()
        {
            // The "(HD)" tag must not spoil the match with the catalogue title.
            int id = await Tmdb.SearchMovieIdAsync("The Long Road (HD)");
            var cast = await Tmdb.GetCreditsAsync(id, "movie");

            // Cast members come in the returned order, each paired with the character they play.
            Assert.Equal(new[] { ("Ann Lee", "Kate Moor"), ("Tom Vale", "Jack Moor") }, cast.Select(c => (c.Name, c.Character)));
        }

        [Fact]
        public async Task Actor_page_details_are_read()
        {
            var person = (await Tmdb.SearchPersonAsync("ann lee"))[0];
            var detail = await Tmdb.GetPersonDetailsAsync(person.Id);

            Assert.Equal(("Ann Lee", "1984-02-11", "Leeds, England"), (detail.Name, detail.Birthday, detail.PlaceOfBirth));
            // Only the start of the biography is checked.
            Assert.StartsWith("Ann Lee began on stage", detail.Biography);
        }
    }
}
