/*
 * Stands in for the HTTP endpoint of a running core. It answers proxy listing, group selection by
 * PUT, delay tests, traffic totals and version from mutable dictionaries that tests edit directly
 * between calls. Every request is checked against the current Secret before routing by method and
 * path. Group selections made through PUT are written back into Groups, so later listings and
 * delay tests see them.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Howl.Core.Tests;

/// <summary>Serves the Clash API of a running core from the test: groups with their selection, servers with the delay
/// each answers (0 = silent), traffic totals, and the secret every request must carry.</summary>
sealed class FakeClash : HttpMessageHandler
{
    /// <summary>
    /// Keyed by server name. A delay of 0, like a name missing from the map, makes that server time
    /// out.
    /// </summary>
    public readonly Dictionary<string, int> Delays = new(StringComparer.Ordinal);
    public readonly Dictionary<string, (string Type, string Now, string[] All)> Groups = new(StringComparer.Ordinal);
    /// <summary>
    /// Records the name sent in every selection PUT, in order.
    /// </summary>
    public readonly List<string> Puts = [];
    /// <summary>
    /// Records the leaf server each delay test reached after the group chain was resolved.
    /// </summary>
    public readonly List<string> Measured = [];
    /// <summary>
    /// Optional per-server types. Servers without an entry are listed as VLESS.
    /// </summary>
    public readonly Dictionary<string, string> Types = new(StringComparer.Ordinal);
    /// <summary>
    /// Read on every request. Clients keep the value they were created with, so changing it
    /// afterwards makes their calls unauthorized.
    /// </summary>
    public string Secret = "s3cret";

    public FakeClash(params (string Name, int Delay)[] servers)
    {
        foreach (var (name, delay) in servers) Delays[name] = delay;
        var names = servers.Select(s => s.Name).ToArray();
        // Both groups start on the first server, so the constructor needs at least one.
        Groups["auto"] = ("URLTest", names[0], names);
        Groups["Howl"] = ("Selector", names[0], ["auto", .. names]);
    }

    /// <summary>
    /// The handler ignores host and port and routes only on method and path.
    /// </summary>
    public ClashApiClient Client() => new(this, 39281, Secret, "127.0.0.1");

    public string Now => Groups["Howl"].Now;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (request.Headers.Authorization?.ToString() != "Bearer " + Secret) return new(HttpStatusCode.Unauthorized);
        // The path is unescaped so that group names with encoded characters match the dictionary
        // keys.
        var path = Uri.UnescapeDataString(request.RequestUri!.AbsolutePath);
        if (request.Method == HttpMethod.Put && path.StartsWith("/proxies/"))
        {
            var group = path["/proxies/".Length..];
            var name = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!["name"]!.GetValue<string>();
            Puts.Add(name);
            // The PUT changes the group's Now, so Now and later proxy listings reflect the
            // selection.
            Groups[group] = Groups[group] with { Now = name };
            return new(HttpStatusCode.NoContent);
        }
        if (path == "/proxies") return Json(Proxies());
        if (path == "/connections") return Json(new JsonObject { ["uploadTotal"] = 10, ["downloadTotal"] = 20 });
        if (path == "/version") return Json(new JsonObject { ["version"] = "sing-box" });
        if (path.StartsWith("/proxies/") && path.EndsWith("/delay"))
        {
            // The name sits between "/proxies/" and "/delay" and may be a group.
            var name = path["/proxies/".Length..^"/delay".Length];
            while (Groups.TryGetValue(name, out var g)) name = g.Now;
            Measured.Add(name);
            // A positive delay answers with it. Otherwise the fake replies 504 with a timeout
            // message, the way a silent server looks.
            return Delays.GetValueOrDefault(name) > 0
                ? Json(new JsonObject { ["delay"] = Delays[name] })
                : Json(new JsonObject { ["message"] = "timeout" }, HttpStatusCode.GatewayTimeout);
        }
        return new(HttpStatusCode.NotFound);
    }

    JsonObject Proxies()
    {
        var map = new JsonObject();
        foreach (var name in Delays.Keys) map[name] = new JsonObject { ["type"] = Types.GetValueOrDefault(name, "VLESS"), ["history"] = new JsonArray() };
        // Groups are written after servers, so a group sharing a server's name replaces that
        // entry.
        foreach (var (name, g) in Groups)
            map[name] = new JsonObject { ["type"] = g.Type, ["now"] = g.Now, ["all"] = new JsonArray(g.All.Select(a => (JsonNode)a).ToArray()) };
        return new JsonObject { ["proxies"] = map };
    }

    static HttpResponseMessage Json(JsonNode body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body.ToJsonString()) };
}
