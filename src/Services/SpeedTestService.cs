/*
 * Measures network quality in three phases that run one after another. First come twenty pings for
 * average latency and jitter, then about five seconds of repeated downloads, then about five
 * seconds of repeated uploads, all against addresses from the settings. OnProgress reports the
 * start of each phase with a localized text, and one SpeedTestResult is returned. A phase that
 * throws leaves its value at -1 for ping or 0 for a speed, and the later phases still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace nordaria.Services;

public class SpeedTestResult
{
    public double DownloadSpeed { get; set; }
    public double UploadSpeed { get; set; }
    public long Ping { get; set; }
    public long Jitter { get; set; }
}

public class SpeedTestService
{
    private static SpeedTestService _instance;
    public static SpeedTestService Instance => _instance ??= new SpeedTestService();

    // Public test files (Cloudflare speed test by default), read from the settings on every run
    private static string DOWNLOAD_URL => ConfigService.Instance.Settings.SpeedTestUrl + "/__down?bytes=5000000";
    private static string UPLOAD_URL => ConfigService.Instance.Settings.SpeedTestUrl + "/__up";
    /// <summary>
    /// Length of each transfer phase. A request already running when the time passes still
    /// completes, so a phase can overrun by up to one request, which the 30 second client timeout
    /// bounds.
    /// </summary>
    private const int TEST_DURATION_MS = 5000;

    public event Action<string> OnProgress;

    public async Task<SpeedTestResult> RunTestAsync()
    {
        var result = new SpeedTestResult();
        // One client serves both transfer phases and is disposed when the run ends.
        using var client = new HttpClient();
        client.Timeout = TimeSpan.FromSeconds(30);

        // 1. Ping Test
        OnProgress?.Invoke(LocalizationService.Get("str_ping_measuring"));
        try
        {
            var pings = new List<long>();
            using (var pingSender = new Ping())
            {
                for (int i = 0; i < 20; i++)
                {
                    // Each ping waits at most 1000 ms. Replies with any status other than Success
                    // are left out of the figures.
                    var reply = await pingSender.SendPingAsync(ConfigService.Instance.Settings.SpeedTestPingAddress, 1000);
                    if (reply.Status == IPStatus.Success)
                        pings.Add(reply.RoundtripTime);
                    await Task.Delay(50);
                }

                if (pings.Count > 0)
                {
                    result.Ping = (long)pings.Average();
                    long sumDiff = 0;
                    for (int i = 1; i < pings.Count; i++)
                        sumDiff += Math.Abs(pings[i] - pings[i - 1]);
                    // Jitter is the mean absolute difference between consecutive successful pings.
                    // Example: 20, 30 and 25 ms give Ping 75/3 = 25 and Jitter (10+5)/2 = 7, since
                    // the division is on integers.
                    result.Jitter = pings.Count > 1 ? sumDiff / (pings.Count - 1) : 0;
                }
            }
        }
        catch { result.Ping = -1; }

        // 2. Download Test
        OnProgress?.Invoke(LocalizationService.Get("str_download_measuring"));
        // Any exception in this phase, including a timed-out request, sets the speed to 0 and
        // discards the chunks already timed.
        try
        {
            var stopwatch = Stopwatch.StartNew();
            long totalBytes = 0;
            var speeds = new List<double>();

            while (stopwatch.ElapsedMilliseconds < TEST_DURATION_MS)
            {
                var chunkStopwatch = Stopwatch.StartNew();
                var data = await client.GetByteArrayAsync(DOWNLOAD_URL);
                chunkStopwatch.Stop();

                // Calculate Mbps for this chunk
                double seconds = chunkStopwatch.Elapsed.TotalSeconds;
                if (seconds > 0)
                {
                    // A megabit here is 1024*1024 bits. A 5,000,000-byte chunk is 40,000,000 /
                    // 1,048,576 ≈ 38.15 Mbit, and fetched in 2 s that gives about 19.07.
                    double mbits = (data.Length * 8.0) / (1024.0 * 1024.0);
                    double speed = mbits / seconds;
                    speeds.Add(speed);
                }
                totalBytes += data.Length;
            }
            stopwatch.Stop();
            
            // Use trimmed mean to filter outliers
            if (speeds.Count > 0)
            {
               // Trim fastest 25% and slowest 25%
               if (speeds.Count >= 4)
               {
                   // For n samples, Skip(n/4) and Take(n/2) keep the middle of the sorted list.
                   // Example: n = 6 gives Skip 1 and Take 3, dropping the slowest one and the two
                   // fastest.
                   result.DownloadSpeed = Math.Round(speeds.OrderBy(s => s).Skip(speeds.Count / 4).Take(speeds.Count / 2).Average(), 2);
               }
               else
               {
                   result.DownloadSpeed = Math.Round(speeds.Average(), 2);
               }
            }
        }
        catch { result.DownloadSpeed = 0; }

        // 3. Upload Test
        OnProgress?.Invoke(LocalizationService.Get("str_upload_measuring"));
        try
        {
            // The same 1 MiB random buffer is sent with every upload request.
            var data = new byte[1024 * 1024]; // 1MB 
            new Random().NextBytes(data);
            var stopwatch = Stopwatch.StartNew();
            var speeds = new List<double>();

            while (stopwatch.ElapsedMilliseconds < TEST_DURATION_MS)
            {
                using var content = new ByteArrayContent(data);
                var chunkStopwatch = Stopwatch.StartNew();
                using var response = await client.PostAsync(UPLOAD_URL, content);
                chunkStopwatch.Stop();

                // A failed status code keeps the loop going but adds no sample, so if every upload
                // is refused, UploadSpeed stays 0 after the five seconds.
                if (response.IsSuccessStatusCode)
                {
                    double seconds = chunkStopwatch.Elapsed.TotalSeconds;
                    if (seconds > 0)
                    {
                        // 1 MiB is 8 Mbit by this formula, so an upload finishing in 0.5 s counts
                        // as 16.
                        double mbits = (data.Length * 8.0) / (1024.0 * 1024.0);
                        double speed = mbits / seconds;
                        speeds.Add(speed);
                    }
                }
            }
            stopwatch.Stop();

            if (speeds.Count > 0)
            {
               if (speeds.Count >= 4)
               {
                   // The same middle-half trim as the download phase: with 5 samples, Skip 1 and
                   // Take 2 keep the second and third slowest.
                   result.UploadSpeed = Math.Round(speeds.OrderBy(s => s).Skip(speeds.Count / 4).Take(speeds.Count / 2).Average(), 2);
               }
               else
               {
                   result.UploadSpeed = Math.Round(speeds.Average(), 2);
               }
            }
        }
        catch { result.UploadSpeed = 0; }

        return result;
    }
}
