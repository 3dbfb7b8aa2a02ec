/*
 * Hosts the launcher's main window and routes its buttons to the patching, configuration and
 * link-opening code. On load it starts two UI-thread timers: one reloads remote content every 30
 * seconds, the other updates countdowns every second. It then asks for a launcher self-update
 * check and may start patching at once. Every close goes through RequestClose, which asks for
 * confirmation while Network reports a patch in progress and exits only from the cancellation
 * callback. The closeConfirmed flag lets that final shutdown pass through OnClosing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DorleNex.Components;

namespace DorleNex
{
    public partial class MainWindow : Window
    {
        private DispatcherTimer contentTimer;
        private DispatcherTimer countdownTimer;
        private bool closeConfirmed = false;

        public MainWindow()
        {
            // This is set in the constructor, before the window's network-related code runs, so
            // later HTTPS requests from this process can negotiate TLS 1.0 through 1.2.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls |
                System.Net.SecurityProtocolType.Tls11 |
                System.Net.SecurityProtocolType.Tls12;

            InitializeComponent();

            // These static references are set before the window loads, so the code called from
            // Window_Loaded onward already has this window available.
            Interface.Window = this;
            Network.Window = this;

            // A verziószám forrása CSAK a kód (Interface.selfversion).
            versionText.Text = Interface.selfversion;
        }

        private void Window_Loaded(Object sender, RoutedEventArgs e)
        {
            StartContentRefresh();
            StartCountdownRefresh();
            RemoteContent.Load(this);

            // Launcher önfrissítés ellenőrzése
            LauncherSelfRepair.Check(this);

            // "--autostart" paraméter: a launcher automatikusan indítja a patchelést
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                // The argument list also contains the executable path. Only the first --autostart
                // match counts, and it starts the same patch as the Start button.
                if (string.Equals(arg, "--autostart", StringComparison.OrdinalIgnoreCase))
                {
                    Network.StartPatch(false);
                    break;
                }
            }
        }

        private void StartContentRefresh()
        {
            contentTimer = new DispatcherTimer();

            // 30 másodpercenként frissít
            contentTimer.Interval = TimeSpan.FromSeconds(30);
            // DispatcherTimer ticks run on the UI thread, so the handlers can update controls
            // directly.
            contentTimer.Tick += ContentTimer_Tick;
            contentTimer.Start();
        }

        private void ContentTimer_Tick(object sender, EventArgs e)
        {
            RemoteContent.Load(this);
        }

        private void StartCountdownRefresh()
        {
            countdownTimer = new DispatcherTimer();

            // számlálók lokálisan, másodpercenként frissülnek
            countdownTimer.Interval = TimeSpan.FromSeconds(1);
            countdownTimer.Tick += CountdownTimer_Tick;
            countdownTimer.Start();
        }

        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            RemoteContent.UpdateCountdowns(this);
        }

        private void Window_MouseLeftButtonDown(Object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left mouse button is down; otherwise it throws.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Exit_Click(Object sender, RoutedEventArgs e)
        {
            RequestClose();
        }

        /// <summary>
        /// Kilépés-kérés: ha nem fut frissítés, azonnal kilép; ha fut, megerősítést kér,
        /// majd leállítja a frissítést és kilép.
        /// </summary>
        private void RequestClose()
        {
            if (!Network.IsBusy)
            {
                // The flag is set before Shutdown so that OnClosing lets this close through
                // instead of asking again.
                closeConfirmed = true;
                Application.Current.Shutdown();
                return;
            }

            var result = MessageBox.Show(this,
                "A frissítés még folyamatban van.\n\n" +
                "Biztosan kilépsz? A már letöltött rész megmarad, és a következő indításkor onnan folytatódik.",
                "Jalvotec2 Launcher",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }
            // Disabling the window blocks further clicks while the cancellation runs. Shutdown
            // happens only inside the callback handed to Network.CancelAndThen.
            this.IsEnabled = false;
            Network.CancelAndThen(delegate
            {
                closeConfirmed = true;
                Application.Current.Shutdown();
            });
        }

        /// <summary>
        /// X gomb / Alt+F4 / rendszer-tálca: ugyanazt a kilépés-kérdést adja.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // A close while idle, or after the flag is set, proceeds normally. A close during a
            // patch is cancelled and rerouted to the same confirmation as the Exit button.
            if (!closeConfirmed && Network.IsBusy)
            {
                e.Cancel = true;
                RequestClose();
                return;
            }
            base.OnClosing(e);
        }

        private void Minimize_Click(Object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void Start_Click(Object sender, RoutedEventArgs e)
        {
            Network.StartPatch(false);
        }

        private void Repair_Click(Object sender, RoutedEventArgs e)
        {
            // Start and Repair both call StartPatch and differ only in the flag, which is true for
            // repair.
            Network.StartPatch(true);
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            Game.StartConfig();
        }

        private void Website_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Interface.WebsiteUrl);
        }

        private void Discord_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Interface.DiscordUrl);
        }

        private void Itemshop_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Interface.ItemshopUrl);
        }

        private void PatchNotes_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Interface.PatchNotesUrl);
        }

        private static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                // UseShellExecute lets the shell open the URL with its default handler. Blank URLs
                // are skipped above, and failures are shown in a message box instead of being
                // thrown.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nem sikerült megnyitni a hivatkozást.\n\n" + ex.Message,
                    "Jalvotec2", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
