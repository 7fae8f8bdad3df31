/*
 * Captures one connection diagnostic snapshot and can write a sanitized JSON copy of it. RunAsync
 * reads the selected outbound from a proxies JSON tree, takes three delay probes and downloads up
 * to 1 MiB with a 10-second cap. It then reads the selection again to flag whether it changed
 * during the run. ToSafeJson replaces any field that does not match an expected shape with
 * "unknown", a hashed label or null before writing indented JSON.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Howl.Core;

public sealed record DiagnosticReport(
    string AppVersion,
    string CoreVersion,
    string Mode,
    string Location,
    string Protocol,
    bool AutoSelection,
    bool SelectionChanged,
    DateTimeOffset CapturedUtc,
    IReadOnlyList<int> DelaySamplesMs,
    DownloadSample Download,
    DiagnosticEvents Events
) {
    public HealthSnapshot? Health { get; init; }
    public RecoverySnapshot? Recovery { get; init; }

    /// <summary>
    /// A zero sample marks a failed probe, because DelaysAsync stores 0 for those, so only positive
    /// samples count.
    /// </summary>
    public int SuccessfulProbes => DelaySamplesMs.Count(x => x > 0);

    /// <summary>
    /// Averages the two middle positive samples, which are the same index when the count is odd:
    /// [40,55,90] gives 55, and [40,90] gives (40+90)/2 = 65. The long cast keeps the sum from
    /// overflowing.
    /// </summary>
    public int? MedianMs => DelaySamplesMs.Where(x => x > 0).Order().ToArray() is { Length: > 0 } samples
        ? (int)(((long)samples[(samples.Length - 1) / 2] + samples[samples.Length / 2]) / 2)
        : null;

    public int? SpreadMs => SuccessfulProbes < 2 ? null : DelaySamplesMs.Where(x => x > 0).Max() - DelaySamplesMs.Where(x => x > 0).Min();

    public string ToSafeJson()
    {
        // Each field is kept only if it matches a strict pattern. A Location already in "XX /
        // node-XXXXXXXX" form passes unchanged, and anything else is hashed through SafeLocation.
        var safe = this with {
            AppVersion = Regex.IsMatch(AppVersion, @"^\d+\.\d+\.\d+(?:\.\d+)?$") ? AppVersion : "unknown",
            CoreVersion = Regex.IsMatch(CoreVersion, @"^\d+\.\d+\.\d+-lx\.\d+$") ? CoreVersion : "unknown",
            Mode = Mode is "service" or "proxy" ? Mode : "unknown",
            Location = Regex.IsMatch(Location, @"^(?:[A-Z]{2} / )?node-[A-F0-9]{8}$") ? Location : ConnectionDiagnostics.SafeLocation(Location),
            Protocol = ConnectionDiagnostics.SafeProtocol(Protocol),
            Download = Download with { Status = Download.Status is "ok" or "http-error" or "network-error" or "incomplete" or "timeout" ? Download.Status : "unknown" }
        };
        // Health is dropped entirely if any enum holds an undefined value, and its times are
        // clamped to be non-negative, with age capped at 120000 ms. Recovery is round-tripped
        // through its own ToSafeJson.
        safe = safe with {
            Health = Health is { } h && Enum.IsDefined(h.State) && Enum.IsDefined(h.Cause) && Enum.IsDefined(h.Scope)
                ? h with { ObservedAtMs = Math.Max(0, h.ObservedAtMs), AgeMs = Math.Clamp(h.AgeMs, 0, 120_000) }
                : null,
            Recovery = Recovery is null ? null : JsonSerializer.Deserialize<RecoverySnapshot>(Recovery.ToSafeJson())
        };
        return JsonSerializer.Serialize(safe, new JsonSerializerOptions { WriteIndented = true });
    }
}

public sealed record DiagnosticEvents(
    int NetworkChanges,
    int RecoveryEvents,
    int CoreFailures,
    int RecordsInspected,
    DateTimeOffset? FromUtc = null,
    DateTimeOffset? UntilUtc = null)
{
    public static DiagnosticEvents FromLog(string text)
    {
        // Only the last 2000 EVENT lines are considered, and RecordsInspected reports how many
        // were kept.
        var records = text.Split('\n').Where(l => l.Contains(" EVENT [", StringComparison.Ordinal)).TakeLast(2000).ToList();
        var times = new List<DateTimeOffset>();
        foreach (var line in records)
        {
            // Expects a "+HHMM" or "-HHMM" offset in characters 0–4 and the local timestamp at
            // 6–24, rebuilt as "... +03:00" for parsing. Lines that fail to parse still count
            // toward the totals but add no time.
            if (line.Length >= 25 && line[0] is '+' or '-' &&
                DateTimeOffset.TryParseExact(line[6..25] + " " + line[..3] + ":" + line.Substring(3, 2), "yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t))
                times.Add(t.ToUniversalTime());
        }
        int network = records.Count(l => l.Contains("[сеть]", StringComparison.Ordinal));
        int recover = records.Count(l => l.Contains("[сторож]", StringComparison.Ordinal) && (l.Contains("перезапуск", StringComparison.OrdinalIgnoreCase) || l.Contains("почин", StringComparison.OrdinalIgnoreCase)));
        int fail = records.Count(l => l.Contains("упало", StringComparison.OrdinalIgnoreCase) || l.Contains("аварийное завершение", StringComparison.OrdinalIgnoreCase));
        // The range is the earliest and latest parsed times, and it is null when no line parsed.
        return new DiagnosticEvents(network, recover, fail, records.Count, times.Count == 0 ? null : times.Min(), times.Count == 0 ? null : times.Max());
    }
}

public static class ConnectionDiagnostics
{
    public const int DownloadLimit = 1_048_576;

    /// <summary>
    /// When the "Howl" group points at "auto", this follows the auto group's current choice, so Now
    /// names a concrete outbound. Missing nodes give "".
    /// </summary>
    static (string Now, string Protocol, bool Auto) Selection(JsonNode? proxies)
    {
        var px = proxies?["proxies"];
        var now = px?["Howl"]?["now"]?.GetValue<string>() ?? "";
        bool auto = now == "auto";
        if (auto) now = px?["auto"]?["now"]?.GetValue<string>() ?? "";
        return (now, PoolHealth.ProtocolOf(now, px?[now]?["type"]?.GetValue<string>()), auto);
    }

    public static async Task<DiagnosticReport> RunAsync(
        Func<CancellationToken, Task<JsonNode?>> readProxies,
        Func<CancellationToken, Task<long>> measure,
        HttpClient downloadClient,
        Func<DiagnosticEvents> readEvents,
        string appVersion,
        string coreVersion,
        string mode,
        CancellationToken ct)
    {
        var before = Selection(await readProxies(ct));
        // Fails before any probing when no outbound is selected.
        if (string.IsNullOrEmpty(before.Now)) throw new InvalidOperationException("No selected outbound.");
        var delays = await DelaysAsync(measure, ct);
        var download = await DownloadAsync(downloadClient, ct);
        // Comparing this second read with the first sets SelectionChanged if a switch, or a change
        // in auto mode, happened during the probes.
        var after = Selection(await readProxies(ct));
        ct.ThrowIfCancellationRequested();
        return new DiagnosticReport(appVersion, coreVersion, mode, SafeLocation(before.Now), SafeProtocol(before.Protocol),
            before.Auto, before.Now != after.Now || before.Auto != after.Auto, DateTimeOffset.UtcNow, delays, download, readEvents());
    }

    // The selected adapter already names a country/provider; expose only that coarse label and a tag hash.
    public static string SafeLocation(string value)
    {
        // A country is captured only as two capitals preceded solely by non-alphanumerics and
        // followed by whitespace. For example, "-- DE Frankfurt" gives "DE / node-" plus the first
        // 8 hex digits of the SHA-256 of the whole string.
        var country = Regex.Match(value, @"^[^A-Za-z0-9]*([A-Z]{2})\s").Groups[1].Value;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..8];
        return (country.Length == 2 ? country + " / " : "") + "node-" + hash;
    }

    /// <summary>
    /// Unrecognized protocols map to "unknown", so raw names never reach the report.
    /// </summary>
    public static string SafeProtocol(string value) => value.ToLowerInvariant() switch
    {
        "vless" => "VLESS",
        "amneziawg" or "awg" => "AmneziaWG",
        "wireguard" => "WireGuard",
        "shadowtls" or "shadowsocks" or "shadowtls/ss" => "ShadowTLS/SS",
        "hysteria2" => "Hysteria2",
        "openconnect" => "OpenConnect",
        "openvpn" => "OpenVPN",
        "trusttunnel" => "TrustTunnel",
        _ => "unknown"
    };

    public static async Task<DownloadSample> DownloadAsync(HttpClient client, CancellationToken ct = default)
    {
        // Linking the tokens lets either the 10-second cap or the caller's token stop the
        // transfer. The catch filters tell these two apart.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(10));
        var sw = Stopwatch.StartNew();
        long total = 0;
        // Caller cancellation is rethrown, while the internal timeout becomes "timeout" with the
        // bytes read so far. HTTP and IO failures become "network-error".
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, DownloadUri);
            // The Range header asks for exactly DownloadLimit bytes, and the read loop also stops
            // there if the server ignores the range.
            request.Headers.Range = new RangeHeaderValue(0, DownloadLimit - 1);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token);
            if (!response.IsSuccessStatusCode) return new DownloadSample("http-error", 0, sw.ElapsedMilliseconds);
            await using var stream = await response.Content.ReadAsStreamAsync(limit.Token);
            var buffer = new byte[32 * 1024];
            while (total < DownloadLimit)
            {
                var wanted = (int)Math.Min(buffer.Length, DownloadLimit - total);
                int n = await stream.ReadAsync(buffer.AsMemory(0, wanted), limit.Token);
                if (n == 0) break;
                total += n;
            }
            // Only a full 1 MiB counts as "ok". The elapsed time is at least 1 ms, so it is never
            // zero.
            return new DownloadSample(total == DownloadLimit ? "ok" : "incomplete", total, Math.Max(1, sw.ElapsedMilliseconds));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { return new DownloadSample("timeout", total, sw.ElapsedMilliseconds); }
        catch (HttpRequestException) { return new DownloadSample("network-error", total, sw.ElapsedMilliseconds); }
        catch (IOException) { return new DownloadSample("network-error", total, sw.ElapsedMilliseconds); }
    }

    public static async Task<IReadOnlyList<int>> DelaysAsync(Func<CancellationToken, Task<long>> measure, CancellationToken ct)
    {
        var samples = new List<int>();
        // Takes exactly three sequential probes.
        for (int i = 0; i < 3; i++)
        {
            ct.ThrowIfCancellationRequested();
            var delay = await measure(ct);
            // Checking again after the await keeps a probe that finished after cancellation from
            // being recorded.
            ct.ThrowIfCancellationRequested();
            // Non-positive results, or results beyond int range, become 0, which the report's
            // statistics skip as failures.
            samples.Add(delay > 0 && delay <= int.MaxValue ? (int)delay : 0);
        }
        return samples;
    }

    public static readonly Uri DownloadUri = new("https://downloads.example/win/setup.exe");
}
