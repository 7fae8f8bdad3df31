using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Howl.Core;

public sealed partial class RuntimeSelection
{
    /// <summary>The server behind <paramref name="selected"/>, following selector and auto groups; null when the selection
    /// does not end at a server (unknown name, a loop, direct/block).</summary>
    public static string? ResolveLeaf(JsonNode? proxies, string selected)
    {
        var map = proxies?["proxies"] as JsonObject;
        var name = selected;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // seen.Add stops a cycle of groups. A loop then ends the walk and returns null.
        while (map?[name] is JsonObject node && seen.Add(name))
        {
            var type = (node["type"]?.GetValue<string>() ?? "").ToLowerInvariant();
            if (type is "direct" or "reject" or "block" or "dns") return null;
            // Any type that is neither a group nor a direct/reject/block/dns entry is taken as the
            // server itself.
            if (type is not ("selector" or "urltest")) return name.Length > 0 ? name : null;
            name = node["now"]?.GetValue<string>() ?? "";
        }
        return null;
    }

    /// <summary>SHA-256 (lower-case hex) of the selection topology: every entry's name and type and each group's members,
    /// not what they select now or how fast they are; null without a proxies map.</summary>
    public static string? Fingerprint(JsonNode proxies)
    {
        if (proxies["proxies"] is not JsonObject map) return null;
        var text = new StringBuilder();
        // Ordinal ordering makes the hash independent of the order of entries in the JSON.
        foreach (var (name, node) in map.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // The separators keep fields from running together: "ab"+"c" and "a"+"bc" hash
            // differently.
            text.Append(name).Append('\0').Append(node?["type"]?.GetValue<string>() ?? "");
            if (node?["all"] is JsonArray all)
                foreach (var member in all) text.Append('\u0001').Append(member?.GetValue<string>() ?? "");
            text.Append('\n');
        }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
