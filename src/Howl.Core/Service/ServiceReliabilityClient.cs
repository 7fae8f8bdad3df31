/*
 * Tracks the service's reliability state and runs reliability operations against it. Observe
 * handles every service response: it validates the snapshot, drops snapshots from retired sessions
 * or with lower counters, and stores the latest one under _gate. The Snapshot getter then
 * downgrades health that is too old, malformed or tied to a proxy selection that no longer matches
 * what ObserveProxies last saw. Operations go through RunAsync, which binds each one to the
 * current session, submits it, polls until a terminal status and cancels if it never reaches one,
 * with every exchange serialized by a one-slot semaphore.
 */
using System.Text.Json.Nodes;

namespace Howl.Core;

public sealed class ServiceReliabilityClient : IClashReliability
{
    private readonly ServiceClient _client;
    /// <summary>
    /// Guards every snapshot and selection field below; it is held only for short synchronous
    /// sections and never across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Allows one exchange with the service at a time, so submit, poll and cancel requests from
    /// concurrent operations never overlap.
    /// </summary>
    private readonly SemaphoreSlim _exchanges = new(1, 1);
    /// <summary>
    /// Sessions that have been replaced; Observe ignores snapshots that name them. _retiredOrder
    /// holds the same ids in retirement order so the set can be capped at 64 by evicting the
    /// oldest.
    /// </summary>
    private readonly HashSet<string> _retiredSessions = new(StringComparer.Ordinal);
    private readonly Queue<string> _retiredOrder = new();
    /// <summary>
    /// Latest accepted snapshot, or null after an unsupported, failed or invalid response.
    /// </summary>
    private ReliabilityResponse? _snapshot;
    /// <summary>
    /// Tick count when _snapshot was stored; Checking and Recovering health times out 30 seconds
    /// after this.
    /// </summary>
    private long _receivedAtMs;
    /// <summary>
    /// Set once any response has been observed, so SessionAsync asks for status only before the
    /// first observation.
    /// </summary>
    private bool _observed;
    private bool _supported;
    /// <summary>
    /// Session that the selection fields below belong to; they are reset when a snapshot with a
    /// different session is accepted.
    /// </summary>
    private string? _bindingSession;
    /// <summary>
    /// Fingerprint from the last proxy document; it stays null if it could not be computed, and
    /// null never matches.
    /// </summary>
    private string? _observedSelectionFingerprint;
    private bool _selectionObserved;
    /// <summary>
    /// Health observed at or before this time counts as expired; -1 means nothing has been revoked.
    /// </summary>
    private long _revokedThroughMs = -1;

    public ServiceReliabilityClient(
        ServiceClient client, ReliabilityResponse? initial = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        // A given initial value goes through Observe as a synthetic successful response, so it
        // gets the same validation and session binding as a live one.
        if (initial is not null)
        {
            Observe(new ServiceResponse(
                true, "stopped", 0, null, true, null, null, null, null)
            {
                ReliabilitySupported = true,
                Reliability = initial
            });
        }
    }

    /// <summary>
    /// Returns the stored snapshot, or a default response if there is none, with health rewritten
    /// when it cannot be relied on. Reading it can also advance the revocation mark.
    /// </summary>
    public ReliabilityResponse Snapshot
    {
        get
        {
            ReliabilityResponse value;
            HealthSnapshot health;
            long now;
            lock (_gate)
            {
                value = _snapshot ?? new ReliabilityResponse();
                health = value.Health;
                if (health is null)
                {
                    return value;
                }

                now = Environment.TickCount64;
                // Enum values outside the defined range are reported as Unverified with a
                // ProbeUnavailable cause instead of being passed on.
                if (!Enum.IsDefined(health.State)
                    || !Enum.IsDefined(health.Cause)
                    || !Enum.IsDefined(health.Scope))
                {
                    return value with
                    {
                        Health = new HealthSnapshot(
                            HealthState.Unverified,
                            HealthCause.ProbeUnavailable,
                            HealthScope.None,
                            0,
                            0,
                            false)
                    };
                }

                // Health that depends on the selected exit is trusted only while the selection
                // last observed for this session matches the snapshot's fingerprint. A mismatch
                // revokes everything up to this health's time, so this same health stays expired
                // even if the selection matches again, until health with a later ObservedAtMs
                // arrives.
                if (_selectionObserved
                    && _bindingSession == value.Session
                    && NetworkEvidence(health))
                {
                    if (!SelectionMatches(value))
                    {
                        Revoke(health);
                    }

                    if (!SelectionMatches(value)
                        || health.ObservedAtMs <= _revokedThroughMs)
                    {
                        return value with
                        {
                            Health = new HealthSnapshot(
                                HealthState.Unverified,
                                HealthCause.EvidenceExpired,
                                HealthScope.None,
                                0,
                                0,
                                false)
                        };
                    }
                }

                if (health.Fresh)
                {
                    // Age comes from the tick count; an ObservedAtMs that is negative or later
                    // than now gives long.MaxValue, which expires. Example: now 150000 and
                    // observed 100000 give age 50000, which is kept with AgeMs set; observed 20000
                    // gives 130000, which is replaced by expired Unverified health.
                    long age = now >= health.ObservedAtMs
                        && health.ObservedAtMs >= 0
                            ? now - health.ObservedAtMs
                            : long.MaxValue;
                    return value with
                    {
                        Health = age >= 120_000
                            ? new HealthSnapshot(
                                HealthState.Unverified,
                                HealthCause.EvidenceExpired,
                                HealthScope.None,
                                0,
                                120_000,
                                false)
                            : health with { AgeMs = age }
                    };
                }

                // Non-fresh health in these states no longer counts as evidence, so it becomes
                // Unverified; Checking and Recovering fall through to the next check.
                if (health.State == HealthState.Available
                    || health.State is HealthState.Degraded
                        or HealthState.Unverified
                        or HealthState.CheckUnavailable)
                {
                    return value with
                    {
                        Health = new HealthSnapshot(
                            HealthState.Unverified,
                            HealthCause.EvidenceExpired,
                            HealthScope.None,
                            0,
                            0,
                            false)
                    };
                }

                // A check in progress is trusted for 30 seconds after the snapshot was received.
                // After that, or if the tick count is earlier than the receive time, it shows as
                // CheckUnavailable; any other state reaches the final return unchanged.
                if (health.State is HealthState.Checking
                    or HealthState.Recovering
                    && (now < _receivedAtMs || now - _receivedAtMs >= 30_000))
                {
                    return value with
                    {
                        Health = new HealthSnapshot(
                            HealthState.CheckUnavailable,
                            HealthCause.EvidenceExpired,
                            HealthScope.None,
                            0,
                            0,
                            false)
                    };
                }

                return value;
            }
        }
    }

    /// <summary>
    /// Records the fingerprint of the current proxy selection for the bound session. The session is
    /// captured before fingerprinting, which runs outside the lock, and compared again afterwards;
    /// if Observe switched sessions in between, the result is discarded so it is never attached to
    /// the new session.
    /// </summary>
    public void ObserveProxies(JsonNode document)
    {
        string? observedSession;
        lock (_gate)
        {
            observedSession = _bindingSession;
        }

        string? fingerprint;
        try
        {
            fingerprint =
                RuntimeSelection.Fingerprint(document);
        }
        catch
        {
            // Any failure to fingerprint leaves null, which SelectionMatches treats as a mismatch,
            // so network-based health gets revoked.
            fingerprint = null;
        }

        lock (_gate)
        {
            if (observedSession != _bindingSession)
            {
                return;
            }

            _selectionObserved = true;
            _observedSelectionFingerprint = fingerprint;
            if (_snapshot?.Health is { } health
                && NetworkEvidence(health)
                && !SelectionMatches(_snapshot))
            {
                Revoke(health);
            }
        }
    }

    /// <summary>
    /// True when the health reflects traffic through the selected exit, which is why it must be
    /// checked against the observed selection.
    /// </summary>
    private static bool NetworkEvidence(HealthSnapshot health) =>
        health.Scope == HealthScope.SelectedExitResponse
        || health.Cause == HealthCause.SelectedRequestsFailed
        || health.State == HealthState.Available;

    private bool SelectionMatches(ReliabilityResponse value) =>
        _observedSelectionFingerprint is not null
        && value.SelectionFingerprint == _observedSelectionFingerprint;

    /// <summary>
    /// Only moves the mark forward, so a call with an earlier time never undoes a later revocation.
    /// </summary>
    private void Revoke(HealthSnapshot health)
    {
        _revokedThroughMs = Math.Max(
            _revokedThroughMs, health.ObservedAtMs);
    }

    /// <summary>
    /// Only writer of the snapshot. An unsupported, failed or invalid response clears it and marks
    /// reliability unsupported until a good response arrives.
    /// </summary>
    public void Observe(ServiceResponse response)
    {
        lock (_gate)
        {
            _observed = true;
            var value = response.Reliability;
            if (!response.ReliabilitySupported || !response.Ok || value is null
                || !ValidSnapshot(value))
            {
                _supported = false;
                _snapshot = null;
                return;
            }

            // Late responses from a replaced session are dropped without touching the current
            // state.
            if (_retiredSessions.Contains(value.Session))
            {
                return;
            }

            var current = _snapshot;
            if (current is not null)
            {
                if (current.Session == value.Session)
                {
                    // Within one session each counter may only stay the same or grow; a response
                    // with any lower counter is out of date and ignored. Equal counters are
                    // accepted and refresh the health.
                    if (value.ManualRevision < current.ManualRevision
                        || value.ConfigGeneration < current.ConfigGeneration
                        || value.NetworkGeneration < current.NetworkGeneration)
                    {
                        return;
                    }
                }
                else
                {
                    // Switching session retires the old one; past 64 retired ids the oldest is
                    // forgotten and could be accepted again.
                    _retiredSessions.Add(current.Session);
                    _retiredOrder.Enqueue(current.Session);
                    if (_retiredOrder.Count > 64)
                    {
                        _retiredSessions.Remove(_retiredOrder.Dequeue());
                    }
                }
            }

            if (_bindingSession != value.Session)
            {
                _bindingSession = value.Session;
                _selectionObserved = false;
                _observedSelectionFingerprint = null;
                _revokedThroughMs = -1;
            }

            _supported = true;
            _snapshot = value;
            _receivedAtMs = Environment.TickCount64;
            // Applies the selection already observed to the new snapshot at once, so mismatched
            // health is revoked before anyone reads it.
            if (_selectionObserved
                && value.Health is { } health
                && NetworkEvidence(health)
                && !SelectionMatches(value))
            {
                Revoke(health);
            }
        }
    }

    /// <summary>
    /// Rejects snapshots with non-canonical ids, an undefined status, negative counters or a
    /// malformed fingerprint; ProfileId may be null.
    /// </summary>
    private static bool ValidSnapshot(ReliabilityResponse value) =>
        ReliabilityProtocol.CanonicalId(value.Session)
        && Enum.IsDefined(value.Status)
        && value.ManualRevision >= 0
        && value.ConfigGeneration >= 0
        && value.NetworkGeneration >= 0
        && (value.ProfileId is null
            || ReliabilityProtocol.CanonicalId(value.ProfileId))
        && ReliabilityProtocol.ValidSelectionFingerprint(
            value.SelectionFingerprint);

    /// <summary>
    /// Captures the current snapshot and returns a check that is true only while reliability is
    /// still supported and the session, all three counters and ProfileId are unchanged. If there
    /// was no snapshot at capture time, the check always returns false.
    /// </summary>
    public Func<bool> CaptureGuard()
    {
        lock (_gate)
        {
            var original = _snapshot;
            return () =>
            {
                lock (_gate)
                {
                    return _supported && original is not null
                        && _snapshot is { } current
                        && original.Session == current.Session
                        && original.ManualRevision == current.ManualRevision
                        && original.ConfigGeneration == current.ConfigGeneration
                        && original.NetworkGeneration == current.NetworkGeneration
                        && original.ProfileId == current.ProfileId;
                }
            };
        }
    }

    public async Task<int> ProbeAsync(
        string name, int attempt, CancellationToken ct)
    {
        // Attempt numbers 0 to 2 map to the three probe operations; any other number throws before
        // the service is contacted.
        ReliabilityOperation operation = attempt switch
        {
            0 => ReliabilityOperation.Probe,
            1 => ReliabilityOperation.ProbeFirst,
            2 => ReliabilityOperation.ProbeRetry,
            _ => throw new ArgumentOutOfRangeException(nameof(attempt))
        };
        ReliabilityResponse response = await RunAsync(new ReliabilityRequest
        {
            Operation = operation,
            Target = name,
            Group = Branding.SelectorTag
        }, ct).ConfigureAwait(false);
        // A delay outside 0 to 120000 is treated as an unusable result instead of being returned.
        if (response.Delay is < 0 or > 120_000)
        {
            throw new ServiceReliabilityException(ReliabilityStatus.Unavailable);
        }

        return response.Delay;
    }

    public async Task SelectAsync(
        string group,
        string name,
        bool manual,
        string expected,
        CancellationToken ct,
        Func<bool>? originalGuard = null)
    {
        // A guard that has turned false, such as one from CaptureGuard after the session or
        // counters changed, cancels before any request is sent.
        if (originalGuard is not null && !originalGuard())
        {
            throw new OperationCanceledException();
        }

        ReliabilityResponse response = await RunAsync(new ReliabilityRequest
        {
            Operation = manual
                ? ReliabilityOperation.ManualSelect
                : ReliabilityOperation.Select,
            Target = name,
            Group = group,
            Expected = expected
        }, ct).ConfigureAwait(false);
        // A completed operation that did not report a selection still counts as a failure.
        if (!response.Selected)
        {
            throw new ServiceReliabilityException(ReliabilityStatus.Unavailable);
        }
    }

    public async Task SeedPreferenceAsync(
        string target,
        long revision,
        string profileId,
        CancellationToken ct)
    {
        // The session's ManualRevision is sent as ExpectedManualRevision, which ties the seed to
        // the revision seen here.
        ReliabilityResponse session = await SessionAsync(ct).ConfigureAwait(false);
        await RunAsync(new ReliabilityRequest
        {
            Operation = ReliabilityOperation.SeedPreference,
            Target = target,
            PreferenceRevision = revision,
            ProfileId = profileId,
            ExpectedManualRevision = session.ManualRevision
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the service for status only if nothing has been observed yet, then returns the snapshot
    /// or throws Unsupported. Once anything has been observed, status is not requested again, even
    /// after an unsupported response.
    /// </summary>
    private async Task<ReliabilityResponse> SessionAsync(CancellationToken ct)
    {
        bool observed;
        lock (_gate)
        {
            observed = _observed;
        }

        if (!observed)
        {
            ServiceResponse response =
                await _client.StatusAsync(ct).ConfigureAwait(false);
            Observe(response);
        }

        lock (_gate)
        {
            return _supported && _snapshot is not null
                ? _snapshot
                : throw new ServiceReliabilityException(
                    ReliabilityStatus.Unsupported);
        }
    }

    private async Task<ReliabilityResponse> RunAsync(
        ReliabilityRequest payload, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var session = await SessionAsync(ct).ConfigureAwait(false);
        // Each request is stamped with the current session, a new hex id and the creation time,
        // then checked locally by ReliabilityProtocol.Validate before anything is sent.
        var request = payload with
        {
            Session = session.Session,
            RequestId = Guid.NewGuid().ToString("N"),
            CreatedAtMs = Environment.TickCount64
        };
        var submitCommand = new ServiceRequest(
            "reliability-submit", null, null, null, ServiceProtocol.Version, null, false)
        {
            Reliability = request
        };
        if (!ReliabilityProtocol.Validate(
            submitCommand, Environment.TickCount64))
        {
            throw new ServiceReliabilityException(ReliabilityStatus.Unavailable);
        }

        // The whole submit-and-poll loop shares one 30-second budget that is linked to the
        // caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        string? token = null;
        bool terminal = false;
        try
        {
            try
            {
                var submitted = Read(await ExchangeAsync(submitCommand, timeout.Token)
                    .ConfigureAwait(false), session.Session, null);
                token = submitted.Token;
                // Polls every 200 ms while the operation is pending or running; each poll needs a
                // canonical token, and Read checks that every reply belongs to the same session
                // and token.
                while (submitted.Status == ReliabilityStatus.Pending
                    || submitted.Status == ReliabilityStatus.Running)
                {
                    if (!ReliabilityProtocol.CanonicalId(token))
                    {
                        throw new ServiceReliabilityException(
                            ReliabilityStatus.Unavailable);
                    }

                    await Task.Delay(200, timeout.Token).ConfigureAwait(false);
                    var poll = Command("reliability-poll", request, token);
                    submitted = Read(
                        await ExchangeAsync(poll, timeout.Token).ConfigureAwait(false),
                        session.Session,
                        token);
                }

                // Set before the status check, so a terminal status other than Completed throws
                // without sending a cancel.
                terminal = true;
                if (submitted.Status != ReliabilityStatus.Completed)
                {
                    throw new ServiceReliabilityException(submitted.Status);
                }

                return submitted;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the internal timeout lands here; cancellation through the caller's token
                // passes through as OperationCanceledException.
                throw new ServiceReliabilityException(
                    ReliabilityStatus.Unavailable);
            }
        }
        finally
        {
            // If no terminal status was reached (timeout, cancellation or an error while polling),
            // a cancel is tried with its own 500 ms budget. That budget is not linked to the
            // caller's token, so the cancel is still sent after the caller cancels, and any
            // failure is ignored so the original exception propagates.
            if (!terminal && ReliabilityProtocol.CanonicalId(token))
            {
                try
                {
                    using var cancelTimeout =
                        new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                    await ExchangeAsync(
                        Command("reliability-cancel", request, token!),
                        cancelTimeout.Token).ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }
    }

    private async Task<ServiceResponse> ExchangeAsync(
        ServiceRequest request, CancellationToken ct)
    {
        // Waiting for the slot uses the same token, so an exchange held elsewhere can make this
        // one time out or cancel.
        await _exchanges.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await _client.ReliabilityAsync(request, ct).ConfigureAwait(false);
        }
        finally
        {
            _exchanges.Release();
        }
    }

    /// <summary>
    /// Checks one reply against the operation's session and, while polling, its token. Only a reply
    /// that is valid and Ok updates the snapshot through Observe.
    /// </summary>
    private ReliabilityResponse Read(
        ServiceResponse response,
        string session,
        string? token)
    {
        // An unsupported reply is still observed before throwing, which clears the snapshot.
        if (!response.ReliabilitySupported)
        {
            Observe(response);
            throw new ServiceReliabilityException(
                ReliabilityStatus.Unsupported);
        }

        var value = response.Reliability;
        if (value is null || !ValidSnapshot(value))
        {
            throw new ServiceReliabilityException(ReliabilityStatus.Unavailable);
        }

        lock (_gate)
        {
            // The reply must belong to the operation's session, and that session must still be the
            // current, supported one; otherwise the operation is Stale.
            if (value.Session != session || !_supported
                || _snapshot?.Session != session)
            {
                throw new ServiceReliabilityException(ReliabilityStatus.Stale);
            }
        }

        if (token is not null && value.Token != token)
        {
            throw new ServiceReliabilityException(ReliabilityStatus.Stale);
        }

        if (value.Token is not null
            && !ReliabilityProtocol.CanonicalId(value.Token))
        {
            throw new ServiceReliabilityException(ReliabilityStatus.Unavailable);
        }

        // A failed reply reporting Pending, Running or Completed would contradict the failure, so
        // it becomes Unavailable; any other status is passed through.
        if (!response.Ok)
        {
            throw new ServiceReliabilityException(
                value.Status is ReliabilityStatus.Pending
                    or ReliabilityStatus.Running
                    or ReliabilityStatus.Completed
                    ? ReliabilityStatus.Unavailable
                    : value.Status);
        }

        Observe(response);
        return value;
    }

    /// <summary>
    /// Poll and cancel requests carry only the session, request id and token of the original
    /// operation, plus a fresh creation time.
    /// </summary>
    private static ServiceRequest Command(
        string command,
        ReliabilityRequest original,
        string token) => new(
            command, null, null, null, ServiceProtocol.Version, null, false)
    {
        Reliability = new ReliabilityRequest
        {
            Session = original.Session,
            RequestId = original.RequestId,
            Token = token,
            CreatedAtMs = Environment.TickCount64
        }
    };
}
