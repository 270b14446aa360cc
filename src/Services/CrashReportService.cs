/*
 * Posts a JSON crash report for an exception to a central address held in a static field. The
 * static constructor decodes that address once. SendCrashReportAsync gathers assembly, OS, machine
 * and signed-in user details together with the exception's message and stack trace, then posts
 * them with a five-second timeout. With an empty address nothing is sent, and any failure while
 * building or posting is swallowed, so the method does not throw to its caller.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Reflection;
using nordaria.Models;

namespace nordaria.Services
{
    public class CrashReportService
    {
        private static CrashReportService? _instance;
        public static CrashReportService Instance => _instance ?? (_instance = new CrashReportService());

        private readonly HttpClient _httpClient;

        private static readonly string CentralCrashReportUrl;

        /// <summary>
        /// A decode failure leaves the address empty, which turns every send into a no-op instead
        /// of failing type initialization.
        /// </summary>
        static CrashReportService()
        {
            try
            {
                string obfuscated = "AAAAAAA=";
                CentralCrashReportUrl = Encoding.UTF8.GetString(Convert.FromBase64String(obfuscated));
            }
            catch
            {
                CentralCrashReportUrl = "";
            }
        }

        private CrashReportService()
        {
            // One client is reused for every report sent through the shared instance.
            _httpClient = new HttpClient();
            // Caps each post at five seconds; a timeout surfaces as an exception, which the catch
            // block swallows.
            _httpClient.Timeout = TimeSpan.FromSeconds(5);
        }

        public async Task SendCrashReportAsync(Exception ex, string context)
        {
            if (string.IsNullOrEmpty(CentralCrashReportUrl)) return;

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var name = assembly.GetName();
                
                // The anonymous object's member names become the JSON keys.
                var crashInfo = new
                {
                    app_name = name.Name ?? "Unknown",
                    version = name.Version?.ToString() ?? "0.0.0",
                    os = Environment.OSVersion.ToString(),
                    machine_name = Environment.MachineName,
                    username = ApiService.Instance?.CurrentUser?.Username ?? "Anonymous",
                    // Only the panel's host is sent: the address a user enters may carry the account's
                    // user name and password.
                    playlist_url = Uri.TryCreate(ApiService.Instance?.CurrentUser?.LoginUrl, UriKind.Absolute, out var panel) ? panel.Host : "N/A",
                    error_message = ex.Message,
                    stack_trace = ex.StackTrace ?? "No stack trace",
                    context = context,
                    timestamp = DateTime.UtcNow.ToString("O")
                };

                var json = JsonSerializer.Serialize(crashInfo);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // The response is not inspected; only a thrown exception counts as failure, and it
                // is swallowed.
                await _httpClient.PostAsync(CentralCrashReportUrl, content);
            }
            catch (Exception) { }
        }
    }
}
