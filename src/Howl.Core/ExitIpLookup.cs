using System.Net;
using System.Text.Json.Nodes;

namespace Howl.Core;

/// <summary>The address the internet sees this computer at (through the tunnel while connected) and its country.</summary>
public sealed record ExitIp(string Ip, string? Country);

/// <summary>Asks the lookup service (<see cref="Branding.ExitIpUrl"/>) for the exit address; null when it cannot tell.</summary>
public static class ExitIpLookup
{
    /// <summary>
    /// Each lookup gets its own handler, disposed together with the client.
    /// </summary>
    public static Task<ExitIp?> LookupAsync(CancellationToken ct) => LookupAsync(new HttpClientHandler(), ct);

    internal static async Task<ExitIp?> LookupAsync(HttpMessageHandler handler, CancellationToken ct)
    {
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        // Any failure, a malformed or non-string "ip" included, gives null. Only when ct was
        // cancelled does the exception propagate.
        try
        {
            var answer = JsonNode.Parse(await http.GetStringAsync(Branding.ExitIpUrl, ct));
            var ip = answer?["ip"]?.GetValue<string>();
            // The answer counts only if "ip" parses as an address; the country is optional.
            return ip is not null && IPAddress.TryParse(ip, out _) ? new ExitIp(ip, answer?["country"]?.GetValue<string>()) : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }
}
