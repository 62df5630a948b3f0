/*
 * Holds the client's shared UI state and runs its workflows. Each sign-in path puts a token in
 * Store and then calls Load, which fills the account, server profiles, plans and referral data
 * into observable properties and collections. Settings toggles are written straight through to
 * Store. Connect walks an ordered candidate list from SmartOrder, starts each one through Core and
 * keeps the first that passes Probe. RefreshStatus re-reads the real state from Core, and
 * purchases open a browser page that CheckPayment polls later.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuareVik;

public partial class AppModel : ObservableObject
{
    /// <summary>
    /// One instance for the whole app; the Store-backed fields below are read only once, when it is
    /// first built.
    /// </summary>
    public static AppModel Shared { get; } = new();

    /// <summary>
    /// Starts true whenever a token is stored; Load turns it off if the token is missing or the
    /// server answers 401.
    /// </summary>
    [ObservableProperty] bool signedIn = Store.Token is not null;
    [ObservableProperty] bool busy;
    [ObservableProperty] Me? me;
    [ObservableProperty] ServerProfile? selected;
    [ObservableProperty] Referral? referral;
    [ObservableProperty] bool deviceLimit;
    [ObservableProperty] string? message;
    [ObservableProperty] string? error;
    [ObservableProperty] string? vpnError;
    /// <summary>
    /// Holds only "off", "connecting" or "on"; RefreshStatus maps every other Core state, including
    /// "error", to "off".
    /// </summary>
    [ObservableProperty] string vpnState = "off";
    [ObservableProperty] DateTime? connectedSince;
    [ObservableProperty] string? connectedName;
    [ObservableProperty] int tab;   // 0 серверы · 1 подписка · 2 устройства · 3 приложение
    [ObservableProperty] bool launchAtLogin = Store.LaunchAtLogin;
    [ObservableProperty] bool autoConnect = Store.AutoConnect;
    [ObservableProperty] bool autoUpdate = Store.AutoUpdate;
    [ObservableProperty] bool card;
    [ObservableProperty] int stripeTrial;
    /// <summary>
    /// Order id from the last Buy call; 0 means there is nothing to check, and CheckPayment sets it
    /// back to 0 once the order is paid, cancelled or expired.
    /// </summary>
    int pendingOrder;
    int connectRun;   // растёт с каждым Connect и Disconnect: прежняя попытка подключения видит, что её сменили

    public ObservableCollection<ServerProfile> Profiles { get; } = new();
    public ObservableCollection<Plan> Plans { get; } = new();
    public ObservableCollection<StripeTier> StripeTiers { get; } = new();
    public ObservableCollection<Device> Devices { get; } = new();

    // маленький клиент для проверки «ходит ли через туннель», без системного прокси
    static readonly HttpClient probeClient = new(new SocketsHttpHandler
    {
        Proxy = new WebProxy("socks5://127.0.0.1:10808"),
        UseProxy = true,
        ConnectTimeout = TimeSpan.FromSeconds(4),
    }) { Timeout = TimeSpan.FromSeconds(7) };

    public bool Active => Me?.active == true;

    public int DaysLeft
    {
        get
        {
            // A timestamp without an offset is taken as UTC, and one with an offset is converted
            // to UTC; a missing or unparsable value gives 0 days.
            if (Me?.expire_at is not { } s ||
                !DateTime.TryParse(s, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                return 0;
            // Partial days round up, so an expiry 1.2 days ahead shows 2, and a past expiry is
            // clamped to 0.
            return Math.Max(0, (int)Math.Ceiling((dt - DateTime.UtcNow).TotalDays));
        }
    }

    public string ExpireText
    {
        get
        {
            if (Me?.expire_at is not { } s ||
                !DateTime.TryParse(s, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                return "—";
            // Shown in local time with Russian month names, e.g. "5 марта 2025".
            return dt.ToLocalTime().ToString("d MMMM yyyy", new CultureInfo("ru-RU"));
        }
    }

    /// <summary>
    /// Active, DaysLeft and ExpireText are computed from Me, so their change events are raised here
    /// by hand; Devices is rebuilt and ends up empty when Me is null.
    /// </summary>
    partial void OnMeChanged(Me? value)
    {
        OnPropertyChanged(nameof(Active));
        OnPropertyChanged(nameof(DaysLeft));
        OnPropertyChanged(nameof(ExpireText));
        Devices.Clear();
        foreach (var d in value?.devices ?? new()) Devices.Add(d);
    }

    // Настройки живут в Store сразу, как только человек их переключает

    partial void OnLaunchAtLoginChanged(bool value) => Store.LaunchAtLogin = value;
    partial void OnAutoConnectChanged(bool value) => Store.AutoConnect = value;
    partial void OnAutoUpdateChanged(bool value) => Store.AutoUpdate = value;

    public void Select(ServerProfile p)
    {
        Selected = p;
        Store.SelectedServer = p.Name;
        // Connect is not awaited, so it runs in the background and reports through VpnState and
        // VpnError.
        if (VpnState == "on") _ = Connect();               // перепривязать VPN к новому серверу
    }

    /// <summary>
    /// Only the device_taken code gets its own text; every other error shows its exception message.
    /// </summary>
    void Fail(Exception e)
    {
        // человеческие сообщения для известных кодов
        if (e is ApiException { ApiCode: "device_taken" })
            Error = "Этот компьютер уже закреплён за другим аккаунтом";
        else
            Error = e.Message;
    }

    public async Task SignIn(string email, string password)
    {
        // Busy is cleared after the catch, so it resets on failure too.
        Busy = true;
        try
        {
            Store.Token = await Api.Login(email.Trim(), password);
            SignedIn = true;
            await Load();
        }
        catch (Exception e) { Fail(e); }
        Busy = false;
    }

    public async Task SignUp(string email, string password)
    {
        Busy = true;
        try
        {
            Store.Token = await Api.Register(email.Trim(), password);
            SignedIn = true;
            await Load();
        }
        catch (Exception e) { Fail(e); }
        Busy = false;
    }

    /// <summary>
    /// Старт привязки Telegram из окна входа. Открывает бота и ждёт до 5 мин.
    /// </summary>
    public async Task SignInWithTelegram()
    {
        Busy = true;
        try
        {
            var start = await Api.TgStart();
            Open(start.url);
            // If no token arrives in time, the loop ends quietly with no error, and Busy is
            // cleared.
            for (var i = 0; i < 150; i++)                   // 150 × 2с = 5 мин
            {
                await Task.Delay(2000);
                // A null result means the bot has not confirmed yet, so polling continues.
                if (await Api.TgPoll(start.key) is { } token)
                {
                    Store.Token = token;
                    SignedIn = true;
                    await Load();
                    break;
                }
            }
        }
        catch (Exception e) { Fail(e); }
        Busy = false;
    }

    /// <summary>
    /// Вход по ссылке с сайта: <c>lormevex://auth?token=…</c>
    /// </summary>
    public async Task SignInWithToken(string token)
    {
        // The new token goes into Store before the check request, and the previous one is restored
        // if that request throws.
        var previous = Store.Token;
        Store.Token = token;
        try
        {
            Me = await Api.Me();                            // проверочный запрос
            SignedIn = true;
            Message = "Вход выполнен";
            await Load();
        }
        catch (Exception e)
        {
            Store.Token = previous;
            SignedIn = previous is not null;
            Fail(e);
        }
    }

    public async Task Load()
    {
        // Without a token nothing is fetched and the UI returns to signed-out.
        if (Store.Token is null) { SignedIn = false; return; }
        // A 401 anywhere in this block signs the user out. Any other error is shown only when no
        // account was ever loaded, so a failed refresh keeps the old data without a message.
        try
        {
            Me = await Api.Me();
            // Reset on each load; it is set again only if the config request fails with
            // device_limit.
            DeviceLimit = false;
            try
            {
                var profiles = Api.ParseProfiles(await Api.Configs());
                Profiles.Clear();
                foreach (var p in profiles) Profiles.Add(p);
                // Keeps the remembered server if it is still in the list and otherwise falls back
                // to the first one; with an empty list Selected becomes null.
                Selected = profiles.FirstOrDefault(p => p.Name == Store.SelectedServer) ?? profiles.FirstOrDefault();
            }
            catch (ApiException dev) when (dev.ApiCode == "device_limit")
            {
                // Лимит устройств — не ошибка, а состояние для управления ими
                DeviceLimit = true;
                Profiles.Clear();
            }
            catch (ApiException e) when (e.Code is 402 or 409)
            {
                // These codes leave the server list empty without showing an error.
                Profiles.Clear();                           // нет подписки / устройства привязать нельзя
            }
            // Plans are fetched only while the list is empty, so in practice once per run.
            if (Plans.Count == 0)
            {
                var pl = await Api.Plans();
                foreach (var p in pl.plans) Plans.Add(p);
                StripeTiers.Clear();
                foreach (var t in pl.stripe_tiers) StripeTiers.Add(t);
                StripeTrial = pl.stripe_trial_days;
                Card = pl.card;
            }
            // Referral failures are ignored so they never block the rest of the load.
            try { Referral = await Api.Referral(); } catch { }
        }
        catch (ApiException e) when (e.Code == 401) { SignedIn = false; }
        catch (Exception e) { if (Me is null) Error = e.Message; }
        // Raised again on every path through Load, including those where Me was not reassigned.
        OnPropertyChanged(nameof(Active));
    }

    public async Task TakeTrial()
    {
        try
        {
            await Api.Trial();
            Message = "Пробный день включён";
            await Load();
        }
        catch (Exception e) { Fail(e); }
    }

    public async Task ApplyPromo(string code)
    {
        try
        {
            var r = await Api.Promo(code.Trim());
            // Only an ok result reloads the account; otherwise the server's message is shown as an
            // error.
            if (r.ok) { Message = r.message; await Load(); }
            else Error = r.message;
        }
        catch (Exception e) { Fail(e); }
    }

    public async Task Unbind(string hwid)
    {
        try
        {
            await Api.DeleteDevice(hwid);
            Message = "Устройство отвязано";
            await Load();
        }
        catch (Exception e) { Fail(e); }
    }

    public async Task Buy(Plan plan, string method)
    {
        try
        {
            var r = await Api.Pay(plan.code, method);
            // The order id is kept so CheckPayment can ask about it after the user returns from
            // the payment page.
            pendingOrder = r.order_id;
            Open(r.url);
            // подписка активируется вебхуком провайдера — проверяем вернувшись
            Message = "Откройте страницу оплаты в браузере";
        }
        catch (Exception e) { Fail(e); }
    }

    public async Task SubscribeStripe(int devices, string interval)
    {
        try
        {
            // No order id is stored here, so CheckPayment does not track this subscription.
            var r = await Api.SubscribeStripe(devices, interval);
            Open(r.url);
            Message = "Откройте страницу оплаты в браузере";
        }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// Проверить, прошла ли оплата.
    /// </summary>
    public async Task CheckPayment()
    {
        if (pendingOrder == 0) return;
        try
        {
            var s = await Api.PayStatus(pendingOrder);
            // Any other status keeps the order pending, and request errors are swallowed, so the
            // next call simply asks again.
            if (s.status == "paid")
            {
                pendingOrder = 0;
                Message = "Оплата прошла, подписка продлена";
                await Load();
            }
            else if (s.status is "cancelled" or "expired")
                pendingOrder = 0;
        }
        catch { }
    }

    /// <summary>
    /// Узнать, активен ли VPN. Состояние берётся не из полей, а из реальности:
    /// Core жив и ядро запущено.
    /// </summary>
    public async Task RefreshStatus()
    {
        var s = await Core.Status();
        // A null status from Core is treated as "off".
        if (s is null)
        {
            VpnState = "off";
            return;
        }
        VpnState = s.state == "on" ? "on" : s.state == "connecting" ? "connecting" : "off";
        ConnectedSince = s.since?.ToLocalTime();
        ConnectedName = s.server;
        // ошибку показываем только в состоянии error
        if (s.state == "error" && !string.IsNullOrEmpty(s.error)) VpnError = s.error;
    }

    /// <summary>
    /// Порядок попыток подключения. Для "Европа": выбранный → последний рабочий → Wi-Fi → авто → резерв
    /// (только Европа), без дублей.
    /// </summary>
    List<ServerProfile> SmartOrder(ServerProfile p) {
        // Only names containing "Европа" get fallbacks. Example: with p "Европа Wi-Fi" and last
        // good "Европа авто", the order is p, "Европа авто", the other Wi-Fi entries, the
        // remaining "авто" entries, then "резерв".
        if (!p.Name.Contains("Европа")) return new List<ServerProfile> { p };
        var pool = Profiles.Where(x => x.Name.Contains("Европа")).ToList();
        var seq = new List<ServerProfile> { p };
        if (Store.LastGood is { } last && pool.FirstOrDefault(x => x.Name == last) is { } lg) seq.Add(lg);
        seq.AddRange(pool.Where(x => x.Name.Contains("Wi-Fi")));
        seq.AddRange(pool.Where(x => x.Name.Contains("авто")));
        seq.AddRange(pool.Where(x => x.Name.Contains("резерв")));
        // Deduplication keeps the first occurrence of each name, so earlier steps in the order
        // win.
        return seq.GroupBy(x => x.Name).Select(g => g.First()).ToList();
    }

    public async Task Connect()
    {
        var p = Selected;
        if (p is null) { Error = "Выберите сервер"; return; }
        // Without a subscription the UI switches to the subscription tab.
        if (!Active) { Error = "Нужна активная подписка"; Tab = 1; return; }

        var run = ++connectRun;
        VpnState = "connecting";
        VpnError = null;
        var candidates = SmartOrder(p);
        for (var i = 0; i < candidates.Count; i++)
        {
            var c = candidates[i];
            // Fallback attempts are labelled so the user sees which server is being tried.
            ConnectedName = i == 0 ? c.Name : "пробую: " + c.Name;
            try
            {
                await Core.Connect(c);
                if (await Probe())
                {
                    // A Disconnect meanwhile also stops the chain just started; a newer Connect takes over.
                    if (run != connectRun) { if (VpnState == "off") await Core.Disconnect(); return; }
                    VpnState = "on";
                    ConnectedSince = DateTime.Now;
                    ConnectedName = c.Name;
                    Store.LastGood = c.Name;
                    return;
                }
            }
            catch (Exception e)
            {
                // A single candidate reports its exception directly. With several candidates the
                // error is dropped and the next one is tried.
                if (candidates.Count == 1) { VpnState = "off"; VpnError = e.Message; return; }
            }
            if (run != connectRun) { if (VpnState == "off") await Core.Disconnect(); return; }
            // Reached when the probe fails or a candidate throws, so the half-started chain is
            // stopped before the next try.
            await Core.Disconnect();                        // пусто – следующая цепь
        }
        VpnState = "off";
        // With one candidate, VpnError stays as it was: null after a failed probe.
        VpnError = candidates.Count > 1 ? "Ни один сервер не пропустил трафик. Проверьте интернет или напишите в поддержку." : VpnError;
    }

    /// <summary>
    /// Проверка «ходит ли через туннель», с одной повторной попыткой — так просто,
    /// чтобы не подавать ложный результат, когда цепь уже готова, но первый запрос не прошёл.
    /// </summary>
    async Task<bool> Probe()
    {
        // Two attempts, each bounded by the client's 7 s timeout plus a 1.2 s pause, so one
        // candidate can take about 16 s to be rejected.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var body = await probeClient.GetStringAsync(Api.Base + "/api/v1/ip");
                if (body.Contains("\"exit\":\"")) return true;   // наш сервер видит реальный адрес за цепью
            }
            catch { }
            // The pause also follows the last failed attempt.
            await Task.Delay(1200);
        }
        return false;
    }

    public async Task Disconnect()
    {
        connectRun++;
        await Core.Disconnect();
        VpnState = "off";
        ConnectedSince = null;
    }

    public async Task Toggle()
    {
        // "connecting" counts as not off, so toggling during a connect disconnects.
        if (VpnState == "off") await Connect();
        else await Disconnect();
    }

    public static void Open(string url)
    {
        // Shell execution hands the URL to the system's default handler; any failure to start it
        // is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    public void Flash(string text, bool error = false)
    {
        if (error) Error = text;
        else Message = text;
        // The timer clears both texts after 4 s whichever one was set, unless a newer text came meanwhile.
        var shown = (Message, Error);
        Avalonia.Threading.DispatcherTimer.RunOnce(() => { if ((Message, Error) == shown) { Message = null; Error = null; } }, TimeSpan.FromSeconds(4));
    }
}
