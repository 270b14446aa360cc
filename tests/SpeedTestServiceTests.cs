using System.Threading.Tasks;
using nordaria.Services;
using Xunit;

namespace nordaria.Tests
{
    [Collection("Services")]
    public class SpeedTestServiceTests
    {
        [Fact]
        public async Task Speed_test_against_the_stand_in_measures_download_and_upload()
        {
            // Speeds depend on the machine, so each direction is only checked to be above zero.
            var result = await SpeedTestService.Instance.RunTestAsync();

            Assert.True(result.DownloadSpeed > 0, $"download {result.DownloadSpeed}");
            Assert.True(result.UploadSpeed > 0, $"upload {result.UploadSpeed}");
        }
    }
}
