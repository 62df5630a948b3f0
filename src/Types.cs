/*
 * Plain data classes that System.Text.Json fills from the service's JSON replies, plus a server
 * profile type and an exception that carries an HTTP status and a service error code. Property
 * names are lowercase snake_case so they line up with the reply fields. Several properties start
 * with defaults, so a reply that omits those fields still yields those values. The list properties
 * start empty rather than null.
 */

namespace QuareVik;

public class Device
{
    public string hwid { get; set; }
    public string model { get; set; }
    public string os { get; set; }
    public string version { get; set; }
}

public class Me
{
    public string email { get; set; }
    public string telegram { get; set; }
    public bool active { get; set; }
    public string expire_at { get; set; }
    public List<Device> devices { get; set; } = new();
    public int devices_used { get; set; }
    /// <summary>
    /// devices_limit starts at 1, so a reply without the field still reports room for one device.
    /// </summary>
    public int devices_limit { get; set; } = 1;
    public bool trial_available { get; set; }
    public bool promo_available { get; set; }
    public string support_url { get; set; } = "https://t.me/example_support_bot";
}

public class Plan
{
    public string code { get; set; } = "";
    public int days { get; set; }
    public int devices { get; set; }
    public int price { get; set; }
    public string title { get; set; }
}

public class StripeTier
{
    public int devices { get; set; }
    public double monthly { get; set; }
    public double yearly { get; set; }
}

public class Plans
{
    public bool payments { get; set; }
    public bool card { get; set; }
    public int stripe_trial_days { get; set; }
    public List<Plan> plans { get; set; } = new();
    public List<StripeTier> stripe_tiers { get; set; } = new();
}

public class StripeUrl
{
    public string url { get; set; } = "";
}

public class Referral
{
    public string code { get; set; } = "";
    public string link { get; set; } = "";
    public int invited { get; set; }
    public int paid { get; set; }
    public int days { get; set; }
    /// <summary>
    /// The three reward day counts stay at 1, 7 and 1 when the reply omits them.
    /// </summary>
    public int days_invite { get; set; } = 1;
    public int days_paid { get; set; } = 7;
    public int days_friend { get; set; } = 1;
}

public class TokenResp
{
    public string token { get; set; } = "";
}

public class TgStart
{
    public string key { get; set; } = "";
    public string url { get; set; } = "";
}

public class PayResp
{
    public string url { get; set; } = "";
    public int order_id { get; set; }
    public int amount { get; set; }
}

public class PayStatus
{
    public string status { get; set; } = "";
}

public class PromoResp
{
    public bool ok { get; set; }
    public string message { get; set; } = "";
}

public class AppVersion
{
    public int version_code { get; set; }
    public string version_name { get; set; } = "";
    public string url { get; set; } = "";
    public string notes { get; set; } = "";
}

public class ServerProfile
{
    public string Name { get; init; } = "";
    public string Config { get; init; } = "";
    public string Server { get; init; } = "";
    /// <summary>
    /// Equality and the hash both use only Name, so two profiles with the same name but a different
    /// Config or Server count as the same item in sets, dictionaries and Contains or IndexOf
    /// lookups.
    /// </summary>
    public override bool Equals(object o) => o is ServerProfile s && s.Name == Name;
    public override int GetHashCode() => Name.GetHashCode();
}

public class ApiException : Exception
{
    /// <summary>
    /// Code is the HTTP status, or 0 when no reply arrived or the body decoded to null; ApiCode is
    /// the service's own error code, "network" for connection failures and empty when the reply
    /// gave none.
    /// </summary>
    public int Code { get; }
    public string ApiCode { get; }
    public ApiException(int code, string message, string apiCode) : base(message)
    {
        Code = code;
        ApiCode = apiCode;
    }
}
