/*
 * Declares the request and response records; optional values default to null, zero or false,
 * except that a response's Status defaults to "stopped" and WatchdogEnabled to true.
 */
namespace Howl.Core;

public sealed record ServiceRequest(
    string Cmd,
    string? Config = null,
    bool? Flag = null,
    string? Lang = null,
    int Protocol = 0,
    string? UpdateVersion = null,
    bool StreamUpdate = false
)
{
    /// <summary>
    /// These sit outside the positional parameter list, so they are set with an object initializer
    /// rather than through the constructor.
    /// </summary>
    public ReliabilityRequest? Reliability { get; init; }
    public string? StartupId { get; init; }
    public long StartupExpires { get; init; }
}

public sealed record ServiceResponse(
    bool Ok,
    string Status = "stopped",
    int Pid = 0,
    string? Error = null,
    bool WatchdogEnabled = true,
    PreparedUpdate? Update = null,
    SignatureFailure? UpdateSignatureFailure = null,
    UpdatePreparationProgress? UpdateProgress = null,
    UpdateFailureCode? UpdateFailure = null
)
{
    public bool ReliabilitySupported { get; init; }
    public ReliabilityResponse? Reliability { get; init; }
    public bool StartupSupported { get; init; }
    public string? StartupId { get; init; }
    public int? CoreExitCode { get; init; }
}
