/*
 * Declares the shared value sets for health checks, preferences, probes, reliability operations,
 * signatures, updates, tunnels and imports, plus one interface for asynchronous signature checks.
 * No logic lives here. Every enum uses implicit numbering, so its first member is zero and is the
 * value of any uninitialized field of that type.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Howl.Core;
/// <summary>
/// Wait is zero, so a default action means wait rather than declaring the connection healthy or
/// starting recovery.
/// </summary>
public enum WatchdogHealthAction { Wait, Healthy, Recover }

public enum ConnectivityEvidenceKind {
    SelectedResponded, SystemChecksFailed, SelectedChecksFailed,
    MultipleChecksFailed, NoNetwork, Inconclusive,
}

public enum HealthCause {
    None, NoNetwork, SelectedRequestsFailed, SystemNameResolution,
    HttpsRequestFailed, TlsHandshakeFailed, ProbeUnavailable,
    UnsupportedExit, ProfileInvalid, EvidenceExpired, UnsupportedService,
    ProxyAddress, SystemFirewall, ServiceUnavailable,
}

/// <summary>
/// Unknown sits at zero, so a default finding means no result rather than success or failure.
/// </summary>
public enum HealthFinding { Unknown, Success, Failure, Unavailable }

public enum HealthScope { None, SelectedExitResponse }

/// <summary>
/// Values count up from Off at zero in declaration order. Inserting a member shifts the number of
/// every member after it, which matters wherever these states are stored or compared as integers.
/// </summary>
public enum HealthState {
    Off, Connecting, Disconnecting, Checking, Available, Recovering,
    NoNetwork, RequestsFailed, Partial, CheckUnavailable,
    ProfileProblem, Unverified,
    StaleTraffic, CurrentTrafficIssue, Degraded, Failed,
}

/// <summary>
/// Implementations check the Authenticode signature of the file at protectedPath against the given
/// publisher policy, and the token lets callers abandon a slow check.
/// </summary>
public interface IAuthenticodeVerifier
{
    Task<SignatureVerdict> VerifyAsync(string protectedPath,
        PublisherTrustPolicy policy, CancellationToken ct);
}

public enum PreferenceStoreStatus {
    Missing, Ready, Corrupt, UnsupportedVersion, ReadFailed,
}

public enum PreferenceWriteResult {
    Saved, Removed, NotFound, Rejected, Stale,
    ReadOnly, ReadFailed, WriteFailed, LimitExceeded,
}

public enum PreferredReturnDecision { Waiting, Eligible, Ineligible }

/// <summary>
/// Missing is zero, so an unset finding reads as absent evidence rather than a failed check.
/// </summary>
public enum PreferredReturnFinding { Missing, Success, Failed, Unavailable }

public enum PreferredReturnReason {
    None, NotStable, NotEligible, GuardChanged, MissingEvidence,
    FailedEvidence, UnavailableEvidence, StaleEvidence, InvalidTime, Gap,
}

public enum ProbeOperationStatus {
    Queued, Running, Completed, Unavailable, Cancelled, Expired, Busy,
}

public enum ProbePriority { Active, Recovery, ManualScan, Background }

public enum ReliabilityOperation {
    Probe, ProbeFirst, ProbeRetry, ManualSelect, Select, SeedPreference,
    RestorePreference, RequireManualSelection,
}

public enum ReliabilityStatus {
    Unsupported, Accepted, Pending, Completed, Failed,
    Cancelled, Unavailable, Stale, Busy,
    /// <summary>
    /// Running follows Busy and so has value 9; member order here does not follow the order in
    /// which an operation moves through these statuses.
    /// </summary>
    Running,
}

public enum ServiceLinkState {
    Connected, NotApplicable, Unavailable, Unauthorized, Unsupported,
}

public enum SignatureFailure {
    None, NotConfigured, Unsigned, Modified, WrongPublisher, WrongUsage,
    Untrusted, Revoked, RevocationUnavailable, ExpiredOrClock,
    TimestampMissing, Cancelled, Timeout, WorkerUnavailable, Busy,
    UnsupportedAlgorithm,
}

public enum UpdateFailureCode {
    None, OfferChanged, Manifest, Busy, Network, Timeout, Stalled,
    Transfer, Integrity, ProtectedStorage, ServiceUnavailable,
    ServiceUpgradeRequired, Protocol, Cancelled, UacCancelled,
    InstallerStart,
}

public enum UpdatePreparationStage { Checking, Downloading, Verifying, Ready }

/// <summary>
/// Without an access modifier this enum is internal, so only this assembly can use it, unlike the
/// public enums around it.
/// </summary>
enum UpdatePublisherMode { UnsignedCompatibility, PinnedPublisher, Disabled }

public enum TunnelState { Disconnected, Connecting, Connected, Disconnecting }

public enum ConnectionProbeState {
    Queued, Checking, Retrying, RetryWaiting, Working, NoReply, Failed,
    Cancelled, NotChecked,
}

public enum ConnectionProbeIssue { None, RequestDidNotStop, Deadline }

public enum SubscriptionFallbackReason { None, InvalidProfile, HttpError, Network }

/// <summary>What imported text turned out to be: a Howl subscription token; a share link or pasted profile; a config fetched from a URL.</summary>
public enum ImportKind { Howl, EditableProfile, ForeignConfig }

public enum NodeReach { Unknown, AddressAnswers, AddressSilent }
