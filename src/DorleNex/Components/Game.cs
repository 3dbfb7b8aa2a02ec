/*
 * Starts the game client or its configurator from the launcher's own folder, using file names held
 * in Interface. Starting the game checks that the executable exists, passes it a fixed argument
 * string, lets it take the foreground and then closes the launcher. Starting the configurator
 * falls back to the built-in renderer dialog when no external tool is present, and the launcher
 * stays open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace DorleNex.Components
{
    public static class Game
    {
        /// <summary>
        /// Passing -1 to AllowSetForegroundWindow grants the foreground right to all processes.
        /// </summary>
        private const int ASFW_ANY = -1;

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        public static void StartGame()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string gamePath = Path.Combine(baseDir, Interface.exename);

                if (!File.Exists(gamePath))
                {
                    MessageBox.Show("A játék nem található!\n\nKeresett fájl:\n" + gamePath,
                        "Jalvotec2 Launcher", MessageBoxButton.OK, MessageBoxImage.Hand);

                    return;
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = gamePath;
                psi.WorkingDirectory = baseDir;
                // UseShellExecute=true: a Windows szabványos indítása
                psi.UseShellExecute = true;
                psi.Arguments = "\"#!prisatecs1*/0301#06.!.!\"";

                // Jogot ad a kliensnek az előtérbe kerüléshez
                AllowSetForegroundWindow(ASFW_ANY);
                // The foreground right is granted to all processes before the start and to the new
                // process id after it. This lets the client window come to the front once the
                // launcher exits.
                Process proc = Process.Start(psi);
                if (proc != null)
                {
                    // A failure here is ignored, because the process has already been started.
                    try { AllowSetForegroundWindow(proc.Id); } catch { }
                }

                // Kilépünk, a kliens tovább fut
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Any exception during the start leaves the launcher running and reports the
                // configured file name together with the error text.
                MessageBox.Show("A játék indítása sikertelen!\n\n" +
                    "Fájl: " + Interface.exename + "\n\n" +
                    "Hiba:\n" + ex.Message,
                    "Jalvotec2 Launcher", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public static void StartConfig()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string configPath = Path.Combine(baseDir, Interface.configname);

                // Ha nincs externál konfigurátor a klienssel, a beépített DX-választó fut.
                if (!File.Exists(configPath))
                {
                    RendererSettings.Show(baseDir);
                    return;
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = configPath;
                psi.WorkingDirectory = baseDir;
                psi.UseShellExecute = true;

                // Unlike StartGame, this does not shut the launcher down after starting the
                // configurator.
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("A konfiguráció indítása sikertelen!\n\n" + ex.Message,
                    "Jalvotec2 Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
