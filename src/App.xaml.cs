/*
 * Wires the app's start and end. At startup it routes all three unhandled-exception sources (the
 * UI dispatcher, the AppDomain and unobserved tasks) into one crash path, applies the saved
 * language and starts the auto-update service. At exit it stops the updater and disconnects the
 * VPN. Each crash is logged locally first and then sent as a report without waiting for the send
 * to finish.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using nordaria.Services;

namespace nordaria
{
    public partial class App : Application
    {
        /// <summary>
        /// The active language's text for a key (LocalizationService, with its English and key fallbacks).
        /// </summary>
        public static string GetResourceString(string key) => LocalizationService.Get(key);

        public static void SetLanguage(string code) => LocalizationService.SetLanguage(code);

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (s, args) => ReportCrash(args.ExceptionObject as Exception, "AppDomain");
            TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                ReportCrash(args.Exception, "Task");
                // The exception is marked observed only after it has been reported, so it counts
                // as handled.
                args.SetObserved();
            };

            SetLanguage(ConfigService.Instance.Settings.Language);
            AutoUpdateService.Instance.Start();
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ReportCrash(e.Exception, "Dispatcher");
            // Handled keeps the application running after a UI-thread exception instead of letting
            // it end the app.
            e.Handled = true;
        }

        private static void ReportCrash(Exception? ex, string context)
        {
            if (ex == null) return;
            DebugLogger.LogError(ex, context);
            // Fire-and-forget: the handler does not wait for the report to be sent, so a slow or
            // failing send never blocks it.
            _ = CrashReportService.Instance.SendCrashReportAsync(ex, context);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            AutoUpdateService.Instance.Stop();
            VpnService.Instance.Disconnect();
        }
    }
}
