/*
 * Hands out at most eight concurrent probe leases, at most six of them non-Active, and queues
 * callers that cannot be admitted yet. Grant and Drain decide admissions under _gate, and Complete
 * finishes the waiters' tasks after the lock is released. Disposing a lease calls Release, which
 * frees the slot and drains the queue again.
 */
namespace Howl.Core;

public sealed class ProbeCoordinator
{
    private readonly object _gate = new();
    private readonly List<Waiter> _waiting = [];
    /// <summary>
    /// Leases granted and not yet released; _nonActive counts the part of them whose priority is
    /// not Active.
    /// </summary>
    private int _owned;
    private int _nonActive;
    /// <summary>
    /// Increasing ticket that keeps FIFO order among waiters of equal priority.
    /// </summary>
    private long _sequence;

    public async Task<OwnedProbeLease> AcquireAsync(
        ProbePriority priority, CancellationToken ct = default)
    {
        if (!Enum.IsDefined(priority)) throw new ArgumentOutOfRangeException(nameof(priority));
        ct.ThrowIfCancellationRequested();

        List<Waiter> ready;
        Waiter waiter;
        lock (_gate)
        {
            waiter = new(priority, ++_sequence, ct);
            // The fast path is taken only when no live, admissible waiter has an equal or lower
            // priority value, so a newcomer never overtakes such a waiter.
            if (Admits(priority) && !_waiting.Any(item =>
                    !item.Cancellation.IsCancellationRequested &&
                    Admits(item.Priority) && item.Priority <= priority))
            {
                ready = [Grant(waiter)];
            }
            else
            {
                // The queue holds at most 64 waiters, and non-Active waiters may fill only 62 of
                // those places, leaving two for Active callers.
                if (_waiting.Count >= 64 ||
                    (priority != ProbePriority.Active && _waiting.Count(
                        item => item.Priority != ProbePriority.Active) >= 62))
                    throw new ProbeAdmissionBusyException();

                _waiting.Add(waiter);
                // Drain first drops cancelled waiters, which may be what blocked the fast path, so
                // the new waiter can still be granted here.
                ready = Drain();
            }
        }

        using CancellationTokenRegistration registration =
            ct.Register(() => Cancel(waiter));
        // Registering before Complete means a cancellation racing with the grant reaches Cancel.
        Complete(ready);
        OwnedProbeLease lease = await waiter.Completion.Task.ConfigureAwait(false);
        bool cancelled;
        lock (_gate)
        {
            cancelled = ct.IsCancellationRequested;
            if (!cancelled)
            {
                // Cancel observes Delivered under the same lock and therefore
                // cannot release a lease that has been handed to the caller.
                waiter.Delivered = true;
            }
        }

        // The token fired after the grant, so the caller never receives this lease and it is
        // disposed here to return its slot.
        if (cancelled)
        {
            lease.Dispose();
            ct.ThrowIfCancellationRequested();
        }

        return lease;
    }

    public ProbeAdmissionSnapshot Snapshot
    {
        get
        {
            lock (_gate) return new(_owned, _nonActive, _waiting.Count);
        }
    }

    /// <summary>
    /// Example: with 8 owned, nothing is admitted; with 7 owned and 6 non-Active, only an Active
    /// request gets in.
    /// </summary>
    private bool Admits(ProbePriority priority) =>
        _owned < 8 &&
        (priority == ProbePriority.Active ||
         _nonActive < 6);

    private Waiter Grant(Waiter waiter)
    {
        _owned++;
        if (waiter.Priority != ProbePriority.Active) _nonActive++;
        waiter.Lease = new OwnedProbeLease(() => Release(waiter.Priority));
        return waiter;
    }

    private List<Waiter> Drain()
    {
        _waiting.RemoveAll(item => item.Cancellation.IsCancellationRequested);
        List<Waiter> ready = [];
        while (true)
        {
            // Lowest priority value wins, then earliest Sequence; a waiter that cannot be admitted
            // does not hold back an admissible one behind it.
            Waiter? candidate = _waiting
                .Where(item => Admits(item.Priority))
                .OrderBy(item => item.Priority)
                .ThenBy(item => item.Sequence)
                .FirstOrDefault();
            if (candidate is null) break;
            _waiting.Remove(candidate);
            ready.Add(Grant(candidate));
        }

        return ready;
    }

    private static void Complete(IEnumerable<Waiter> grants)
    {
        foreach (Waiter waiter in grants)
        {
            // This fails when Cancel has already cancelled the task, so the caller will never get
            // this lease.
            if (!waiter.Completion.TrySetResult(waiter.Lease!))
                waiter.Lease!.Dispose();
        }
    }

    private void Release(ProbePriority priority)
    {
        List<Waiter> ready;
        lock (_gate)
        {
            _owned--;
            if (priority != ProbePriority.Active) _nonActive--;
            ready = Drain();
        }

        Complete(ready);
    }

    private void Cancel(Waiter waiter)
    {
        OwnedProbeLease? lease = null;
        lock (_gate)
        {
            _waiting.Remove(waiter);
            // A waiter that is still queued has no Lease, so only a granted but undelivered lease
            // is disposed here.
            if (!waiter.Delivered) lease = waiter.Lease;
        }

        waiter.Completion.TrySetCanceled(waiter.Cancellation);
        lease?.Dispose();
    }

    private sealed class Waiter
    {
        public readonly ProbePriority Priority;
        public readonly long Sequence;
        public readonly CancellationToken Cancellation;
        public readonly TaskCompletionSource<OwnedProbeLease> Completion;
        public OwnedProbeLease? Lease;
        public bool Delivered;

        public Waiter(
            ProbePriority priority, long sequence, CancellationToken cancellation)
        {
            Priority = priority;
            Sequence = sequence;
            Cancellation = cancellation;
            Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
