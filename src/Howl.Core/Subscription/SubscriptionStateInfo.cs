/*
 * Snapshot of a subscription's receive and apply times and its pending and empty flags.
 */
using System.Security.Cryptography;

namespace Howl.Core;

/// <summary>
/// Empty being true alone makes SubscriptionSession report Unavailable.
/// </summary>
public sealed record SubscriptionStateInfo(
    DateTimeOffset? ReceivedAt,
    DateTimeOffset? AppliedAt,
    bool Pending,
    bool Empty);
