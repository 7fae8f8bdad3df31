using System.Text.Json.Nodes;

namespace Howl.Core;

/// <summary>
/// The reliability runtime of a portable connection (no service): what the service does behind
/// <see cref="ServiceReliabilityClient"/>, done here against the core's Clash API. Probes and selections of the attached
/// client go through it. When a health check finds the selected server silent while the system path works, it moves
/// to a responding reserve (a temporary fallback) and returns to the preferred server once that answers steadily again.
/// </summary>
public sealed partial class RuntimeSelection : IClashReliability
{
    private const string Group = Branding.SelectorTag;
    private readonly object _gate = new();
    private readonly ClashApiClient _clash;
    private readonly SelectionPreferences _preferences;
    private readonly SystemHttpProbe _systemProbe;
    private readonly Func<long> _clock;
    private readonly RuntimeIntentGuard _intent = new();
    private readonly PreferredReturnPolicy _return = new();
    private readonly NodeCarousel _reserves;
    private string _config = "{}";
    private string? _profileId, _fingerprint;
    private SelectionPreference? _seed;
    private HealthSnapshot? _health;
    private RecoveryTicket _ticket;
    private bool _fallback;

    public RuntimeSelection(ClashApiClient clash, SelectionPreferences? preferences = null,
        SystemHttpProbe? systemProbe = null, Func<long>? clock = null)
    {
        _clash = clash;
        _preferences = preferences ?? SelectionPreferenceFile.Open(HowlPaths.UserDataDir);
        _systemProbe = systemProbe ?? new SystemHttpProbe();
        // TickCount64 counts milliseconds and does not jump when the wall clock is changed.
        _clock = clock ?? (static () => Environment.TickCount64);
        Diagnostics = new RecoveryDiagnostics(_clock);
        _reserves = new NodeCarousel(clash, () => NodeSites.FromConfig(_config));
        // Attaching here routes the client's probes and selections through this runtime from now
        // on.
        clash.Reliability = this;
    }

    public string Session => _intent.Current.Session;
    public bool TemporaryFallback { get { lock (_gate) return _fallback; } }
    public RecoveryDiagnostics Diagnostics { get; }
    public HealthSnapshot? Health { get { lock (_gate) return _health; } }

    /// <summary>A core started with <paramref name="runningConfig"/>; <paramref name="continuation"/> keeps the session
    /// (the same core reloaded).</summary>
    public void Start(string runningConfig, bool continuation)
    {
        _intent.Start(continuation);
        lock (_gate)
        {
            _config = runningConfig;
            _return.Reset();
            // A reload keeps the fallback state, health and diagnostics session. Return
            // observations are reset either way.
            if (!continuation) { _fallback = false; _health = null; Diagnostics.BeginSession(); }
        }
        Diagnostics.RecordLifecycle(LifecyclePhase.CoreRunning,
            continuation ? LifecycleCause.PlannedReload : LifecycleCause.UserStart);
    }

    public void Stop()
    {
        _intent.Stop();
        lock (_gate) { _fallback = false; _health = null; }
        Diagnostics.RecordLifecycle(LifecyclePhase.Off, LifecycleCause.UserStop);
    }

    /// <summary>Evidence and selections of the old network no longer count.</summary>
    public void NetworkChanged()
    {
        _intent.NetworkChanged();
        lock (_gate) _health = null;
    }

    /// <summary>The saved choice of the profile; ignored when a manual selection came after
    /// <paramref name="expectedManualRevision"/>.</summary>
    public void SeedPreference(string profileId, string target, long revision, long? expectedManualRevision)
    {
        // The seed is dropped when a manual selection happened after the revision the caller
        // expected.
        if (expectedManualRevision is { } expected && expected != _intent.Current.Manual) return;
        lock (_gate) { _profileId = profileId; _seed = new SelectionPreference(target, revision); }
    }

    /// <summary>Back to the preferred server after a fallback, once it and the current one have answered steadily
    /// (<see cref="PreferredReturnPolicy"/>); the name returned to, or null.</summary>
    public async Task<string?> TryRestoreAsync(CancellationToken ct)
    {
        var intent = _intent.Current;
        var guard = CaptureGuard();
        string? profileId;
        // Restoring applies only while a fallback is active.
        lock (_gate) profileId = _fallback ? _profileId : null;
        if (profileId is null || Preferred(profileId) is not { } preferred) return null;
        var proxies = await _clash.GetProxiesAsync(ct);
        var now = proxies?["proxies"]?[Group]?["now"]?.GetValue<string>() ?? "";
        // The leaf is resolved from the group itself, following nested selectors to the server
        // actually in use.
        var current = ResolveLeaf(proxies, Group) ?? now;
        // Both servers are probed concurrently and stamped with one clock reading, so the policy
        // sees them as simultaneous.
        var delays = await Task.WhenAll(ProbeAsync(current, 0, ct), ProbeAsync(preferred.Target, 0, ct));
        var at = _clock();
        PreferredReturnView view;
        lock (_gate)
            view = _return.Observe(new PreferredReturnContext("portable", intent.Session, profileId, Group, intent.Config,
                    intent.Network, intent.Manual, preferred.Revision, preferred.Target, IsCurrent: guard()),
                new PreferredReturnObservation(Finding(delays[0]), at, Finding(delays[1]), at), at);
        if (view.Decision != PreferredReturnDecision.Eligible) return null;
        // Passing the selection read above as expected refuses the return if the group moved
        // during the probes.
        await SelectAsync(Group, preferred.Target, false, now, ct, guard);
        return preferred.Target;
    }

    /// <summary>Asks the selected server and the system path, classifies the answer (<see cref="ConnectionHealth"/>)
    /// and, when only the selected server failed, moves to a responding reserve.</summary>
    public async Task<HealthSnapshot> CheckHealthAsync(CancellationToken ct)
    {
        var intent = _intent.Current;
        JsonNode? proxies = null;
        try { proxies = await _clash.GetProxiesAsync(ct); }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }
        var leaf = ResolveLeaf(proxies, Group);
        // The system probe is started before the selected-server probe so both run at the same
        // time.
        var systemRun = _systemProbe.RunAsync(ct);
        // No proxies map counts as failure. A selection that ends at direct/block or an unknown
        // name is Unknown, not failure.
        var selected = proxies is null ? HealthFinding.Failure
            : leaf is null ? HealthFinding.Unknown
            : await ProbeAsync(leaf, 1, ct) > 0 ? HealthFinding.Success : HealthFinding.Failure;
        var system = await systemRun;
        var health = ConnectionHealth.Classify(new HealthEvidence(selected, system.Dns, system.Https,
            VpnTarget: proxies is null || leaf is not null, SystemCause: system.Cause), _clock());
        // A result from a superseded start, stop or network change is returned but neither stored
        // nor acted on.
        if (!_intent.IsCurrent(intent)) return health;
        lock (_gate) _health = health;
        if (selected == HealthFinding.Success) Diagnostics.SelectedRequestSucceeded(_ticket, true);
        if (selected != HealthFinding.Failure) return health;
        Diagnostics.Detected(_ticket = Diagnostics.ObserveFailure());
        var kind = ConnectivityEvidenceSummary.Classify(selected, system);
        // The runtime moves to a reserve only when the selected server failed and the system
        // path's evidence points at that server.
        if (proxies is null || kind != ConnectivityEvidenceKind.SelectedChecksFailed) return health;
        AppEventLog.Log("надёжность", ConnectivityEvidenceSummary.Describe(kind));
        try
        {
            if (Diagnostics.Attempted(_ticket) && await _reserves.SwitchAwayAsync(ct)) Diagnostics.ReserveAcknowledged(_ticket);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
        return health;
    }

    /// <summary>A delay test through the core (attempt 0 a plain probe, 1 the first, 2 the retry with a longer wait).</summary>
    public async Task<int> ProbeAsync(string name, int attempt, CancellationToken ct)
    {
        var limit = attempt switch
        {
            0 or 1 => ConnectionProbe.FirstAttemptDeadline,
            2 => ConnectionProbe.RetryAttemptDeadline,
            _ => throw new ArgumentOutOfRangeException(nameof(attempt))
        };
        // GetDelayAsync adds one second to its own deadline, so subtracting it here keeps the
        // whole wait within limit. A 5 s limit gives the core 4000 ms and stops waiting at 5000
        // ms.
        return (int)await _clash.MeasureAsync(name, (int)limit.TotalMilliseconds - 1000, ct);
    }

    /// <summary>Selects <paramref name="name"/> while <paramref name="group"/> still selects <paramref name="expected"/>.
    /// A manual choice ends a fallback; an automatic one away from the preferred server is a fallback.</summary>
    public async Task SelectAsync(string group, string name, bool manual, string expected, CancellationToken ct,
        Func<bool>? originalGuard = null)
    {
        // The guard is checked before the manual choice is recorded, so a stale request leaves no
        // trace.
        if (originalGuard is not null && !originalGuard()) throw new OperationCanceledException();
        if (manual) _intent.Manual();
        if (!await _clash.PutIfCurrentAsync(group, name, expected, ct)) throw new IOException(Loc.T("switch_unavailable"));
        // Only the Howl group bears on fallback state.
        if (group != Group) return;
        string? profileId;
        lock (_gate) profileId = _profileId;
        var preferred = profileId is null ? null : Preferred(profileId);
        lock (_gate)
        {
            // With no preferred server, no selection counts as a fallback.
            _fallback = !manual && preferred is not null && preferred.Target != name;
            _return.Reset();
        }
    }

    public Func<bool> CaptureGuard()
    {
        var intent = _intent.Current;
        return () => _intent.IsCurrent(intent);
    }

    /// <summary>A changed selection topology (another set of servers) makes the health evidence and the return
    /// observations stale.</summary>
    public void ObserveProxies(JsonNode document)
    {
        var fingerprint = Fingerprint(document);
        lock (_gate)
        {
            // The first fingerprint is only recorded. Only a later change clears health and return
            // observations.
            if (_fingerprint is not null && fingerprint != _fingerprint) { _health = null; _return.Reset(); }
            _fingerprint = fingerprint;
        }
    }

    /// <summary>The saved manual choice of the profile, else the seeded one.</summary>
    private SelectionPreference? Preferred(string profileId)
    {
        var saved = _preferences.Read(profileId, Group).Preference;
        // A saved preference wins over the seed.
        lock (_gate) return saved ?? _seed;
    }

    private static PreferredReturnFinding Finding(int delay) =>
        delay > 0 ? PreferredReturnFinding.Success : PreferredReturnFinding.Failed;
}
