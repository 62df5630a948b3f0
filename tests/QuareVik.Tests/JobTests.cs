// One test per job, run through the app's own model and views against the stand-ins.
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;
using QuareVik.Views;
using Stubs;
using static QuareVik.Tests.Host;

namespace QuareVik.Tests;

public class JobTests
{
    [AvaloniaFact]
    public async Task EmailSignUpAndSignIn_RefuseBadInputBeforeAnyRequest()
    {
        Reset();
        var m = new AppModel();
        var v = Shown(new LoginView(), m);
        foreach (var (email, password) in new[] { ("user.mail.test", Password), ("user@mail.test", "secret1") })
        {
            v.Email.Text = email;
            v.Password.Text = password;
            Click(v.Submit);
            Assert.Equal("Проверьте почту и пароль (от 8 символов)", m.Error);
        }
        Assert.Empty(Stand.Accounts);

        Click(v.Mode);
        v.Password.Text = Password;
        Click(v.Submit);
        await Until(() => m.Me != null);
        Assert.True(m.SignedIn);
        Assert.Equal("user@mail.test", Assert.Single(Stand.Accounts).email);

        var first = Store.Token;
        Click(v.Mode);
        Click(v.Submit);
        await Until(() => Store.Token != first && !m.Busy);
        Assert.Contains(Store.Token!, Stand.Tokens.Keys);
    }

    [Fact]
    public async Task TelegramSignIn_WaitsWhilePendingThenSignsIn()
    {
        Reset();
        var m = new AppModel();
        var signIn = m.SignInWithTelegram();
        await Until(() => Stand.TgKeys.Count == 1);
        await Task.Delay(2500);
        Assert.False(m.SignedIn);

        using var http = new HttpClient();
        await http.GetStringAsync(Api.Base + "/api/v1/auth/tg/confirm?key=" + Stand.TgKeys.Keys.Single());
        await signIn;
        Assert.True(m.SignedIn);
        Assert.StartsWith("tg", m.Me!.telegram);
    }

    [AvaloniaFact]
    public async Task DeepLink_SignsInWithTokenAndKeepsItOnBadOne()
    {
        Reset();
        var token = await Api.Register("link@mail.test", Password);
        var m = AppModel.Shared;
        m.Referral = null;
        App.Current!.HandleExternal("lormevex://auth?token=" + token);
        await Until(() => m.Referral != null);
        Assert.Equal("link@mail.test", m.Me!.email);
        Assert.True(m.SignedIn);
        Assert.Equal(token, Store.Token);

        m.Error = null;
        App.Current.HandleExternal("lormevex://auth?token=wrong");
        await Until(() => m.Error != null);
        Assert.Equal("Войдите заново", m.Error);
        Assert.Equal(token, Store.Token);
        Assert.True(m.SignedIn);
    }

    [Fact]
    public async Task Load_FillsAccountServersPlansAndReferral()
    {
        var m = await SignedUp();
        Assert.True(m.Active);
        Assert.Equal(["Европа Wi-Fi", "Европа авто", "Европа резерв", "Казахстан"], m.Profiles.Select(p => p.Name));
        Assert.Equal("kz.vpn.test", m.Profiles[3].Server);
        Assert.Equal("Европа Wi-Fi", m.Selected!.Name);
        Assert.Equal(5, m.Plans.Count);
        Assert.Equal(2, m.StripeTiers.Count);
        Assert.True(m.Card);
        Assert.Equal(3, m.StripeTrial);
        Assert.Equal("R1", m.Referral!.code);
        Assert.Equal(Store.Hwid, Assert.Single(m.Devices).hwid);
    }

    [Fact]
    public async Task ConnectToggleDisconnect_ReachOnThroughTheTunnelProbe()
    {
        var m = await SignedUp();
        await m.Connect();
        Assert.Equal("on", m.VpnState);
        Assert.Equal("Европа Wi-Fi", m.ConnectedName);
        Assert.Equal("Европа Wi-Fi", Store.LastGood);
        await m.RefreshStatus();
        Assert.Equal("on", m.VpnState);

        await m.Toggle();
        Assert.Equal("off", m.VpnState);
        await m.Toggle();
        Assert.Equal("on", m.VpnState);
        await m.Disconnect();
        Assert.Equal("off", m.VpnState);
        Assert.Null(m.ConnectedSince);

        // A disconnect while the attempt runs keeps it off, in the model and in the core.
        var connecting = m.Connect();
        await m.Disconnect();
        await connecting;
        Assert.Equal("off", m.VpnState);
        Assert.Equal("off", (await Core.Status())!.state);
    }

    [Fact]
    public async Task Connect_TriesEuropeInSmartOrderWhenProbeFails()
    {
        var m = await SignedUp();
        Store.LastGood = "Европа авто";
        m.Select(m.Profiles.Single(p => p.Name == "Европа резерв"));
        var tried = new List<string?>();
        m.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppModel.ConnectedName)) tried.Add(m.ConnectedName); };
        Socks.Stop();
        try { await m.Connect(); }
        finally { Socks.Start(); }
        Assert.Equal(["Европа резерв", "пробую: Европа авто", "пробую: Европа Wi-Fi"], tried);
        Assert.Equal("off", m.VpnState);
        Assert.StartsWith("Ни один сервер не пропустил трафик", m.VpnError);
    }

    [Fact]
    public async Task SelectServer_IsRememberedAndReconnects()
    {
        var m = await SignedUp();
        await m.Connect();
        m.Select(m.Profiles.Single(p => p.Name == "Казахстан"));
        Assert.Equal("Казахстан", Store.SelectedServer);
        await Until(() => m.VpnState == "on" && m.ConnectedName == "Казахстан");

        var next = new AppModel();
        await next.Load();
        Assert.Equal("Казахстан", next.Selected!.Name);
        await m.Disconnect();
    }

    [AvaloniaFact]
    public async Task Tariffs_ChipsFilterPackagesAndPaymentStaysUnpaid()
    {
        var m = await SignedUp();
        var v = Shown(new TariffsView(), m);
        Assert.Equal(["1", "3"], v.DeviceChips.Children.Cast<Button>().Select(b => b.Content));
        Assert.Equal([30, 90, 365], ((IEnumerable<Plan>)v.PlanList.ItemsSource!).Select(p => p.days));
        Click((Button)v.DeviceChips.Children[1]);
        Assert.All((IEnumerable<Plan>)v.PlanList.ItemsSource!, p => Assert.Equal(3, p.devices));

        string Tiers() => string.Join("|", All<TextBlock>(v.TierList).Select(t => t.Text));
        Assert.Contains("$4.99 в месяц", Tiers());
        Click((Button)v.IntervalChips.Children[1]);
        Assert.Contains("$86.28 в год · $7.19 в месяц", Tiers());

        Dispatcher.UIThread.RunJobs();
        m.Message = null;
        Click(All<Button>(v.PlanList).First(b => b.Tag as string == "sbp"));
        await Until(() => m.Message != null);
        var order = Assert.Single(Stand.Orders);
        Assert.Equal(399, order.amount);
        await m.CheckPayment();
        Assert.Equal("pending", order.status);
        Assert.Equal("Откройте страницу оплаты в браузере", m.Message);

        order.status = "paid";
        await m.CheckPayment();
        Assert.Equal("Оплата прошла, подписка продлена", m.Message);
    }

    [AvaloniaFact]
    public async Task Devices_ListsEachDeviceAndUnbindsOne()
    {
        var m = await SignedUp();
        var a = Stand.Accounts[0];
        a.devices_limit = 2;
        a.devices.Add(new StubDevice { hwid = "old-pc", model = "Старый ноутбук", os = "Windows", version = "10.0" });
        await m.Load();
        var v = Shown(new DevicesView(), m);
        await Until(() => v.Summary.Text == "Занято 2 из 2");
        Assert.Contains(All<TextBlock>(v), t => t.Text == "Старый ноутбук");

        Click(All<Button>(v).Last(b => b.Content as string == "Отвязать"));
        await Until(() => m.Message == "Устройство отвязано");
        Assert.Equal(Store.Hwid, Assert.Single(a.devices).hwid);
        await Until(() => v.Summary.Text == "Занято 1 из 2");
    }

    [Fact]
    public async Task Trial_ActivatesOnceThenIsRefused()
    {
        var m = await SignedUp(trial: false);
        Assert.False(m.Active);
        Assert.True(m.Me!.trial_available);
        await m.TakeTrial();
        Assert.True(m.Active);
        Assert.Equal(1, m.DaysLeft);
        Assert.Equal("Пробный день включён", m.Message);
        Assert.Equal(4, m.Profiles.Count);

        await m.TakeTrial();
        Assert.Equal("Пробный период уже использован", m.Error);
    }

    [AvaloniaFact]
    public async Task Promo_UnknownIsRefusedAndKnownExtends()
    {
        var m = await SignedUp(trial: false);
        var v = Shown(new MoreView(), m);
        v.Promo.Text = "NOPE";
        Click(Find(v, "Ввести"));
        await Until(() => m.Error != null);
        Assert.Equal("Промокод не найден", m.Error);
        Assert.False(m.Active);
        Assert.Equal("", v.Promo.Text);

        v.Promo.Text = ApiStub.Promo;
        Click(Find(v, "Ввести"));
        await Until(() => m.Active);
        Assert.Equal("Промокод применён: +7 дней", m.Message);
        Assert.Equal(7, m.DaysLeft);
        Assert.False(m.Me!.promo_available);
    }

    [AvaloniaFact]
    public void Settings_TogglesWriteThroughToStore()
    {
        Reset();
        var m = new AppModel();
        var toggles = All<ToggleSwitch>(Shown(new MoreView(), m)).ToList();
        toggles[1].IsChecked = true;
        toggles[2].IsChecked = false;
        Assert.True(Store.AutoConnect);
        Assert.False(Store.AutoUpdate);
        var saved = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuareVik", "settings.json"));
        Assert.Contains("\"autoconnect\": \"1\"", saved);
        Assert.Contains("\"autoupdate\": \"0\"", saved);
        m.AutoConnect = false;
        m.AutoUpdate = true;
    }

    [AvaloniaFact]
    public async Task UpdateCheck_OffersAHigherVersion()
    {
        Reset();
        var v = Shown(new MoreView(), new AppModel());
        try
        {
            Click(v.UpdateBtn);
            await Until(() => v.UpdateMsg.Text != "");
            Assert.Equal("У вас самая свежая версия", v.UpdateMsg.Text);

            Stand.VersionCode = 10003;
            Click(v.UpdateBtn);
            await Until(() => v.VersionText.Text == "Есть версия 1.0.3");
            Assert.Equal("Обновить сейчас", v.UpdateBtn.Content);
        }
        finally { Updater.Shared.Available = null; Updater.Shared.Message = null; }
    }

    [AvaloniaFact]
    public async Task ScreenshotMode_WritesEachReadyMarker()
    {
        Reset();
        await new AppModel().SignUp("shot@mail.test", Password);
        await Api.Trial();
        var dir = Directory.CreateTempSubdirectory("quarevik-shots").FullName;
        var app = App.Current!;
        var life = new Lifetime { Args = ["--screenshot", dir, "shot@mail.test", Password] };
        // the headless session has no desktop lifetime; hand the app one as its start would
        var field = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        field.SetValue(app, life);
        app.OnFrameworkInitializationCompleted();

        var seen = new List<string>();
        var on = false;
        await Until(() =>
        {
            foreach (var f in Directory.GetFiles(dir))
            {
                seen.Add(Path.GetFileName(f));
                if (f.EndsWith("home-on")) on = AppModel.Shared.VpnState == "on";
                File.Delete(f);
            }
            return life.Exited;
        }, 60);
        Assert.Equal(["ready-login", "ready-home-off", "ready-home-on", "ready-tariffs", "ready-devices", "ready-more"], seen);
        Assert.True(on);
        field.SetValue(app, null);
    }

    // a desktop lifetime that only records the shutdown, so the test session keeps running
    class Lifetime : ClassicDesktopStyleApplicationLifetime, IClassicDesktopStyleApplicationLifetime
    {
        public bool Exited;
        public new void Shutdown(int exitCode = 0) => Exited = true;
    }
}
