namespace Howl.Core;

/// <summary>
/// Monotonic observation identity.
/// </summary>
/// <param name="Session">Zero-based recovery/process session identity.</param>
/// <param name="Episode">One-based failure epoch within the session.</param>
public readonly record struct RecoveryTicket(long Session, long Episode);
