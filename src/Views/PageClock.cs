/*
 * Shows the current time in a page's text block, refreshed each second by a dispatcher timer that
 * runs only while the page is loaded; each tick reads the 24-hour setting again.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;
using nordaria.Services;

namespace nordaria.Views
{
    internal static class PageClock
    {
        /// <summary>The clock of the page's top bar, running while the page is shown.</summary>
        public static void Attach(Page page, TextBlock text)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            EventHandler tick = (s, e) => text.Text = DateTime.Now.ToString(ConfigService.Instance.Settings?.Is24HourFormat == true ? "HH:mm" : "hh:mm tt");
            timer.Tick += tick;
            // Draws once on load so the text isn't empty for the first second.
            page.Loaded += (s, e) => { tick(null, EventArgs.Empty); timer.Start(); };
            page.Unloaded += (s, e) => timer.Stop();
        }
    }
}
