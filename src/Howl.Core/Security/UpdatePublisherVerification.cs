/*
 * Decides whether downloaded update files need a publisher check, and runs it. In Disabled mode it
 * does nothing. In PinnedPublisher mode with a configured trust policy, it hands off to
 * ProtectedUpdatePreparation.RequirePublisherAsync. Any other setup throws NotConfigured. The
 * parameterless overloads use Mode and PublisherTrustPolicy.Current, and the others let callers
 * supply all of these.
 */
namespace Howl.Core;

internal static class UpdatePublisherVerification {
    internal static UpdatePublisherMode Mode { get; }

    internal static void EnsureReady() => EnsureReady(Mode, PublisherTrustPolicy.Current);

    internal static void EnsureReady(UpdatePublisherMode mode, PublisherTrustPolicy policy) {
        if (mode == UpdatePublisherMode.Disabled) return;
        // This rejects any mode besides the two known ones, and a pinned mode without a configured
        // policy.
        if (mode != UpdatePublisherMode.PinnedPublisher || !policy.IsConfigured)
            throw new SignatureVerificationException(SignatureFailure.NotConfigured);
    }

    internal static Task VerifyAsync(string path, CancellationToken ct) {
        // Cancellation is checked before the configuration, so a cancelled call raises
        // OperationCanceledException rather than a signature failure.
        ct.ThrowIfCancellationRequested();
        EnsureReady();
        return Mode == UpdatePublisherMode.Disabled
            ? Task.CompletedTask
            : ProtectedUpdatePreparation.RequirePublisherAsync(path, new AuthenticodeVerifier(), PublisherTrustPolicy.Current, ct);
    }

    internal static Task VerifyAsync(string path, IAuthenticodeVerifier verifier, PublisherTrustPolicy policy,
        UpdatePublisherMode mode, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        EnsureReady(mode, policy);
        return mode == UpdatePublisherMode.Disabled
            ? Task.CompletedTask
            : ProtectedUpdatePreparation.RequirePublisherAsync(path, verifier, policy, ct);
    }
}
