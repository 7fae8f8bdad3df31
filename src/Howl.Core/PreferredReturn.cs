/*
 * Decides whether a connection may switch from its current exit back to a preferred target once
 * both have checked healthy long enough. Callers pass Observe a context, the latest check findings
 * and times, and the current time. Any invalid context, bad or stale evidence, backward clock or
 * guard change clears all accumulated state and reports Ineligible with a reason. Matching
 * successful observations build up a sample count and a stability window, and Eligible is returned
 * only when both thresholds are met.
 */
using System;
using System.Linq;

namespace Howl.Core;

public sealed record PreferredReturnContext(
    string OwnerId,
    string SessionId,
    string ProfileId,
    string Selector,
    long ConfigGeneration,
    long NetworkGeneration,
    long ManualRevision,
    long PreferenceRevision,
    string PreferredTarget,
    bool TargetEligible = true,
    bool IsCurrent = true,
    bool Connected = true);

public sealed record PreferredReturnObservation(
    PreferredReturnFinding Current,
    long? CurrentCheckedAtMs,
    PreferredReturnFinding Preferred,
    long? PreferredCheckedAtMs,
    bool ManualGuardCurrent = true);

public sealed record PreferredReturnView(
    PreferredReturnDecision Decision,
    PreferredReturnReason Reason,
    int Samples,
    long StableForMs);

public sealed class PreferredReturnPolicy
{
    private readonly long _stableMs;
    private readonly int _minimumSamples;
    private readonly long _maxGapMs;
    private readonly long _freshnessMs;
    private PreferredReturnContext? _context;
    private long? _stableSince;
    private long? _lastNow, _lastCurrent, _lastPreferred, _seenCurrent, _seenPreferred;
    private int _samples;
    public PreferredReturnPolicy(long stableMs = 600_000,
        int minimumSamples = 3,
        long maxGapMs = 120_000,
        long freshnessMs = 120_000)
    {
        _stableMs = stableMs; _minimumSamples = minimumSamples; _maxGapMs = maxGapMs; _freshnessMs = freshnessMs;
    }

    public PreferredReturnView Observe(PreferredReturnContext context,
        PreferredReturnObservation observation, long nowMs)
    {
        // A minimum sample count below 3 or a non-positive gap or freshness makes every call
        // NotEligible. So do a disconnected, non-current or ineligible context, invalid texts,
        // negative generations, a preference revision below 1, or a preferred target of direct,
        // block or dns in any letter case.
        if (_stableMs < 0 || _minimumSamples < 3
            || _maxGapMs <= 0 || _freshnessMs <= 0 || !context.Connected || !context.IsCurrent
            || !context.TargetEligible || !SelectionPreferences.ValidText(context.OwnerId)
            || !SelectionPreferences.ValidText(context.SessionId)
            || SelectionPreferences.Canonical(context.ProfileId) is null
            || !SelectionPreferences.ValidText(context.Selector)
            || !SelectionPreferences.ValidText(context.PreferredTarget)
            || context.ConfigGeneration < 0 || context.NetworkGeneration < 0
            || context.ManualRevision < 0 || context.PreferenceRevision < 1
            || new[] { "direct", "block", "dns" }.Contains(
                context.PreferredTarget, StringComparer.OrdinalIgnoreCase))
            return Invalidate(PreferredReturnReason.NotEligible);
        if (!observation.ManualGuardCurrent) return Invalidate(PreferredReturnReason.GuardChanged);
        if (nowMs < 0 || _lastNow is { } previousNow && nowMs < previousNow)
            return Invalidate(PreferredReturnReason.InvalidTime);
        // Records compare by value, so a change in any context field, such as a bumped generation
        // or revision, discards the collected samples.
        if (_context != context) Reset();
        _context = context; _lastNow = nowMs;
        // Failed in either finding outranks Unavailable, and anything short of two Successes
        // counts as missing evidence.
        PreferredReturnReason invalid = observation.Current is PreferredReturnFinding.Failed
            || observation.Preferred is PreferredReturnFinding.Failed
            ? PreferredReturnReason.FailedEvidence
            : observation.Current is PreferredReturnFinding.Unavailable
            || observation.Preferred is PreferredReturnFinding.Unavailable
            ? PreferredReturnReason.UnavailableEvidence
            : observation.Current is PreferredReturnFinding.Success
            && observation.Preferred is PreferredReturnFinding.Success
            ? PreferredReturnReason.None : PreferredReturnReason.MissingEvidence;
        if (invalid != PreferredReturnReason.None) return Invalidate(invalid);
        if (observation.CurrentCheckedAtMs is not { } cur || observation.PreferredCheckedAtMs is not { } pref)
            return Invalidate(PreferredReturnReason.MissingEvidence);
        if (cur < 0 || pref < 0 || cur > nowMs || pref > nowMs)
            return Invalidate(PreferredReturnReason.InvalidTime);
        if (nowMs - cur > _freshnessMs || nowMs - pref > _freshnessMs)
            return Invalidate(PreferredReturnReason.StaleEvidence);
        // Check times may not move backward relative to the last accepted observation.
        if (_seenCurrent is { } seenCurrent && cur < seenCurrent
            || _seenPreferred is { } seenPreferred && pref < seenPreferred)
            return Invalidate(PreferredReturnReason.InvalidTime);
        // If either check time jumped more than the max gap past the last counted pair, or now is
        // that far past the older of them, counting restarts from this observation.
        if (_lastCurrent is { } lastCurrent && _lastPreferred is { } lastPreferred &&
            (cur - lastCurrent > _maxGapMs || pref - lastPreferred > _maxGapMs
             || nowMs - Math.Min(lastCurrent, lastPreferred) > _maxGapMs))
        {
            // Reset also clears the context and the last time, so both are set again here.
            Reset(); _context = context; _lastNow = nowMs;
        }
        _seenCurrent = cur; _seenPreferred = pref;
        _stableSince ??= Math.Max(cur, pref);
        // A sample counts on the first observation, or only when both check times advanced;
        // repeated readings of the same checks add nothing.
        if (_lastCurrent is not { } priorCurrent || cur > priorCurrent
            && _lastPreferred is { } priorPreferred && pref > priorPreferred)
        {
            _samples = _samples == int.MaxValue ? _samples : _samples + 1;
            _lastCurrent = cur; _lastPreferred = pref;
        }
        // Example with defaults: a first sample with cur 1000 and pref 2000 sets the start to
        // 2000. A third sample with cur 602000 and pref 603000 gives stable 600000 and Eligible.
        // Negative differences clamp to 0.
        long stable = Math.Max(0, Math.Min(cur, pref) - _stableSince.Value);
        bool decided = _samples >= _minimumSamples && stable >= _stableMs;
        return new(decided ? PreferredReturnDecision.Eligible : PreferredReturnDecision.Ineligible,
            decided ? PreferredReturnReason.None : PreferredReturnReason.NotStable, _samples, stable);
    }

    /// <summary>
    /// Every invalid result reports zero samples and zero stability, since state is cleared.
    /// </summary>
    private PreferredReturnView Invalidate(PreferredReturnReason reason)
    {
        Reset();
        return new(PreferredReturnDecision.Ineligible, reason, 0, 0);
    }

    public void Reset()
    {
        _context = null;
        _stableSince = _lastNow = _lastCurrent = _lastPreferred = _seenCurrent = _seenPreferred = null;
        _samples = 0;
    }
}
