// Starts the API and SOCKS5 stand-ins from stubs/ once, points Api.Base and Store at them and a
// temp settings folder, and runs Avalonia headless for the view tests.
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Xunit;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using QuareVik;
using Stubs;

[assembly: AvaloniaTestApplication(typeof(QuareVik.Tests.Host))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuareVik.Tests;

public static class Host
{
    public static readonly ApiStub Stand = new();
    public static readonly Socks5Stub Socks = new();
    public const string Password = "secret123";

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("quarevik-tests").FullName);
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://localhost:{((IPEndPoint)free.LocalEndpoint).Port}";
        free.Stop();
        Environment.SetEnvironmentVariable("QUAREVIK_API", url);
        Stand.Start(url);
        Socks.Start();
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static void Reset()
    {
        Stand.Accounts.Clear();
        Stand.Tokens.Clear();
        Stand.TgKeys.Clear();
        Stand.Orders.Clear();
        Stand.VersionCode = Store.AppBuild;
        Store.Token = null;
        Store.SelectedServer = "";
        Store.LastGood = null;
    }

    // a fresh e-mail account on this device, with the trial day taken unless asked otherwise
    public static async Task<AppModel> SignedUp(bool trial = true)
    {
        Reset();
        var m = new AppModel();
        await m.SignUp("user@mail.test", Password);
        if (trial) await m.TakeTrial();
        return m;
    }

    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        for (var t = DateTime.Now.AddSeconds(seconds); !done(); await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            if (DateTime.Now > t) throw new TimeoutException();
        }
    }

    public static T Shown<T>(T view, AppModel m) where T : Control
    {
        new Window { DataContext = m, Content = view, Width = 500, Height = 900 }.Show();
        Dispatcher.UIThread.RunJobs();
        return view;
    }

    public static IEnumerable<T> All<T>(Visual v) where T : Visual => v.GetVisualDescendants().OfType<T>();

    public static Button Find(Visual v, string content) => All<Button>(v).First(b => b.Content as string == content);

    public static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
