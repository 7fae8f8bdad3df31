namespace Howl.Core;

public sealed record HealthContext(
    /// <summary>Helper session that produced the state.</summary>
    string Owner,
    /// <summary>Control session that owns the helper.</summary>
    string Session,
    /// <summary>Effective profile identifier.</summary>
    string ProfileId,
    /// <summary>Effective profile semantic revision.</summary>
    long ConfigGeneration,
    /// <summary>Windows network status revision.</summary>
    long NetworkGeneration,
    /// <summary>Group selector selected by Clash.</summary>
    string Selector,
    /// <summary>Effective selected node.</summary>
    string Selected,
    /// <summary>Verified independent-exit leaf.</summary>
    string EffectiveLeaf,
    /// <summary>Manual-selector write revision.</summary>
    long ManualRevision);

public sealed record HealthEvidence(
    /// <summary>Selected Clash exit finding.</summary>
    HealthFinding SelectedExit = HealthFinding.Unknown,
    /// <summary>Independent system DNS finding.</summary>
    HealthFinding SystemDns = HealthFinding.Unknown,
    /// <summary>Independent system HTTP finding.</summary>
    HealthFinding SystemHttp = HealthFinding.Unknown,
    /// <summary>Whether connected Windows also exposes usable network info.</summary>
    bool? NetworkAvailable = null,
    /// <summary>Whether previously observed traffic is no longer current.</summary>
    bool OldTraffic = false,
    /// <summary>Whether the active desired selector and leaf are independent.</summary>
    bool VpnTarget = true,
    /// <summary>Whether the merged profile owner is not startable.</summary>
    bool ProfileInvalid = false,
    /// <summary>Shared system cause when the system path failed.</summary>
    HealthCause SystemCause = HealthCause.None);

/// <summary>
/// Classify never sets AgeMs, so its snapshots carry 0.
/// </summary>
public sealed record HealthSnapshot(
    HealthState State,
    HealthCause Cause = HealthCause.None,
    HealthScope Scope = HealthScope.None,
    long ObservedAtMs = 0,
    long AgeMs = 0,
    bool Fresh = false);

public static class ConnectionHealth
{
    /// <summary>Classifies current system evidence.</summary>
    /// <param name="evidence">Normalized evidence.</param>
    /// <param name="observedAtMs">Observation monotonic time.</param>
    public static HealthSnapshot Classify(HealthEvidence evidence, long observedAtMs = 0)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The profile and exit-target checks outrank all evidence and return without observedAtMs
        // or Fresh.
        if (evidence.ProfileInvalid) return new(HealthState.ProfileProblem, HealthCause.ProfileInvalid);
        if (!evidence.VpnTarget) return new(HealthState.Unverified, HealthCause.UnsupportedExit);
        // Fresh when any probe produced a finding or old traffic was seen.
        var fresh = evidence.SelectedExit != HealthFinding.Unknown
            || evidence.SystemDns != HealthFinding.Unknown
            || evidence.SystemHttp != HealthFinding.Unknown
            || evidence.NetworkAvailable.HasValue
            || evidence.OldTraffic;
        // A DNS failure names the cause first. Only the three listed system causes pass through;
        // any other, None included, becomes HttpsRequestFailed.
        var systemCause = evidence.SystemDns == HealthFinding.Failure
            ? HealthCause.SystemNameResolution
            : evidence.SystemCause is HealthCause.ProxyAddress or HealthCause.TlsHandshakeFailed
                or HealthCause.SystemFirewall
                ? evidence.SystemCause
                : HealthCause.HttpsRequestFailed;
        var systemFailed = evidence.SystemDns == HealthFinding.Failure || evidence.SystemHttp == HealthFinding.Failure;
        // A working selected exit wins even when NetworkAvailable is false; system failures only
        // lower it to Partial.
        if (evidence.SelectedExit == HealthFinding.Success)
            return systemFailed
                ? new(HealthState.Partial, systemCause, HealthScope.SelectedExitResponse, observedAtMs, Fresh: fresh)
                : new(HealthState.Available, HealthCause.None, HealthScope.SelectedExitResponse, observedAtMs, Fresh: fresh);
        // Null means unknown, not offline.
        if (evidence.NetworkAvailable == false)
            return new(HealthState.NoNetwork, HealthCause.NoNetwork, HealthScope.None, observedAtMs, Fresh: fresh);
        if (evidence.SelectedExit == HealthFinding.Failure)
            return new(evidence.OldTraffic ? HealthState.StaleTraffic : HealthState.CurrentTrafficIssue,
                HealthCause.SelectedRequestsFailed, HealthScope.None, observedAtMs, Fresh: fresh);
        // Checked after a selected-exit failure, so a real failure outranks an unavailable probe.
        if (evidence.SelectedExit == HealthFinding.Unavailable || evidence.SystemDns == HealthFinding.Unavailable || evidence.SystemHttp == HealthFinding.Unavailable)
            return new(HealthState.CheckUnavailable, HealthCause.ProbeUnavailable, HealthScope.None, observedAtMs, Fresh: fresh);
        if (systemFailed)
            return new(evidence.OldTraffic ? HealthState.StaleTraffic : HealthState.CurrentTrafficIssue,
                systemCause, HealthScope.None, observedAtMs, Fresh: fresh);
        // Old traffic with nothing failed and nothing unavailable reads as Partial.
        if (evidence.OldTraffic)
            return new(HealthState.Partial, HealthCause.ProbeUnavailable, HealthScope.None, observedAtMs, Fresh: fresh);
        return new(HealthState.Unverified, HealthCause.None, HealthScope.None, observedAtMs, Fresh: fresh);
    }
}

public sealed record ConnectionHealthView(
    string StatusKey,
    string DetailKey,
    bool CanDisconnect,
    bool IsAvailable);
