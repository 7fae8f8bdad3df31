/*
 * An exception that carries a SignatureFailure code and uses the localized text for that code as
 * its message.
 */
namespace Howl.Core;

/// <summary>
/// Stable safe exception for native signature verification failures.
/// </summary>
public sealed class SignatureVerificationException : InvalidOperationException
{
    public SignatureFailure FailureCode { get; }

    /// <summary>
    /// The message comes from Loc.T applied to the key that Key maps from the code. FailureCode
    /// keeps the exact code even where several codes share one message.
    /// </summary>
    public SignatureVerificationException(SignatureFailure code) : base(Loc.T(Key(code))) => FailureCode = code;

    /// <summary>
    /// Timeout, WorkerUnavailable and Busy all map to the one "unavailable" key. Any code not
    /// listed falls to the generic untrusted key, including an integer cast to SignatureFailure
    /// outside the defined values.
    /// </summary>
    private static string Key(SignatureFailure code) => code switch
    {
        SignatureFailure.NotConfigured => "update_signature_not_configured",
        SignatureFailure.Unsigned => "update_signature_unsigned",
        SignatureFailure.Modified => "update_signature_modified",
        SignatureFailure.WrongPublisher => "update_signature_publisher",
        SignatureFailure.Revoked => "update_signature_revoked",
        SignatureFailure.RevocationUnavailable => "update_signature_revocation",
        SignatureFailure.ExpiredOrClock => "update_signature_expired",
        SignatureFailure.TimestampMissing => "update_signature_timestamp",
        SignatureFailure.UnsupportedAlgorithm => "update_signature_algorithm",
        SignatureFailure.Cancelled => "update_signature_cancelled",
        SignatureFailure.Timeout or SignatureFailure.WorkerUnavailable or SignatureFailure.Busy => "update_signature_unavailable",
        _ => "update_signature_untrusted",
    };
}
