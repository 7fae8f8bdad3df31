/*
 * Tracks asynchronous probe operations per peer and session, deduplicates submissions by request
 * id, and hands each caller an unguessable hex token for polling, waiting or cancelling. Submit
 * records the request under the lock, runs the optional acceptance callback, then starts
 * ExecuteAsync. ExecuteAsync takes a lease from the coordinator, runs the factory and reports
 * through Finish. The three dictionaries, the sequence counter and the clock are shared under one
 * gate. Operation state is changed there, while caller guards, factories and leases run outside
 * it. Finished results stay for a bounded time and count, then leave a tombstone that keeps their
 * request id and token reserved.
 */
using System.Security.Cryptography;
using System.Text;

namespace Howl.Core;

/// <summary>
/// Authenticated observation over probe operations.
/// </summary>
public sealed class ProbeOperationRegistry<T>
{
    /// <summary>
    /// Live counts operations whose ownership is still pending, and completed counts finished
    /// operations still held in the table.
    /// </summary>
    private const int MaxLive = 72;
    private const int MaxCompleted = 64;
    private const int MaxRequests = 512;
    /// <summary>
    /// A submission whose creation time is older than this, or lies in the future, is refused as
    /// Expired.
    /// </summary>
    private const long MaxRequestAgeMs = 30000L;
    private const long ResultTtlMs = 120000L;
    /// <summary>
    /// Once a finished operation is evicted, its tombstone stays at least this long, so retries and
    /// polls see Expired instead of an unknown token.
    /// </summary>
    private const long TombstoneTtlMs = 30000L;

    private readonly ProbeCoordinator _coordinator;
    private readonly Func<long> _clock;
    /// <summary>
    /// Increasing tie-breaker that orders operations finished at the same millisecond during
    /// eviction.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Highest clock value seen so far, so time used here never runs backwards even if the clock
    /// does.
    /// </summary>
    private long _lastNow;
    private readonly object _gate = new();
    /// <summary>
    /// Deduplication index from (peer, session, request id) to the tombstone that holds the issued
    /// token.
    /// </summary>
    private readonly Dictionary<RequestKey, Tombstone> _requests = new();
    /// <summary>
    /// Token to tombstone, used to check that a token belongs to the calling peer and session.
    /// </summary>
    private readonly Dictionary<string, Tombstone> _tokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds operations that are still live or finished but not yet evicted, keyed by token; a
    /// tombstone without an entry here means the result expired.
    /// </summary>
    private readonly Dictionary<string, Operation> _operations = new(StringComparer.Ordinal);

    public ProbeOperationRegistry(ProbeCoordinator coordinator, Func<long>? monotonicMs = null)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        // The default clock converts the system high-resolution timestamp into whole milliseconds.
        _clock = monotonicMs ?? (() => TimeProvider.System.GetElapsedTime(0L).Ticks / TimeSpan.TicksPerMillisecond);
    }

    /// <summary>
    /// Starts or repeats acceptance on an observation channel.  The supplied action runs exactly once
    /// after a new operation has been accepted, before observation of its outcome begins.
    /// </summary>
    public ProbeOperationView<T> Submit(
        string peer,
        string session,
        Guid requestId,
        long createdAtMs,
        ProbePriority priority,
        Func<CancellationToken, Func<bool>, Task<T>> factory,
        Func<bool>? current = null,
        Action? onAccepted = null)
    {
        // Bad input is answered with Unavailable and no token, before the lock is taken or any
        // state is touched.
        if (!IdentityValid(peer, session) || requestId == Guid.Empty ||
            !Enum.IsDefined(priority) || factory is null)
            return new(null, ProbeOperationStatus.Unavailable, default!, false);

        Operation? operation = null;
        Tombstone? duplicate = null;
        lock (_gate)
        {
            // Stale results are purged before the capacity checks, so expired entries do not count
            // toward the limits.
            var now = Now();
            Purge(now);
            // Example: at now 50000, createdAtMs 19999 is 30001 ms old and is refused, while 20000
            // is accepted.
            if (createdAtMs < 0 || createdAtMs > now || now - createdAtMs > MaxRequestAgeMs)
                return new(null, ProbeOperationStatus.Expired, default!, false);
            var key = new RequestKey(peer, session, requestId);
            // A repeated request id from the same peer and session reuses the first token and is
            // polled after the lock is released, so no second operation starts.
            if (_requests.TryGetValue(key, out var existing))
                duplicate = existing;
            else
            {
                // The request limit counts tombstones too, so recently evicted requests still use
                // capacity until their tombstones are purged.
                if (_requests.Count >= MaxRequests || _operations.Values.Count(x => x.OwnershipPending) >= MaxLive)
                    return new(null, ProbeOperationStatus.Busy, default!, false);
                string token;
                // 16 random bytes give 32 lowercase hex characters, the exact shape TokenValid
                // accepts. The loop redraws on the rare clash with a reserved token.
                do
                {
                    token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                }
                while (_tokens.ContainsKey(token));

                // The tombstone's expiry only matters after eviction. Purge never removes a
                // tombstone whose operation is still present.
                var request = new Tombstone(key, token, now + TombstoneTtlMs);
                operation = new Operation(request, priority, factory, current, ++_sequence);
                _requests.Add(key, request);
                _tokens.Add(token, request);
                _operations.Add(token, operation);
            }
        }

        if (duplicate is not null)
            return Poll(peer, session, duplicate.Token);

        var accepted = operation!;
        // The callback runs outside the lock. If it throws, the operation ends Unavailable without
        // ever reaching the coordinator, and the caller still gets its token.
        try { onAccepted?.Invoke(); }
        catch
        {
            accepted.Admission.Dispose();
            Finish(accepted, ProbeOperationStatus.Unavailable);
            return Snapshot(accepted, true);
        }

        // Execution is started without awaiting it. The caller sees the Queued snapshot and
        // follows the outcome by Poll or WaitAsync.
        _ = ExecuteAsync(accepted);
        return Snapshot(accepted, true);
    }

    public ProbeOperationView<T> Submit(
        string peer,
        string session,
        Guid requestId,
        long createdAtMs,
        ProbePriority priority,
        Func<CancellationToken, Task<T>> factory,
        Func<bool>? current = null,
        Action? onAccepted = null)
    {
        // Adapts a factory that ignores the observation callback to the full form.
        return factory is null
            ? new(null, ProbeOperationStatus.Unavailable, default!, false)
            : Submit(peer, session, requestId, createdAtMs, priority,
                (ct, _) => factory(ct), current, onAccepted);
    }

    public ProbeOperationView<T> Poll(string peer, string session, string token)
    {
        if (!IdentityValid(peer, session) || !TokenValid(token))
            return new(null, ProbeOperationStatus.Unavailable, default!, false);

        Operation? operation;
        lock (_gate)
        {
            Purge(Now());
            // A token owned by another peer or session gets the same Unavailable answer as an
            // unknown token.
            if (!Owned(peer, session, token, out var request))
                return new(null, ProbeOperationStatus.Unavailable, default!, false);
            // The token is still reserved but the result was evicted, so View reports Expired.
            if (!_operations.TryGetValue(token, out operation))
                return View(request);
        }
        // The caller's guard runs outside the lock. Finish keeps the guard on Completed
        // operations, so a held result is dropped once the guard fails or throws.
        if (!CurrentValid(operation)) return EndObservation(peer, session, token, Rejection(operation));
        return Snapshot(operation);
    }

    /// <summary>Ends this actor's local observation of an owned operation.</summary>
    public ProbeOperationView<T> Cancel(string peer, string session, string token)
    {
        return EndObservation(peer, session, token, ProbeOperationStatus.Cancelled);
    }

    private ProbeOperationView<T> EndObservation(string peer, string session, string token,
        ProbeOperationStatus status)
    {
        if (!IdentityValid(peer, session) || !TokenValid(token))
            return new(null, ProbeOperationStatus.Unavailable, default!, false);
        Operation? cancel = null;
        ProbeOperationView<T> view;
        lock (_gate)
        {
            Purge(Now());
            if (!Owned(peer, session, token, out var request))
                return new(null, ProbeOperationStatus.Unavailable, default!, false);
            if (!_operations.TryGetValue(token, out var operation))
                return View(request);
            // Only Queued, Running or Completed operations are overridden; an operation already
            // Busy, Cancelled, Unavailable or Expired keeps its status.
            if (operation.Status is ProbeOperationStatus.Queued or ProbeOperationStatus.Running or ProbeOperationStatus.Completed)
            {
                // Only a queued operation has its admission token cancelled, which releases its
                // wait for a lease. A running one learns through Observing that observation has
                // ended.
                if (operation.Status == ProbeOperationStatus.Queued)
                    cancel = operation;
                operation.Status = status;
                operation.Value = default!;
                operation.Current = null;
                // Completing the observation task wakes WaitAsync callers at once; its
                // continuations are queued, so they do not run under the lock.
                operation.Observation.TrySetResult(SnapshotLocked(operation));
            }
            view = SnapshotLocked(operation);
        }
        if (cancel is null)
            return view;

        // ExecuteAsync may already have disposed the source, so disposal is ignored here.
        try
        {
            cancel.Admission.Cancel();
        }
        catch (ObjectDisposedException) { }
        return view;
    }

    public bool IsObserving(string peer, string session, string token)
    {
        if (!IdentityValid(peer, session) || !TokenValid(token)) return false;
        Operation? operation;
        lock (_gate)
        {
            // Unlike Poll, no purge runs here.
            if (!Owned(peer, session, token, out _) || !_operations.TryGetValue(token, out operation))
                return false;
        }
        return Observing(operation);
    }

    /// <summary>Ends local observation of an actor session's unfinished operations only.</summary>
    public void CancelSession(string session)
    {
        Operation[] owned;
        lock (_gate)
        {
            // Operations are collected under the lock and cancelled after it is released, each
            // with its own peer. Finished ones are left alone.
            owned = _operations.Values
                .Where(x => x.Request.Key.Session == session &&
                    x.Status is ProbeOperationStatus.Queued or ProbeOperationStatus.Running)
                .ToArray();
        }
        foreach (var operation in owned)
            Cancel(operation.Request.Key.Peer, session, operation.Request.Token);
    }

    public async Task<ProbeOperationView<T>> WaitAsync(string peer, string session, string token,
        CancellationToken ct = default)
    {
        // A token that is already cancelled still ends observation of the operation before the
        // exception is thrown.
        if (ct.IsCancellationRequested)
        {
            Cancel(peer, session, token);
            ct.ThrowIfCancellationRequested();
        }
        var first = Poll(peer, session, token);
        // Only Queued or Running results need waiting. Any other result, including Unavailable for
        // a bad token, is returned at once.
        if (first.Status is not (ProbeOperationStatus.Queued or ProbeOperationStatus.Running))
            return first;
        Task<ProbeOperationView<T>> observation;
        lock (_gate)
        {
            if (!Owned(peer, session, token, out var request))
                return new(null, ProbeOperationStatus.Unavailable, default!, false);
            if (!_operations.TryGetValue(token, out var current))
                return View(request);
            // The task is read in a second locked step because the operation may have been evicted
            // since the poll.
            observation = current.Observation.Task;
        }

        try
        {
            // The completed view is not used. The final Poll re-runs ownership and guard checks
            // and may report Expired if eviction happened meanwhile.
            await observation.WaitAsync(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            return Poll(peer, session, token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation ends observation; other cancellations propagate
            // untouched.
            Cancel(peer, session, token);
            throw;
        }
    }

    private async Task ExecuteAsync(Operation operation)
    {
        OwnedProbeLease? lease = null;
        var status = ProbeOperationStatus.Unavailable;
        var value = default(T)!;
        try
        {
            // Waiting for the lease can be cancelled through the admission token when the
            // operation is cancelled while queued.
            lease = await _coordinator.AcquireAsync(operation.Priority, operation.Admission.Token)
                .ConfigureAwait(false);
            // Observation may have ended while waiting for the lease. The lease is then released
            // in the finally block without running the factory.
            if (!Observing(operation))
            {
                status = Rejection(operation);
                return;
            }
            Func<CancellationToken, Func<bool>, Task<T>>? factory;
            lock (_gate)
            {
                // A status other than Queued here was set by EndObservation, and it is kept as the
                // result.
                if (operation.Status != ProbeOperationStatus.Queued)
                {
                    status = operation.Status;
                    return;
                }
                operation.Status = ProbeOperationStatus.Running;
                factory = operation.Factory;
            }
            // The factory runs on the thread pool. It gets the admission token and a callback it
            // can poll to learn whether observation continues.
            value = await Task.Run(async () =>
            {
                if (!Observing(operation))
                    throw new OperationCanceledException();
                return await factory!(operation.Admission.Token, () => Observing(operation)).ConfigureAwait(false);
            }, CancellationToken.None).ConfigureAwait(false);
            // A value produced after observation ended is dropped, and the status becomes
            // Cancelled or, if the guard threw, Unavailable.
            status = Observing(operation) ? ProbeOperationStatus.Completed : Rejection(operation);
        }
        catch (ProbeAdmissionBusyException)
        {
            status = ProbeOperationStatus.Busy;
        }
        catch (OperationCanceledException)
        {
            status = Rejection(operation);
        }
        catch
        {
            status = ProbeOperationStatus.Unavailable;
        }
        finally
        {
            // A failure while releasing the lease turns even a successful result into Unavailable.
            try { lease?.Dispose(); }
            catch { status = ProbeOperationStatus.Unavailable; }
            operation.Admission.Dispose();
            Finish(operation, status, value);
        }
    }

    private bool Observing(Operation operation)
    {
        lock (_gate)
        {
            // Cheap state checks under the lock come first, so a stopped operation never calls the
            // caller's guard.
            if (!operation.OwnershipPending || operation.GuardUnavailable ||
                operation.Status is not (ProbeOperationStatus.Queued or ProbeOperationStatus.Running))
                return false;
        }
        // The guard runs outside the lock, and the state is checked again afterwards because
        // another thread may have ended the operation meanwhile.
        if (!CurrentValid(operation)) return false;
        lock (_gate)
            return operation.OwnershipPending &&
                operation.Status is ProbeOperationStatus.Queued or ProbeOperationStatus.Running;
    }

    private bool CurrentValid(Operation operation)
    {
        Func<bool>? current;
        lock (_gate)
        {
            if (operation.GuardUnavailable) return false;
            current = operation.Current;
        }
        try
        {
            // A missing guard counts as valid.
            if (current is not null && !current()) return false;
        }
        catch
        {
            // A throwing guard marks the operation permanently, so later checks fail without
            // calling it and rejections report Unavailable.
            lock (_gate) operation.GuardUnavailable = true;
            return false;
        }
        return true;
    }

    private ProbeOperationStatus Rejection(Operation operation)
    {
        lock (_gate)
            return operation.GuardUnavailable ? ProbeOperationStatus.Unavailable : ProbeOperationStatus.Cancelled;
    }

    private void Finish(Operation operation, ProbeOperationStatus status, T value = default!)
    {
        lock (_gate)
        {
            // Finish is idempotent: only the first call after acceptance records a result.
            if (!operation.OwnershipPending)
                return;
            // A terminal status set earlier by EndObservation is kept; only a Queued or Running
            // status takes the reported one.
            if (operation.Status is ProbeOperationStatus.Queued or ProbeOperationStatus.Running)
                operation.Status = status;
            operation.Value = operation.Status == ProbeOperationStatus.Completed ? value : default!;
            operation.OwnershipPending = false;
            operation.FinishedAt = Now();
            operation.Factory = null;
            // The guard is kept on completed results, so Poll can still revoke them later.
            if (operation.Status != ProbeOperationStatus.Completed)
                operation.Current = null;
            operation.Observation.TrySetResult(SnapshotLocked(operation));
            // Purging right after finishing enforces the completed-result limit at once, using the
            // clock value just taken by Now.
            Purge(_lastNow);
        }
    }

    private ProbeOperationView<T> Snapshot(Operation operation, bool isNew = false)
    {
        // IsNew is true only for the call that created the operation; duplicate submissions return
        // IsNew false through Poll.
        lock (_gate) return SnapshotLocked(operation) with { IsNew = isNew };
    }

    private static ProbeOperationView<T> SnapshotLocked(Operation operation)
    {
        return new(operation.Request.Token, operation.Status, operation.Value, operation.OwnershipPending);
    }

    private ProbeOperationView<T> View(Tombstone request)
    {
        return !_operations.TryGetValue(request.Token, out var operation)
            ? new(request.Token, ProbeOperationStatus.Expired, default!, false)
            : SnapshotLocked(operation);
    }

    private bool Owned(string peer, string session, string token, out Tombstone request)
    {
        // Ownership needs an exact, case-sensitive match of both peer and session with the values
        // recorded at submission.
        if (_tokens.TryGetValue(token, out request!) && request.Key.Peer == peer && request.Key.Session == session)
            return true;
        request = null!;
        return false;
    }

    private long Now() => _lastNow = Math.Max(_lastNow, _clock());

    private void Purge(long now)
    {
        // First, results finished at least 120 s ago are evicted.
        foreach (var finished in _operations.Values
            .Where(x => !x.OwnershipPending && now - x.FinishedAt >= ResultTtlMs).ToArray())
            Evict(finished, now);

        var completed = _operations.Values.Where(x => !x.OwnershipPending)
            .OrderBy(x => x.FinishedAt).ThenBy(x => x.Sequence).ToArray();
        // Then at most 64 finished results are kept, oldest first by finish time, then by
        // sequence. For example, 66 finished results evict the two oldest.
        foreach (var old in completed.Take(Math.Max(0, completed.Length - MaxCompleted)))
            Evict(old, now);
        // Last, tombstones whose operations are gone and whose reservation has lapsed free their
        // request key and token.
        foreach (var tombstone in _requests.Values.Where(x => !_operations.ContainsKey(x.Token) && now >= x.ExpiresAt).ToArray())
        {
            _requests.Remove(tombstone.Key);
            _tokens.Remove(tombstone.Token);
        }
    }

    private void Evict(Operation operation, long now)
    {
        _operations.Remove(operation.Request.Token);
        // The expiry is only ever moved forward, giving the tombstone at least the full tombstone
        // TTL after eviction.
        operation.Request.ExpiresAt = Math.Max(operation.Request.ExpiresAt, now + TombstoneTtlMs);
    }

    private static bool IdentityValid(string peer, string session)
        => !string.IsNullOrWhiteSpace(peer) && peer.Length <= 256 &&
            !string.IsNullOrWhiteSpace(session) && session.Length <= 128;

    /// <summary>
    /// Uppercase hex passes this check but cannot match the lowercase tokens issued, so it ends as
    /// Unavailable.
    /// </summary>
    private static bool TokenValid(string token)
        => token is not null && token.Length == 32 && token.All(char.IsAsciiHexDigit);

    private readonly record struct RequestKey(string Peer, string Session, Guid Id);

    private sealed class Tombstone
    {
        public readonly RequestKey Key;
        public readonly string Token;
        /// <summary>
        /// Mutable because eviction extends it.
        /// </summary>
        public long ExpiresAt;

        public Tombstone(RequestKey key, string token, long expiresAt)
        {
            Key = key;
            Token = token;
            ExpiresAt = expiresAt;
        }
    }

    private sealed class Operation
    {
        public readonly Tombstone Request;
        public readonly ProbePriority Priority;
        public readonly long Sequence;
        /// <summary>
        /// Cancelled only while queued, and disposed once, when the operation finishes.
        /// </summary>
        public readonly CancellationTokenSource Admission = new();
        /// <summary>
        /// Continuations run asynchronously because the result is set while the gate is held.
        /// </summary>
        public readonly TaskCompletionSource<ProbeOperationView<T>> Observation = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Func<CancellationToken, Func<bool>, Task<T>>? Factory;
        public Func<bool>? Current;
        public ProbeOperationStatus Status;
        /// <summary>
        /// True from acceptance until Finish. Live limits and observation depend on it, and
        /// eviction ignores the operation until it becomes false.
        /// </summary>
        public bool OwnershipPending;
        /// <summary>
        /// Set once the caller's guard throws, and never cleared.
        /// </summary>
        public bool GuardUnavailable;
        public T Value = default!;
        public long FinishedAt;

        public Operation(Tombstone request, ProbePriority priority, Func<CancellationToken, Func<bool>, Task<T>> factory,
            Func<bool>? current, long sequence)
        {
            Request = request;
            Priority = priority;
            Sequence = sequence;
            Factory = factory;
            Current = current;
            OwnershipPending = true;
        }
    }
}
