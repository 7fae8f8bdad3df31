/*
 * Drives the reliability pieces against fakes and a clock the test moves by hand. It covers three
 * things: RuntimeSelection falling back from a failing preferred server and later restoring it,
 * ConnectivityWatchdog acting only on repeated failed health, and StartupFallback picking a
 * reserve.
 */
using System.Net;
using Howl.Core;

namespace Howl.Core.Tests;

public class ReliabilityTests
{
    [Fact]
    public async Task Runtime_FallsBackToAReserveAndReturnsToThePreferredServerOnceItAnswersSteadily()
    {
        // Berlin is the preferred server, and the assertions show that its delay of 0 makes it
        // fail the health check while Oslo answers.
        var clash = new FakeClash(("Berlin", 0), ("Oslo", 60));
        long now = 1000;
        var runtime = new RuntimeSelection(clash.Client(), new SelectionPreferences(() => null, _ => { }),
            new SystemHttpProbe(new Served(_ => new HttpResponseMessage(HttpStatusCode.NoContent))), () => now);
        runtime.Start("{}", false);
        runtime.SeedPreference(Guid.NewGuid().ToString("N"), "Berlin", 1, null);

        var health = await runtime.CheckHealthAsync(default);
        Assert.Equal(HealthCause.SelectedRequestsFailed, health.Cause);
        Assert.Equal("Oslo", clash.Now);
        Assert.True(runtime.TemporaryFallback);
        Assert.Equal(1, runtime.Diagnostics.View().RecoveryAttempts);
        // While Berlin still fails, a restore attempt returns null and leaves Oslo selected.
        Assert.Null(await runtime.TryRestoreAsync(default));

        clash.Delays["Berlin"] = 50;
        var checks = 0;
        string? restored = null;
        // Each pass moves the fake clock 120,000 ms ahead, and the loop stops at the first
        // non-null result or after ten passes.
        while (restored is null && checks++ < 10)
        {
            now += 120_000;
            restored = await runtime.TryRestoreAsync(default);
        }
        // Berlin answers from the first pass yet is restored only on the sixth, so a single good
        // answer is not enough.
        Assert.Equal(("Berlin", 6), (restored, checks));
        Assert.Equal("Berlin", clash.Now);
        Assert.False(runtime.TemporaryFallback);
    }

    [Fact]
    public async Task Watchdog_RecoversAfterRepeatedFailedHealthNotASingleOne()
    {
        static HealthSnapshot Failed(long at) =>
            new(HealthState.CurrentTrafficIssue, HealthCause.SelectedRequestsFailed, HealthScope.None, at, 0, true);
        // The checks come as failed, healthy, failed, failed, so only the second of two
        // consecutive failures, at pass 4, should be recorded by the recovery callback.
        var checks = new Queue<HealthSnapshot>([Failed(1),
            new(HealthState.Available, HealthCause.None, HealthScope.SelectedExitResponse, 2, 0, true), Failed(3), Failed(4)]);
        var passes = 0;
        var switchedAt = new List<int>();
        var done = new TaskCompletionSource();
        var watchdog = new ConnectivityWatchdog(_ => Task.CompletedTask, _ => { },
            _ => Task.FromResult<(long, long)?>((5, 5)),
            _ => { switchedAt.Add(passes); return Task.FromResult(true); }, () => { },
            _ => Task.FromResult<string?>(null), _ => Task.FromResult(false),
            _ =>
            {
                // Past the fourth pass the queue is empty and later checks report Unverified, so
                // the test can stop the watchdog.
                if (++passes > 4) done.TrySetResult();
                return Task.FromResult(checks.TryDequeue(out var h) ? h : new HealthSnapshot(HealthState.Unverified));
            }) { Interval = TimeSpan.FromMilliseconds(1) };

        watchdog.Start(false);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await watchdog.StopAsync();
        Assert.Equal([4], switchedAt);
    }

    [Fact]
    public async Task StartupFallback_LeavesASilentOpenConnectServerForTheFastestRespondingReserve()
    {
        // Office, an OpenConnect server with delay 0, stays silent, and among the reserves Rome
        // answers in 40 against Oslo's 60, so Rome wins.
        var clash = new FakeClash(("Office", 0), ("Oslo", 60), ("Rome", 40));
        clash.Types["Office"] = "OpenConnect";
        var stages = new List<string>();

        await StartupFallback.EnsureAsync(clash.Client(), _ => Task.CompletedTask, stages.Add, default);
        Assert.Equal("Rome", clash.Now);
        Assert.Equal(["exit-check", "reserve-check", "reserve-verified"], stages);
    }
}
