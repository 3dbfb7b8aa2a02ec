/*
 * Replaces the launcher executable with a newer build. Check fetches a key=value text from
 * Interface.LauncherUpdateUrl on a pool thread and passes it to Apply. Apply compares VERSION with
 * Interface.selfversion, downloads URL beside the executable and checks its size and SHA256. It
 * then writes and starts a hidden batch script that waits for this process to exit, moves the new
 * file over the executable and starts it again. The window's dispatcher then shows a message and
 * shuts the application down; any failure before that leaves the current launcher in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace DorleNex.Components
{
    public static class LauncherSelfRepair
    {
        /// <summary>
        /// Apply runs on a pool thread, so the new executable downloads without blocking the
        /// window; its message goes through the window's dispatcher.
        /// </summary>
        public static void Check(MainWindow window)
        {
            if (string.IsNullOrWhiteSpace(Interface.LauncherUpdateUrl)) return;
            // Download catches its errors and returns an empty string, so t.Result does not throw
            // and Apply just returns on the empty text.
            System.Threading.Tasks.Task.Factory.StartNew(() => Download(Interface.LauncherUpdateUrl))
                .ContinueWith(t => Apply(window, t.Result), System.Threading.Tasks.TaskScheduler.Default);
        }

        private static string Download(string url)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Proxy = null;
                    client.Encoding = Encoding.UTF8;
                    return client.DownloadString(url);
                }
            }
            catch { return string.Empty; }
        }

        private static void Apply(MainWindow window, string text)
        {
            // A missing key, a non-integer version or a version that is not newer ends quietly:
            // VERSION=15 against selfversion 14 goes ahead, VERSION=14 does not.
            if (string.IsNullOrWhiteSpace(text)) return;
            string version = GetValue(text, "VERSION");
            string url = GetValue(text, "URL");
            string sha256 = GetValue(text, "SHA256");
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(sha256)) return;
            int latestVersion, currentVersion;
            if (!Int32.TryParse(version, out latestVersion) || !Int32.TryParse(Interface.selfversion, out currentVersion)) return;
            if (latestVersion <= currentVersion) return;

            string downloadPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Patcher.new.exe");
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Proxy = null;
                    client.DownloadFile(new Uri(url), downloadPath);
                }
                // Files under 1024 bytes are deleted and the update is dropped.
                if (!File.Exists(downloadPath) || new FileInfo(downloadPath).Length < 1024)
                {
                    SafeDelete(downloadPath);
                    return;
                }
                // A hash mismatch deletes the download, so an unverified file is never moved over
                // the executable.
                if (!sha256.Equals(GetSha256(downloadPath), StringComparison.OrdinalIgnoreCase))
                {
                    SafeDelete(downloadPath);
                    return;
                }

                string currentPath = Process.GetCurrentProcess().MainModule.FileName;
                string batchPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_launcher.cmd");
                // Percent signs are doubled because cmd expands %...% inside batch files.
                string escapedCurrent = currentPath.Replace("%", "%%");
                string escapedNew = downloadPath.Replace("%", "%%");
                string escapedBatch = batchPath.Replace("%", "%%");
                StringBuilder batch = new StringBuilder();
                batch.AppendLine("@echo off");
                batch.AppendLine("setlocal");
                batch.AppendLine(":wait");
                // While a process with this PID still exists, find succeeds with errorlevel 0 and
                // the script waits one second and loops; only after the launcher exits can its
                // executable be overwritten by the move.
                batch.AppendLine("tasklist /FI \"PID eq " + Process.GetCurrentProcess().Id + "\" | find \"" + Process.GetCurrentProcess().Id + "\" >nul");
                batch.AppendLine("if not errorlevel 1 (timeout /t 1 /nobreak >nul & goto wait)");
                batch.AppendLine("move /Y \"" + escapedNew + "\" \"" + escapedCurrent + "\" >nul");
                batch.AppendLine("start \"\" \"" + escapedCurrent + "\"");
                // The script deletes itself once the new launcher has been started.
                batch.AppendLine("del \"" + escapedBatch + "\" >nul 2>&1");
                File.WriteAllText(batchPath, batch.ToString(), Encoding.ASCII);
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + batchPath + "\"") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
                // Apply runs on a pool thread, so the message box goes through the dispatcher;
                // Shutdown ends this process, which lets the waiting script carry on.
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show("Az Jalvotec2 Launcher új verziója elérhető. A launcher most frissíti magát.", "Jalvotec", MessageBoxButton.OK, MessageBoxImage.Information);
                    Application.Current.Shutdown();
                }));
            }
            catch { SafeDelete(downloadPath); }
        }

        /// <summary>
        /// The first line whose key matches, ignoring case, wins; a space before "=" stops the
        /// match, so "URL =x" is not read.
        /// </summary>
        private static string GetValue(string text, string key)
        {
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) return line.Substring(key.Length + 1).Trim();
            }
            return string.Empty;
        }

        private static string GetSha256(string filename)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(filename))
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder builder = new StringBuilder();
                foreach (byte value in hash) builder.Append(value.ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Errors from the check or the delete are ignored.
        /// </summary>
        private static void SafeDelete(string filename)
        {
            try { if (File.Exists(filename)) File.Delete(filename); } catch { }
        }
    }
}
