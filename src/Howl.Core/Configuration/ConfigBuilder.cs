using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net;

namespace Howl.Core;

/// <summary>
/// Mutations over a sing-box config tree that turn a raw subscription file into the document each
/// runtime needs. Operates on <see cref="JsonNode"/> rather than typed models:
/// a subscription is a huge, open-ended struct that changes shape with every sing-box release, so
/// typing it would rot. Every method is a pure tree mutation: no IO, easy to test.
/// </summary>
public static class ConfigBuilder {
    // OpenConnect alone reconnects 60 seconds after an abrupt mobile/Wi-Fi change. Keep its
    // recovery inside the tunnel for a year instead, with DPD noticing silent drops quickly.
    public const string OpenConnectReconnectTimeout = "8760h";
    public const string OpenConnectDpdInterval = "20s";

    /// <summary>
    /// JsonNode.Parse itself throws JsonException on malformed text; this FormatException covers
    /// valid JSON whose root is an array, a scalar or null.
    /// </summary>
    public static JsonObject Parse(string json) =>
        JsonNode.Parse(json) as JsonObject ?? throw new FormatException("subscription config is not a JSON object");

    public static string ToJson(JsonObject root) => root.ToJsonString(Pretty);

    /// <summary>
    /// Sets interrupt_exist_connections to false on every selector and urltest outbound,
    /// overriding an explicit `true` from the subscription.
    /// </summary>
    public static void ApplySoftSwitching(JsonObject root) {
        if (root["outbounds"] is not JsonArray outbounds) return;
        foreach (var outbound in outbounds.OfType<JsonObject>()) {
            // GetValue<string> throws if a type is present but is not a JSON string, so such a
            // profile fails here instead of being skipped.
            var type = outbound["type"]?.GetValue<string>();
            if (type is not ("selector" or "urltest")) continue;
            outbound["interrupt_exist_connections"] = false;
        }
    }

    /// <summary>
    /// Enables the Clash-compatible API sing-box serves in-process. Profiles routinely ship without
    /// one, and the UI's node list, live traffic counters and connection table all talk to it. The
    /// controller is bound to loopback with the given secret, replacing any clash_api the profile defines.
    /// </summary>
    public static void InjectClashApi(JsonObject root, int port, string secret) {
        if (root["experimental"] is not JsonObject experimental) { experimental = new JsonObject(); root["experimental"] = experimental; }
        experimental["clash_api"] = new JsonObject { ["external_controller"] = $"127.0.0.1:{port}", ["secret"] = secret };
    }

    /// <summary>
    /// Enforces full IPv6 blocking. TUN captures an IPv6 address so IPv6 traffic enters
    /// the route ruleset, then rejects it before outbound selection. DNS is also pinned to IPv4; a QUIC
    /// or TCP socket therefore fails immediately instead of waiting through IPv6 timeout/fallback.
    /// </summary>
    public static void ApplyIpv6Policy(JsonObject root, bool blockIpv6 = true) {
        // Runs before the blockIpv6 check, so every TUN inbound gets an IPv6 address even when
        // blocking is off.
        CaptureIpv6InTun(root);
        // Without a route object, no reject rule is added and the DNS strategy is left as it is,
        // even with blocking on.
        if (!blockIpv6 || root["route"] is not JsonObject route) return;
        if (route["rules"] is not JsonArray rules) { rules = new JsonArray(); route["rules"] = rules; }
        // The index lands after the last sniff or hijack-dns rule anywhere in the list, not only
        // after a leading run: [sniff, X, hijack-dns, Y] gives 3. Those rules still see the
        // traffic before the reject.
        var index = 0;
        for (var i = 0; i < rules.Count; i++) {
            var action = (rules[i] as JsonObject)?["action"]?.GetValue<string>();
            if (action is "sniff" or "hijack-dns") index = i + 1;
        }
        rules.Insert(index, new JsonObject { ["ip_version"] = 6, ["action"] = "reject" });
        if (root["dns"] is JsonObject dns) dns["strategy"] = "ipv4_only";
    }

    /// <summary>
    /// Applies to every tun inbound, not just the first. The /126 is added only when no entry
    /// contains ':', so a profile's own IPv6 address is kept.
    /// </summary>
    private static void CaptureIpv6InTun(JsonObject root) {
        if (root["inbounds"] is not JsonArray inbounds) return;
        foreach (var node in inbounds) {
            if (node is not JsonObject inbound || inbound["type"]?.GetValue<string>() != "tun") continue;
            if (inbound["address"] is not JsonArray address) { address = new JsonArray(); inbound["address"] = address; }
            if (!address.Any(a => a?.GetValue<string>()?.Contains(':') == true))
                address.Add("fdfe:dcba:9876::1/126");
        }
    }

    /// <summary>
    /// Points sing-box's selection cache at <paramref name="cachePath"/>, so the node the user
    /// picks in the UI survives a restart. The profile normally ships without any cache_file.
    /// Howl enables it (overriding an explicit off): without it node switching is cosmetic.
    /// </summary>
    public static void InjectSelectionCache(JsonObject root, string cachePath) {
        if (root["experimental"] is not JsonObject experimental) { experimental = new JsonObject(); root["experimental"] = experimental; }
        if (experimental["cache_file"] is not JsonObject cache) { cache = new JsonObject(); experimental["cache_file"] = cache; }
        cache["enabled"] = true;
        cache["path"] = cachePath;
    }

    /// <summary>
    /// Points sing-box's own log at <paramref name="logPath"/> - the only way to know *why* a core
    /// died: core.log only carries the process's pre-runtime stderr, which sing-box rarely uses.
    /// </summary>
    public static void InjectCoreLog(JsonObject root, string logPath) {
        if (root["log"] is not JsonObject log) { log = new JsonObject(); root["log"] = log; }
        log["output"] = logPath;
        log["timestamp"] = true;
    }

    /// <summary>
    /// Keeps private-network traffic (router admin pages, printers, NAS) working while the tunnel
    /// is up. Howl-owned and applied at config build, so it survives every subscription
    /// update. The private ranges go into the TUN inbound's route_exclude_address, skipping any
    /// range the TUN's own IPv4 address sits in.
    /// </summary>
    public static void InjectLanBypass(JsonObject root) {
        // Only the first tun inbound gets exclusions. With none, for example after UseSocksInbound
        // replaced the inbounds, nothing happens.
        var tun = (root["inbounds"] as JsonArray)?.OfType<JsonObject>()
            .FirstOrDefault(i => i["type"]?.GetValue<string>() == "tun");
        if (tun is null) return;
        var existing = (tun["address"] as JsonArray)?
            .Select(a => a?.GetValue<string>() ?? "")
            .Where(a => a.Contains('.')).ToList()
            ?? [];
        var exclude = new JsonArray();
        foreach (var net in new[] { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16" }) {
            // Excluding a range that holds the TUN's own address would take the tunnel's own
            // subnet out of the TUN route.
            if (existing.Any(a => SameBlock(a, net))) continue; // address collision: leave
            exclude.Add(net);
        }
        // Assigned only when something remains, and it replaces any route_exclude_address the
        // profile had. If all four ranges collide, the profile's value stays.
        if (exclude.Count > 0) tun["route_exclude_address"] = exclude;
    }

    private static bool SameBlock(string tunAddress, string net) {
        var a = tunAddress.Split('.');
        var b = net.Split('.');
        if (a.Length < 2 || b.Length < 2 || a[0] != b[0]) return false;
        // 172.16.0.0/12 spans 172.16-31: compare the second octet inside the /12.
        if (b[0] != "172") return true;
        return int.TryParse(a[1], out var second) && second is >= 16 and <= 31;
    }

    /// <summary>
    /// Bypasses the tunnel for split-tunnel domains: a direct outbound plus a
    /// route rule for each domain and its subdomains. Howl-owned and re-applied on every config
    /// build, so a subscription update can't strip it.
    /// </summary>
    public static void InjectSplitTunnel(JsonObject root, IReadOnlyList<string> domains) {
        if (domains.Count == 0) return;
        // Without a route object nothing is injected, the DNS rule included.
        if (root["route"] is not JsonObject route) return;
        var rules = route["rules"] as JsonArray ?? new JsonArray();
        route["rules"] = rules;
        // Appended last, and sing-box evaluates rules in order, so an earlier matching profile
        // rule wins. For "example.com", the domain entry matches example.com and ".example.com"
        // matches a.example.com, but neither matches badexample.com.
        rules.Add(new JsonObject {
            ["domain"] = ToArray(domains),
            ["domain_suffix"] = ToArray(domains.Select(d => "." + d)),
            ["outbound"] = "direct",
        });
        EnsureDirectOutbound(root);

        // A domain bypassed at the connection level but resolved through the tunnel's own DNS would
        // leak the query; steer it to the local resolver instead. No dns-local server, nothing to steer to.
        if (root["dns"] is JsonObject dns && HasDnsServer(dns, "dns-local")) {
            if (dns["rules"] is not JsonArray dnsRules) { dnsRules = new JsonArray(); dns["rules"] = dnsRules; }
            dnsRules.Add(new JsonObject {
                ["domain"] = ToArray(domains),
                ["domain_suffix"] = ToArray(domains.Select(d => "." + d)),
                ["server"] = "dns-local",
            });
        }
    }

    /// <summary>
    /// Russia direct (opt-in): bypasses the tunnel for .ru/.su/.xn--p1ai and domains
    /// published by Роскомнадзор, via the same domain_suffix + direct-outbound + dns-local
    /// steering as split tunnel. Risky targets stay excluded by
    /// RussiaLists; on any failure the tunnel simply stays full.
    /// </summary>
    public static void InjectRussiaDirect(JsonObject root, RussiaLists lists) {
        var domains = lists.Domains;
        // Zone suffixes are used as given. Each listed domain also becomes ".domain" so that its
        // subdomains match alongside the exact entry.
        var suffixes = lists.ZoneSuffixes.Concat(domains.Select(d => "." + d)).ToList();
        if (domains.Count == 0 && suffixes.Count == 0) return;
        if (root["route"] is not JsonObject route) return;
        var rules = route["rules"] as JsonArray ?? new JsonArray();
        route["rules"] = rules;
        rules.Add(new JsonObject {
            ["domain"] = ToArray(domains),
            ["domain_suffix"] = ToArray(suffixes),
            ["outbound"] = "direct",
        });
        EnsureDirectOutbound(root);
        if (root["dns"] is JsonObject dns && HasDnsServer(dns, "dns-local")) {
            if (dns["rules"] is not JsonArray dnsRules) { dnsRules = new JsonArray(); dns["rules"] = dnsRules; }
            dnsRules.Add(new JsonObject {
                ["domain"] = ToArray(domains),
                ["domain_suffix"] = ToArray(suffixes),
                ["server"] = "dns-local",
            });
        }
    }

    /// <summary>
    /// "Use system proxy" exposes the node through a local mixed (HTTP/SOCKS) inbound instead of a TUN device
    /// (no elevation needed; apps opt into the proxy themselves). The profile's own inbounds are replaced.
    /// </summary>
    public static void UseSocksInbound(JsonObject root, int port) =>
        root["inbounds"] = new JsonArray {
            new JsonObject { ["type"] = "mixed", ["tag"] = "in", ["listen"] = "127.0.0.1", ["listen_port"] = port },
        };

    /// <summary>
    /// Points the profile's remote DNS at the chosen server. The profile's own resolver (often
    /// Cloudflare, which has no ECS) has been seen returning IPs for the wrong country, so a dead
    /// UK node "worked" through a stray DE result. No-op without a dns-remote server.
    /// </summary>
    public static void ApplyDns(JsonObject root, string? mode) {
        if (string.IsNullOrWhiteSpace(mode)) return;
        // Preset names match case-insensitively. Any other value is taken as a literal address
        // after trimming.
        var address = mode.ToLowerInvariant() switch {
            "cloudflare" => "1.1.1.1",
            "google" => "8.8.8.8",
            "adguard" => "94.140.14.14",
            _ => mode.Trim(),
        };
        // Anything that is not an IP literal, including a hostname or a misspelled preset, leaves
        // the profile's DNS untouched. IPv6 literals pass.
        if (!IPAddress.TryParse(address, out _)) return;
        if ((root["dns"] as JsonObject)?["servers"] is not JsonArray servers) return;
        foreach (var node in servers) {
            // Every server tagged dns-remote is changed, and only its server key; its other keys
            // stay.
            if (node is JsonObject server && server["tag"]?.GetValue<string>() == "dns-remote")
                server["server"] = address;
        }
    }

    /// <summary>
    /// Howl-owned node-type fixes applied at build time (like the LAN exclusions),
    /// so they heal already-saved profiles and survive subscription updates: OpenConnect
    /// endpoints get a long reconnect loop and DPD to spot half-open tunnels.
    /// </summary>
    public static void ApplyNodeTweaks(JsonObject root) {
        KeepOpenConnectAlive(root);
    }

    /// <summary>
    /// OpenConnect endpoints only: a VPN tunnel renegotiation or flaky DNS must not kill the node.
    /// A year for the reconnect loop, DPD every 20s to catch half-open tunnels; set where absent,
    /// explicit values in the subscription still win.
    /// </summary>
    public static void KeepOpenConnectAlive(JsonObject root) {
        if (root["endpoints"] is not JsonArray endpoints) return;
        foreach (var node in endpoints) {
            if (node is not JsonObject endpoint || endpoint["type"]?.GetValue<string>() != "openconnect") continue;
            // ContainsKey counts an explicit null as set, so a null value is not replaced.
            if (!endpoint.ContainsKey("reconnect_timeout")) endpoint["reconnect_timeout"] = OpenConnectReconnectTimeout;
            if (!endpoint.ContainsKey("dpd_interval")) endpoint["dpd_interval"] = OpenConnectDpdInterval;
        }
    }

    /// <summary>Controller endpoint and secret from a profile's own clash_api, for profiles that ship one.</summary>
    public static (int Port, string Secret)? ReadClashApi(JsonObject root) {
        var clashApi = (root["experimental"] as JsonObject)?["clash_api"] as JsonObject;
        var controller = clashApi?["external_controller"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(controller)) return null;
        // Uses the last colon, so "[::1]:9090" still yields 9090. No colon or a non-numeric tail
        // returns null, and a missing secret becomes "".
        var colon = controller.LastIndexOf(':');
        if (colon < 0 || !int.TryParse(controller[(colon + 1)..], out var port)) return null;
        return (port, clashApi?["secret"]?.GetValue<string>() ?? "");
    }

    private static JsonArray ToArray(IEnumerable<string> values) {
        var array = new JsonArray();
        foreach (var value in values) array.Add(value);
        return array;
    }

    private static bool HasDnsServer(JsonObject dns, string tag) =>
        (dns["servers"] as JsonArray)?.Any(s => (s as JsonObject)?["tag"]?.GetValue<string>() == tag) == true;

    /// <summary>
    /// Routes traffic from the named programs out the direct outbound, bypassing the tunnel
    /// - the reliable way to keep a VPN-banning app (a Russian bank, say) working when the
    /// tunnel is active: the app resolves and connects from the real network.
    /// Howl-owned and applied at config build, so it survives subscription updates; sing-box's
    /// process_path_regex matcher does the matching.
    /// Inserted after the leading sniff/hijack-dns and IPv6 reject rules; on profiles without a
    /// direct outbound one is added.
    /// </summary>
    public static void InjectProgramBypass(JsonObject root, IReadOnlyList<string> programs) {
        if (programs.Count == 0) return;
        // An existing "direct" tag of another type (a block outbound, say) would swallow the
        // bypass - refuse rather than silently route the program elsewhere.
        var existing = (root["outbounds"] as JsonArray)?.OfType<JsonObject>()
            .FirstOrDefault(o => o["tag"]?.GetValue<string>() == "direct");
        // Only a "direct" tag on another type throws; a missing direct outbound is added by
        // EnsureDirectOutbound below.
        if (existing is not null && existing["type"]?.GetValue<string>() != "direct")
            throw new InvalidOperationException("The profile uses the direct tag for a non-direct outbound.");
        // Unlike InjectSplitTunnel, a missing route or rules array is created here.
        if (root["route"] is not JsonObject route) { route = new JsonObject(); root["route"] = route; }
        if (route["rules"] is not JsonArray rules) { rules = new JsonArray(); route["rules"] = rules; }
        var index = 0;
        // Skips only the leading run: [sniff, hijack-dns, {ip_version 6, reject}, X] gives 3.
        // ip_version is compared by its JSON text, so the numeric 6 that ApplyIpv6Policy writes
        // matches, while a string "6" would not.
        while (index < rules.Count && rules[index] is JsonObject rule
               && (rule["action"]?.GetValue<string>() is "sniff" or "hijack-dns"
                   || (rule["ip_version"]?.ToJsonString() == "6" && rule["action"]?.GetValue<string>() == "reject")))
            index++;
        rules.Insert(index, new JsonObject {
            ["process_path_regex"] = ToArray(programs.Select(ProgramBypass.Pattern)),
            ["action"] = "route",
            ["outbound"] = "direct",
        });
        EnsureDirectOutbound(root);
    }

    /// <summary>
    /// Any outbound tagged direct counts, whatever its type.
    /// </summary>
    internal static void EnsureDirectOutbound(JsonObject root) {
        if (root["outbounds"] is not JsonArray outbounds) { outbounds = new JsonArray(); root["outbounds"] = outbounds; }
        if (outbounds.Any(o => (o as JsonObject)?["tag"]?.GetValue<string>() == "direct")) return;
        outbounds.Add(new JsonObject { ["type"] = "direct", ["tag"] = "direct" });
    }

    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };
}

/// <summary>Measured speed of one download test - feeds the red/yellow/green badge.</summary>
/// <param name="Status">"ok" for a completed transfer; anything else yields no speed.</param>
/// <param name="Bytes">Bytes transferred.</param>
public sealed record DownloadSample(string Status, long Bytes, long DurationMs) {
    /// <summary>Sustained Mb/s on a completed transfer; null otherwise.</summary>
    public double? Mbps => Status == "ok" && DurationMs > 0
        ? Math.Round(Bytes * 8.0 / (DurationMs * 1000.0), 2) : null;
}
