/*
 * Turns a stream of health snapshots into one of three actions: Healthy, Wait or Recover. Recover
 * needs two failure samples caused by failed selected requests, with strictly increasing
 * timestamps no more than 120 seconds apart. A stale, available or unrelated snapshot clears the
 * count. All state sits behind _gate, and Reset can run inside the lock because the lock is
 * reentrant.
 */
namespace Howl.Core;

public sealed class WatchdogHealthPolicy {
    const long RecentMs = 120_000;
    int _failures;
    long _lastSample = -1;
    readonly object _gate = new();

    public WatchdogHealthAction Observe(HealthSnapshot snapshot) {
        lock (_gate) return ObserveLocked(snapshot);
    }

    private WatchdogHealthAction ObserveLocked(HealthSnapshot snapshot) {
        if (!snapshot.Fresh) { Reset(); return WatchdogHealthAction.Wait; }
        if (snapshot.State == HealthState.Available && snapshot.Scope == HealthScope.SelectedExitResponse) {
            Reset(); return WatchdogHealthAction.Healthy;
        }
        if (snapshot.State is not (HealthState.Degraded or HealthState.Failed or HealthState.CurrentTrafficIssue or HealthState.StaleTraffic)
            || snapshot.Cause != HealthCause.SelectedRequestsFailed) { Reset(); return WatchdogHealthAction.Wait; }
        // A timestamp that repeats or goes backward is ignored and does not count toward recovery.
        if (snapshot.ObservedAtMs <= _lastSample) return WatchdogHealthAction.Wait;
        // For example, samples at 1000 and 125000 are 124000 ms apart, so the count restarts and
        // the second sample alone returns Wait.
        if (_lastSample >= 0 && snapshot.ObservedAtMs - _lastSample > RecentMs) _failures = 0;
        _lastSample = snapshot.ObservedAtMs;
        _failures = Math.Min(2, _failures + 1);
        return _failures >= 2 ? WatchdogHealthAction.Recover : WatchdogHealthAction.Wait;
    }

    public void Reset() {
        lock (_gate) { _failures = 0; _lastSample = -1; }
    }
}
