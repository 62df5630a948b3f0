// Stand-in for the account/payment API that src/Api.cs and src/Updater.cs call: a small local HTTP
// server keeping accounts, devices, sign-in keys and orders in memory and computing each reply
// from the request. It is a billing stand-in: orders stay "pending" and nothing here pays them.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs;

public class StubDevice
{
    public string hwid { get; set; } = "";
    public string model { get; set; } = "";
    public string os { get; set; } = "";
    public string version { get; set; } = "";
}

public class Account
{
    public int id { get; set; }
    public string? email { get; set; }
    public string? password { get; set; }
    public string? telegram { get; set; }
    public DateTime? expire { get; set; }
    public bool trial_used { get; set; }
    public bool promo_used { get; set; }
    public int devices_limit { get; set; } = 1;
    public int invited { get; set; }
    public int paid { get; set; }
    public List<StubDevice> devices { get; set; } = [];
    public bool active => expire > DateTime.UtcNow;
}

public class Order
{
    public int id { get; set; }
    public int account { get; set; }
    public int amount { get; set; }
    public string status { get; set; } = "pending";
}

record Creds(string? email, string? password);
record CodeReq(string? code);
record HwidReq(string? hwid);
record PayReq(string? plan, string? method);
record StripeReq(int devices, string? interval);

public sealed class ApiStub
{
    public const string Promo = "WELCOME7";
    const int TrialDays = 1, PromoDays = 7;

    public List<Account> Accounts { get; } = [];
    public Dictionary<string, int> Tokens { get; } = [];
    public Dictionary<string, int> TgKeys { get; } = [];   // 0 while pending, then the account id
    public List<Order> Orders { get; } = [];
    public int VersionCode { get; set; } = 10002;
    readonly object gate = new();

    static readonly (string code, int days, int devices, int price)[] Plans =
        [("m1", 30, 1, 199), ("q1", 90, 1, 499), ("y1", 365, 1, 1690), ("m3", 30, 3, 399), ("y3", 365, 3, 3490)];
    static readonly (int devices, double monthly, double yearly)[] Tiers = [(1, 4.99, 47.88), (3, 8.99, 86.28)];
    static readonly (string name, string host, string kind)[] Servers =
        [("Европа Wi-Fi", "eu-wifi.vpn.test", "vnext"), ("Европа авто", "eu-auto.vpn.test", "vnext"),
         ("Европа резерв", "eu-reserve.vpn.test", "vnext"), ("Казахстан", "kz.vpn.test", "servers")];

    public WebApplication Start(string url)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls(url);
        b.Logging.ClearProviders();
        var app = b.Build();
        Map(app);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    static IResult Error(int status, string error, string code) => Results.Json(new { error, code }, statusCode: status);
    static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
    static string Hwid(HttpRequest r) => r.Headers["X-Hwid"].ToString();

    Account? Caller(HttpRequest r)
    {
        var h = r.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ") && Tokens.TryGetValue(h[7..], out var id) ? Accounts.Find(a => a.id == id) : null;
    }

    Account? Holder(string hwid) => Accounts.Find(a => a.devices.Any(d => d.hwid == hwid));

    // the caller's device belongs to the account, taken while there is room and no one else holds it
    bool Bound(Account a, HttpRequest r)
    {
        var hwid = Hwid(r);
        if (hwid == "") return false;
        var d = a.devices.Find(x => x.hwid == hwid);
        if (d == null)
        {
            if (Holder(hwid) != null || a.devices.Count >= a.devices_limit) return false;
            a.devices.Add(d = new StubDevice { hwid = hwid });
        }
        d.model = r.Headers["X-Device-Model"].ToString();
        d.os = r.Headers["X-Device-Os"].ToString();
        d.version = r.Headers["X-Ver-Os"].ToString();
        return true;
    }

    IResult Issue(Account a, HttpRequest r)
    {
        if (Holder(Hwid(r)) is { } h && h != a) return Error(409, "Устройство привязано к другому аккаунту", "device_taken");
        Bound(a, r);
        var token = Guid.NewGuid().ToString("N");
        Tokens[token] = a.id;
        return Results.Json(new { token });
    }

    Account Create(string? email, string? password, string? telegram)
    {
        var a = new Account { id = Accounts.Count + 1, email = email, password = password, telegram = telegram };
        Accounts.Add(a);
        return a;
    }

    static void Extend(Account a, int days) => a.expire = (a.active ? a.expire!.Value : DateTime.UtcNow).AddDays(days);

    // runs an authenticated handler under the data lock, 401 without a known token
    IResult As(HttpRequest r, Func<Account, IResult> f)
    {
        lock (gate) return Caller(r) is { } a ? f(a) : Error(401, "Войдите заново", "unauthorized");
    }

    void Map(WebApplication app)
    {
        var v1 = app.MapGroup("/api/v1");
        v1.MapPost("/auth/register", (HttpRequest r, Creds c) =>
        {
            lock (gate)
            {
                if (c.email is not { } email || !email.Contains('@') || (c.password?.Length ?? 0) < 8)
                    return Error(400, "Проверьте почту и пароль", "invalid");
                if (Accounts.Any(a => a.email == email)) return Error(409, "Этот e-mail уже зарегистрирован", "email_taken");
                if (Holder(Hwid(r)) != null) return Error(409, "Устройство привязано к другому аккаунту", "device_taken");
                return Issue(Create(email, c.password, null), r);
            }
        });
        v1.MapPost("/auth/login", (HttpRequest r, Creds c) =>
        {
            lock (gate)
                return Accounts.Find(a => a.email == c.email && a.password == c.password) is { } a
                    ? Issue(a, r) : Error(400, "Неверная почта или пароль", "bad_credentials");
        });
        v1.MapPost("/auth/tg/start", (HttpRequest r) =>
        {
            var key = Guid.NewGuid().ToString("N");
            lock (gate) TgKeys[key] = 0;
            return Results.Json(new { key, url = Base(r) + "/api/v1/auth/tg/confirm?key=" + key });
        });
        // opening the bot link confirms the key for a Telegram account (a new one on first use)
        v1.MapGet("/auth/tg/confirm", (string key) =>
        {
            lock (gate)
            {
                if (!TgKeys.TryGetValue(key, out var id)) return Error(404, "Ссылка устарела", "tg_key");
                if (id == 0) TgKeys[key] = Create(null, null, "tg" + (Accounts.Count + 1)).id;
                return Results.Text("Вход подтверждён, вернитесь в приложение", "text/plain; charset=utf-8");
            }
        });
        v1.MapGet("/auth/tg/poll", (HttpRequest r, string key) =>
        {
            lock (gate)
            {
                if (!TgKeys.TryGetValue(key, out var id)) return Error(404, "Ссылка устарела", "tg_key");
                if (id == 0) return Results.Text("");
                TgKeys.Remove(key);
                return Issue(Accounts.Find(a => a.id == id)!, r);
            }
        });
        v1.MapGet("/me", (HttpRequest r) => As(r, a =>
        {
            Bound(a, r);
            return Results.Json(new
            {
                a.email, a.telegram, a.active, expire_at = a.expire?.ToString("O"), a.devices,
                devices_used = a.devices.Count, a.devices_limit,
                trial_available = !a.trial_used, promo_available = !a.promo_used,
            });
        }));
        v1.MapGet("/configs", (HttpRequest r) => As(r, a =>
        {
            if (!Bound(a, r))
                return Holder(Hwid(r)) != null ? Error(409, "Устройство привязано к другому аккаунту", "device_taken")
                    : Error(403, "Достигнут лимит устройств", "device_limit");
            if (!a.active) return Error(402, "Нет активной подписки", "no_subscription");
            var user = new { id = $"{a.id:D8}-0000-4000-8000-{Hwid(r).PadLeft(12, '0')[..12]}" };
            return Results.Json(Servers.Select(s => new Dictionary<string, object>
            {
                ["remarks"] = s.name,
                ["outbounds"] = new object[]
                {
                    new { protocol = s.kind == "vnext" ? "vless" : "shadowsocks",
                          settings = new Dictionary<string, object> { [s.kind] = new[] { new { address = s.host, port = 443, users = new[] { user } } } } },
                    new { protocol = "freedom", settings = new { } },
                },
            }));
        }));
        v1.MapGet("/plans", () => Results.Json(new
        {
            payments = true, card = true, stripe_trial_days = 3,
            plans = Plans.Select(p => new { p.code, p.days, p.devices, p.price, title = $"{p.days} дней · {p.devices} устр." }),
            stripe_tiers = Tiers.Select(t => new { t.devices, t.monthly, t.yearly }),
        }));
        v1.MapGet("/referral", (HttpRequest r) => As(r, a => Results.Json(new
        {
            code = "R" + a.id, link = Base(r) + "/r/R" + a.id, a.invited, a.paid, days = a.invited * 1 + a.paid * 7,
        })));
        v1.MapPost("/trial", (HttpRequest r) => As(r, a =>
        {
            if (a.trial_used) return Error(400, "Пробный период уже использован", "trial_used");
            a.trial_used = true;
            Extend(a, TrialDays);
            return Results.Json(new { ok = true });
        }));
        v1.MapPost("/promo", (HttpRequest r, CodeReq c) => As(r, a =>
        {
            if (!string.Equals(c.code, Promo, StringComparison.OrdinalIgnoreCase)) return Error(400, "Промокод не найден", "promo_invalid");
            if (a.promo_used) return Error(400, "Промокод уже использован", "promo_used");
            a.promo_used = true;
            Extend(a, PromoDays);
            return Results.Json(new { ok = true, message = $"Промокод применён: +{PromoDays} дней" });
        }));
        v1.MapPost("/devices/delete", (HttpRequest r, HwidReq d) => As(r, a =>
            a.devices.RemoveAll(x => x.hwid == d.hwid) > 0 ? Results.Json(new { ok = true }) : Error(404, "Устройство не найдено", "not_found")));
        v1.MapPost("/pay", (HttpRequest r, PayReq p) => As(r, a =>
        {
            if (Plans.FirstOrDefault(x => x.code == p.plan) is not { code: not null } plan) return Error(400, "Нет такого тарифа", "plan");
            if (p.method is not ("sbp" or "crypto")) return Error(400, "Способ оплаты недоступен", "method");
            var o = new Order { id = Orders.Count + 1, account = a.id, amount = plan.price };
            Orders.Add(o);
            return Results.Json(new { url = $"{Base(r)}/checkout/{o.id}", order_id = o.id, o.amount });
        }));
        v1.MapPost("/subscribe/stripe", (HttpRequest r, StripeReq s) => As(r, a =>
            Tiers.Any(t => t.devices == s.devices) && s.interval is "month" or "year"
                ? Results.Json(new { url = $"{Base(r)}/checkout/card?devices={s.devices}&interval={s.interval}" })
                : Error(400, "Нет такого тарифа", "plan")));
        v1.MapGet("/pay/{id:int}", (HttpRequest r, int id) => As(r, a =>
            Orders.Find(o => o.id == id && o.account == a.id) is { } o ? Results.Json(new { o.status }) : Error(404, "Заказ не найден", "not_found")));
        v1.MapGet("/app/version", (HttpRequest r) => Results.Json(new
        {
            version_code = VersionCode, version_name = $"{VersionCode / 10000}.{VersionCode / 100 % 100}.{VersionCode % 100}",
            url = Base(r) + "/download/QuareVik-Setup.exe", notes = "Исправления и улучшения",
        }));
        v1.MapGet("/ip", (HttpContext c) => Results.Json(new { exit = c.Connection.RemoteIpAddress?.ToString() ?? IPAddress.None.ToString() }));
        // the offered build: an installer-sized file with the Windows executable mark, made in memory
        var setup = new byte[1_000_000];
        "MZ"u8.CopyTo(setup);
        app.MapGet("/download/QuareVik-Setup.exe", () => Results.File(setup, "application/octet-stream"));
        // a payment page without a way to pay: the billing stand-in never takes money
        app.MapGet("/checkout/{*rest}", () => Results.Text("Оплата недоступна: заказ ожидает оплаты", "text/plain; charset=utf-8"));
    }
}
