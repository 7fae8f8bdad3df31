using System.Net;
using System.Text.Json.Nodes;

namespace Howl.Core;

/// <summary>What a server is, from its configuration: where it connects to and over what protocol.</summary>
/// <remarks>
/// The server's own URLs were profiles, providers and health pages. None of them was
/// written by whoever set the thing up: they were added by whatever they were subscribed
/// through. Where the servers actually connect to — the addresses of the outbounds
/// themselves — is what says what a server is.
/// </remarks>
public static class NodeSites
{
    /// <summary>
    /// Host is an IP where one could be found; otherwise it is a hostname or the node's label.
    /// </summary>
    public readonly record struct Site(string Host, string Proto);

    /// <summary>From a merged configuration: tag -> where it actually connects to.</summary>
    public static IReadOnlyDictionary<string, Site> FromConfig(string configJson)
    {
        // Blank or unparsable input yields an empty map, and so does a root that is not an object.
        if (string.IsNullOrWhiteSpace(configJson)) return new Dictionary<string, Site>();
        try
        {
            return FromConfig(JsonNode.Parse(configJson) as JsonObject ?? new JsonObject());
        }
        catch { return new Dictionary<string, Site>(); }
    }

    public static IReadOnlyDictionary<string, Site> FromConfig(JsonObject root)
    {
        // A node is an outbound or an endpoint: the two kinds are the same thing written
        // in different places.
        var all = new List<JsonObject>();
        foreach (var key in new[] { "outbounds", "endpoints" })
            if (root[key] is JsonArray a) all.AddRange(a.OfType<JsonObject>());

        // The first object under each tag wins.
        var first = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var o in all)
        {
            var tag = Str(o, "tag");
            // Later objects with a repeated tag are ignored, and untagged ones are dropped.
            if (tag is { Length: > 0 }) first.TryAdd(tag, o);
        }

        // Every node's own tag, the address it connects to AND the label it was given by
        // whoever assembled the list. It is often the only place a node gets a human name
        // at all: most bare node links come without one.
        // Endpoints (wireguard and the rest) carry their address differently: a list of
        // peers instead of server/server_port.
        var rows = new List<(string Tag, string? Host, string Proto, string Label)>();
        foreach (var (tag, o) in first)
        {
            var type = Str(o, "type") ?? "";
            if (type is "selector" or "urltest" or "direct" or "block" or "dns") continue;
            var host = Address(o);
            var proto = type;
            var detour = Str(o, "detour");
            // A node reached through a front end is reached by the address of the front end:
            // that is what has to stay off the tunnel.
            if (detour is { Length: > 0 } && first.TryGetValue(detour, out var d))
            {
                // Only one detour hop is followed, and an unknown detour tag keeps the node's own
                // address. The protocol becomes the detour's even when the detour has no address.
                host = Address(d) ?? host;
                proto = Str(d, "type") ?? proto;
            }
            rows.Add((tag, host, proto, Label(tag)));
        }

        // By label — the way the same machine turns up under two tags.
        var byLabel = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (_, host, _, label) in rows)
        {
            if (host is null || !IPAddress.TryParse(host, out _)) continue;
            // The first IP per label wins, in tag order; hostnames and empty labels never enter.
            if (label is { Length: > 0 }) byLabel.TryAdd(label, host);
        }

        var result = new Dictionary<string, Site>(StringComparer.Ordinal);
        foreach (var (tag, host, proto, label) in rows)
        {
            // An address that is itself an IP is used directly. A hostname is resolved to
            // the IP of a node with the same label if another outbound carries one.
            var ip = host is not null && IPAddress.TryParse(host, out _)
                ? host
                : byLabel.TryGetValue(label, out var by)
                    ? by
                    : host ?? label;
            // A node with neither an address nor a label gets an empty Host.
            result[tag] = new Site(ip, proto);
        }

        return result;
    }

    /// <summary>A label a node was given in its own configuration, as opposed to one the user typed.</summary>
    public static string Label(string tag)
    {
        // Example: "🇩🇪 Frankfurt · 2" gives "Frankfurt". A tag without " · ", or with it only at
        // the very start, gives "".
        var separator = tag.LastIndexOf(" · ", StringComparison.Ordinal);
        if (separator <= 0) return "";
        // Only the part before the last separator is kept, so "A · B · C" gives "A · B".
        var head = tag[..separator];
        // The flag and the numbering in front are ours: what is worth showing is the name
        // that came with the node.
        var start = 0;
        while (start < head.Length && !char.IsLetterOrDigit(head[start])) start++;
        return head[start..].Trim();
    }

    static string? Address(JsonObject o)
    {
        // A server value takes precedence over peers.
        if (Str(o, "server") is { Length: > 0 } s) return HostOnly(s);
        if (o["peers"] is JsonArray { Count: > 0 } peers && peers[0] is JsonObject peer
            && Str(peer, "address") is { Length: > 0 } a) return HostOnly(a);
        return null;
    }

    /// <summary>The host of a bare host[:port] or URL authority, with the port dropped.</summary>
    public static string HostOnly(string server)
    {
        var s = server.Trim();
        var scheme = s.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) s = s[(scheme + 3)..];
        var cut = s.IndexOf('/');
        if (cut >= 0) s = s[..cut];
        if (s.StartsWith('['))
        {
            var end = s.IndexOf(']');
            // An unclosed bracket leaves the string as it is, bracket included.
            return end > 0 ? s[1..end] : s;
        }
        // host:port where there is exactly one colon; a bare IPv6 address has several and
        // is left as it is.
        var colon = s.IndexOf(':');
        return colon > 0 && colon == s.LastIndexOf(':') ? s[..colon] : s;
    }

    /// <summary>
    /// A missing key or a non-string value gives null instead of throwing.
    /// </summary>
    static string? Str(JsonObject o, string key) { try { return o[key]?.GetValue<string>(); } catch { return null; } }
}
