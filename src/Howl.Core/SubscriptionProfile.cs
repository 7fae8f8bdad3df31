using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Howl.Core;

public sealed class SubscriptionProfileException : InvalidOperationException
{
    public SubscriptionProfileException()
        : base(Loc.T("sub_invalid_response"))
    {
    }
}

public sealed class NoActiveSubscriptionException : InvalidOperationException
{
    public NoActiveSubscriptionException()
        : base(Loc.T("sub_empty_confirmed"))
    {
    }
}

public sealed class SubscriptionChangedException : InvalidOperationException
{
    public SubscriptionChangedException()
        : base(Loc.T("sub_request_changed"))
    {
    }
}

/// <summary>
/// A confirmed empty profile is mutually exclusive with every proxy node and
/// contains only the selector's native direct endpoint.
/// </summary>
public static class SubscriptionProfile
{
    public const int MaxBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Returns (false, locations) when the "Howl" selector reaches a real proxy, and (true, 0) only
    /// for the exact empty shape. Every other input throws SubscriptionProfileException.
    /// </summary>
    public static Result Inspect(string raw)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(raw) || Encoding.UTF8.GetByteCount(raw) > MaxBytes)
                throw new FormatException();

            // MaxDepth 64 also bounds the recursion in UniqueProperties.
            using var document = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 64 });
            // Duplicate property names are rejected, so each key has exactly one value.
            UniqueProperties(document.RootElement);
            var root = JsonNode.Parse(raw) as JsonObject ?? throw new FormatException();
            if (root["outbounds"] is not JsonArray outbounds || outbounds.Count <= 0)
                throw new FormatException();
            if (root["endpoints"] is not null and not JsonArray)
                throw new FormatException();

            // Tags are unique and case-sensitive across outbounds and endpoints combined. Each tag
            // is at most 512 characters, with at most 1024 entries; the 1025th fails.
            var all = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            foreach (var node in outbounds.Concat((root["endpoints"] as JsonArray) ?? []))
            {
                if (node is not JsonObject entry)
                    throw new FormatException();
                var tag = entry["tag"]?.GetValue<string>();
                var type = entry["type"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(tag) || tag.Length > 512 ||
                    string.IsNullOrWhiteSpace(type) || !all.TryAdd(tag, entry) || all.Count > 1024)
                {
                    throw new FormatException();
                }
            }

            var edges = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var (tag, entry) in all)
            {
                var refs = new List<string>();
                var type = entry["type"]!.GetValue<string>();
                // A group must list members, and its default, if set, must be one of them.
                if (type is "selector" or "urltest")
                {
                    if (entry["outbounds"] is not JsonArray members || members.Count <= 0)
                        throw new FormatException();
                    // A null or non-string member throws here and ends up as a profile error.
                    foreach (var member in members) refs.Add(member!.GetValue<string>());
                    if (entry["default"] is { } defaultNode && !refs.Contains(defaultNode.GetValue<string>()))
                        throw new FormatException();
                }
                if (entry["detour"] is { } detour)
                    refs.Add(detour.GetValue<string>());
                // Every reference must resolve, so the later edges[...] and all[...] lookups
                // cannot miss.
                if (refs.Any(r => !all.ContainsKey(r)))
                    throw new FormatException();
                edges[tag] = refs;
            }

            // Depth-first cycle check over group members and detours; for example, A → B → A is
            // rejected.
            var visiting = new HashSet<string>();
            var visited = new HashSet<string>();
            void VisitCycle(string tag)
            {
                if (visited.Contains(tag)) return;
                if (!visiting.Add(tag)) throw new FormatException();
                foreach (var next in edges[tag]) VisitCycle(next);
                visiting.Remove(tag);
                visited.Add(tag);
            }
            foreach (var tag in all.Keys) VisitCycle(tag);

            // The "Howl" selector is required even in an empty profile.
            if (!all.TryGetValue("Howl", out var selector) ||
                selector["type"]?.GetValue<string>() != "selector")
            {
                throw new FormatException();
            }
            var reachable = new HashSet<string>();
            void VisitReachable(string tag)
            {
                if (!reachable.Add(tag)) return;
                foreach (var next in edges[tag]) VisitReachable(next);
            }
            VisitReachable("Howl");
            // Any reachable entry that is not a selector, urltest, direct, block or dns counts as
            // a real proxy.
            if (reachable.Count(t =>
                all[t]["type"]!.GetValue<string>() is not ("selector" or "urltest" or "direct" or "block" or "dns")) > 0)
            {
                // Reported as at least 1 location even when the count yields 0.
                return new Result(false, Math.Max(1, SubscriptionCache.CountLocations(raw)));
            }

            var proxyTargets = edges["Howl"];
            // Empty means exactly two entries, "Howl" whose only member and default are "direct"
            // and a direct-type "direct", plus route.final "Howl", at least one inbound and DNS
            // server, and no endpoints.
            var empty = all.Count == 2 && proxyTargets.Count == 1 && proxyTargets[0] == "direct" &&
                        all["direct"]["type"]?.GetValue<string>() == "direct" &&
                        selector["default"]?.GetValue<string>() == "direct" &&
                        root["route"]?["final"]?.GetValue<string>() == "Howl" &&
                        root["inbounds"] is JsonArray localInbounds && localInbounds.Count > 0 &&
                        root["dns"]?["servers"] is JsonArray dnsServers &&
                        dnsServers.Count > 0 &&
                        ((root["endpoints"] as JsonArray)?.Count is null or 0);
            if (!empty) throw new FormatException();
            return new Result(true, 0);
        }
        catch (Exception ex) when (ex is not SubscriptionProfileException)
        {
            throw new SubscriptionProfileException();
        }
    }

    /// <summary>
    /// Property names are compared ordinally at every nesting level.
    /// </summary>
    private static void UniqueProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new FormatException();
                UniqueProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray()) UniqueProperties(child);
        }
    }

    public sealed record Result(bool Empty, int Locations);
}

public sealed record SubscriptionFetchResult(
    string Raw,
    bool UsedFallback,
    SubscriptionFallbackReason Reason);

public sealed partial class SubscriptionSession
{
    private readonly string _directory;
    private readonly Func<string?> _token;
    private readonly SubscriptionClient _client;
    private readonly Func<string, CancellationToken, Task> _verify;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _previewSync = new();
    private long _generation;
    private long _previewGeneration;
    private (string TokenHash, string RawHash)? _preview;
    private string? _confirmedEmpty;
    public bool UsedFallback { get; private set; }

    public SubscriptionSession(
        string directory,
        Func<string?> token,
        SubscriptionClient client,
        Func<string, CancellationToken, Task> verify)
    {
        _directory = directory;
        _token = token;
        _client = client;
        _verify = verify;
    }

    public SubscriptionStateInfo Info => SubscriptionState.Info(_directory, _token());
    /// <summary>
    /// Unavailable when this token was confirmed empty in memory or the stored state has EmptyAt.
    /// </summary>
    public bool Unavailable =>
        _token() is { } token && _confirmedEmpty == SubscriptionState.Hash(token) || Info.Empty;

    public void TokenChanged()
    {
        // Bumping the generation makes an in-flight fetch fail EnsureCurrent instead of recording
        // its result.
        Interlocked.Increment(ref _generation);
        _confirmedEmpty = null;
    }

    private void EnsureCurrent(string token, long generation, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_token() != token || Volatile.Read(ref _generation) != generation)
            throw new SubscriptionChangedException();
    }

    public async Task<string> FetchAsync(bool allowFallback, CancellationToken ct = default) =>
        (await FetchResultAsync(allowFallback, ct)).Raw;

    /// <summary>
    /// Fetch and prove a network candidate without writing it. The progress UI
    /// displays a preview; Apply later commits this exact body. A superseded
    /// preview never records the candidate body.
    /// </summary>
    public async Task<string> PreviewAsync(string token, CancellationToken ct = default)
    {
        long generation;
        lock (_previewSync)
        {
            generation = _previewGeneration + 1;
            _previewGeneration = generation;
            // Invalidate the previous authenticated preview as soon as a new
            // refresh begins. Leaving the old pair here leaves its confirmation
            // window open during the new fetch and lets Apply replay it.
            _preview = null;
        }

        var network = await _client.FetchSingBoxAsync(token, ct);
        await _verify(network, ct);
        ct.ThrowIfCancellationRequested();
        lock (_previewSync)
        {
            // A newer preview started meanwhile, so this older body is not kept.
            if (generation != _previewGeneration)
                throw new SubscriptionChangedException();
            // Only hashes are kept, and they are enough to match the exact body later.
            _preview = (SubscriptionState.Hash(token), SubscriptionState.Hash(network));
            return network;
        }
    }

    /// <summary>
    /// Record a network body whose mechanical, DNS, and real-proxy checks have
    /// already passed, but do not yet make it the durable cache.
    /// </summary>
    public void PrepareAdoption(string token, string raw)
    {
        lock (_previewSync)
        {
            // Only the latest preview's exact token and body are accepted, and only once, since
            // the pair is cleared after use.
            var matches = _preview is { } preview &&
                preview.TokenHash == SubscriptionState.Hash(token) &&
                preview.RawHash == SubscriptionState.Hash(raw);
            if (!matches) throw new SubscriptionProfileException();
            SubscriptionState.Receive(_directory, token, raw);
            _preview = null;
        }
    }

    /// <summary>
    /// Record that Howl's runtime is currently using the supplied profile.
    /// Unlike a cold start's warm acceptance, this deliberate action is the
    /// user's confirmation that existing connections should disconnect.
    /// </summary>
    public void MarkApplied(string raw, string expectedToken, bool appliedNow = true)
    {
        // Skipped silently when the token changed or the subscription is unavailable.
        if (_token() == expectedToken && !Unavailable)
            SubscriptionState.Applied(_directory, expectedToken, raw, appliedNow);
    }

    /// <summary>
    /// Confirmation after a candidate has passed validation and adoption
    /// succeeded. The file is written only when this token still owns the exact
    /// body that is running.
    /// </summary>
    public void ConfirmEquivalent(string raw)
    {
        // appliedNow false keeps the earlier AppliedAt while recording the body.
        if (SubscriptionState.Owns(_directory, _token(), raw, false)) MarkApplied(raw, _token()!, false);
    }

    /// <summary>
    /// Board Apply path. A preview copied to the working directory may
    /// authorize that exact copied body; an arbitrary raw profile by itself
    /// cannot become active merely because it was supplied by the caller.
    /// </summary>
    public void EnsureForApply(string raw, bool workingBackup = false)
    {
        if (Unavailable) throw new NoActiveSubscriptionException();
        if (!SubscriptionState.Owns(_directory, _token(), raw, workingBackup))
            throw new SubscriptionChangedException();
    }

    /// <summary>
    /// Return the profile body that owns an acknowledged Apply, or null for
    /// a confirmed empty result. A changed token cannot borrow its predecessor.
    /// </summary>
    public string? ForApply() => Unavailable
        ? null
        : SubscriptionState.ForApply(_directory, _token());
}
