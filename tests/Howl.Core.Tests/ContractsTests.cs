/*
 * Checks shared contracts of the core library: localized text lookup, merging of the action and
 * core logs, connection probing with retries and cancellation, saving manual selection
 * preferences, and how health snapshots turn into status and detail keys. Each test sets up its
 * own temporary folders or in-memory collaborators. SyncProgress funnels probe updates through a
 * lock so that concurrent reports can append to a plain list.
 */
using Howl.Core;

namespace Howl.Core.Tests;

public class ContractsTests
{
    [Fact]
    public void Loc_FindsTheEnglishTextAndFormatsItsArguments()
    {
        // The language is process-wide, so this test sets English before comparing against English
        // text.
        Loc.Use("en");
        Assert.Equal("Version 9.9.9 is available (12 MB).", Loc.T("update_available_size", "9.9.9", 12));
        // A key with no text is returned unchanged instead of throwing.
        Assert.Equal("no_such_key", Loc.T("no_such_key"));
    }

    [Fact]
    public void EventLog_MergesTheActionLogAndBothCoreLogGenerationsInOrder()
    {
        var dir = Directory.CreateTempSubdirectory("howl-log-").FullName;
        // Builds the stamp the logs use, for example "+0300 2025-01-02 10:00:00": the offset
        // "+03:00" loses its colon and is followed by the local time.
        string Stamp(DateTimeOffset at) => at.ToString("zzz").Replace(":", "") + at.ToString(" yyyy-MM-dd HH:mm:ss");
        // The old core log is padded past 600 KB so that RotateIfNeeded moves it out of the live
        // path.
        File.WriteAllText(CoreLogReader.PathIn(dir), Stamp(DateTimeOffset.Now.AddDays(-1)) + " INFO old core\n" + new string('x', 600 * 1024) + "\n");
        CoreLogReader.RotateIfNeeded(dir);
        Assert.False(File.Exists(CoreLogReader.PathIn(dir)));
        // The new core log is stamped a day ahead and the action is logged now, so the expected
        // order is old core, action, new core.
        File.WriteAllText(CoreLogReader.PathIn(dir), Stamp(DateTimeOffset.Now.AddDays(1)) + " INFO new core\n");
        AppEventLog.Append(dir, "test", "user action");

        var merged = AppEventLog.Merged(dir);
        var old = merged.IndexOf("old core", StringComparison.Ordinal);
        var action = merged.IndexOf("EVENT [test] user action", StringComparison.Ordinal);
        // The assertion message carries the first 300 characters of the merged text, or all of it
        // when shorter, so a failure shows what was produced.
        Assert.True(old >= 0 && action > old && merged.IndexOf("new core", StringComparison.Ordinal) > action, merged[..Math.Min(merged.Length, 300)]);

        // A zone west of UTC stamps every record with a minus sign.
        File.WriteAllText(AppEventLog.PathIn(dir), "-0500 2026-12-11 10:00:00 EVENT [test] later\n-0500 2026-12-11 09:00:00 EVENT [test] earlier\n");
        // The file lists the later record first, so "earlier" can only come first if the merge
        // sorts by time rather than by file order.
        merged = AppEventLog.Merged(dir);
        Assert.True(merged.IndexOf("earlier", StringComparison.Ordinal) < merged.IndexOf("later", StringComparison.Ordinal), merged);
    }

    [Fact]
    public async Task ConnectionProbe_ReportsWorkingSilentAndFailingServersWithFinalStates()
    {
        var seen = new List<ConnectionProbeUpdate>();
        // The probe is called with the server name and attempt number. It returns a delay, 0 for
        // no reply, or throws.
        var rows = await ConnectionProbe.RunAsync(["fast", "silent", "broken"], (name, attempt, ct) => name switch
            {
                "fast" => Task.FromResult(42),
                "silent" => Task.FromResult(0),
                _ => Task.FromException<int>(new HttpRequestException()),
            }, new SyncProgress(seen.Add), retryDelay: TimeSpan.Zero);

        var byName = rows.ToDictionary(r => r.Name);
        Assert.Equal((ConnectionProbeState.Working, 42), (byName["fast"].State, byName["fast"].DelayMs));
        // The silent server is retried once and ends as NoReply at attempt 2. A zero retry delay
        // keeps the test from waiting between attempts.
        Assert.Equal((ConnectionProbeState.NoReply, 2), (byName["silent"].State, byName["silent"].Attempt));
        Assert.Equal(ConnectionProbeState.Failed, byName["broken"].State);
        Assert.All(rows, r => Assert.True(r.Finished));
        // A RetryWaiting update, not yet finished, is reported for the silent server between its
        // two attempts.
        Assert.Contains(seen, u => u.Name == "silent" && u.State == ConnectionProbeState.RetryWaiting && !u.Finished);
    }

    [Fact]
    public async Task ConnectionProbe_MarksUncheckedServersCancelledWhenTheCallerStops()
    {
        using var stop = new CancellationTokenSource();
        var session = new ConnectionCheckSession();
        var generation = session.Begin(["slow"]);
        // The probe cancels the caller's token itself and then waits forever on it, so the run can
        // only end through cancellation.
        var run = ConnectionProbe.RunAsync(["slow"], async (_, _, ct) => { stop.Cancel(); await Task.Delay(-1, ct); return 0; },
            new SyncProgress(u => session.Apply(generation, u)), stop.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Equal(ConnectionProbeState.Cancelled, session.Items.Single().State);
        // A cancelled server counts as neither checked nor completed.
        Assert.Equal(0, session.Completed);
    }

    [Fact]
    public void SelectionPreferences_SaveTheLatestManualChoicePerProfile()
    {
        var store = SelectionPreferenceFile.Open(Directory.CreateTempSubdirectory("howl-pref-").FullName);
        var profile = Guid.NewGuid().ToString("N");
        // Every scope shares the owner, session and "Howl" group and differs only in profile id.
        SelectionIntentScope Scope(string id) => new("owner", "session", id, "Howl", 0, 0, 0);
        var older = store.CaptureManualIntent(Scope(profile), "Berlin");
        var latest = store.CaptureManualIntent(Scope(profile), "Tokyo");

        // Once a newer intent has been captured, acknowledging the older one reports Stale and
        // writes nothing.
        Assert.Equal(PreferenceWriteResult.Stale, store.Acknowledge(older, true, () => true));
        Assert.Equal(PreferenceWriteResult.Saved, store.Acknowledge(latest, true, () => true));
        Assert.Equal("Tokyo", store.Read(profile, "Howl").Preference?.Target);
        Assert.Null(store.Read(Guid.NewGuid().ToString("N"), "Howl").Preference);
        // A profile id that is not a GUID makes the write Rejected.
        Assert.Equal(PreferenceWriteResult.Rejected, store.Acknowledge(store.CaptureManualIntent(Scope("not-a-guid"), "Oslo"), true, () => true));
    }

    [Fact]
    public void HealthPresentation_ConfirmsOnlyFreshSelectedExitEvidenceAndNamesTheCause()
    {
        var now = Environment.TickCount64;
        // Available evidence stamped now and scoped to the selected exit's response is the only
        // combination here shown as available.
        var fresh = ConnectionHealthPresentation.Present(new HealthSnapshot(HealthState.Available, HealthCause.None,
            HealthScope.SelectedExitResponse, now, 0, true), true, true);
        Assert.Equal(("health_status_available", true), (fresh.StatusKey, fresh.IsAvailable));
        // The same fresh evidence without a scope is reported as expired and not available.
        var unscoped = ConnectionHealthPresentation.Present(new HealthSnapshot(HealthState.Available, HealthCause.None,
            HealthScope.None, now, 0, true), true, true);
        Assert.Equal(("health_detail_evidence_expired", false), (unscoped.DetailKey, unscoped.IsAvailable));
        var failed = ConnectionHealthPresentation.Present(new HealthSnapshot(HealthState.Failed, HealthCause.ServiceUnavailable,
            HealthScope.None, now, 0, true), true, true);
        Assert.Equal("health_detail_service_unavailable", failed.DetailKey);
        // A plain failure finding, once classified, names the selected requests as the cause.
        var requests = ConnectionHealthPresentation.Present(ConnectionHealth.Classify(
            new HealthEvidence(HealthFinding.Failure), now), true, true);
        Assert.Equal(("health_status_requests_failed", "health_detail_selected_requests_failed"),
            (requests.StatusKey, requests.DetailKey));
    }

    /// <summary>
    /// Reports are serialized under a lock because the probe can report from several tasks at once,
    /// and the wrapped list is not thread-safe.
    /// </summary>
    sealed class SyncProgress(Action<ConnectionProbeUpdate> report) : IProgress<ConnectionProbeUpdate>
    {
        public void Report(ConnectionProbeUpdate value) { lock (this) report(value); }
    }
}
