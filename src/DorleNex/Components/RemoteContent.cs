/*
 * Fills the launcher's status, event, news and patch-note areas from three text endpoints. Load
 * starts one background download per endpoint and runs each Apply method as a continuation on the
 * synchronization context current at the call, so Load must run on a thread that has one, such as
 * the UI thread. All three texts use the KEY=VALUE format read by Parse. ApplyLauncherStatus also
 * stores event end and start times in static fields, which UpdateCountdowns turns into remaining
 * time whenever it is called. A failed download gives an empty string, which each Apply ignores,
 * leaving the controls as they were.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DorleNex.Components
{
    public static class RemoteContent
    {
        /// <summary>
        /// Kept between calls so that UpdateCountdowns needs only the window; null means no
        /// countdown is shown, and both are rewritten on each status reply.
        /// </summary>
        private static DateTime? currentEventEnd;
        private static DateTime? nextEventStart;

        public static void Load(MainWindow window)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() => Download(Interface.LauncherStatusUrl))
                .ContinueWith(t => ApplyLauncherStatus(window, t.Result), System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            System.Threading.Tasks.Task.Factory.StartNew(() => Download(Interface.NewsUrl))
                .ContinueWith(t => ApplyNews(window, t.Result), System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            System.Threading.Tasks.Task.Factory.StartNew(() => Download(Interface.PatchNotesContentUrl))
                .ContinueWith(t => ApplyPatchNotes(window, t.Result), System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Errors are passed to Interface.Log, which writes only when logging is enabled, and
        /// become an empty string.
        /// </summary>
        private static string Download(string url)
        {
            try
            {
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    client.Proxy = null;
                    client.Encoding = System.Text.Encoding.UTF8;
                    return client.DownloadString(url);
                }
            }
            catch (Exception ex)
            {
                Interface.Log("Launcher API/content hiba: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Only the first "=" splits a line, so "TITLE = a=b" gives key TITLE and value "a=b"; keys
        /// ignore case and a later duplicate replaces an earlier one.
        /// </summary>
        private static Dictionary<string, string> Parse(string text)
        {
            Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(text))
            {
                return data;
            }

            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                int separator = line.IndexOf('=');
                // IndexOf gives -1 when there is no "=", and 0 means an empty key; both lines are
                // skipped.
                if (separator <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, separator).Trim();
                string value = line.Substring(separator + 1).Trim();
                data[key] = value;
            }

            return data;
        }

        private static void ApplyLauncherStatus(MainWindow window, string text)
        {
            if (window == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var data = Parse(text);
            bool online = false;
            bool maintenance = false;
            string raw;
            string message;
            string maintenanceRaw;

            // A missing STATUS counts as offline.
            if (data.TryGetValue("STATUS", out raw))
            {
                online = IsTrue(raw);
            }

            if (data.TryGetValue("MAINTENANCE", out maintenanceRaw))
            {
                maintenance = IsTrue(maintenanceRaw);
            }

            // Online wins over maintenance, and MESSAGE is used only for the maintenance label.
            if (online)
            {
                Interface.SetServerStatus(true, "SZERVER ONLINE");
            }
            else if (maintenance)
            {
                if (data.TryGetValue("MESSAGE", out message) && !string.IsNullOrWhiteSpace(message))
                {
                    Interface.SetServerStatus(false, message);
                }
                else
                {
                    Interface.SetServerStatus(false, "KARBANTARTÁS ALATT");
                }
            }
            else
            {
                Interface.SetServerStatus(false, "SZERVER OFFLINE");
            }

            // A missing channel key shows the dot as offline because defaultOnline is false.
            SetChannel(window.ch1Dot, data, "CH1", false);
            SetChannel(window.ch2Dot, data, "CH2", false);
            SetChannel(window.ch3Dot, data, "CH3", false);
            SetChannel(window.ch4Dot, data, "CH4", false);

            if (data.TryGetValue("CURRENT", out message))
            {
                window.currentEventText.Text = string.IsNullOrWhiteSpace(message) ? "Nincs aktív event" : message;
            }
            else
            {
                window.currentEventText.Text = "Nincs aktív event";
            }

            if (data.TryGetValue("NEXT", out message))
            {
                window.nextEventText.Text = string.IsNullOrWhiteSpace(message) ? "Nincs következő event" : message;
            }
            else
            {
                window.nextEventText.Text = "Nincs következő event";
            }

            // Unix seconds take priority; the free-form date keys are read only when the Unix
            // value is missing, not numeric, zero or less, or out of range.
            currentEventEnd = TryParseUnix(data, "CURRENT_END_UNIX");
            nextEventStart = TryParseUnix(data, "NEXT_START_UNIX");

            if (currentEventEnd == null)
            {
                DateTime parsed;
                currentEventEnd = TryParseDate(data, "CURRENT_END", out parsed) ? (DateTime?)parsed : null;
            }

            if (nextEventStart == null)
            {
                DateTime parsed;
                nextEventStart = TryParseDate(data, "NEXT_START", out parsed) ? (DateTime?)parsed : null;
            }

            // Refreshes the countdown texts at once with the new times.
            UpdateCountdowns(window);

            // The buttons are enabled only after a non-empty status reply and only while Network
            // is not busy; without a reply they keep their current state.
            if (!Network.IsBusy)
            {
                window.Start.IsEnabled = true;
            }

            if (!Network.IsBusy)
            {
                window.RepairButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Comparison ignores case; any other value, such as "OFF" or "0", counts as false.
        /// </summary>
        private static bool IsTrue(string value)
        {
            return value.Equals("ONLINE", StringComparison.OrdinalIgnoreCase)
                || value.Equals("ON", StringComparison.OrdinalIgnoreCase)
                || value.Equals("1", StringComparison.OrdinalIgnoreCase)
                || value.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || value.Equals("YES", StringComparison.OrdinalIgnoreCase);
        }

        private static void SetChannel(System.Windows.Shapes.Ellipse dot, Dictionary<string, string> data, string key, bool defaultOnline)
        {
            string raw;
            bool online = defaultOnline;
            if (data.TryGetValue(key, out raw))
            {
                online = IsTrue(raw);
            }

            // Uses the same green and red as Interface.SetServerStatus.
            dot.Fill = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(online ? "#6EF0A1" : "#FF657F"));
        }

        public static void UpdateCountdowns(MainWindow window)
        {
            if (window == null)
            {
                return;
            }

            // Once the time has passed, a fixed text replaces the countdown, so a negative span is
            // never formatted.
            if (currentEventEnd != null)
            {
                TimeSpan span = currentEventEnd.Value - DateTime.Now;
                window.currentEventCountdown.Text = span.TotalSeconds > 0 ? "Hátralévő idő: " + FormatRemaining(span) : "Az event hamarosan véget ér";
            }
            else
            {
                window.currentEventCountdown.Text = "";
            }

            if (nextEventStart != null)
            {
                TimeSpan span = nextEventStart.Value - DateTime.Now;
                window.nextEventCountdown.Text = span.TotalSeconds > 0 ? "Kezdés: " + FormatRemaining(span) : "Hamarosan indul";
            }
            else
            {
                window.nextEventCountdown.Text = "";
            }
        }

        private static DateTime? TryParseUnix(Dictionary<string, string> data, string key)
        {
            string raw;
            long unix;
            // Missing, non-numeric, zero or negative values give null.
            if (!data.TryGetValue(key, out raw) || !long.TryParse(raw, out unix) || unix <= 0)
            {
                return null;
            }

            try
            {
                // AddSeconds throws when the result is beyond the DateTime range; that case
                // returns null.
                DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unix);
                return utc.ToLocalTime();
            }
            catch
            {
                return null;
            }
        }

        private static bool TryParseDate(Dictionary<string, string> data, string key, out DateTime value)
        {
            value = DateTime.MinValue;
            string raw;
            // The invariant culture is tried first, then the current culture; either result is
            // compared with local time in UpdateCountdowns.
            return data.TryGetValue(key, out raw) && !string.IsNullOrWhiteSpace(raw) && (DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out value) || DateTime.TryParse(raw, out value));
        }

        private static string FormatRemaining(TimeSpan span)
        {
            if (span.TotalSeconds <= 0)
            {
                return "most";
            }

            // Whole seconds are split into days, hours, minutes and seconds: 90061 s is 1 day, 1
            // h, 1 min, 1 s, and prints "1n 01ó 01p", dropping the seconds.
            int seconds = Math.Max(0, (int)span.TotalSeconds);
            int days = seconds / 86400;
            seconds %= 86400;
            int hours = seconds / 3600;
            seconds %= 3600;
            int minutes = seconds / 60;
            seconds %= 60;

            if (days > 0)
            {
                return string.Format("{0}n {1:00}ó {2:00}p", days, hours, minutes);
            }

            // Under a day, seconds are shown too; under an hour only minutes and seconds, so 75 s
            // prints "01p 15mp".
            if (hours > 0)
            {
                return string.Format("{0:00}ó {1:00}p {2:00}mp", hours, minutes, seconds);
            }

            return string.Format("{0:00}p {1:00}mp", minutes, seconds);
        }

        private static void ApplyNews(MainWindow window, string text)
        {
            if (window == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            Dictionary<string, string> data = Parse(text);
            string title;
            string body;

            // Only keys that are present are applied; a missing TITLE or BODY keeps the current
            // text.
            if (data.TryGetValue("TITLE", out title))
            {
                window.newsTitleText.Text = title;
            }

            // Parse reads line by line, so BODY holds only the text on its own line.
            if (data.TryGetValue("BODY", out body))
            {
                window.newsBodyText.Text = body;
            }
        }

        private static void ApplyPatchNotes(MainWindow window, string text)
        {
            if (window == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            Dictionary<string, string> data = Parse(text);
            string title;
            // Only TITLE is used, shown after a fixed prefix.
            if (data.TryGetValue("TITLE", out title))
            {
                window.patchNotesPreview.Text = "Legutóbbi patch notes: " + title;
            }
        }
    }
}
