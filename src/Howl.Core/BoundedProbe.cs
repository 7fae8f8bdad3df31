using System.Diagnostics;
using System.Threading;

namespace Howl.Core;

/// <summary>
/// Outcome of a bounded probe. Neither failure state is a remote fact; callers show
/// unavailable text.
/// </summary>
public enum BoundedProbeStatus
{
    Completed,
    Timeout,
    Unavailable,
}

public sealed record BoundedProbeResult<T>(BoundedProbeStatus Status, T? Value = default);

/// <summary>
/// Runs probes on at most four concurrent slots. When no slot is free, the probe fails,
/// or it overruns its budget, the result is unavailable. The caller is not held past
/// the budget; a stalled probe keeps its slot until it finishes.
/// </summary>
public sealed class BoundedProbeRunner
{
    /// <summary>
    /// A shared runner with the full four slots.
    /// </summary>
    public static BoundedProbeRunner Default { get; } = new();
    private readonly SemaphoreSlim _slots;

    public BoundedProbeRunner(int capacity = 4)
    {
        if (capacity is < 1 or > 4)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        _slots = new SemaphoreSlim(capacity, capacity);
    }

    public async Task<BoundedProbeResult<T>> RunAsync<T>(Func<CancellationToken, Task<T>> factory, TimeSpan budget, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(factory);
        if (budget <= TimeSpan.Zero || budget > TimeSpan.FromMinutes(1))
            throw new ArgumentOutOfRangeException(nameof(budget));
        ct.ThrowIfCancellationRequested();
        // Does not wait: if all slots are busy, the probe is reported unavailable at once.
        if (!_slots.Wait(0))
            return new(BoundedProbeStatus.Unavailable);
        var started = Stopwatch.GetTimestamp();
        var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(budget);
        var token = timeout.Token;
        // Task.Run with no token always runs the body, so its finally always releases the slot. It
        // also disposes the timeout source here, because the caller may return first.
        var work = Task.Run(async () =>
        {
            try
            {
                token.ThrowIfCancellationRequested();
                var value = await factory(token).ConfigureAwait(false);
                return new BoundedProbeResult<T>(BoundedProbeStatus.Completed, value);
            }
            catch { return new BoundedProbeResult<T>(BoundedProbeStatus.Unavailable); }
            finally { timeout.Dispose(); _slots.Release(); }
        }, CancellationToken.None);
        try
        {
            var result = await work.WaitAsync(budget, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // A result that arrives at or after the budget is still reported unavailable. With a 2
            // s budget, completing at 2.0 s gives unavailable.
            return Stopwatch.GetElapsedTime(started) >= budget ? new(BoundedProbeStatus.Unavailable) : result;
        }
        catch (TimeoutException)
        {
            // If the caller cancelled, that cancellation wins over the timeout.
            ct.ThrowIfCancellationRequested();
            return new(BoundedProbeStatus.Unavailable);
        }
    }
}
