using System.Threading;
using System.Threading.Tasks;

namespace Howl.Core;
public enum WatchdogHealthAction { Wait, Healthy, Recover }

public enum BoundedProbeStatus { Completed, Unavailable }

public enum ConnectivityEvidenceKind {
    SelectedResponded, SystemChecksFailed, SelectedChecksFailed,
    MultipleChecksFailed, NoNetwork, Inconclusive,
}

public enum HealthCause {
    None, NoNetwork, SelectedRequestsFailed, SystemNameResolution,
    HttpsRequestFailed, TlsHandshakeFailed, ProbeUnavailable,
    UnsupportedExit, ProfileInvalid, EvidenceExpired, UnsupportedService,
}

public enum HealthFinding { Unknown, Success, Failure, Unavailable }

public enum HealthScope { None, SelectedExitResponse }

public enum HealthState {
    Off, Connecting, Disconnecting, Checking, Available, Recovering,
    NoNetwork, RequestsFailed, Partial, CheckUnavailable,
    ProfileProblem, Unverified,
}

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
}

public enum ReliabilityStatus {
    Unsupported, Accepted, Pending, Completed, Failed,
    Cancelled, Unavailable, Stale, Busy,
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

enum UpdatePublisherMode { UnsignedCompatibility, PinnedPublisher }
