/*
 * Immutable view of a probe operation's token, status and value.
 */
namespace Howl.Core;

public sealed record ProbeOperationView<T>(
    string Token,
    ProbeOperationStatus Status,
    T? Value = default,
    bool OwnershipPending = false,
    bool IsNew = false);
