using System.Reflection;
using nordaria.Services;
using Xunit;

namespace nordaria.Tests
{
    [Collection("Services")]
    public class LocalizationServiceTests
    {
        [Fact]
        public void Get_falls_back_from_the_active_language_to_English_then_to_the_key()
        {
            // SetLanguage also pushes the texts into the WPF resources, which can't run here, so
            // the active language is set as SetLanguage sets it.
            var current = typeof(LocalizationService).GetField("_currentLanguage", BindingFlags.NonPublic | BindingFlags.Static)!;
            current.SetValue(null, "de");
            try
            {
                Assert.Equal("Aktueller PIN", LocalizationService.Get("str_current_pin"));
                Assert.Equal("API Error: {0}", LocalizationService.Get("str_api_error_desc"));
                Assert.Equal("Fehler bei der Versionsprüfung:", LocalizationService.Get("str_check_version_error"));
                Assert.Equal("str_no_such_text", LocalizationService.Get("str_no_such_text"));
            }
            finally { current.SetValue(null, "en"); }
        }
    }
}
