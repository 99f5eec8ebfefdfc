using System.Text;
using System.Text.Json.Nodes;
using Age.Shared;

namespace Age.Tests;

public class RoutingTests
{
    static string Link(JsonObject profile, string prefix = "happ://routing/add/") => prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(profile.ToJsonString()));

    static JsonObject Profile() => new()
    {
        ["Name"] = "Тест",
        ["DirectSites"] = new JsonArray("geosite:ru"),
        ["ProxyIp"] = new JsonArray("1.2.3.0/24"),
        ["RouteOrder"] = "proxy-block-direct",
        ["GlobalProxy"] = "false",
    };

    static JsonObject Vless() => new() { ["protocol"] = "vless", ["tag"] = "x", ["settings"] = new JsonObject(), ["streamSettings"] = new JsonObject { ["network"] = "ws" } };

    [Fact]
    public void DecodeAndTitleReadTheLink()
    {
        Assert.Equal("Тест", Routing.Decode(Link(Profile(), "happ://routing/onadd/")).GetString("Name"));
        Assert.Equal("Тест", Routing.Title(Link(Profile())));
        Assert.Equal("Отключена администратором", Routing.Title("happ://routing/off"));
    }

    [Theory]
    [InlineData("RouteOrder", "block-block-direct")]
    [InlineData("FakeDNS", "true")]
    [InlineData("DomainStrategy", "Whatever")]
    [InlineData("RemoteDNSType", "DoT")]
    public void DecodeRefusesBadOptions(string key, string value)
    {
        var profile = Profile();
        profile[key] = value;
        Assert.Throws<InvalidDataException>(() => Routing.Decode(Link(profile)));
    }

    [Fact]
    public void DecodeRefusesUnknownPrefixAndExternalRules()
    {
        Assert.Throws<InvalidDataException>(() => Routing.Decode(Link(Profile(), "happ://routing/other/")));
        var profile = Profile();
        profile["BlockSites"] = new JsonArray("ext:evil.dat:x");
        Assert.Throws<InvalidDataException>(() => Routing.Decode(Link(profile)));
    }

    [Fact]
    public void BuildOrdersRulesAndRewritesGeoFiles()
    {
        var apps = new JsonObject { ["vpn"] = new JsonArray("Chrome.exe"), ["direct"] = new JsonArray() };
        var local = new JsonObject { ["C:/Games/"] = "direct", ["chrome"] = "direct" };
        var config = Routing.Build(new BrokerRequest("start", new JsonObject { ["outbound"] = Vless() }, Link(Profile()), apps, local, "https://control.example"), null, "geosite.dat");
        Assert.Equal("proxy", config["outbounds"]![0]!.GetString("tag"));
        var rules = config["routing"]!.GetArray("rules").Select(r => r!.AsObject()).ToList();
        Assert.Equal("full:control.example", rules[0].GetArray("domain")[0]!.ToString());
        Assert.Equal("proxy", rules.Single(r => r.GetArray("process").Any(p => p!.ToString() == "Chrome")).GetString("outboundTag"));
        // The local "chrome" rule is claimed by the administrator list and dropped; the folder stays.
        Assert.Single(rules, r => r.GetArray("process").Any(p => p!.ToString().Equals("chrome", StringComparison.OrdinalIgnoreCase)));
        Assert.Equal("direct", rules.Single(r => r.GetArray("process").Any(p => p!.ToString() == "C:/Games/")).GetString("outboundTag"));
        var groups = rules.Where(r => r["inboundTag"] is null && (r["domain"] is not null || r["ip"] is not null)).ToList();
        Assert.Equal(["proxy", "direct"], groups.Select(r => r.GetString("outboundTag")));
        Assert.Equal("ext:geosite.dat:ru", groups[1].GetArray("domain")[0]!.ToString());
        Assert.Equal("direct", rules[^1].GetString("outboundTag"));
    }

    [Fact]
    public void BuildProbeIsLocalSocksWithCatchAllProxy()
    {
        var config = Routing.Build(new BrokerRequest("start", new JsonObject { ["outbound"] = Vless() }, "happ://routing/off"), probe: true, probePort: 1080);
        var inbound = config["inbounds"]![0]!;
        Assert.Equal("socks", inbound.GetString("protocol"));
        Assert.Equal("127.0.0.1", inbound.GetString("listen"));
        Assert.Null(config["dns"]);
        Assert.Equal("proxy", Assert.Single(config["routing"]!.GetArray("rules"))!.GetString("outboundTag"));
    }

    [Fact]
    public void BuildRefusesMissingGeoFileAndUnsafeOutbound()
    {
        Assert.Throws<InvalidDataException>(() => Routing.Build(new BrokerRequest("start", new JsonObject { ["outbound"] = Vless() }, Link(Profile()))));
        var outbound = Vless();
        outbound["settings"] = new JsonObject { ["nested"] = new JsonObject { ["dialerProxy"] = "x" } };
        Assert.Throws<InvalidDataException>(() => Routing.Build(new BrokerRequest("start", new JsonObject { ["outbound"] = outbound }, "happ://routing/off")));
        Assert.Throws<InvalidDataException>(() => Routing.Build(new BrokerRequest("start", new JsonObject { ["outbound"] = new JsonObject { ["protocol"] = "freedom" } }, "happ://routing/off")));
    }

    [Fact]
    public void BuildBalancesProxyRules()
    {
        var balance = new JsonObject
        {
            ["balancers"] = new JsonArray(new JsonObject { ["tag"] = "lb", ["strategy"] = new JsonObject { ["type"] = "leastPing" } }),
            ["outbounds"] = new JsonArray(Vless(), Vless()),
        };
        var config = Routing.Build(new BrokerRequest("start", new JsonObject { ["outbound"] = Vless(), ["balance"] = balance }, "happ://routing/off"));
        Assert.Equal(5, config.GetArray("outbounds").Count);
        Assert.Equal("lb", config["routing"]!.GetArray("rules")[^1]!.GetString("balancerTag"));
        balance["balancers"]![0]!["strategy"]!["type"] = "fastest";
        Assert.Throws<InvalidDataException>(() => Routing.Build(new BrokerRequest("start", new JsonObject { ["outbound"] = Vless(), ["balance"] = balance.DeepClone() }, "happ://routing/off")));
    }

    [Fact]
    public void ValidateAppsDeduplicatesAndRefusesOverlaps()
    {
        var apps = Routing.ValidateApps(new JsonObject { ["vpn"] = new JsonArray("Chrome.exe", "chrome"), ["direct"] = new JsonArray(@"C:\Games\") });
        Assert.Equal(["Chrome"], apps.GetArray("vpn").Select(x => x!.ToString()));
        Assert.Equal("vpn", Routing.Locked(apps, "C:/Program Files/Google/chrome.exe"));
        Assert.Equal("direct", Routing.Locked(apps, @"C:\Games\x.exe"));
        Assert.Null(Routing.Locked(apps, "D:/Other/app.exe"));
        Assert.Throws<InvalidDataException>(() => Routing.ValidateApps(new JsonObject { ["vpn"] = new JsonArray("C:/Games/x.exe"), ["direct"] = new JsonArray("C:/Games/") }));
    }

    [Theory]
    [InlineData("AGE.Client.exe")]
    [InlineData("C:/Apps/../x.exe")]
    [InlineData("/usr/bin/x")]
    [InlineData("Apps/x.exe")]
    [InlineData("x*.exe")]
    public void CanonicalProcessRefusesUnsafeRules(string rule) => Assert.Throws<InvalidDataException>(() => Routing.CanonicalProcess(rule));
}
