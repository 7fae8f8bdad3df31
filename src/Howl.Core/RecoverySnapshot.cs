/*
 * A record of the phase, cause, exit code, counters and millisecond timings of one Core recovery
 * session, with a JSON export that normalizes those values before writing them. Serializing never
 * changes the snapshot itself.
 */
using System.Text.Json;

namespace Howl.Core;

/// <summary>Reducer state for a fail-closed Core lifecycle session.</summary>
public sealed record RecoverySnapshot(
    LifecyclePhase Phase,
    LifecycleCause Cause,
    int? ExitCode,
    int UnexpectedExits,
    int CoreRestarts,
    int RecoveryAttempts,
    int ConfirmedRecoveries,
    bool SelectedRequestRecovered,
    long? FailureToDetectionMs,
    long? DetectionToReserveMs,
    long? ReserveToSelectedSuccessMs,
    long? FailureToSelectedSuccessMs,
    long? ProcessRestartMs,
    long? PendingMs)
{
    /// <summary>
    /// Serializes only the closed reducer record. It deliberately excludes request
    /// ids, paths, command lines, logs and other payloads even if callers add data.
    /// </summary>
    public string ToSafeJson()
    {
        // The with-expression serializes a modified copy, so this instance stays as it was. An
        // undefined Phase falls back to CoreRunning and an undefined Cause to Unknown. Each
        // counter is clamped into 0..CounterLimit, so -3 is written as 0. ExitCode and
        // SelectedRequestRecovered are written unchanged.
        return JsonSerializer.Serialize(this with
        {
            Phase = Enum.IsDefined(Phase) ? Phase : LifecyclePhase.CoreRunning,
            Cause = Enum.IsDefined(Cause) ? Cause : LifecycleCause.Unknown,
            UnexpectedExits = Math.Clamp(UnexpectedExits, 0, RecoveryDiagnostics.CounterLimit),
            CoreRestarts = Math.Clamp(CoreRestarts, 0, RecoveryDiagnostics.CounterLimit),
            RecoveryAttempts = Math.Clamp(RecoveryAttempts, 0, RecoveryDiagnostics.CounterLimit),
            ConfirmedRecoveries = Math.Clamp(ConfirmedRecoveries, 0, RecoveryDiagnostics.CounterLimit),
            FailureToDetectionMs = Nonnegative(FailureToDetectionMs),
            DetectionToReserveMs = Nonnegative(DetectionToReserveMs),
            ReserveToSelectedSuccessMs = Nonnegative(ReserveToSelectedSuccessMs),
            FailureToSelectedSuccessMs = Nonnegative(FailureToSelectedSuccessMs),
            ProcessRestartMs = Nonnegative(ProcessRestartMs),
            PendingMs = Nonnegative(PendingMs),
        });
    }

    /// <summary>
    /// The pattern `is &gt;= 0` is false for null, so null stays null. Any negative duration also
    /// becomes null: -5 is written as null, while 0 and 120 pass through.
    /// </summary>
    private static long? Nonnegative(long? value) => value is >= 0 ? value : null;
}
