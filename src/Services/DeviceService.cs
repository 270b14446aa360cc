using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace nordaria.Services
{
    /// <summary>
    /// The device licence check: this machine's code, and its status on the device-verification
    /// server named by AppSettings.DeviceVerificationUrl. Only that server's "verified" lets the app on.
    /// </summary>
    public static class DeviceService
    {
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static string GetDeviceCode()
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.Platform}"));
            var code = new StringBuilder();
            for (int i = 0; i < 6; i++) code.Append(Alphabet[hash[i] % Alphabet.Length]);
            return code.ToString();
        }

        /// <summary>
        /// "verified", "blocked", "waiting" or another text from the server; "error: ..." when the
        /// server is not set or can't be reached.
        /// </summary>
        public static async Task<string> CheckStatus()
        {
            var url = ConfigService.Instance.Settings.DeviceVerificationUrl;
            if (string.IsNullOrWhiteSpace(url)) return "error: no verification server";
            try
            {
                var json = await Client.GetStringAsync($"{url.TrimEnd('/')}?device_code={GetDeviceCode()}").ConfigureAwait(false);
                return (string?)JObject.Parse(json)["status"] ?? "waiting";
            }
            catch (Exception ex)
            {
                return "error: " + ex.Message;
            }
        }
    }
}
