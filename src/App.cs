using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;

namespace QuareVik;

public class App : Application
{
    private readonly AppModel model = AppModel.Shared;
    private MainWindow? window;
    /// <summary>
    /// Set only in TrayQuit_Click; while false, the window's Closing handler cancels the close and
    /// hides the window instead.
    /// </summary>
    private bool quitting;

    public static new App? Current => Application.Current as App;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Because shutdown is explicit, the process ends only through the Shutdown calls in
            // Screenshots and TrayQuit_Click, not when the window closes.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown; // живём в трее
            var args = desktop.Args ?? Array.Empty<string>();
            if (!args.Contains("--minimized")) ShowWindow();

            model.PropertyChanged += (_, e) =>
            {
                // Only these properties are filtered here; changes to profiles are caught
                // separately by the CollectionChanged handler below.
                if (e.PropertyName is nameof(AppModel.VpnState) or nameof(AppModel.ConnectedName) or nameof(AppModel.Me) or nameof(AppModel.Selected))
                    RefreshTray();
            };
            model.Profiles.CollectionChanged += (_, _) => RefreshTray();

            // HandleExternal always ends with ShowWindow, so a link argument shows the window even
            // when "--minimized" was passed.
            foreach (var url in args.Where(a => a.StartsWith("lormevex://")))
                HandleExternal(url);

            // Checked before the screenshot branch so screenshots can be taken in the light theme.
            if (args.Contains("--light")) RequestedThemeVariant = ThemeVariant.Light;

            // Usage is "--screenshot dir [email password]"; email and password are read only when
            // there are at least four arguments, so with exactly three both stay null. The return
            // skips Startup and both timers.
            if (args.Length >= 2 && args[0] == "--screenshot")
            { _ = Screenshots(args[1], args.Length > 3 ? args[2] : null, args.Length > 3 ? args[3] : null); return; }

            // Startup is not awaited, so the timers start at once: an update check every three
            // hours and a status poll every five seconds.
            _ = Startup();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromHours(3) };
            timer.Tick += async (_, _) => await Updater.Shared.Check(true);
            timer.Start();
            var status = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            status.Tick += async (_, _) => await model.RefreshStatus();
            status.Start();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private async Task Startup()
    {
        await model.RefreshStatus();
        await model.Load();
        // RefreshStatus runs before Load so VpnState is current here; auto-connect needs the
        // stored setting, an active subscription, a tunnel reported as "off" and a selected
        // profile.
        if (Store.AutoConnect && model.Active && model.VpnState == "off" && model.Selected != null) await model.Connect();
        await Updater.Shared.Check(true);
        RefreshTray();
    }

    // Проходит по состояниям, ставя в папку метку для снимка экрана, потом закрывается.
    private async Task Screenshots(string dir, string? email, string? password)
    {
        Directory.CreateDirectory(dir);
        ShowWindow();
        // Clearing the token and SignedIn forces the login screen for the first snapshot.
        Store.Token = null;
        model.SignedIn = false;
        await Snap("login");
        if (email != null && password != null)
        {
            await model.SignIn(email, password);
            // These fixed delays give sign-in (1.5 s) and connecting (2.5 s) time to settle before
            // the next snapshot.
            await Task.Delay(1500);
            model.Tab = 0;
            await Snap("home-off");
            await model.Connect();
            await Task.Delay(2500);
            await Snap("home-on");
            model.Tab = 1;
            await Snap("tariffs");
            model.Tab = 2;
            await Snap("devices");
            model.Tab = 3;
            await Snap("more");
            await model.Disconnect();
        }
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d) d.Shutdown();

        async Task Snap(string name)
        {
            // Waits 900 ms for layout, writes an empty marker file, then polls every 100 ms up to
            // 100 times (about 10 s) for another process to delete it; if the file remains, the
            // sequence continues anyway.
            await Task.Delay(900);
            string marker = Path.Combine(dir, "ready-" + name);
            File.WriteAllText(marker, "");
            for (int i = 0; i < 100 && File.Exists(marker); i++) await Task.Delay(100);
        }
    }

    public void ShowWindow()
    {
        // A new window is built when none exists or when the old one is hidden and has no platform
        // implementation left; otherwise the hidden window is reused.
        if (window == null || (!window.IsVisible && window.PlatformImpl == null))
        {
            window = new MainWindow { DataContext = model };
            window.Closing += (_, e) =>
            {
                if (!quitting) { e.Cancel = true; window.Hide(); }
            };
        }
        window.Show();
        // Restores a minimized window before Activate brings it to the front.
        window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public void HandleExternal(string arg)
    {
        // The scheme check ignores case. Only the "auth" host with a "token" query value signs in,
        // malformed URIs are swallowed, and the window is shown for any argument.
        if (arg.StartsWith("lormevex://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var uri = new Uri(arg);
                if (uri.Host == "auth")
                {
                    string? token = HttpUtility.ParseQueryString(uri.Query)["token"];
                    if (token != null) model.SignInWithToken(token);
                }
            }
            catch { }
        }
        ShowWindow();
    }

    private void RefreshTray()
    {
        // Post queues the work on the UI thread, so the tray can be refreshed from any thread; the
        // update runs later, not inline.
        Dispatcher.UIThread.Post(() =>
        {
            var tray = TrayIcon.GetIcons(this)?.FirstOrDefault();
            if (tray == null) return;
            bool on = model.VpnState == "on";
            tray.Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri(on ? "avares://QuareVik/Assets/tray-on.ico" : "avares://QuareVik/Assets/tray.ico")));
            string status = model.VpnState switch { "on" => "Подключено · " + model.ConnectedName, "connecting" => "Подключаюсь…", _ => model.Active ? "Отключено" : "Подписка не активна" };
            tray.ToolTipText = "QuareVik · " + status;

            var menu = tray.Menu;
            // Menu items are found by position: 0 is the status header, 2 the connect toggle and 3
            // the servers submenu. With fewer than four items only the icon and tooltip are
            // updated.
            if (menu == null || menu.Items.Count <= 3) return;
            if (menu.Items[0] is NativeMenuItem header) header.Header = status;
            // For example, state "off" with an active subscription and a selected profile shows
            // "Подключить · " plus its name; "on" or "connecting" always shows "Отключить".
            if (menu.Items[2] is NativeMenuItem toggle) toggle.Header = on || model.VpnState == "connecting" ? "Отключить" : model.Active && model.Selected != null ? "Подключить · " + model.Selected.Name : "Нужна подписка";
            if (menu.Items[3] is NativeMenuItem servers && servers.Menu is { } sub)
            {
                // The submenu is rebuilt from scratch on every refresh; each item captures its own
                // profile p, so a click selects that profile.
                sub.Items.Clear();
                foreach (var p in model.Profiles)
                {
                    var item = new NativeMenuItem((p.Equals(model.Selected) ? "✓ " : "") + p.Name);
                    item.Click += (_, _) => model.Select(p);
                    sub.Items.Add(item);
                }
                servers.IsEnabled = model.Profiles.Count > 0;
            }
        });
    }

    private void TrayClicked(object? sender, EventArgs e) => ShowWindow();
    /// <summary>
    /// Toggling is allowed while the tunnel is not "off" even without an active subscription, so a
    /// running connection can always be stopped; otherwise the window opens.
    /// </summary>
    private async void TrayToggle_Click(object? sender, EventArgs e) { if (model.Active || model.VpnState != "off") await model.Toggle(); else ShowWindow(); }
    private void TrayOpen_Click(object? sender, EventArgs e) => ShowWindow();
    private void TrayCabinet_Click(object? sender, EventArgs e) => AppModel.Open("https://quarevik.example/account");
    private async void TrayQuit_Click(object? sender, EventArgs e)
    {
        // Set before Disconnect so the window may really close during shutdown.
        quitting = true;
        await model.Disconnect();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d) d.Shutdown();
    }
}
