/*
 * Plain data records for reliability operations. A request names an operation, target, session and
 * request id, with an optional token, group, expected value, revisions and profile. A response
 * carries status, delay, selection flags, health and recovery snapshots, and revision and
 * generation counters. Being records, both compare by value over all properties.
 */
namespace Howl.Core;


public sealed record ReliabilityRequest
{
    public ReliabilityOperation Operation { get; init; }
    /// <summary>
    /// Non-nullable strings default to empty rather than null when a sender leaves them unset.
    /// </summary>
    public string Target { get; init; } = "";
    public string? Group { get; init; }
    public string Session { get; init; } = "";
    public string RequestId { get; init; } = "";
    public long CreatedAtMs { get; init; }
    public string? Token { get; init; }
    public string? Expected { get; init; }
    public long PreferenceRevision { get; init; }
    public long? ExpectedManualRevision { get; init; }
    public string? ProfileId { get; init; }
}

public sealed record ReliabilityResponse
{
    /// <summary>
    /// Same empty-string default as on the request side.
    /// </summary>
    public string Session { get; init; } = "";
    public string? Token { get; init; }
    public ReliabilityStatus Status { get; init; }
    public int Delay { get; init; }
    public bool Selected { get; init; }
    public HealthSnapshot? Health { get; init; }
    public RecoverySnapshot? Recovery { get; init; }
    public bool PreferenceKnown { get; init; }
    public bool Persisted { get; init; }
    public bool TemporaryFallback { get; init; }
    public long ManualRevision { get; init; }
    public long ConfigGeneration { get; init; }
    public long NetworkGeneration { get; init; }
    public string? ProfileId { get; init; }
    public string? SelectionFingerprint { get; init; }
}
