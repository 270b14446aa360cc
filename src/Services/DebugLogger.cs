/*
 * Appends timestamped lines to a debug.log file in the application directory, with one lock
 * serialising writes from all threads. The static constructor deletes the file if it exceeds
 * 512000 bytes, which is checked only once per process. Logging and clearing swallow every I/O
 * error, so callers never see a failure.
 */
using System;
using System.IO;

namespace nordaria.Services
{
    /// <summary>
    /// Debug logging sistemi - EPG sorunlarını teşhis etmek için
    /// </summary>
    public static class DebugLogger
    {
        private static readonly object _lock = new object();
        private static string? _logPath;

        static DebugLogger()
        {
            try
            {
                _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug.log");
                // Log dosyası 500KB'tan büyükse temizle
                if (File.Exists(_logPath) && new FileInfo(_logPath).Length > 512000)
                {
                    File.Delete(_logPath);
                }
            }
            catch { }
        }

        public static void Log(string message)
        {
            try
            {
                lock (_lock)
                {
                    // Each line starts with HH:mm:ss.fff local time; if the path could not be
                    // built, the write throws and is ignored.
                    File.AppendAllText(_logPath!, $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
                }
            }
            catch { }
        }

        public static void LogError(Exception ex, string context = "")
        {
            var prefix = string.IsNullOrEmpty(context) ? "" : $"[{context}] ";
            Log($"ERROR {prefix}{ex.GetType().Name}: {ex.Message}");
        }

        public static void Clear()
        {
            try
            {
                lock (_lock)
                {
                    if (File.Exists(_logPath!))
                        File.Delete(_logPath!);
                }
            }
            catch { }
        }
    }
}
