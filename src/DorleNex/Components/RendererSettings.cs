/*
 * Stores the game's renderer choice as a single word in jalvotec_renderer.cfg inside the given
 * folder, and offers a modal dialog to change it. Read turns the file into one of three known
 * values. Show builds the window in code, preselects the current value, and writes the file only
 * when Save is pressed with a different choice. Values and Labels are matched by index, so the
 * combo box position maps directly to the word written.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorleNex.Components
{
    /// <summary>
    /// Beépített grafikus-mód választó. Az jalvotec_renderer.cfg-be írja a választott módot:
    ///   auto = automatikus, dx11 / dx9 = erőltetett mód.
    /// </summary>
    public static class RendererSettings
    {
        private const string FileName = "jalvotec_renderer.cfg";

        /// <summary>
        /// Keep this in the same order as Labels: picking combo box entry i writes Values[i].
        /// </summary>
        private static readonly string[] Values = { "auto", "dx11", "dx9" };
        private static readonly string[] Labels =
        {
            "Automatikus (ajánlott)",
            "DirectX 11",
            "DirectX 9 (tartalék)"
        };

        private static string Read(string dir)
        {
            try
            {
                string path = Path.Combine(dir, FileName);
                if (File.Exists(path))
                {
                    // Only the first whitespace-separated token counts, compared
                    // case-insensitively. A file holding " DX9\r\n" yields "dx9", while "dx12", an
                    // empty file or a missing file all fall through to "auto".
                    string[] parts = File.ReadAllText(path).Split(new[] { '\r', '\n', ' ', '\t' },
                        StringSplitOptions.RemoveEmptyEntries);
                    string v = parts.Length != 0 ? parts[0].ToLowerInvariant() : "";
                    if (v == "dx9" || v == "dx11")
                    {
                        return v;
                    }
                }
            }
            catch (Exception ex)
            {
                // Read errors are logged and also result in "auto", so the dialog can still open
                // with a valid selection.
                Interface.Log(FileName + " olvasás: " + ex.Message);
            }
            return "auto";
        }

        /// <summary>
        /// Felugró választó ablak. Csak a cfg-t írja.
        /// </summary>
        public static void Show(string dir)
        {
            string current = Read(dir);

            Window win = new Window();
            win.Title = "Jalvotec2 – Beállítások";
            win.Width = 420;
            win.SizeToContent = SizeToContent.Height;
            win.ResizeMode = ResizeMode.NoResize;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // When there is no application or main window, the owner stays null.
            win.Owner = Application.Current != null ? Application.Current.MainWindow : null;

            var panel = new StackPanel { Margin = new Thickness(18) };
            var brushText = new SolidColorBrush(Color.FromRgb(221, 232, 224));
            win.Background = new SolidColorBrush(Color.FromRgb(16, 26, 21));

            panel.Children.Add(new TextBlock
            {
                Text = "Grafikus mód",
                Foreground = brushText,
                FontWeight = FontWeights.Bold,
                FontSize = 14
            });

            var combo = new ComboBox { Margin = new Thickness(0, 8, 0, 8) };
            foreach (string label in Labels)
            {
                combo.Items.Add(label);
            }
            // Read only returns entries of Values, so IndexOf always finds a position here.
            combo.SelectedIndex = Array.IndexOf(Values, current);
            panel.Children.Add(combo);

            panel.Children.Add(new TextBlock
            {
                Text = "Automatikus: DirectX 11, de ha ezen a gépen nem ad képet, a játék magától DirectX 9-re vált.\n" +
                       "Ha a játék indításkor fekete marad, válaszd a DirectX 9-et.\n\n" +
                       "A többi beállítás (grafika, felbontás, hang) a játékban: Rendszer menü → Beállítások.",
                Foreground = brushText,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            });

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };

            var save = new Button { Content = "Mentés", Width = 90, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new Button { Content = "Mégse", Width = 90, IsCancel = true };

            save.Click += delegate
            {
                // If nothing is selected the index is -1, and Math.Max maps it to index 0, which
                // is "auto".
                string chosen = Values[Math.Max(0, combo.SelectedIndex)];
                // An unchanged choice skips the write, so saving without changes never touches the
                // file.
                if (chosen != current)
                {
                    try
                    {
                        File.WriteAllText(Path.Combine(dir, FileName), chosen + "\n");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("A beállítás nem menthető:\n\n" + ex.Message,
                            "Jalvotec2 Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Returning before DialogResult is set keeps the dialog open after a
                        // failed write, so the user can retry or cancel.
                        return;
                    }
                }
                // Setting DialogResult closes the modal window. The Cancel button closes it
                // through IsCancel without writing anything.
                win.DialogResult = true;
            };

            buttons.Children.Add(save);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            win.Content = panel;
            win.ShowDialog();
        }
    }
}
