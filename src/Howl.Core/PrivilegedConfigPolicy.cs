/*
 * Prepare turns a raw JSON configuration into the one the privileged sing-box process receives, or
 * throws through Reject, which raises InvalidOperationException with a localized message. The raw
 * text is size-limited, parsed with a depth limit and checked for duplicate keys. Then root keys,
 * outbound and endpoint types and the single tun inbound are checked against fixed rules. The tun
 * inbound, log and experimental sections are replaced with fixed values, and file paths are
 * rebuilt under trustedDirectory. The remaining sections are walked by CheckOptions against the
 * Keys whitelist before ConfigBuilder.ApplySoftSwitching runs and the tree is serialized.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Howl.Core;

/// <summary>Admission contract for configuration delivered to the privileged sing-box process.</summary>
public static class PrivilegedConfigPolicy
{
    /// <summary>
    /// Allowed top-level section names; any other root key makes Prepare reject.
    /// </summary>
    static readonly HashSet<string> RootKeys = Words("log inbounds outbounds endpoints dns route experimental");
    /// <summary>
    /// Allowed values of "type" for every entry in outbounds and endpoints.
    /// </summary>
    static readonly HashSet<string> NodeTypes = Words("selector urltest direct block dns vless vmess trojan shadowsocks shadowtls hysteria hysteria2 tuic socks http wireguard awg openconnect trusttunnel ssh");
    /// <summary>
    /// Every property name CheckOptions accepts anywhere under outbounds, endpoints, dns and route;
    /// names listed twice collapse into one set entry.
    /// </summary>
    static readonly HashSet<string> Keys = Words("type tag server server_port server_ports username password uuid flow security alter_id global_padding authenticated_length packet_encoding network method version plugin_opts tls enabled server_name insecure alpn min_version max_version cipher_suites certificate certificate_public_key_sha256 utls fingerprint reality public_key short_id ech config pq_signature_schemes_enabled record_fragment record_fragment_fallback_delay fragment fragment_fallback_delay transport path host headers service_name idle_timeout ping_timeout max_early_data early_data_header_name max_streams min_streams padding brutal up_mbps down_mbps multiplex protocol obfs key secret congestion_control udp_relay_mode udp_over_stream zero_rtt heartbeat port address allowed_ips private_key pre_shared_key reserved peers persistent_keepalive_interval mtu workers system id ip jc jmin jmax h1 h2 h3 h4 s1 s2 s3 s4 i1 i2 i3 i4 i5 ib udp_over_tcp detour bind_interface inet4_bind_address inet6_bind_address routing_mark reuse_addr connect_timeout tcp_fast_open tcp_multi_path udp_fragment domain_resolver domain_strategy network_strategy network_type fallback_network_type fallback_delay url interval tolerance idle_timeout interrupt_exist_connections outbounds default interrupt_exist_connections cache_capacity servers rules final strategy disable_cache independent_cache reverse_mapping client_subnet disable_expire tag action outbound inbound domain domain_suffix domain_keyword domain_regex ip_cidr source_ip_cidr ip_is_private source_ip_is_private ip_version port_range source_port source_port_range process_name process_path process_name_regex process_path_regex package_name user user_id protocol network clash_mode invert mode ruleset type logical query_type geosite geoip rule_set rcode method timeout override_address override_port destination_ip_cidr address_filter auto_detect_interface default_interface default_mark default_domain_resolver find_process sniff override_destination sniff_timeout reconnect_timeout dpd_interval dtls no_dtls authgroup usergroup os user_agent cookie certificate_sha256 client_version host_key host_key_algorithms private_key_passphrase bind_address");
    static HashSet<string> Words(string text) => [.. text.Split(' ', StringSplitOptions.RemoveEmptyEntries)];
    /// <summary>
    /// Every refusal goes through here, so callers see one exception type and message whatever the
    /// cause.
    /// </summary>
    static void Reject() => throw new InvalidOperationException(Loc.T("service_config_rejected"));
    public static string Prepare(string raw, string trustedDirectory)
    {
        JsonObject root;
        try
        {
            // Counts UTF-8 bytes rather than chars, so input over 2 MiB is refused before any
            // parsing work.
            if (Encoding.UTF8.GetByteCount(raw) > 2 * 1024 * 1024)
            {
                Reject();
            }
            // Nesting deeper than 48 makes Parse throw, and the catch below turns that into a
            // rejection.
            using var document = JsonDocument.Parse(raw, new() { MaxDepth = 48 });
            // Duplicates are checked on the read-only document before the mutable tree is built
            // from the same text.
            CheckDuplicateKeys(document.RootElement);
            // A valid JSON root that is not an object, such as an array, throws FormatException
            // and is rejected.
            root = JsonNode.Parse(raw) as JsonObject ?? throw new FormatException();
        }
        catch (Exception) { Reject(); throw; }
        if (root.Any(p => !RootKeys.Contains(p.Key))) { Reject(); }
        // Requires an outbounds array with 1 to 1024 entries; a missing, empty or non-array value
        // is refused.
        if (root["outbounds"] is not JsonArray { Count: > 0 and <= 1024 })
        {
            Reject();
        }
        foreach (var section in new[] { "outbounds", "endpoints" })
        {
            // Endpoints may be absent or JSON null; any other non-array value is rejected.
            if (root[section] is not JsonArray array) { if (section == "endpoints" && root[section] is null) { continue; } Reject(); continue; }
            foreach (var node in array)
            {
                if (node is not JsonObject obj || (obj["type"] is not JsonValue tv || !tv.TryGetValue<string>(out var type) || !NodeTypes.Contains(type))) { Reject(); }
                // A "system" field is allowed only as boolean false; true or a non-boolean value
                // rejects.
                if (node?["system"] is JsonValue sv && (!sv.TryGetValue<bool>(out var system) || system))
                {
                    Reject();
                }
            }
        }
        // Exactly one inbound is accepted, and it must be an object whose type is "tun".
        if (root["inbounds"] is not JsonArray { Count: 1 } || root["inbounds"][0] is not JsonObject || root["inbounds"][0]["type"]?.GetValue<string>() != "tun")
        {
            Reject();
        }
        // The cast cannot fail because the check above has already passed.
        var tun = (JsonObject)root["inbounds"]![0]!;
        var tunKeys = Words("type tag address mtu auto_route strict_route stack route_exclude_address interface_name");
        if (tun.Any(p => !tunKeys.Contains(p.Key))) { Reject(); }
        // Cloned because a JsonNode with a parent cannot be attached to another one, and the tun
        // object is replaced next.
        var clone = tun["route_exclude_address"]?.DeepClone();
        if (clone is not null)
        {
            // Accepts at most 256 entries, each a string that passes ValidCidr.
            if (clone is not JsonArray { Count: <= 256 } arr) { Reject(); } else { foreach (var item in arr) { if (item is not JsonValue val || !val.TryGetValue<string>(out var cidr) || !ValidCidr(cidr)) Reject(); } }
        }
        // The submitted tun settings are discarded; only route_exclude_address is copied back onto
        // this fixed inbound.
        root["inbounds"] = new JsonArray(new JsonObject { ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = "Howl", ["address"] = new JsonArray("172.19.0.1/30", "fdfe:dcba:9876::1/126"), ["mtu"] = 9000, ["auto_route"] = true, ["strict_route"] = true, ["stack"] = "system" });
        if (clone is not null)
        {
            root["inbounds"]![0]!["route_exclude_address"] = clone;
        }
        // Route-level rule sets are refused here, and CheckOptions also refuses the key "rule_set"
        // at any depth.
        if (root["route"] is JsonObject ruleRoot && ruleRoot["rule_set"] is not null)
        {
            Reject();
        }
        if (root["experimental"] is JsonObject experimental)
        {
            if (experimental.Any(p => p.Key is not ("clash_api" or "cache_file")))
            {
                Reject();
            }
        }
        if (root["experimental"] is not null and not JsonObject)
        {
            Reject();
        }
        // The submitted clash_api secret is the only experimental value kept in the output.
        var secret = root["experimental"]?["clash_api"]?["secret"]?.GetValue<string>();
        // Requires 32 to 128 ASCII letters or digits, so a 31-character secret, or one containing
        // '-', is rejected.
        if (secret is null || secret.Length is < 32 or > 128 || secret.Any(c => !char.IsAsciiLetterOrDigit(c)))
        {
            Reject();
        }
        // Logging is forced to a fixed file inside trustedDirectory, whatever the input asked for.
        root["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = true, ["output"] = Path.Combine(trustedDirectory, "howl-core.log") };
        // SelectionCacheName runs before this assignment replaces experimental, so it still reads
        // the submitted cache_file path.
        root["experimental"] = new JsonObject
        {
            ["clash_api"] = new JsonObject { ["external_controller"] = $"127.0.0.1:{Branding.ClashPort}", ["secret"] = secret },
            ["cache_file"] = new JsonObject { ["enabled"] = true, ["path"] = Path.Combine(trustedDirectory, SelectionCacheName(root)) }
        };
        // Log, inbounds and experimental are left out because their contents were just rebuilt
        // from fixed values.
        foreach (var key in new[] { "outbounds", "endpoints", "dns", "route" })
        {
            if (root[key] is { } section) { CheckOptions(section, key); }
        }
        ConfigBuilder.ApplySoftSwitching(root);
        return root.ToJsonString();
    }
    /// <summary>
    /// Keeps only a well-formed cache file name from the submitted path and drops its directory;
    /// otherwise it falls back to "cache.db".
    /// </summary>
    static string SelectionCacheName(JsonObject root)
    {
        if (root["experimental"] is not JsonObject experimental ||
            experimental["cache_file"] is not JsonObject cacheFile ||
            cacheFile["path"] is not JsonValue val ||
            !val.TryGetValue<string>(out var path))
        {
            return "cache.db";
        }
        var name = Path.GetFileName(path);
        // 41 is 6 for "cache-", 32 for the GUID and 3 for ".db".
        if (name.Length != 41 || !name.StartsWith("cache-", StringComparison.Ordinal) || !name.EndsWith(".db", StringComparison.Ordinal))
        {
            return "cache.db";
        }
        var guid = name[6..^3];
        // Format "N" takes 32 hex digits without hyphens, and the result is lowercased, so
        // "cache-ABCD…EF.db" becomes "cache-abcd…ef.db".
        return Guid.TryParseExact(guid, "N", out _) ? $"cache-{guid.ToLowerInvariant()}.db" : "cache.db";
    }
    static bool ValidCidr(string text)
    {
        var parts = text.Split('/');
        return parts.Length == 2 && System.Net.IPAddress.TryParse(parts[0], out var address) &&
            int.TryParse(parts[1], out var length) && length >= 0 &&
            length <= (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128);
    }
    /// <summary>
    /// Walks the tree recursively, building a dotted context from property names such as
    /// "outbounds.transport.headers"; array items reuse their parent's context.
    /// </summary>
    static void CheckOptions(JsonNode node, string context)
    {
        if (node is JsonArray array) { foreach (var child in array) { if (child is not null) { CheckOptions(child, context); } } return; }
        if (node is not JsonObject obj) { return; }
        // Header maps hold free-form names, so they are checked by their characters instead of the
        // Keys whitelist.
        if (context.EndsWith(".headers", StringComparison.Ordinal))
        {
            // Names may hold only ASCII letters, digits and '-', up to 128 characters, and values
            // must be strings without CR or LF.
            foreach (var (key, value) in obj) { if (key.Length > 128 || key.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-') || value is not JsonValue val || !val.TryGetValue<string>(out var text) || text.Contains('\r') || text.Contains('\n')) { Reject(); } }
            return;
        }
        foreach (var (key, value) in obj)
        {
            // "path" is allowed only directly inside a transport object whose type is ws, http or
            // httpupgrade.
            if (!Keys.Contains(key) || key == "rule_set" || (key == "path" && (!context.EndsWith(".transport", StringComparison.Ordinal) || obj["type"]?.GetValue<string>() is not ("ws" or "http" or "httpupgrade")))) { Reject(); }
            if (value is not null) { CheckOptions(value, context + "." + key); }
        }
    }
    /// <summary>
    /// Compares names ordinally, so "tag" and "Tag" are distinct, and recurses through nested
    /// objects and arrays.
    /// </summary>
    static void CheckDuplicateKeys(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // A fresh set for each object, so siblings in different objects may share a key.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var member in value.EnumerateObject())
            {
                if (!names.Add(member.Name))
                {
                    Reject();
                }
                CheckDuplicateKeys(member.Value);
            }
            return;
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                CheckDuplicateKeys(item);
            }
        }
    }
}
