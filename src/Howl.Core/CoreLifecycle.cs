/*
 * Defines the lifecycle phases of the service and core, and the causes recorded for moving between
 * them.
 */
namespace Howl.Core;

public enum LifecyclePhase {
    Unknown, Off, ServiceStarting, ServiceStopped,
    CoreStarting, CoreRunning, CoreReloading,
    CoreRestarting, CoreRestartFailed, Stopping,
    Repairing,
}
public enum LifecycleCause {
    None, UserStart, UserStop, PlannedReload,
    CoreUnexpectedExit, CrashRetry, CrashRetryExhausted,
    ServiceStarting, ServiceStopped, ClockInvalid, Unknown,
}
