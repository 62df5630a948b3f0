// The rules the jobs rest on: sign-out on 401, device codes, config errors, profile parsing,
// connect guards, Russian plurals and the XAML converters.
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Xunit;
using Stubs;
using static QuareVik.Tests.Host;

namespace QuareVik.Tests;

public class RuleTests
{
    [Fact]
    public async Task Unauthorized_ClearsTheTokenAndSignsOut()
    {
        Reset();
        Store.Token = "stale";
        var m = new AppModel { SignedIn = true };
        await m.Load();
        Assert.False(m.SignedIn);
        Assert.Null(Store.Token);
    }

    [Fact]
    public async Task SignUp_OnADeviceHeldByAnotherAccountIsRefused()
    {
        await SignedUp();
        var other = new AppModel();
        await other.SignUp("other@mail.test", Password);
        Assert.Equal("Этот компьютер уже закреплён за другим аккаунтом", other.Error);
        Assert.Single(Stand.Accounts);
    }

    [Fact]
    public async Task ConfigErrors_LeaveTheServerListEmptyWithoutAnError()
    {
        var m = await SignedUp();
        var a = Stand.Accounts[0];
        a.expire = DateTime.UtcNow.AddDays(-1);
        await m.Load();
        Assert.Empty(m.Profiles);

        a.expire = DateTime.UtcNow.AddDays(5);
        var holder = new Account { id = 2, devices = a.devices };
        Stand.Accounts.Add(holder);
        a.devices = [];
        await m.Load();
        Assert.Empty(m.Profiles);
        Assert.False(m.DeviceLimit);

        holder.devices = [];
        a.devices = [new StubDevice { hwid = "old-pc" }];
        await m.Load();
        Assert.Empty(m.Profiles);
        Assert.True(m.DeviceLimit);
        Assert.Null(m.Error);

        a.devices = [];
        await m.Load();
        Assert.Equal(4, m.Profiles.Count);
        Assert.False(m.DeviceLimit);
    }

    [Fact]
    public void ParseProfiles_SkipsAnchorsAndHostlessEntries()
    {
        var raw = """
            [
              {"remarks":"A","outbounds":[{"settings":{"vnext":[{"address":""},{"address":"a.test"},{"address":"b.test"}]}}]},
              {"outbounds":[{"settings":{"servers":[{"address":"s.test"}]}}]},
              {"remarks":"Anchor","outbounds":[{"settings":{"vnext":[{"address":"x.test"}]}},{"settings":{"vnext":[{"address":"0.0.0.0"}]}}]},
              {"remarks":"Empty","outbounds":[{"protocol":"freedom"}]},
              "text"
            ]
            """;
        var list = Api.ParseProfiles(raw);
        Assert.Equal([("A", "a.test"), ("Сервер", "s.test")], list.Select(p => (p.Name, p.Server)));
        Assert.Contains("b.test", list[0].Config);
        Assert.Empty(Api.ParseProfiles("{\"remarks\":\"A\"}"));
        Assert.Empty(Api.ParseProfiles("[{"));
    }

    [Fact]
    public async Task Connect_NeedsAServerAndASubscription_AndOneFailedServerKeepsNoError()
    {
        Reset();
        var m = new AppModel();
        await m.Connect();
        Assert.Equal("Выберите сервер", m.Error);

        m.Selected = new ServerProfile { Name = "Казахстан" };
        await m.Connect();
        Assert.Equal("Нужна активная подписка", m.Error);
        Assert.Equal(1, m.Tab);
        Assert.Equal("off", m.VpnState);

        m = await SignedUp();
        m.Select(m.Profiles.Single(p => p.Name == "Казахстан"));
        Socks.Stop();
        try { await m.Connect(); }
        finally { Socks.Start(); }
        Assert.Equal("off", m.VpnState);
        Assert.Null(m.VpnError);
    }

    [Fact]
    public void Words_PluralAndDays()
    {
        Assert.Equal(["1 день", "2 дня", "4 дня", "5 дней", "11 дней", "14 дней", "21 день", "22 дня", "111 дней", "0 дней"],
            new[] { 1, 2, 4, 5, 11, 14, 21, 22, 111, 0 }.Select(Words.Days));
        Assert.Equal("3 устройства", Words.Plural(3, "устройство", "устройства", "устройств"));
    }

    static object? Run(IValueConverter c, object? v, object? p = null) => c.Convert(v, typeof(object), p, CultureInfo.InvariantCulture);

    [Fact]
    public void TabConv_MatchesOnlyItsOwnTabNumber()
    {
        Assert.Equal([true, false, false, false], new object?[] { "2", "1", null, "x" }.Select(p => Run(TabConv.Is, 2, p)));
    }

    [Fact]
    public void Converters_GiveWhatTheViewsShow()
    {
        Assert.Equal("5 дней", Run(Conv.Plural, 5));
        Assert.Equal([true, false], new object?[] { "", null }.Select(v => Run(Conv.NotNull, v)));
        Assert.Equal(true, Run(Conv.IsNull, null));
        Assert.Equal([true, false, false], new[] { "x", "", null }.Select(v => Run(Conv.NotEmpty, v)));
        Assert.Equal([true, false, false], new[] { "on", "off", "connecting" }.Select(v => Run(Conv.StateOn, v)));
        Assert.Equal([false, true, false], new[] { "on", "off", "connecting" }.Select(v => Run(Conv.StateOff, v)));
        Assert.Equal([false, false, true], new[] { "on", "off", "connecting" }.Select(v => Run(Conv.StateConnecting, v)));
        Assert.Equal(Brushes.White, Run(Conv.PowerBg, "on"));
        Assert.Equal(Brushes.White, Run(Conv.PowerFg, "off"));
        Assert.Equal("1 690 ₽", ((string)Run(Conv.Rubles, 1690)!).Replace('\u00a0', ' ').Replace('\u202f', ' '));
        Assert.Equal("499 ₽ · 166 ₽ за месяц", Run(Conv.Monthly, new Plan { price = 499, days = 90 }));
        Assert.Equal("", Run(Conv.Monthly, null));
    }
}
