/*
 * Turns a vless share link into a complete sing-box profile. The URI parts and query options
 * become one node outbound, with optional tls, utls and reality blocks and a transport. The node
 * sits behind a selector whose only choice and default it is, next to a TUN inbound, a direct
 * outbound and a route that ends at the selector. The node's tag is returned with the JSON as the
 * profile's name. A malformed link, an unknown security value or an unknown transport type gives
 * null rather than a partial profile.
 */
using System.Text.Json.Nodes;
using System.Web;

namespace Howl.Core;

/// <summary>A server share link (<c>vless://</c>) as a complete sing-box profile:
/// its node behind the <c>Howl</c> selector, a TUN inbound, and the route ending at the selector.
/// A link whose options sing-box cannot express is not read (null).</summary>
internal static class ShareLink
{
    public static (string Json, string Name)? ToProfile(string link)
    {
        // A link with another scheme, no host, no positive port or no user part (the UUID) is
        // rejected before any option is read.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != "vless"
            || uri.Host.Length == 0 || uri.Port <= 0 || uri.UserInfo.Length == 0)
            return null;
        var q = HttpUtility.ParseQueryString(uri.Query);
        // Uri.Host keeps the brackets of an IPv6 literal, so they are stripped for the server
        // field and for the fallback tag.
        var host = uri.Host.Trim('[', ']');
        var name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')).Trim();
        var tag = name is "" or Branding.SelectorTag or "direct" ? host : name;
        var user = Uri.UnescapeDataString(uri.UserInfo);
        var node = new JsonObject
        {
            ["type"] = uri.Scheme,
            ["tag"] = tag, ["server"] = host, ["server_port"] = uri.Port,
        };
        node["uuid"] = user;
        if (q["flow"] is { Length: > 0 } flow) node["flow"] = flow;

        // A missing security parameter means plain; only tls and reality add a tls block, and any
        // other value makes the whole link unreadable.
        var security = q["security"] ?? "none";
        if (security is "tls" or "reality")
        {
            var tls = new JsonObject { ["enabled"] = true, ["server_name"] = q["sni"] ?? host };
            if (q["allowInsecure"] is "1" or "true") tls["insecure"] = true;
            if (q["alpn"] is { Length: > 0 } alpn) tls["alpn"] = new JsonArray([.. alpn.Split(',').Select(a => JsonValue.Create(a))]);
            // reality always gets uTLS, with chrome when fp is absent; tls gets it only when fp is
            // given.
            if (q["fp"] is { Length: > 0 } || security == "reality")
                tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = q["fp"] ?? "chrome" };
            if (security == "reality")
                tls["reality"] = new JsonObject { ["enabled"] = true, ["public_key"] = q["pbk"] ?? "", ["short_id"] = q["sid"] ?? "" };
            node["tls"] = tls;
        }
        else if (security != "none") return null;

        // A missing type means plain TCP, with no transport block.
        switch (q["type"] ?? "tcp")
        {
            case "tcp": break;
            case "ws" or "httpupgrade" or "http" or "h2":
                // h2 maps to sing-box's http transport, and the path defaults to /.
                var transport = new JsonObject { ["type"] = q["type"] == "h2" ? "http" : q["type"], ["path"] = q["path"] ?? "/" };
                // The host parameter goes where each transport expects it: a Host header object
                // for ws, a host string for httpupgrade, a one-element host array for http and h2.
                if (q["host"] is { Length: > 0 } header)
                    transport[q["type"] == "ws" ? "headers" : "host"] = q["type"] switch
                    {
                        "ws" => new JsonObject { ["Host"] = header },
                        "httpupgrade" => header,
                        _ => new JsonArray(JsonValue.Create(header)),
                    };
                node["transport"] = transport;
                break;
            case "grpc": node["transport"] = new JsonObject { ["type"] = "grpc", ["service_name"] = q["serviceName"] ?? "" }; break;
            default: return null;
        }

        // The route's final outbound is the selector, so all traffic not matched otherwise goes
        // through the single node.
        var profile = new JsonObject
        {
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["type"] = "tun", ["tag"] = "tun-in", ["address"] = new JsonArray("172.19.0.1/30"),
                ["auto_route"] = true, ["strict_route"] = true, ["stack"] = "system",
            }),
            ["outbounds"] = new JsonArray(
                new JsonObject { ["type"] = "selector", ["tag"] = Branding.SelectorTag, ["outbounds"] = new JsonArray(tag), ["default"] = tag },
                node,
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject { ["final"] = Branding.SelectorTag, ["auto_detect_interface"] = true },
        };
        return (ConfigBuilder.ToJson(profile), tag);
    }
}
