/*
 * Static HTTP client for the service's JSON endpoints. Each public call builds a request with Req,
 * sends it through Send, and mostly turns the body into a typed object with Decode. Req stamps
 * every request with device headers from Store and, unless auth is false, the stored bearer token.
 * Send turns network failures and non-2xx replies into ApiException and clears Store.Token on a
 * 401, so later authenticated calls go out without a token. ParseProfiles turns the raw configs
 * JSON into ServerProfile entries keyed on their first server host.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuareVik;

public static class Api
{
    // QUAREVIK_API points a run at another host, e.g. the stand-in in stubs/
    public static readonly string Base = Environment.GetEnvironmentVariable("QUAREVIK_API") ?? "https://api.example";
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    static readonly JsonSerializerOptions json = new() { PropertyNameCaseInsensitive = true };

    static HttpRequestMessage Req(string path, HttpMethod method = null, object body = null, bool auth = true)
    {
        // The path is appended to Base by plain concatenation, so callers pass paths that start
        // with a slash and escape query values themselves, as TgPoll does.
        var r = new HttpRequestMessage(method ?? HttpMethod.Get, Base + path);
        r.Headers.UserAgent.ParseAdd($"QuareVik/{Store.AppVersion} Windows");
        r.Headers.Add("X-Hwid", Store.Hwid);
        r.Headers.Add("X-Device-Os", "Windows");
        r.Headers.Add("X-Ver-Os", Store.OsVersion);
        r.Headers.Add("X-Device-Model", Store.DeviceModel);
        if (auth)
        {
            var t = Store.Token;
            // With no token stored, the request goes out without an Authorization header rather
            // than failing here.
            if (t != null) r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", t);
        }
        if (body != null)
            r.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return r;
    }

    static async Task<string> Send(HttpRequestMessage r)
    {
        HttpResponseMessage resp;
        // Any exception from SendAsync, including the 30 second timeout, becomes code 0 with
        // ApiCode "network", and the original exception is dropped.
        try { resp = await http.SendAsync(r); }
        catch (Exception) { throw new ApiException(0, "Нет связи с сервером", "network"); }
        var s = await resp.Content.ReadAsStringAsync();
        // Any status from 200 to 299 returns the body unchanged, which may be empty.
        if (((int)resp.StatusCode) is >= 200 and < 300) return s;
        var msg = $"Ошибка сети ({(int)resp.StatusCode})";
        var code = "";
        // An error body with string fields "error" and "code" overrides the generic message; every
        // parse failure is swallowed, keeping whatever was read before it.
        try { var o = JsonNode.Parse(s) as JsonObject; msg = o?["error"]?.GetValue<string>() ?? msg; code = o?["code"]?.GetValue<string>() ?? ""; } catch { }
        // The token is cleared before the throw, so even a caller that catches the exception is
        // signed out afterwards.
        if (resp.StatusCode == HttpStatusCode.Unauthorized) Store.Token = null;
        throw new ApiException((int)resp.StatusCode, msg, code);
    }

    /// <summary>
    /// A JSON null body becomes an ApiException with code 0, while an empty body makes Deserialize
    /// throw a JsonException that is not wrapped.
    /// </summary>
    static T Decode<T>(string s) => JsonSerializer.Deserialize<T>(s, json) ?? throw new ApiException(0, "Пустой ответ", "");

    public static async Task<string> Login(string email, string password)
        => Decode<TokenResp>(await Send(Req("/api/v1/auth/login", HttpMethod.Post, new { email, password }, false))).token;

    public static async Task<string> Register(string email, string password)
        => Decode<TokenResp>(await Send(Req("/api/v1/auth/register", HttpMethod.Post, new { email, password }, false))).token;

    public static async Task<TgStart> TgStart()
        => Decode<TgStart>(await Send(Req("/api/v1/auth/tg/start", HttpMethod.Post, null, false)));

    public static async Task<string> TgPoll(string key)
    {
        var s = await Send(Req("/api/v1/auth/tg/poll?key=" + Uri.EscapeDataString(key), null, null, false));
        // An empty or whitespace body gives null, which is distinct from a token.
        return string.IsNullOrWhiteSpace(s) ? null : Decode<TokenResp>(s).token;
    }

    public static async Task<Me> Me()
        => Decode<Me>(await Send(Req("/api/v1/me")));

    public static async Task<Plans> Plans()
        => Decode<Plans>(await Send(Req("/api/v1/plans", null, null, false)));

    public static async Task<Referral> Referral()
        => Decode<Referral>(await Send(Req("/api/v1/referral")));

    /// <summary>
    /// The reply body is ignored; success is simply the absence of an exception.
    /// </summary>
    public static async Task Trial()
        => await Send(Req("/api/v1/trial", HttpMethod.Post));

    public static async Task<PromoResp> Promo(string code)
    {
        // A 400 reply comes back as ok = false carrying the server's message instead of throwing;
        // other failures still throw.
        try { return Decode<PromoResp>(await Send(Req("/api/v1/promo", HttpMethod.Post, new { code }))); }
        catch (ApiException e) when (e.Code == 400) { return new PromoResp { ok = false, message = e.Message }; }
    }

    public static async Task DeleteDevice(string hwid)
        => await Send(Req("/api/v1/devices/delete", HttpMethod.Post, new { hwid }));

    public static async Task<PayResp> Pay(string plan, string method)
        => Decode<PayResp>(await Send(Req("/api/v1/pay", HttpMethod.Post, new { plan, method })));

    public static async Task<StripeUrl> SubscribeStripe(int devices, string interval)
        => Decode<StripeUrl>(await Send(Req("/api/v1/subscribe/stripe", HttpMethod.Post, new { devices, interval })));

    public static async Task<PayStatus> PayStatus(int id)
        => Decode<PayStatus>(await Send(Req($"/api/v1/pay/{id}")));

    public static async Task<AppVersion> Version()
        => Decode<AppVersion>(await Send(Req("/api/v1/app/version?platform=windows", null, null, false)));

    /// <summary>
    /// The body is returned undecoded, in the raw form ParseProfiles accepts.
    /// </summary>
    public static async Task<string> Configs() => await Send(Req("/api/v1/configs"));

    // raw JSON массив xray-профилей → список с прямым хостом
    public static List<ServerProfile> ParseProfiles(string raw)
    {
        // Malformed JSON or a top-level value that is not an array gives an empty list rather than
        // an error.
        var list = new List<ServerProfile>();
        JsonArray arr;
        try { arr = JsonNode.Parse(raw) as JsonArray; } catch { return list; }
        if (arr == null) return list;
        foreach (var o in arr.OfType<JsonObject>())
        {
            // A missing remarks field gives the fixed default name.
            var remarks = o["remarks"]?.GetValue<string>() ?? "Сервер";
            var anchor = "";
            var isAnchor = false;
            // Outbounds are scanned in order, reading hosts from settings.vnext or, when that is
            // missing, from settings.servers.
            foreach (var ob in (o["outbounds"] as JsonArray)?.OfType<JsonObject>() ?? [])
            {
                var srv = ob["settings"] as JsonObject;
                var vnext = (srv?["vnext"] as JsonArray) ?? (srv?["servers"] as JsonArray);
                foreach (var v in vnext?.OfType<JsonObject>() ?? [])
                {
                    var addr = v["address"]?.GetValue<string>() ?? "";
                    if (addr == "0.0.0.0") isAnchor = true;
                    // anchor keeps the first non-empty address, so for "", "h1", "h2" it ends as
                    // "h1".
                    if (anchor == "" && addr != "") anchor = addr;
                }
            }
            // Profiles with no host at all are skipped too, and kept ones store the whole entry
            // re-serialized as Config.
            if (isAnchor || anchor == "") continue;
            list.Add(new ServerProfile { Name = remarks, Config = o.ToJsonString(), Server = anchor });
        }
        return list;
    }
}
