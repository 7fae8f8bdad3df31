/*
 * Measures each server's latency through a caller-supplied delegate in two passes, reporting every
 * state change through an IProgress and returning the final rows in input order. Servers that give
 * no positive delay on the first pass wait for a pause and get a second attempt, and a second miss
 * becomes NoReply. A static semaphore shared by every call caps in-flight measurements, and a slot
 * stays held until the underlying measurement task ends, even after its deadline. Rows live in a
 * concurrent dictionary whose finished entries are never overwritten, and a linked token combines
 * the caller's cancellation with the overall run deadline.
 */
using System.Collections.Concurrent;

namespace Howl.Core;

/// <summary>
/// Runs one independent latency measurement per server with a small connection
/// pool, safely publishes row updates, and returns deterministic final rows.
/// </summary>
public static class ConnectionProbe
{
    public static readonly TimeSpan FirstAttemptDeadline = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan RetryAttemptDeadline = TimeSpan.FromSeconds(9);
    public static readonly TimeSpan RunDeadline = TimeSpan.FromSeconds(60);
    public const int Parallelism = 8;
    static readonly TimeSpan CancellationGrace = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Static, so the limit of eight concurrent measurements holds across all simultaneous RunAsync
    /// calls, not per call.
    /// </summary>
    static readonly SemaphoreSlim Requests = new(Parallelism, Parallelism);

    public static async Task<IReadOnlyList<ConnectionProbeUpdate>> RunAsync(
        IEnumerable<string> names,
        Func<string, int, CancellationToken, Task<int>> measure,
        IProgress<ConnectionProbeUpdate> progress,
        CancellationToken ct = default,
        TimeSpan? retryDelay = null,
        TimeSpan? attemptDeadline = null,
        TimeSpan? retryDeadline = null,
        TimeSpan? totalDeadline = null)
    {
        var pause = retryDelay ?? TimeSpan.FromSeconds(2);
        var firstLimit = attemptDeadline ?? FirstAttemptDeadline;
        // The retry limit falls back to attemptDeadline before the constant: passing only a
        // 3-second attemptDeadline gives both passes 3 seconds.
        var retryLimit = retryDeadline ?? attemptDeadline ?? RetryAttemptDeadline;
        var totalLimit = totalDeadline ?? RunDeadline;
        if (pause < TimeSpan.Zero || firstLimit <= TimeSpan.Zero ||
            retryLimit <= TimeSpan.Zero || totalLimit <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException();
        var targets = names.Distinct(StringComparer.Ordinal).ToArray();
        var latest = new ConcurrentDictionary<string, ConnectionProbeUpdate>(
            targets.Select(n => new KeyValuePair<string, ConnectionProbeUpdate>(n,
                new ConnectionProbeUpdate(n, ConnectionProbeState.Queued, 0, 0))),
            StringComparer.Ordinal);
        var repeats = new ConcurrentQueue<string>();
        // Cancelled either by the caller's token or by the total deadline; later code tells the
        // two apart by checking ct itself.
        var run = CancellationTokenSource.CreateLinkedTokenSource(ct);
        run.CancelAfter(totalLimit);
        var token = run.Token;
        async Task PhaseAsync(IEnumerable<string> phase, int attempt)
        {
            var queue = new ConcurrentQueue<string>(phase);
            // The worker count is capped by the queue size, so three names start three workers and
            // an empty phase completes at once.
            await Task.WhenAll(Enumerable.Range(0, Math.Min(Parallelism, queue.Count)).Select(async _ =>
            {
                while (!token.IsCancellationRequested && queue.TryDequeue(out var name))
                    await MeasureAsync(name, attempt).ConfigureAwait(false);
            })).ConfigureAwait(false);
        }
        void Publish(ConnectionProbeUpdate update)
        {
            // Compare-and-swap loop: an update is reported only if it replaced the exact value
            // just read, and a finished row is never replaced, so the first finishing update wins.
            while (true)
            {
                if (!latest.TryGetValue(update.Name, out var previous)) return;
                if (previous.Finished) return;
                if (!latest.TryUpdate(update.Name, update, previous)) continue;
                progress.Report(update);
                return;
            }
        }
        async Task MeasureAsync(string name, int attempt)
        {
            var slotAcquired = false;
            Task<int>? measurement = null;
            try
            {
                // Cancellation while waiting for a slot leaves slotAcquired false, so the finally
                // block releases nothing.
                await Requests.WaitAsync(token).ConfigureAwait(false);
                slotAcquired = true;
                token.ThrowIfCancellationRequested();
                var limit = attempt == 1 ? firstLimit : retryLimit;
                Publish(new ConnectionProbeUpdate(name,
                    attempt == 1 ? ConnectionProbeState.Checking : ConnectionProbeState.Retrying,
                    0, attempt, null, DateTimeOffset.UtcNow, limit));
                // Per-attempt timeout linked to the run token; WaitAsync bounds the wait even if
                // measure ignores the token it receives.
                using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                requestTimeout.CancelAfter(limit);
                int delay;
                try
                {
                    measurement = measure(name, attempt, requestTimeout.Token);
                    delay = await measurement.WaitAsync(requestTimeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // The attempt timed out while the run goes on: the measurement gets a 100 ms
                    // grace to stop, and one still running is marked Failed with RequestDidNotStop
                    // while its slot stays held.
                    if (measurement != null && !measurement.IsCompleted)
                    {
                        await Task.WhenAny(measurement, Task.Delay(CancellationGrace, token)).ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        if (!measurement.IsCompleted)
                        {
                            Publish(new ConnectionProbeUpdate(name, ConnectionProbeState.Failed, 0, attempt,
                                DateTimeOffset.UtcNow, null, null, ConnectionProbeIssue.RequestDidNotStop));
                            return;
                        }
                    }
                    // A faulted measurement rethrows so the general catch marks the row Failed;
                    // otherwise the timeout counts as a zero delay.
                    if (measurement?.IsFaulted == true) await measurement.ConfigureAwait(false);
                    delay = 0;
                }
                token.ThrowIfCancellationRequested();
                // Only a positive delay counts as a reply; zero or a negative value goes to the
                // retry or NoReply path.
                if (delay > 0)
                {
                    Publish(new ConnectionProbeUpdate(name, ConnectionProbeState.Working, delay, attempt, DateTimeOffset.UtcNow));
                    return;
                }
                if (attempt == 1)
                {
                    Publish(new ConnectionProbeUpdate(name, ConnectionProbeState.RetryWaiting, 0, attempt));
                    // The second phase reads this queue only after the first phase has fully
                    // drained.
                    repeats.Enqueue(name);
                    return;
                }
                Publish(new ConnectionProbeUpdate(name, ConnectionProbeState.NoReply, 0, attempt, DateTimeOffset.UtcNow));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch
            {
                // Any other exception from measure, including a rethrown fault, ends the row as
                // Failed for this attempt; run-wide cancellation is swallowed above and left for
                // the final pass.
                Publish(new ConnectionProbeUpdate(name, ConnectionProbeState.Failed, 0, attempt, DateTimeOffset.UtcNow));
            }
            finally
            {
                if (slotAcquired)
                {
                    // A measurement still running keeps its slot until it ends, so abandoned
                    // requests still count toward the limit; a faulted one has its Exception read
                    // so the fault is observed.
                    if (measurement != null && !measurement.IsCompleted)
                        _ = ReleaseAfterCompletionAsync(measurement);
                    else
                    {
                        if (measurement?.IsFaulted == true) _ = measurement.Exception;
                        Requests.Release();
                    }
                }
            }
        }
        try
        {
            await PhaseAsync(targets, 1).ConfigureAwait(false);
            if (!token.IsCancellationRequested && !repeats.IsEmpty)
            {
                try
                {
                    // Cancellation during the pause or the second pass is swallowed so the
                    // unfinished rows below still get a final state.
                    await Task.Delay(pause, token).ConfigureAwait(false);
                    await PhaseAsync(repeats, 2).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            }
            foreach (var name in targets)
            {
                var final = latest[name];
                // Unfinished rows become Cancelled if the caller cancelled, otherwise NotChecked
                // with the Deadline issue, keeping their last attempt number.
                if (!final.Finished)
                    Publish(new ConnectionProbeUpdate(name,
                        ct.IsCancellationRequested ? ConnectionProbeState.Cancelled : ConnectionProbeState.NotChecked,
                        0, final.Attempt, null, null, null,
                        ct.IsCancellationRequested ? ConnectionProbeIssue.None : ConnectionProbeIssue.Deadline));
            }
            // Caller cancellation surfaces as an exception only after the Cancelled rows have been
            // reported through progress.
            ct.ThrowIfCancellationRequested();
            // Results follow the de-duplicated input order, not completion order.
            return targets.Select(n => latest[n]).ToArray();
        }
        finally { run.Dispose(); }
    }

    /// <summary>
    /// Waits out an abandoned measurement, ignoring its result or fault, and then returns its
    /// semaphore slot.
    /// </summary>
    static async Task ReleaseAfterCompletionAsync(Task<int> request)
    {
        try { await request.ConfigureAwait(false); }
        catch { }
        finally { Requests.Release(); }
    }
}
