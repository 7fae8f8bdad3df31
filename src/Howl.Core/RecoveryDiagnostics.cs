/*
 * Times recovery episodes for a supervised core and counts lifecycle events, with all state
 * guarded by one lock. ObserveFailure opens an episode and hands out a ticket. Progress is then
 * reported through Detected, ReserveAcknowledged and SelectedRequestSucceeded, and each call is
 * refused unless the ticket still matches the open episode. Stop phases and clock faults
 * invalidate the episode by advancing the session and clearing every stamp, which makes
 * outstanding tickets stale. View turns the stamps into durations.
 */
namespace Howl.Core;

using System;

public sealed class RecoveryDiagnostics
{
    /// <summary>
    /// Counters saturate at this value instead of overflowing; see Increment.
    /// </summary>
    public const int CounterLimit = 1000000;
    private readonly object _gate = new();
    /// <summary>
    /// Read as milliseconds; a negative or decreasing reading is treated as a clock fault by Now.
    /// </summary>
    private readonly Func<long> _clock;
    private long _session;
    private long _episode;
    private RecoveryTicket _ticket;
    private LifecyclePhase _phase = LifecyclePhase.Unknown;
    private LifecycleCause _cause;
    private int? _exit;
    private int _exits;
    private int _restarts;
    private int _attempts;
    private int _recoveries;
    private long? _lastNow;
    private long? _failure;
    private long? _detection;
    private long? _reserve;
    private long? _success;
    private long? _restartAt;
    private long? _processRestart;
    private bool _active;
    private bool _recovered;
    /// <summary>
    /// Set by stop phases or a user stop and cleared only by BeginSession, so failures seen in
    /// between get no ticket.
    /// </summary>
    private bool _off;
    public RecoveryDiagnostics(Func<long>? monotonicMs = null) =>
        _clock = monotonicMs ?? (static () => Environment.TickCount64);
    /// <summary>
    /// Returns a fresh session id and forgets the last clock reading, so a clock that restarted
    /// lower is accepted. Cumulative counters and the episode sequence carry over.
    /// </summary>
    public long BeginSession()
    {
        lock (_gate)
        {
            InvalidateLocked();
            _lastNow = null;
            _off = false;
            _phase = LifecyclePhase.Unknown;
            _cause = LifecycleCause.None;
            _exit = null;
            return _session;
        }
    }

    public void Invalidate()
    {
        lock (_gate) InvalidateLocked();
    }

    private void InvalidateLocked()
    {
        _session++;
        _ticket = default;
        _failure = _detection = _reserve = _success = _restartAt = _processRestart = null;
        _active = _recovered = false;
    }

    public void RecordLifecycle(
        LifecyclePhase phase,
        LifecycleCause cause,
        int? exitCode = null)
    {
        lock (_gate)
        {
            // Undefined enum values are normalised so the stored phase and cause are always
            // defined members.
            phase = Enum.IsDefined(phase) ? phase : LifecyclePhase.Unknown;
            cause = Enum.IsDefined(cause) ? cause : LifecycleCause.Unknown;
            var now = Now();
            if (phase is LifecyclePhase.Off or LifecyclePhase.Stopping || cause == LifecycleCause.UserStop)
            {
                InvalidateLocked();
                _off = true;
            }
            else if (phase == LifecyclePhase.ServiceStopped) InvalidateLocked();
            if (phase is LifecyclePhase.Stopping or LifecyclePhase.CoreRestarting or
                LifecyclePhase.Repairing) _recovered = false;
            if (phase == LifecyclePhase.CoreRestarting) _restartAt = now;
            // Restart duration: CoreRestarting at 5000 then CoreRunning at 5800 gives 800.
            // CoreRunning with no pending restart stamp changes nothing here.
            if (phase == LifecyclePhase.CoreRunning && _restartAt is { } start && now is { } end)
            {
                _processRestart = end - start;
                _restartAt = null;
                _restarts = Increment(_restarts);
            }
            if (cause == LifecycleCause.CoreUnexpectedExit)
            {
                _exits = Increment(_exits);
                _exit = exitCode;
                _recovered = false;
            }
            _phase = phase;
            _cause = cause;
        }
    }
    public RecoveryTicket ObserveFailure()
    {
        lock (_gate)
        {
            // Off or an invalid clock yields the default ticket, which Current rejects.
            if (_off || Now() is not { } now) return default;
            // A failure seen while an episode is open joins it and keeps the original failure
            // time.
            if (_active) return _ticket;
            _failure = now;
            _detection = _reserve = _success = null;
            _active = true;
            _recovered = false;
            // Pre-increment starts issued episodes at 1, so Current can treat Episode 0 as no
            // ticket.
            return _ticket = new RecoveryTicket(_session, ++_episode);
        }
    }

    public bool Detected(RecoveryTicket ticket)
    {
        lock (_gate)
        {
            // Current is checked again after Now because a clock fault inside Now invalidates the
            // episode.
            if (!Current(ticket) || Now() is not { } now || !Current(ticket)) return false;
            // Only the first detection time is kept.
            _detection ??= now;
            return true;
        }
    }

    public bool Attempted(RecoveryTicket ticket)
    {
        lock (_gate)
        {
            if (!Current(ticket) || Now() is null || !Current(ticket)) return false;
            _attempts = Increment(_attempts);
            return true;
        }
    }

    public bool ReserveAcknowledged(RecoveryTicket ticket)
    {
        lock (_gate)
        {
            // Requires a detection stamp first, so the reserve interval always has a start.
            if (!Current(ticket) || _detection is null || Now() is not { } now || !Current(ticket)) return false;
            _reserve ??= now;
            return true;
        }
    }

    public bool SelectedRequestSucceeded(RecoveryTicket ticket, bool freshCurrentSelectedRequest)
    {
        lock (_gate)
        {
            if (!freshCurrentSelectedRequest || !Current(ticket) || Now() is not { } now || !Current(ticket))
                return false;
            _success = now;
            // Closing the episode makes later calls with this ticket fail and freezes the
            // durations View reports.
            _active = false;
            _recovered = true;
            _recoveries = Increment(_recoveries);
            return true;
        }
    }

    public RecoverySnapshot View()
    {
        lock (_gate)
        {
            var now = Now();
            return new(
                _phase, _cause, _exit, _exits, _restarts, _attempts, _recoveries, _recovered,
                Difference(_detection, _failure), Difference(_reserve, _detection),
                Difference(_success, _reserve), Difference(_success, _failure), _processRestart,
                _active ? Difference(now, _failure) : null);
        }
    }

    private bool Current(RecoveryTicket ticket) =>
        _active && !_off && ticket.Episode != 0 && ticket == _ticket;
    /// <summary>
    /// Saturating add: 999999 becomes 1000000, and 1000000 stays 1000000.
    /// </summary>
    private static int Increment(int count) => Math.Min(count, CounterLimit - 1) + 1;
    /// <summary>
    /// Null when either stamp is missing or the end precedes the start; failure 1000 and detection
    /// 1250 give 250.
    /// </summary>
    private static long? Difference(long? end, long? start) =>
        end is { } actualEnd && start is { } actualStart && actualEnd >= actualStart ? actualEnd - actualStart : null;
    /// <summary>
    /// The caller must hold _gate, because a fault invalidates shared state.
    /// </summary>
    private long? Now()
    {
        long value;
        try { value = _clock(); }
        catch { InvalidateLocked(); _cause = LifecycleCause.ClockInvalid; return null; }
        // A backward reading becomes the new baseline, so later readings are compared with it and
        // not with the earlier, higher value.
        if (value < 0 || _lastNow is { } previous && value < previous)
        {
            InvalidateLocked();
            _lastNow = value;
            _cause = LifecycleCause.ClockInvalid;
            return null;
        }
        _lastNow = value;
        return value;
    }
}
