using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Howl.Core;

/// <summary>
/// Client of the running sing-box core's Clash API (<c>experimental.clash_api</c>, written by
/// <see cref="ConfigBuilder.InjectClashApi"/>): every request carries the connection's secret.
/// With a reliability runtime attached, probes and selections go through it.
/// </summary>
public sealed class ClashApiClient
{
    private const int PreflightTimeoutMs = 5000;
    private readonly HttpClient _http;
    private readonly int _port;
    private readonly string _secret;

    /// <summary>The URLs a delay test fetches through a server.</summary>
    public static IReadOnlyList<string> ProbeUrls { get; } = SystemHttpProbe.Controls.Select(u => u.ToString()).ToArray();

    public ClashApiClient(int port, string secret, string host)
        : this(new HttpClientHandler { UseProxy = false }, port, secret, host) { }

    private ClashApiClient(HttpMessageHandler handler) : this(handler, Branding.LocalClashPort, "", "127.0.0.1") { }

    internal ClashApiClient(HttpMessageHandler handler, int port, string secret, string host)
    {
        _port = port;
        _secret = secret;
        _http = new HttpClient(handler) { BaseAddress = new Uri($"http://{host}:{port}"), Timeout = TimeSpan.FromSeconds(30) };
        // With an empty secret no Authorization header is sent.
        if (secret.Length > 0) _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
    }

    public IClashReliability? Reliability { get; set; }

    public bool Matches(int port, string secret) => _port == port && _secret == secret;

    /// <summary>The API answers.</summary>
    public async Task<bool> IsReadyAsync(CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync("/version", ct);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException) { return false; }
    }

    /// <summary>GET /proxies; the attached runtime observes every answer.</summary>
    public async Task<JsonNode?> GetProxiesAsync(CancellationToken ct)
    {
        using var response = await _http.GetAsync("/proxies", ct);
        response.EnsureSuccessStatusCode();
        var document = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        if (document is not null) Reliability?.ObserveProxies(document);
        return document;
    }

    /// <summary>
    /// Selects <paramref name="name"/> in <paramref name="group"/> only after it answered a delay test, then reads back
    /// that the group now selects it. Abandoned (cancelled) as soon as <paramref name="stillCurrent"/> turns false.
    /// </summary>
    public async Task SelectCheckedAsync(string group, string name, CancellationToken ct, Func<bool> stillCurrent,
        Func<bool>? originalGuard = null, bool manual = false)
    {
        // The selection is read before the probe, so the switch is refused if anything moved the
        // group while the probe ran.
        var expected = await NowAsync(group, ct) ?? "";
        var delay = Reliability is { } probe ? await probe.ProbeAsync(name, 0, ct) : await MeasureAsync(name, PreflightTimeoutMs, ct);
        // A delay of 0 means no answer in time.
        if (delay <= 0) throw new IOException(Loc.T("switch_no_response"));
        EnsureCurrent(stillCurrent);
        if (Reliability is { } reliability) await reliability.SelectAsync(group, name, manual, expected, ct, originalGuard);
        else await PutAsync(group, name, ct);
        // The read-back catches a core that accepted the PUT but selects something else.
        EnsureCurrent(stillCurrent);
        if (await NowAsync(group, ct) != name) throw new IOException(Loc.T("switch_unavailable"));
    }

    /// <summary>Selects <paramref name="name"/> only while <paramref name="group"/> still selects <paramref name="expected"/>.</summary>
    public async Task SelectIfCurrentAsync(string group, string name, string expected, CancellationToken ct, Func<bool>? guard)
    {
        if (Reliability is { } reliability)
        {
            await reliability.SelectAsync(group, name, false, expected, ct, guard);
            return;
        }
        // A stale guard cancels without sending a request.
        if (guard?.Invoke() == false) throw new OperationCanceledException();
        await PutIfCurrentAsync(group, name, expected, ct);
    }

    /// <summary>The PUT itself while <paramref name="group"/> still selects <paramref name="expected"/>, without the attached
    /// runtime (it is the runtime's own path); false when the group moved on.</summary>
    internal async Task<bool> PutIfCurrentAsync(string group, string name, string expected, CancellationToken ct)
    {
        // Returns false without sending a PUT when the group no longer selects expected.
        if (await NowAsync(group, ct) != expected) return false;
        await PutAsync(group, name, ct);
        return true;
    }

    /// <summary>Upload and download totals of the running core; null when unavailable.</summary>
    public async Task<(long Up, long Down)?> GetTrafficTotalsAsync(CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync("/connections", ct);
            if (!response.IsSuccessStatusCode) return null;
            var document = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
            // Either total missing or not a value gives null.
            if (document?["uploadTotal"] is not JsonValue up || document["downloadTotal"] is not JsonValue down) return null;
            return (up.GetValue<long>(), down.GetValue<long>());
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    public Task<long> MeasureAsync(string name, int timeoutMs, CancellationToken ct) =>
        GetDelayAsync(name, ProbeUrls[0], timeoutMs, ct);

    /// <summary>GET /proxies/{name}/delay: milliseconds, 0 when the server gave no answer in time.</summary>
    public async Task<long> GetDelayAsync(string name, string url, int timeoutMs, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Our deadline runs one second past the timeout passed to the core, so the core can report
        // its own timeout first. A 5000 ms test is abandoned here at 6000 ms.
        deadline.CancelAfter(timeoutMs + 1000);
        try
        {
            using var response = await _http.GetAsync(
                $"/proxies/{Uri.EscapeDataString(name)}/delay?url={Uri.EscapeDataString(url)}&timeout={timeoutMs}", deadline.Token);
            if (!response.IsSuccessStatusCode) return 0;
            return JsonNode.Parse(await response.Content.ReadAsStringAsync(deadline.Token))?["delay"]?.GetValue<long>() ?? 0;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return 0; }
        catch (HttpRequestException) { return 0; }
    }

    /// <summary>One connection check (attempt 1 first, 2 the retry), through the attached runtime when there is one.</summary>
    public async Task<int> MeasureConnectionAsync(string name, int attempt, CancellationToken ct) =>
        Reliability is { } reliability
            ? await reliability.ProbeAsync(name, attempt, ct)
            : (int)await MeasureAsync(name, PreflightTimeoutMs, ct);

    private async Task<string?> NowAsync(string group, CancellationToken ct) =>
        (await GetProxiesAsync(ct))?["proxies"]?[group]?["now"]?.GetValue<string>();

    private async Task PutAsync(string group, string name, CancellationToken ct)
    {
        var body = new JsonObject { ["name"] = name }.ToJsonString();
        using var response = await _http.PutAsync($"/proxies/{Uri.EscapeDataString(group)}",
            new StringContent(body, Encoding.UTF8, "application/json"), ct);
        response.EnsureSuccessStatusCode();
    }

    private static void EnsureCurrent(Func<bool> stillCurrent)
    {
        if (!stillCurrent()) throw new OperationCanceledException();
    }
}
