/*
 * Holds the launcher's shared state: endpoint URLs worked out once at type initialization, file
 * names used by the patch and security code, and writers that push progress, speed and status onto
 * the MainWindow stored in Window. Base comes from LauncherConfig.ResolveBase. The content,
 * version and launcher-update URLs are built from Base, while Folder and List are built from
 * PatchBase. ChangeCompleteProgress uses totalsize and lastBytes, and does nothing until totalsize
 * is above zero. Each UI writer returns early while Window is null, so calls made before the
 * window exists are simply dropped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace DorleNex.Components
{
    public static class Interface
    {
        public static MainWindow Window;
        /// <summary>
        /// totalsize is the byte total of the whole update; lastBytes is the running byte count
        /// from the previous ChangeCompleteProgress call, used to work out how far each call moves
        /// the bar.
        /// </summary>
        public static long totalsize, lastBytes;
        public const string LiveBase = "https://game.example/patcher/";
        public const string LivePatchBase = "https://patch.game.example/";

        /// <summary>
        /// Static initializers run in textual order, so Base is assigned before PatchBase and the
        /// URLs below read it; IsOverridden reads Interface.Base, which already holds this value by
        /// then.
        /// </summary>
        public static string Base = LauncherConfig.ResolveBase(LiveBase);
        /// <summary>
        /// With a local override, patch files come from the overridden root as well; otherwise they
        /// come from the separate live patch host.
        /// </summary>
        public static string PatchBase = LauncherConfig.IsOverridden ? Base : LivePatchBase;
        public static string Folder = PatchBase + "client/";
        public static string List = PatchBase + "patchlist.txt";
        /// <summary>
        /// LauncherSelfRepair.Apply parses this with Int32.TryParse and compares it with the served
        /// VERSION; a non-numeric value makes it skip self-update.
        /// </summary>
        public static string selfversion = "14";
        public static string onlineversion = Base + "version.txt";
        public static string WebsiteUrl = "https://game.example/";
        public static string RegisterUrl = "https://game.example/index.php?p=regisztracio";
        public static string DiscordUrl = "https://dsc.gg/example-server";
        public static string ItemshopUrl = "https://game.example/index.php?p=rendeles";
        public static string PatchNotesUrl = "https://game.example/index.php?p=hirek";
        public static string SupportUrl = "https://www.facebook.com/examplegame";
        public static string NewsUrl = Base + "content/news.txt";
        public static string LauncherStatusUrl = Base + "api/launcher/status.php";
        public static string EventsUrl = Base + "content/events.txt";
        public static string StatusUrl = Base + "content/status.txt";
        public static string PatchNotesContentUrl = Base + "content/patchnotes.txt";
        public static string LauncherUpdateUrl = Base + "launcher.txt";
        public static string exename = "Jalvotec2.exe";
        /// <summary>
        /// Each name must have a SHA-256 entry in the patch list and exist beside the launcher, or
        /// LauncherSecurity.ValidateProtectedFiles fails.
        /// </summary>
        public static string[] ProtectedFiles = { "Jalvotec2.exe", "python27.dll" };
        public static string configname = "config.exe";
        public static string logname = "patchlog.txt";
        public static bool enablelog = false;
        public static string selfname = Process.GetCurrentProcess().ProcessName;

        public static void Log(string line)
        {
            if (enablelog)
            {
                // The file name is relative, so the log is written to the process's current
                // working directory, one line per call, prefixed with the local time in hours,
                // minutes and seconds.
                File.AppendAllText(logname, DateTime.Now.ToString("HH:mm:ss") + " : " + line + Environment.NewLine);
            }
        }

        public static void ResetProgress()
        {
            if (Window == null)
            {
                return;
            }

            // Only the visible controls are cleared; totalsize and lastBytes keep their values.
            Window.completeProgress.Value = 0;
            Window.currentProgress.Value = 0;
            Window.currentProgress.Maximum = 100;
            Window.completeProgressText.Text = "0% kész • 0 / 0 MB";
            Window.download_speed.Text = "0,0 MB/s • hátralévő idő: –";
        }

        public static void ChangeCompleteProgress(long value)
        {
            if (totalsize <= 0 || Window == null)
            {
                return;
            }

            // Progress is added in increments: delta is how far the running count moved since the
            // last call, and a count lower than the previous one adds nothing, so the bar never
            // moves back.
            long delta = value - lastBytes;
            if (delta < 0)
            {
                delta = 0;
            }

            // Example: with totalsize at 200 MB, a delta of 50 MB adds 25 percentage points; the
            // sum is capped at 100.
            Window.completeProgress.Value = Math.Min(100, Window.completeProgress.Value + (100.0 * delta / totalsize));
            lastBytes = value;

            // Downloaded megabytes are derived from the bar's percentage rather than from value,
            // so the text agrees with the bar: 25% of 200 MB prints 50.0 / 200.0 MB.
            double downloadedMb = Window.completeProgress.Value / 100.0 * (totalsize / 1024.0 / 1024.0);
            double totalMb = totalsize / 1024.0 / 1024.0;
            Window.completeProgressText.Text = string.Format("{0:0}% kész • {1:0.0} / {2:0.0} MB", Window.completeProgress.Value, downloadedMb, totalMb);
        }

        public static void ChangeCurrentProgress(long value, long maximum)
        {
            if (Window == null)
            {
                return;
            }

            // A maximum of at least 1 keeps a zero-length item in a valid range, and capping value
            // stops the bar from overflowing.
            maximum = Math.Max(1, maximum);
            Window.currentProgress.Maximum = maximum;
            Window.currentProgress.Value = Math.Min(value, maximum);
        }

        public static void ChangeDownloadSpeed(long bytes, double seconds, long remainingBytes)
        {
            if (Window == null)
            {
                return;
            }

            // A zero or negative interval, or no bytes, gives no usable rate, so the placeholder
            // text is shown instead.
            if (seconds <= 0 || bytes <= 0)
            {
                Window.download_speed.Text = "0,0 MB/s • hátralévő idő: –";
                return;
            }

            // The rate is in MiB per second and the ETA is remaining MiB divided by it: 5 MiB in 2
            // s gives 2.5 MiB/s, and 50 MiB remaining then gives 20 seconds.
            double mbPerSecond = bytes / 1024.0 / 1024.0 / seconds;
            double eta = mbPerSecond > 0 ? (remainingBytes / 1024.0 / 1024.0) / mbPerSecond : 0;
            Window.download_speed.Text = string.Format("{0:0.0} MB/s • hátralévő idő: {1}", mbPerSecond, FormatTime(eta));
        }

        private static string FormatTime(double seconds)
        {
            // Anything under one second, NaN or infinite prints the dash placeholder.
            if (seconds < 1 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                return "–";
            }

            TimeSpan time = TimeSpan.FromSeconds(seconds);
            if (time.TotalHours >= 1)
            {
                // Whole hours go in the first field, truncated, so 90 minutes prints as 1ó 30p;
                // Minutes is only the remainder.
                return string.Format("{0:0}ó {1:00}p", (int)time.TotalHours, time.Minutes);
            }

            // Between one minute and one hour, minutes and zero-padded seconds are shown, so 125
            // seconds prints 2p 05mp.
            if (time.TotalMinutes >= 1)
            {
                return string.Format("{0:0}p {1:00}mp", time.Minutes, time.Seconds);
            }

            // Under a minute only the seconds are left.
            return string.Format("{0:0}mp", time.Seconds);
        }

        public static void SetStatus(string text)
        {
            if (Window != null)
            {
                Window.statusText.Text = text;
            }
        }

        public static void SetServerStatus(bool online, string text)
        {
            if (Window == null)
            {
                return;
            }

            // Empty or whitespace text falls back to the default online or offline label; the dot
            // is green when online and red otherwise.
            Window.serverStatusText.Text = string.IsNullOrWhiteSpace(text) ? (online ? "SZERVER ONLINE" : "SZERVER OFFLINE") : text;
            Window.serverStatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(online ? "#6EF0A1" : "#FF657F"));
        }
    }
}
