/*
 * Handles startup checks against a local Clash-style API, and fetches sing-box subscription
 * profiles over HTTP. StartupFallback reads the proxy tree and acts only when the Howl group
 * resolves to an openconnect leaf that gives no delay. It then measures other checkable targets in
 * batches of four, switches Howl to the fastest responder and re-measures Howl. StartupReadiness
 * polls a readiness callback under a per-probe cap and an overall deadline. SubscriptionCache
 * counts the locations in a profile. SubscriptionClient downloads profile bodies with a size cap,
 * strict UTF-8 decoding and a local timeout.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Howl.Core;

public static class StartupFallback
{
    /// <summary>
    /// Returns without switching when the profile has no standard Howl selector, the selection is
    /// unsupported, the leaf is not openconnect, or the leaf responds; it throws IOException when
    /// no reserve can be verified.
    /// </summary>
    public static async Task EnsureAsync(ClashApiClient clash, Func<CancellationToken, Task> alive,
        Action<string> stage, CancellationToken ct, Action<string>? diagnostic = null)
    {
        stage("exit-check");
        var proxies = await clash.GetProxiesAsync(ct);
        // Only a Howl entry holding an "all" array counts as the standard selector; any other
        // profile is left untouched.
        if (proxies?["proxies"]?["Howl"]?["all"] is not JsonArray)
        {
            diagnostic?.Invoke("custom-profile=no-standard-selector; fallback-not-applied");
            return;
        }
        var topology = ConnectionCheckList.FromProxies(proxies);
        var leaf = RuntimeSelection.ResolveLeaf(proxies, topology.Selected);
        if (leaf == null) { diagnostic?.Invoke("selection=unsupported; fallback-not-applied"); return; }
        var protocol = proxies?["proxies"]?[leaf]?["type"]?.GetValue<string>() ?? "";
        // A leaf of another protocol exits silently, with no diagnostic.
        if (!protocol.Equals("openconnect", StringComparison.OrdinalIgnoreCase)) return;

        // The guard is captured before any measuring and checked before each batch; a false result
        // means the selection changed, so the loop cancels instead of switching.
        var guard = clash.Reliability?.CaptureGuard();
        // A delay above zero means a response. Each measurement is capped at six seconds, and
        // expiry of that cap yields 0, while cancellation by the caller still propagates.
        async Task<int> Measure(string name)
        {
            await alive(ct);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(TimeSpan.FromSeconds(6));
            int delay;
            try { delay = await clash.MeasureConnectionAsync(name, 1, limit.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { delay = 0; }
            await alive(ct);
            return delay;
        }

        if (await Measure(leaf) > 0) { diagnostic?.Invoke("openconnect=responded"); return; }
        diagnostic?.Invoke("openconnect=no-response; checking-reserves");
        stage("reserve-check");
        // Reserves exclude the current leaf and every openconnect target, since those are assumed
        // to share the failure.
        var candidates = topology.Targets.Where(x => x.Checkable
            && x.Name != leaf
            && !x.Protocol.Contains("openconnect", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Ten candidates give batches of 4, 4 and 2, and each batch is measured concurrently.
        foreach (var batch in candidates.Chunk(4))
        {
            ct.ThrowIfCancellationRequested();
            if (guard?.Invoke() == false) throw new OperationCanceledException("Startup selection changed");
            var delays = await Task.WhenAll(batch.Select(async x => (x.Name, await Measure(x.Name))));
            diagnostic?.Invoke($"batch={batch.Length}; responders={delays.Count(x => x.Item2 > 0)}");
            // Only the fastest responder in a batch is tried, because the body returns or throws
            // on its first pass. For example, delays A=120, B=0 and C=80 select C, and A is never
            // tried.
            foreach (var result in delays.Where(x => x.Item2 > 0).OrderBy(x => x.Item2))
            {
                await clash.SelectIfCurrentAsync("Howl", result.Name, topology.Selected, ct, guard);
                await alive(ct);
                // Measuring the group itself confirms the switched route; a failure here throws
                // rather than falling back to the next responder.
                if (await Measure("Howl") <= 0) throw new IOException(Loc.T("switch_no_response"));
                stage("reserve-verified");
                return;
            }
        }
        // Also reached when the candidate list is empty.
        throw new IOException(Loc.T("switch_no_response"));
    }
}

public static class StartupReadiness
{
    /// <summary>
    /// The default deadline is 12 seconds and the default poll interval 250 ms, with each ready
    /// probe capped at one second; a probe that times out counts as not ready. The overall deadline
    /// becomes StartupTimeoutException, while cancellation by the caller stays an
    /// OperationCanceledException.
    /// </summary>
    public static async Task WaitAsync(Func<CancellationToken, Task> alive,
        Func<CancellationToken, Task<bool>> ready, CancellationToken ct,
        TimeSpan? timeout = null, TimeSpan? interval = null)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout ?? TimeSpan.FromSeconds(12));
        try
        {
            while (true)
            {
                limit.Token.ThrowIfCancellationRequested();
                await alive(limit.Token);
                bool value;
                using (var probe = CancellationTokenSource.CreateLinkedTokenSource(limit.Token))
                {
                    probe.CancelAfter(TimeSpan.FromSeconds(1));
                    try { value = await ready(probe.Token); }
                    catch (OperationCanceledException) when (!limit.IsCancellationRequested) { value = false; }
                    // This re-check stops a probe that finishes just as the deadline expires from
                    // counting as success.
                    limit.Token.ThrowIfCancellationRequested();
                    // Liveness is confirmed once more before success is reported.
                    if (value) { await alive(limit.Token); return; }
                    await Task.Delay(interval ?? TimeSpan.FromMilliseconds(250), limit.Token);
                }
            }
        }
        catch (OperationCanceledException) when (limit.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new StartupTimeoutException(Loc.T("err_clash_timeout"));
        }
    }
}

/// <summary>
/// Подсчёт локаций в профиле sing-box: участники группы «auto», а если её нет — все исходящие
/// и endpoints, кроме служебных.
/// </summary>
public static class SubscriptionCache
{
    /// <summary>
    /// Returns 0 for invalid JSON, a non-object root, a missing outbounds array, or any exception
    /// such as a non-string tag. For example, an "auto" group with 3 members gives 3; with no
    /// "auto" group, outbounds [vless, direct, dns] plus endpoints [wireguard] give 2.
    /// </summary>
    public static int CountLocations(string raw)
    {
        try
        {
            if (JsonNode.Parse(raw) is not JsonObject doc || doc["outbounds"] is not JsonArray outbounds) return 0;
            // The first object tagged "auto" is used whatever its type.
            var selector = outbounds.OfType<JsonObject>().FirstOrDefault(o => o["tag"]?.GetValue<string>() == "auto");
            if (selector?["outbounds"] is JsonArray groupMembers) return groupMembers.Count;
            var endpoints = doc["endpoints"] as JsonArray ?? new JsonArray();
            return outbounds.Concat(endpoints).OfType<JsonObject>().Count(o =>
            {
                var tag = o["tag"]?.GetValue<string>() ?? "";
                var type = o["type"]?.GetValue<string>() ?? "";
                return tag != "Howl" && tag != "auto"
                    && type is not ("selector" or "urltest" or "direct" or "block" or "dns");
            });
        }
        catch { return 0; }
    }
}

public sealed class SubscriptionClient
{
    private readonly HttpClient _http;
    public SubscriptionClient(HttpClient? http = null)
    {
        // Only the default client gets the 30-second timeout; an injected client keeps its own.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Полное тело подписки как есть: sing-box разбирает профиль сам. Ответ читается с пределом
    /// размера, а таймаут считается локально (по умолчанию 30с); вызывающий может передать
    /// короткий timeout для стартовой подгрузки.
    /// </summary>
    public async Task<string> FetchSingBoxAsync(string token, CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        // The subscription URL is requested with Howl's User-Agent, unlike FetchAsync callers that
        // pass null.
        var raw = await FetchAsync(Branding.SubscriptionUrl(token), UserAgent(), ct, timeout);
        // Пустой профиль означает, что активной подписки нет.
        if (SubscriptionProfile.Inspect(raw).Empty) throw new NoActiveSubscriptionException();
        return raw;
    }

    /// <summary>The body at <paramref name="url"/> with the same size, UTF-8 and time limits; a profile
    /// from another provider (<see cref="UniversalImport"/>) is fetched without Howl's User-Agent.</summary>
    internal async Task<string> FetchAsync(string url, string? userAgent, CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The HttpClient's own timeout also cancels without the caller's token, so it too ends up
        // as TimeoutException.
        deadline.CancelAfter(timeout ?? TimeSpan.FromSeconds(30));
        var readCt = deadline.Token;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (userAgent is not null) req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            // ResponseHeadersRead lets the body be streamed and capped here instead of buffered by
            // HttpClient.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, readCt);
            resp.EnsureSuccessStatusCode();
            // Подписка обычно занимает единицы килобайт; локальный лимит держит память ограниченной
            // на бесконечном или подменённом ответе.
            if (resp.Content.Headers.ContentLength > SubscriptionProfile.MaxBytes)
                throw new SubscriptionProfileException();
            await using var stream = await resp.Content.ReadAsStreamAsync(readCt);
            using var body = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, readCt)) > 0)
            {
                // The check runs before writing, so a body of exactly MaxBytes is accepted and one
                // byte more is rejected.
                if (body.Length + read > SubscriptionProfile.MaxBytes)
                    throw new SubscriptionProfileException();
                await body.WriteAsync(buffer.AsMemory(0, read), readCt);
            }
            string raw;
            // The strict decoder throws on invalid bytes, which become
            // SubscriptionProfileException.
            try { raw = new System.Text.UTF8Encoding(false, true).GetString(body.ToArray()); }
            catch (System.Text.DecoderFallbackException) { throw new SubscriptionProfileException(); }
            return raw;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Сработал локальный лимит, а не отмена вызывающего.
            throw new TimeoutException(Loc.T("err_friendly_timeout"));
        }
    }

    private static string UserAgent()
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
        var core = CoreVersion.Detect();
        // A culture such as "ru-RU" becomes "ru_RU"; the sing-box part is omitted when no core
        // version is detected.
        var language = System.Globalization.CultureInfo.CurrentUICulture.Name.Replace('-', '_');
        return core == null
            ? $"{Branding.AppName}/{version} (windows); language {language}"
            : $"{Branding.AppName}/{version} (windows); sing-box {core}; language {language}";
    }
}
