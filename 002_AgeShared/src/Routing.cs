/*
 * Turns a shared routing link, per-application process rules and a server profile into one proxy
 * engine configuration object. Decode checks a base64 JSON routing profile, and both Title and
 * Build reuse it. CanonicalProcess, ProcessMatches and Overlaps normalize and compare process
 * rules, and ValidateApps and Locked apply them to administrator and local app lists. Build checks
 * the server outbound and decodes the routing. It then appends rules in a fixed order: the control
 * host, its own processes, DNS, apps, routing groups and a final catch-all. It may finally rewrite
 * proxy rules to use a balancer.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Age.Shared;

public static class Routing
{
    /// <summary>
    /// Returns the parsed profile, or a marker object with disabled set to true for the off link.
    /// Throws InvalidDataException on any unknown prefix, option or malformed rule.
    /// </summary>
    public static JsonObject Decode(string link)
    {
        // The off link is matched exactly and skips every other check, so callers must test the
        // disabled flag before reading any profile fields.
        if (link == "happ://routing/off")
            return new JsonObject { ["disabled"] = true };

        // Caps the raw link at 262144 characters before base64 decoding.
        if (link.Length > 262144) throw new InvalidDataException("Слишком большая маршрутизация");
        // Only the add and onadd prefixes are accepted, and both are decoded the same way;
        // everything after the prefix must be base64 of UTF-8 JSON.
        var prefix = new[] { "happ://routing/add/", "happ://routing/onadd/" }
            .FirstOrDefault(link.StartsWith) ?? throw new InvalidDataException("Неизвестная маршрутизация");
        var profile = JsonExtensions.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(link[prefix.Length..])));
        if (JsonExtensions.GetString(profile, "FakeDNS", "false") is not ("false" or "0" or "")) throw new InvalidDataException("FakeDNS не поддерживается");
        if (JsonExtensions.GetString(profile, "DomainStrategy", "IPIfNonMatch") is not ("AsIs" or "IPIfNonMatch" or "IPOnDemand")) throw new InvalidDataException("Неизвестная стратегия");
        // RouteOrder must be a permutation of the three group names. For example,
        // "proxy-block-direct" passes, while "block-block-direct" fails because its set has only
        // two members.
        var order = JsonExtensions.GetString(profile, "RouteOrder", "block-proxy-direct").Split('-');
        if (order.Length != 3 || !order.ToHashSet().SetEquals(["block", "proxy", "direct"])) throw new InvalidDataException("Неизвестный порядок правил");
        // Checks all six arrays, from DirectSites to BlockIp, against the same limits: at most
        // 10000 entries, each 1 to 2048 characters with no control characters.
        foreach (var group in new[] { "Direct", "Proxy", "Block" })
            foreach (var kind in new[] { "Sites", "Ip" })
            {
                var values = JsonExtensions.GetArray(profile, group + kind);
                if (values.Count > 10000) throw new InvalidDataException("Слишком много правил");
                foreach (var item in values)
                {
                    // A null entry becomes an empty string, so the length check below rejects it.
                    var value = item?.GetValue<string>() ?? "";
                    // User rules may not start with "ext:", so the only external-file references
                    // in the output are the ones Rules builds from geoip: and geosite: entries.
                    if (value.Length is < 1 or > 2048 || value.StartsWith("ext:") || value.Any(char.IsControl)) throw new InvalidDataException("Неверное правило");
                }
            }
        foreach (var side in new[] { "Remote", "Domestic" })
        {
            var type = JsonExtensions.GetString(profile, side + "DNSType", "DoH");
            if (type is not ("DoH" or "DoU")) throw new InvalidDataException("Неизвестный тип DNS");
        }
        return profile;
    }

    /// <summary>
    /// Reports whether any group references a geo database of the given kind. "geosite" looks in
    /// the Sites arrays and any other kind looks in the Ip arrays. For example, Needs(p, "geoip")
    /// is true if ProxyIp holds "geoip:ru".
    /// </summary>
    public static bool Needs(JsonObject p, string kind) =>
        new[] { "Direct", "Proxy", "Block" }.Any(g => JsonExtensions.GetArray(p, g + (kind == "geosite" ? "Sites" : "Ip")).Any(v => v.ToString().StartsWith(kind + ":")));

    /// <summary>
    /// Decodes the link fully, so an invalid link throws here as well.
    /// </summary>
    public static string Title(string link)
    {
        var profile = Decode(link);
        return JsonExtensions.GetBool(profile, "disabled") ? "Отключена администратором" : JsonExtensions.GetString(profile, "Name", "Маршрутизация AGE");
    }

    /// <summary>
    /// Normalizes a process rule into one of three forms: a bare name without .exe, an absolute
    /// drive path, or a directory ending in a slash.
    /// </summary>
    public static string CanonicalProcess(string value)
    {
        // Backslashes become slashes first, so every later check and match only has to handle '/'.
        value = value.Trim().Replace('\\', '/');
        // Rejecting "..", "//", a leading slash, quotes and wildcards keeps a rule from meaning
        // more than one literal path.
        if (value.Length is < 1 or > 260 || value.Any(char.IsControl) || value.Contains('"') || value.Contains('*') ||
            value.Contains("..") || value.StartsWith('/') || value.Contains("//"))
            throw new InvalidDataException("Нужны имя .exe, абсолютный путь или каталог Windows");
        // A rule with a slash must start with a drive letter, so "C:\Apps\" becomes "C:/Apps/",
        // which is a directory rule because of the trailing slash.
        if (value.Contains('/'))
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, "^[A-Za-z]:/")) throw new InvalidDataException("Нужен абсолютный путь Windows");
        }
        else
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, @"^[\p{L}\p{N}_ .()-]+$")) throw new InvalidDataException("Неверное имя процесса");
            // Bare names lose a trailing .exe in any case, so "Chrome.EXE" becomes "Chrome".
            if (value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) value = value[..^4];
        }
        // The client's own executables cannot be listed, since Build already routes them directly.
        if (value.Equals("self/", StringComparison.OrdinalIgnoreCase) || value.Equals("xray/", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("AGE.Client", StringComparison.OrdinalIgnoreCase) || value.Equals("AGE.Service", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Приложения AGE подключаются напрямую");
        return value;
    }

    /// <summary>
    /// Matching is case-insensitive in three modes. A rule ending in '/' is a path prefix, a bare
    /// name is compared with the file name minus its extension, and anything else must equal the
    /// whole path.
    /// </summary>
    public static bool ProcessMatches(string rule, string path)
    {
        var normalized = path.Replace('\\', '/');
        rule = rule.Replace('\\', '/');
        // For example, rule "C:/Apps/" matches path "C:\Apps\x.exe" because that path normalizes
        // to "C:/Apps/x.exe".
        if (rule.EndsWith('/')) return normalized.StartsWith(rule, StringComparison.OrdinalIgnoreCase);
        if (!rule.Contains('/')) return Path.GetFileNameWithoutExtension(normalized).Equals(rule.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? rule[..^4] : rule, StringComparison.OrdinalIgnoreCase);
        return normalized.Equals(rule, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks both directions, because a directory rule can contain the other rule's path whichever
    /// side it is on. Two bare names are also compared after canonicalizing, so "app.exe" and "APP"
    /// overlap.
    /// </summary>
    public static bool Overlaps(string a, string b) =>
        ProcessMatches(a, b) || ProcessMatches(b, a) ||
        (!a.Contains('/') && !b.Contains('/') && CanonicalProcess(a).Equals(CanonicalProcess(b), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Produces an object with both "vpn" and "direct" keys. Each holds canonical,
    /// case-insensitively deduplicated rules, so ["Chrome.exe", "chrome"] becomes ["Chrome"].
    /// </summary>
    public static JsonObject ValidateApps(JsonObject apps)
    {
        var result = new JsonObject();
        foreach (var mode in new[] { "vpn", "direct" })
        {
            // Counts the raw entries, so up to 500 are allowed per mode before deduplication.
            if (JsonExtensions.GetArray(apps, mode).Count > 500) throw new InvalidDataException("Слишком много приложений");
            result[mode] = JsonExtensions.Array(JsonExtensions.GetArray(apps, mode).Select(x => CanonicalProcess(x.GetValue<string>())).Distinct(StringComparer.OrdinalIgnoreCase));
        }
        // Rejects the whole set if any vpn rule overlaps any direct rule, which keeps one process
        // from being sent both ways.
        if (JsonExtensions.GetArray(result, "vpn").Any(a => JsonExtensions.GetArray(result, "direct").Any(b => Overlaps(a.ToString(), b.ToString()))))
            throw new InvalidDataException("Правила приложений пересекаются");
        return result;
    }

    /// <summary>
    /// Returns the mode that already claims the process from the validated administrator list, with
    /// vpn checked first, or null if neither claims it.
    /// </summary>
    public static string? Locked(JsonObject apps, string process) =>
        new[] { "vpn", "direct" }.FirstOrDefault(mode => JsonExtensions.GetArray(apps, mode).Any(x => ProcessMatches(x.ToString(), process)));

    /// <summary>
    /// Copies a rule array and rewrites geo references to the downloaded file. For example,
    /// "geosite:ru" with file "geosite.dat" becomes "ext:geosite.dat:ru".
    /// </summary>
    private static JsonArray Rules(JsonObject p, string key, string? file)
    {
        return new JsonArray(JsonExtensions.GetArray(p, key).Select(x =>
        {
            var value = x.GetValue<string>();
            if (value.StartsWith("geoip:") || value.StartsWith("geosite:"))
            {
                // Throws if a geo rule needs a database file that has not been supplied.
                if (file == null) throw new InvalidDataException("Геобаза ещё не загружена");
                value = "ext:" + file + ":" + value[(value.IndexOf(':') + 1)..];
            }
            return (JsonNode?)JsonValue.Create(value);
        }).ToArray());
    }

    /// <summary>
    /// Returns the DNS server for one side: the HTTPS URL for DoH, or the plain IP for DoU.
    /// Defaults differ for Remote and Domestic.
    /// </summary>
    private static string Dns(JsonObject p, string kind)
    {
        var ip = JsonExtensions.GetString(p, kind + "DNSIP", kind == "Remote" ? "1.1.1.1" : "8.8.8.8");
        var domain = JsonExtensions.GetString(p, kind + "DNSDomain",
            kind == "Remote" ? "https://cloudflare-dns.com/dns-query" : "https://dns.google/dns-query");
        if (JsonExtensions.GetString(p, kind + "DNSType", "DoH") == "DoH")
        {
            // A DoH address must be an absolute https URI with no user info embedded.
            if (!Uri.TryCreate(domain, UriKind.Absolute, out var u) || u.Scheme != "https" || u.UserInfo != "")
                throw new InvalidDataException("Нужен HTTPS DNS");
            return domain;
        }
        if (!System.Net.IPAddress.TryParse(ip, out _))
            throw new InvalidDataException("Неверный IP DNS");
        return ip;
    }

    /// <summary>
    /// In probe mode the result is a local SOCKS test config that has a single catch-all rule to
    /// the proxy and no DNS section or balancing. Otherwise it is the full tunnel config.
    /// </summary>
    public static JsonObject Build(BrokerRequest request, string? geoip = null, string? geosite = null,
        bool probe = false, int probePort = 0)
    {
        var profile = request.Profile ?? throw new InvalidDataException("Не выбран сервер");
        var ob = JsonExtensions.GetObject(profile, "outbound");
        ValidateOutbound(ob);
        // Routing is decoded even in probe mode, so an invalid link still makes the probe fail.
        var routing = Decode(request.Routing);
        var outbound = new JsonArray(ob.DeepClone());
        // The server outbound comes first and is retagged "proxy", since every rule below refers
        // to that tag.
        outbound[0]!["tag"] = "proxy";
        outbound.Add(new JsonObject
        {
            ["tag"] = "direct", ["protocol"] = "freedom",
            ["settings"] = new JsonObject { ["domainStrategy"] = "UseIP" }
        });
        outbound.Add(new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" });
        outbound.Add(new JsonObject { ["tag"] = "dns-out", ["protocol"] = "dns" });
        var rules = new JsonArray();
        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "none" },
            ["outbounds"] = outbound
        };
        var inbound = new JsonObject
        {
            ["tag"] = "tun", ["protocol"] = probe ? "socks" : "tun",
            ["settings"] = probe
                ? new JsonObject { ["udp"] = true }
                : new JsonObject
                {
                    ["name"] = "AGE",
                    ["desc"] = "AGE VPN",
                    ["mtu"] = 1500,
                    ["gateway"] = JsonExtensions.Array("172.31.255.1/30", "fdfe:dcba:9876::1/126"),
                    ["dns"] = JsonExtensions.Array("1.1.1.1", "8.8.8.8"),
                    ["autoSystemRoutingTable"] = JsonExtensions.Array("0.0.0.0/0", "::/0"),
                    ["autoOutboundsInterface"] = "auto"
                }
        };
        // The probe listens only on loopback at the caller's port. Sniffing applies only to the
        // tunnel, where it recovers domains from HTTP, TLS and QUIC for routing.
        if (probe)
        {
            inbound["listen"] = "127.0.0.1";
            inbound["port"] = probePort;
        }
        else
            inbound["sniffing"] = new JsonObject
            {
                ["enabled"] = true, ["routeOnly"] = true, ["destOverride"] = JsonExtensions.Array("http", "tls", "quic")
            };
        root["inbounds"] = new JsonArray(inbound);
        if (!probe)
        {
        // Traffic to the control origin's host goes direct, so the client can still reach it while
        // the tunnel is up.
        var control = request.ControlOrigin == ""
            ? null : Constants.PublicOrigin(request.ControlOrigin);
        if (control is not null)
            rules.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = JsonExtensions.Array("tun"), ["domain"] = JsonExtensions.Array("full:" + control.Host), ["outboundTag"] = "direct" });
        // Own processes are routed directly ahead of any app rule, so app lists cannot pull the
        // client into the tunnel.
        rules.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = JsonExtensions.Array("tun"), ["process"] = JsonExtensions.Array("self/", "AGE.Client", "AGE.Service", "AGE.Setup"), ["outboundTag"] = "direct" });
        // Port 53 traffic goes to the built-in DNS handler only while routing is enabled.
        if (!JsonExtensions.GetBool(routing, "disabled"))
            rules.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = JsonExtensions.Array("tun"), ["port"] = "53", ["outboundTag"] = "dns-out" });
        // Administrator app lists are applied before local choices. A local entry is dropped if an
        // administrator rule already claims it, and entries with any value other than vpn or
        // direct are ignored.
        var apps = ValidateApps(request.Apps ?? new JsonObject());
        var local = request.LocalApps ?? new JsonObject();
        foreach (var mode in new[] { "vpn", "direct" })
            if (JsonExtensions.GetArray(apps, mode).Count > 0)
                rules.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = JsonExtensions.Array("tun"), ["process"] = apps[mode]!.DeepClone(), ["outboundTag"] = mode == "vpn" ? "proxy" : "direct" });
        foreach (var item in local)
        {
            if (item.Value?.ToString() is not ("vpn" or "direct")) continue;
            // A local key that fails canonicalization throws and fails the whole build.
            var process = CanonicalProcess(item.Key);
            if (Locked(apps, process) == null)
                rules.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = JsonExtensions.Array("tun"), ["process"] = JsonExtensions.Array(process), ["outboundTag"] = item.Value!.ToString() == "vpn" ? "proxy" : "direct" });
        }
        }
        if (!JsonExtensions.GetBool(routing, "disabled") && !probe)
        {
            var domestic = Dns(routing, "Domestic");
            var remote = Dns(routing, "Remote");
            // Queries to the domestic DNS IP leave directly. Every other query from the DNS module
            // is then sent through the proxy.
            if (System.Net.IPAddress.TryParse(JsonExtensions.GetString(routing, "DomesticDNSIP", "8.8.8.8"), out _))
                rules.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = JsonExtensions.Array("dns-query"), ["ip"] = JsonExtensions.Array(JsonExtensions.GetString(routing, "DomesticDNSIP", "8.8.8.8")), ["outboundTag"] = "direct" });
            rules.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = JsonExtensions.Array("dns-query"), ["outboundTag"] = "proxy" });
            // Emits site and IP rules in RouteOrder. Each group name is capitalized to find its
            // arrays and doubles as the outbound tag, so "block" reads BlockSites and BlockIp and
            // targets "block".
            foreach (var group in JsonExtensions.GetString(routing, "RouteOrder", "block-proxy-direct").Split('-'))
            {
                foreach (var kind in new[] { "Sites", "Ip" })
                {
                    var values = Rules(routing, char.ToUpperInvariant(group[0]) + group[1..] + kind, kind == "Sites" ? geosite : geoip);
                    if (values.Count > 0)
                        rules.Add(new JsonObject { ["type"] = "field", [kind == "Sites" ? "domain" : "ip"] = values, ["outboundTag"] = group });
                }
            }
            var dnsServers = new JsonArray();
            // Proxied domains resolve through the remote server and direct domains through the
            // domestic one, with no fallback. The remote server is then added last as the default
            // for everything else.
            foreach (var (group, address) in new[] { ("Proxy", remote), ("Direct", domestic) })
            {
                var domains = Rules(routing, group + "Sites", geosite);
                if (domains.Count > 0)
                    dnsServers.Add(new JsonObject { ["address"] = address, ["domains"] = domains, ["skipFallback"] = true });
            }
            dnsServers.Add(remote);
            root["dns"] = new JsonObject
            {
                ["tag"] = "dns-query", ["queryStrategy"] = "UseIP",
                ["hosts"] = routing["DnsHosts"]?.DeepClone() ?? new JsonObject(),
                ["servers"] = dnsServers
            };
        }
        // The catch-all goes to the proxy unless GlobalProxy is exactly "false". A disabled
        // routing object has no such key, so it also proxies.
        rules.Add(new JsonObject
        {
            ["type"] = "field", ["network"] = "tcp,udp",
            ["outboundTag"] = probe || JsonExtensions.GetString(routing, "GlobalProxy", "true") != "false" ? "proxy" : "direct"
        });

        root["routing"] = new JsonObject
        {
            ["domainStrategy"] = JsonExtensions.GetString(routing, "DomainStrategy", "IPIfNonMatch"),
            ["rules"] = rules
        };
        // Balancing requires exactly one balancer with a known strategy and 1 to 128 outbounds,
        // each of which must pass the same outbound checks.
        if (request.Profile?["balance"] is JsonObject balance && !probe)
        {
            var balancers = JsonExtensions.GetArray(balance, "balancers");
            if (balancers.Count != 1 || JsonExtensions.GetArray(balance, "outbounds").Count is < 1 or > 128)
                throw new InvalidDataException("Неверный балансировщик");
            var strategy = JsonExtensions.GetString(JsonExtensions.GetObject(balancers[0]!, "strategy"), "type", "");
            if (strategy is not ("random" or "roundRobin" or "leastPing" or "leastLoad"))
                throw new InvalidDataException("Неизвестная стратегия");
            var resolved = new JsonArray();
            foreach (var item in JsonExtensions.GetArray(balance, "outbounds")) { ValidateOutbound((JsonObject)item!); resolved.Add(item.DeepClone()); }
            // Skip(1) drops the single proxy outbound, so the balanced outbounds replace it,
            // followed by the direct, block and dns-out outbounds.
            foreach (var item in outbound.Skip(1)) resolved.Add(item!.DeepClone());
            root["outbounds"] = resolved;
            // Every rule that targeted "proxy" now targets the balancer tag instead, and this
            // includes the DNS query and catch-all rules.
            foreach (var item in rules)
                if (JsonExtensions.GetString(item!, "outboundTag", "") == "proxy")
                {
                    item!.AsObject().Remove("outboundTag");
                    item["balancerTag"] = JsonExtensions.GetString(balancers[0]!, "tag", "");
                }
            root["routing"]!["balancers"] = balancers.DeepClone();
            foreach (var variant in new[] { "observatory", "burstObservatory" })
                if (balance[variant] is JsonObject o) root[variant] = o.DeepClone();
        }
        return root;
    }

    /// <summary>
    /// Accepts only vless or hysteria outbounds with a fixed set of top-level keys and a known
    /// transport, at most 1048576 serialized characters, then scans nested keys.
    /// </summary>
    public static void ValidateOutbound(JsonObject outbound)
    {
        var protocol = JsonExtensions.GetString(outbound, "protocol", "");
        if (protocol is not ("vless" or "hysteria")) throw new InvalidDataException("Не поддерживается профиль");
        if (outbound.Any(x => x.Key is not ("tag" or "protocol" or "settings" or "streamSettings" or "mux")))
            throw new InvalidDataException("Не поддерживается системная настройка профиля");
        var network = JsonExtensions.GetString(JsonExtensions.GetObject(outbound, "streamSettings"), "network", "tcp");
        if (network is not ("tcp" or "raw" or "xhttp" or "splithttp" or "grpc" or "hysteria" or "ws" or "httpupgrade"))
            throw new InvalidDataException("Не поддерживается транспорт профиля");
        if (outbound.ToJsonString().Length > 1048576) throw new InvalidDataException("Слишком большой профиль");
        ValidateNodeKeys(outbound);
    }

    /// <summary>
    /// Walks objects and arrays recursively and rejects keys for files, scripts, local sockets,
    /// interfaces, commands, dialer chaining or browser forwarding at any depth.
    /// </summary>
    internal static void ValidateNodeKeys(JsonNode? node)
    {
        if (node is JsonObject o)
            foreach (var item in o)
            {
                if (item.Key.EndsWith("file", StringComparison.OrdinalIgnoreCase) || item.Key.Contains("lua", StringComparison.OrdinalIgnoreCase)
                    || item.Key.Contains("script", StringComparison.OrdinalIgnoreCase) ||
                    item.Key is "domainSocketSettings" or "useBrowserForwarding" or "domainSocket" or "dialerProxy" or "interface" or "command" or "executable" ||
                    (item.Key == "type" && item.Value?.ToString() is "lua" or "script"))
                    throw new InvalidDataException("Недопустимая системная настройка профиля");
                ValidateNodeKeys(item.Value);
            }
        else if (node is JsonArray a)
            foreach (var item in a) ValidateNodeKeys(item);
    }
}
