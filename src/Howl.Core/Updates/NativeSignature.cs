/*
 * Records for the outcome of a signature check (trust, signer key hash, failure code) and the raw
 * native signature details.
 */
using System.Security.Cryptography.X509Certificates;

namespace Howl.Core;

public sealed record SignatureVerdict(
    bool Trusted,
    string? SignerKeySha256,
    bool TimestampTrusted,
    SignatureFailure FailureCode);

public sealed record NativeSignature(
    uint TrustStatus,
    string? SignerKeySha256,
    bool CodeSigningEku,
    bool TimestampTrusted,
    string? DigestOid = null,
    string? FileDigestOid = null);
