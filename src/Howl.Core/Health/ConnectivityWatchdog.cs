using System.Net.NetworkInformation;

namespace Howl.Core;

/// <summary>
/// Keeps a portable connection alive (the service has its own watchdog). Every pass it looks at the network, the
/// traffic and the connection health: a new network starts the server rotation over; a healthy connection returns to
/// the preferred server; a selected server that failed twice in a row (<see cref="WatchdogHealthPolicy"/>) while no data
/// came in is left for another one, or for automatic selection when no other answers.
/// </summary>
public sealed class ConnectivityWatchdog(Func<CancellationToken, Task> switchToFastest, Action<string> log,
    Func<CancellationToken, Task<(long Up, long Down)?>> trafficTotals, Func<CancellationToken, Task<bool>> switchNode,
    Action resetCarousel, Func<CancellationToken, Task<string?>> restoreNodeChoice,
    Func<CancellationToken, Task<bool>> nodeResponds, Func<CancellationToken, Task<HealthSnapshot>> checkHealth)
{
    /// <summary>
    /// Failure counting carries across passes. It is reset when a loop starts and on every network
    /// change.
    /// </summary>
    private readonly WatchdogHealthPolicy _policy = new();
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>Pause between passes.</summary>
    internal TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The first pass after a core restart comes sooner: the selection may have been lost with it.</summary>
    internal TimeSpan AfterRestart { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Up, not loopback/tunnel/virtual, and has a gateway.</summary>
    public static bool IsPhysicalUp(NetworkInterface nic) => NodeReachability.IsPhysical(nic);

    public void Start(bool afterRestart)
    {
        lock (_gate)
        {
            // A running loop is kept as is, even if afterRestart differs from the call that
            // started it.
            if (_loop is { IsCompleted: false }) return;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // The token is captured before the task starts, so the loop never sees a source from a
            // later Start.
            _loop = Task.Run(() => RunAsync(afterRestart ? AfterRestart : Interval, ct));
        }
    }

    public async Task StopAsync()
    {
        Task? loop;
        lock (_gate)
        {
            // Cancels and forgets the loop under the lock. From here on, Start may begin a new
            // loop while the old one is awaited below.
            _cts?.Cancel();
            loop = _loop;
            _loop = null;
        }
        // RunAsync absorbs its own cancellation, so this await completes normally after a stop.
        if (loop is not null) await loop;
    }

    private async Task RunAsync(TimeSpan wait, CancellationToken ct)
    {
        var network = NetworkIdentity.Current();
        (long Up, long Down)? traffic = null;
        _policy.Reset();
        try
        {
            while (true)
            {
                // The first wait is AfterRestart or Interval; every later one is Interval.
                await Task.Delay(wait, ct);
                wait = Interval;
                // A failed pass is logged and the loop goes on; only cancellation ends it.
                try { await PassAsync(); }
                catch (Exception e) when (!ct.IsCancellationRequested) { Log("проверка не удалась: " + e.Message); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }

        async Task PassAsync()
        {
            // A pass that sees a new network only resets and returns. Health is judged again from
            // the next pass, on the new network.
            if (NetworkIdentity.Current() is var now && now != network)
            {
                network = now;
                _policy.Reset();
                resetCarousel();
                Log("сеть сменилась, перебор серверов начат заново", "сеть");
                return;
            }
            // Totals are sampled on every pass, so "before" is always the previous pass's sample;
            // on the first pass it is null.
            var before = traffic;
            traffic = await trafficTotals(ct);
            var action = _policy.Observe(await checkHealth(ct));
            // A null result from restoreNodeChoice means nothing was restored, and nothing is
            // logged.
            if (action == WatchdogHealthAction.Healthy && await restoreNodeChoice(ct) is { } restored)
                Log("возврат на предпочтённый сервер " + restored);
            else if (action == WatchdogHealthAction.Recover && !(traffic?.Down > before?.Down) && !await nodeResponds(ct))
            {
                // Recovery acts only when no new downloaded bytes arrived since the last pass
                // (missing totals count as none) and the selected server also fails a direct
                // check. If no other server is chosen, automatic selection takes over.
                if (await switchNode(ct)) Log("сервер не отвечает, выбран другой");
                else
                {
                    await switchToFastest(ct);
                    Log("сервер не отвечает, включён автовыбор");
                }
            }
        }
    }

    /// <summary>
    /// Every message goes both to the app event log and to the caller's callback; the default
    /// category is the watchdog's.
    /// </summary>
    private void Log(string message, string category = "сторож")
    {
        AppEventLog.Log(category, message);
        log(message);
    }
}
