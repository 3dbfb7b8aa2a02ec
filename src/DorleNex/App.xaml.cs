/*
 * Relaunches the launcher with administrator rights, but only when it is not already an
 * administrator, cannot write into its own folder, and lacks the --elevated marker. It explains
 * why, starts an elevated copy through the shell's runas verb and shuts itself down. If the user
 * declines the prompt, startup continues without elevation. The two static helpers supply the
 * admin check and the write probe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows;

namespace DorleNex
{
    public partial class App : Application
    {
        private const string ElevatedArg = "--elevated";

        protected override void OnStartup(StartupEventArgs e)
        {
            // === PRINCIPLE OF MINIMUM PRIVILEGE: admin jogot CSAK frissítésre akarjuk.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Every relaunch carries this marker, so the elevated copy never asks again even if
            // its own checks still fail. This keeps the relaunch from looping.
            bool alreadyElevatedOnce = e.Args.Any(a => string.Equals(a, ElevatedArg, StringComparison.OrdinalIgnoreCase));

            if (!IsElevated() && !CanWrite(baseDir) && !alreadyElevatedOnce)
            {
                // Védett mappában vagyunk (pl. Program Files), ezért elő akarjuk emelni magunkat.
                MessageBox.Show(
                    "A kliens egy védett mappában van (pl. Program Files), ezért a frissítéshez rendszergazdai jog kell.\n\n" +
                    "Javasolt áthelyezni pl. a C:\\Games\\Jalvotec2 mappába – ott a launcher nem kér rendszergazdai jogot.",
                    "Jalvotec2 Launcher",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                try
                {
                    // Each original argument is re-quoted and the marker is added last. With no
                    // arguments the result is " --elevated", which Trim reduces to "--elevated".
                    string args = string.Join(" ", e.Args.Select(a => "\"" + a + "\"")) + " " + ElevatedArg;
                    var psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, args.Trim())
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = baseDir
                    };
                    // If the user refuses the consent prompt, runas fails with Win32Exception and
                    // control goes to the catch below. Other exception types are not caught here.
                    Process.Start(psi);
                    Application.Current.StartupUri = null; // ne nyissa meg ezt az ablakot
                    Shutdown();
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Rendszergazda-ablakot bezárta a felhasználó → megyünk tovább normál jogosultsággal,
                    // csak a frissítés fog elszállni írási hibára (erről a hibaüzenetben szólunk).
                    MessageBox.Show(
                        "Rendszergazdai jog nélkül a kliens nem frissíthető ebben a mappában. Helyezd át a klienst egy saját mappába (pl. C:\\Games\\Jalvotec2).",
                        "Jalvotec2 Launcher",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    // folytatjuk az indítást
                    base.OnStartup(e);
                }
                // Both branches end here, so the base.OnStartup call below is skipped and startup
                // runs at most once.
                return;
            }

            base.OnStartup(e);
        }

        /// <summary>
        /// A folyamat adminként fut-e?
        /// </summary>
        public static bool IsElevated()
        {
            try
            {
                var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                // Any failure while reading the identity counts as not elevated, which leaves the
                // decision to the write probe.
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Kipróbáljuk, hogy a mappába tudunk-e írni.
        /// </summary>
        public static bool CanWrite(string dir)
        {
            string probe = Path.Combine(dir, "jalvotec_launcher_irasproba.tmp");
            try
            {
                // Writing and then deleting a real file tests the actual permission. A failure at
                // either step reports the folder as not writable.
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }
    }
}
