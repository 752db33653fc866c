/*
 * Runs one tray process per install directory. Main hashes the base directory into a scope for two
 * named events, one that shows the panel and one that quits, and a second launch signals the first
 * copy instead of starting. Tray owns the notify icon, its menu, a half-second dispatcher timer
 * and the status panel, and switches between a local profile model and a service monitor. Timer
 * ticks, menu clicks and panel refreshes all lead into Update, which reads a Status from the
 * chosen source, changes the icon only when the tone changes, and passes the snapshot to the
 * tooltip and the visible panel.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace MelraVia
{
    internal sealed class Tray : IDisposable
    {
        private readonly NotifyIcon icon;
        /// <summary>
        /// Indexed by the status tone cast to int, so the order of the four loads must match the
        /// tone values.
        /// </summary>
        private readonly System.Drawing.Icon[] icons;
        internal readonly ContextMenuStrip Menu;
        private readonly System.Windows.Threading.DispatcherTimer timer;
        private readonly Monitor monitor;
        private bool personal;
        private readonly bool isolated;
        internal readonly Panel Window;
        internal Standalone Profile { get; private set; }
        /// <summary>
        /// Counts timer ticks so the service is refreshed only every tenth tick, about every five
        /// seconds.
        /// </summary>
        private int ticks;

        /// <summary>
        /// Returns a clone so the icon stays usable after the stream and the temporary icon are
        /// disposed; the small system icon size selects which image to load from the .ico.
        /// </summary>
        private static System.Drawing.Icon Load(string suffix)
        {
            var uri = new Uri("pack://application:,,,/brand/MelraVia" + suffix + ".ico");
            using (var stream = Application.GetResourceStream(uri).Stream)
            using (var icon = new System.Drawing.Icon(stream, SystemInformation.SmallIconSize))
                return (System.Drawing.Icon)icon.Clone();
        }

        /// <summary>
        /// In standalone mode the local profile is created at once and the tab buttons are never
        /// wired. Otherwise the monitor exists only when not managed, and the starting view is
        /// local when managed or personalFirst is set.
        /// </summary>
        internal Tray(Payment payment, bool standalone = false, bool managed = false,
                      bool personalFirst = false)
        {
            Window = new Panel(payment);
            isolated = managed;
            if (standalone)
            {
                personal = true;
                Profile = new Standalone(Window, () => Update(), false, false);
            }
            else
            {
                if (!isolated) monitor = new Monitor();
                // The tab switch is hidden when starting on the local profile; Update shows it
                // once the monitor has reports.
                Window.Views.Visibility = personalFirst ? Visibility.Collapsed : Visibility.Visible;
                Window.Personal.Click += (_, e) => { SelectView(true); Refresh(); };
                Window.Delegated.Click += (_, e) => { SelectView(false); Refresh(); };
                SelectView(isolated || personalFirst);
            }
            icons = new[] { Load(""), Load("-busy"), Load("-ok"), Load("-error") };

            Menu = new ContextMenuStrip();
            Menu.Items.Add("Открыть ГудСеть", null, (_, e) => Open());
            Menu.Items.Add("Обновить состояние", null, (_, e) => Refresh());
            Menu.Items.Add(new ToolStripSeparator());
            Menu.Items.Add("Выход", null, (_, e) => Exit());

            icon = new NotifyIcon { ContextMenuStrip = Menu };
            icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Open(); };
            Window.Refresh += Refresh;
            Window.BalanceChanged += UpdateTooltip;

            timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            timer.Tick += (_, e) =>
            {
                if (++ticks % 10 == 0) monitor?.RefreshService();
                // The profile is polled on a tick only when something depends on it: the local
                // view is active, its PC side is running, billing is shown or a balance is held.
                if (personal || Profile?.PcRunning == true ||
                    Window.Billing.IsVisible || Window.Balance != null) Profile?.Poll();
                Update();
            };
            Update();
            icon.Visible = true;
            timer.Start();
            Window.StartUpdates();
        }

        // Две вкладки панели — две модели: опрос, остаток и смысл кнопки.
        private void SelectView(bool local)
        {
            // The local profile is created on first selection and then kept, so after switching
            // back to the service view Update can still read it for billing and balance.
            personal = local;
            if (local && Profile == null)
                Profile = new Standalone(Window, () => Update(), true, !isolated);
            Window.ProfileCard.Visibility = local ? Visibility.Visible : Visibility.Collapsed;
            Window.ServiceTitle.Text = local
                ? (isolated ? "Служба стенда" : "Служба ГудСети")
                : "Служба Windows";
            Window.EdgeTitle.Text = local && isolated ? "Локальный вход" : "Вход в России";
            Window.Personal.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
                                                 local ? "Notice" : "Subtle");
            Window.Delegated.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
                                                  local ? "Subtle" : "Notice");
        }

        internal void Refresh()
        {
            monitor?.RefreshService();
            // Profile is set whenever personal is true, because the constructor and SelectView
            // both create it when choosing that view.
            if (personal) Profile.Poll();
            Update();
        }

        /// <summary>
        /// -1 matches no tone, so the first Update always assigns an icon.
        /// </summary>
        private int displayed = -1;
        private Status lastStatus;

        internal Status Update()
        {
            if (!personal && (Profile?.PcRunning == true ||
                              Window.Billing.IsVisible || Window.Balance != null)) Profile?.Read();
            if (personal && monitor != null && Window.Views.Visibility != Visibility.Visible
                && monitor.Read().HasReports)
                Window.Views.Visibility = Visibility.Visible;
            // Without a monitor, the service view shows a fixed lab status with a hint.
            var status = !personal ? monitor?.Read() ?? new Status
            {
                IsLab = true,
                Hint = "На локальном стенде ГудМост не подключён."
            } : Profile.Read();
            var tone = (int)status.Head.Tone;
            if (tone != displayed) { icon.Icon = icons[tone]; displayed = tone; }
            lastStatus = status;
            UpdateTooltip();
            // A hidden panel is not redrawn; its balance is expired instead.
            if (Window.IsVisible) Window.Update(status); else Window.ExpireBalance();
            return status;
        }

        // Баланс приходит отдельно, подсказка обновляется по последнему снимку.
        private void UpdateTooltip()
        {
            // The balance event can fire before the first Update, when there is no snapshot yet.
            if (lastStatus == null) return;
            var text = lastStatus.TrayText(Window.Balance);
            if (icon.Text != text) icon.Text = text;
        }

        internal void Open()
        {
            if (personal) Profile.Poll();
            // Polls first so the panel opens on a fresh reading of the local profile.
            Window.Reveal(Update());
        }

        internal void Exit()
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Stops the timer and balance updates first, so no tick or event runs against icons or
        /// sources that are already disposed.
        /// </summary>
        public void Dispose()
        {
            timer.Stop();
            Window.StopUpdates();
            Window.BalanceChanged -= UpdateTooltip;
            icon.Visible = false;
            icon.Dispose();
            Menu.Dispose();
            foreach (var ico in icons) ico.Dispose();
            monitor?.Dispose();
            Profile?.Dispose();
            Window.CanClose = true;
            Window.Close();
        }
    }

    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // У разных копий у каждой свои обе метки — им не мешать
            // друг другу. Главный экземпляр на каждой из них не даёт второго.
            var standalone = false;
            // Only no arguments, a lone --tray or a lone --exit is accepted; anything else returns
            // at once.
            var trayOnly = args.Length == 1 && args[0] == "--tray";
            var exit = args.Length == 1 && args[0] == "--exit";
            if (args.Length > 0 && !trayOnly && !exit) return;
            string scope;
            // The upper-cased base directory is hashed, so each install gets its own event names
            // and paths that differ only in case give the same scope.
            using (var hash = SHA256.Create())
                scope = BitConverter.ToString(hash.ComputeHash(
                    Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory.ToUpperInvariant())));
            if (standalone) scope += ".Standalone";
            using (var quitting = new EventWaitHandle(false, EventResetMode.AutoReset,
                @"Local\MelraVia.Exit." + scope))
            {
                bool own;
                // The process that creates the show event owns this install; later launches only
                // signal it.
                using (var showing = new EventWaitHandle(false, EventResetMode.AutoReset,
                    @"Local\MelraVia.Show." + scope, out own))
                {
                    // --exit signals the running copy and returns without starting a tray.
                    if (exit) { quitting.Set(); return; }
                    if (!own)
                    {
                        // A plain launch asks the running copy to open its panel; --tray launches
                        // stay silent.
                        if (!trayOnly) showing.Set();
                        return;
                    }
                    // Explicit shutdown keeps the app running with no windows open until Exit is
                    // called.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    using (var tray = new Tray(new Payment(), standalone, false, true))
                    {
                        // Wait callbacks run on pool threads, so they hand work to the dispatcher;
                        // the show wait repeats on every signal, while the quit wait fires only
                        // once.
                        var open = ThreadPool.RegisterWaitForSingleObject(showing,
                            (_, timedOut) => app.Dispatcher.BeginInvoke((Action)tray.Open),
                            null, Timeout.Infinite, false);
                        var leave = ThreadPool.RegisterWaitForSingleObject(quitting,
                            (_, timedOut) => app.Dispatcher.BeginInvoke((Action)tray.Exit),
                            null, Timeout.Infinite, true);   // один, чтобы покинуть интерфейс
                        // The panel opens on startup unless the app was launched with --tray.
                        app.Startup += (_, e) => { if (!trayOnly) tray.Open(); };
                        app.Run();
                        // Unregistered after Run returns, so no callback posts to the stopped
                        // dispatcher before the tray is disposed.
                        open.Unregister(null);
                        leave.Unregister(null);
                    }
                }
            }
        }
    }
}
