/*
 * Runs one subscription fetch at a time under _gate: it reads the token, fetches, verifies, then
 * records the result in SubscriptionState. The generation is read at the start, and EnsureCurrent
 * is checked against it and the token before each state write or return. With fallback allowed,
 * the listed failures verify the stored backup and return it with a reason derived from the
 * exception.
 */
namespace Howl.Core;

public sealed partial class SubscriptionSession
{
    /// <summary>
    /// Fetches, verifies and records the subscription. With <paramref name="allowFallback"/> a network,
    /// HTTP or profile failure returns the last verified copy instead, with its reason. A confirmed
    /// empty subscription is recorded and rethrown.
    /// </summary>
    public async Task<SubscriptionFetchResult> FetchResultAsync(bool allowFallback, CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var token = _token();
            if (string.IsNullOrEmpty(token)) throw new InvalidOperationException(Loc.T("err_no_token"));
            // This snapshot is taken before any await and is compared by EnsureCurrent after each
            // slow step.
            var generation = Volatile.Read(ref _generation);
            UsedFallback = false;
            try
            {
                var raw = await _client.FetchSingBoxAsync(token, ct, timeout);
                await _verify(raw, ct);
                EnsureCurrent(token, generation, ct);
                // The copy is recorded only after it passed verification and the session was found
                // current.
                SubscriptionState.Receive(_directory, token, raw);
                _confirmedEmpty = null;
                return new SubscriptionFetchResult(raw, false, SubscriptionFallbackReason.None);
            }
            catch (NoActiveSubscriptionException)
            {
                EnsureCurrent(token, generation, ct);
                SubscriptionState.ConfirmEmpty(_directory, token);
                _confirmedEmpty = SubscriptionState.Hash(token);
                throw;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) when (allowFallback && e is HttpRequestException or TimeoutException
                or TaskCanceledException or SubscriptionProfileException)
            {
                EnsureCurrent(token, generation, ct);
                // Without a stored copy, the original exception is rethrown unchanged.
                if (SubscriptionState.ForFallback(_directory, token) is not { } backup) throw;
                // The backup goes through the same verification as a fresh copy before it is used.
                await _verify(backup, ct);
                EnsureCurrent(token, generation, ct);
                UsedFallback = true;
                // An HttpRequestException with a status code counts as a server answer
                // (HttpError); one without a status, a timeout, or a cancellation not from ct
                // counts as Network.
                var reason = e is SubscriptionProfileException ? SubscriptionFallbackReason.InvalidProfile
                    : e is HttpRequestException { StatusCode: not null } ? SubscriptionFallbackReason.HttpError
                    : SubscriptionFallbackReason.Network;
                return new SubscriptionFetchResult(backup, true, reason);
            }
        }
        finally { _gate.Release(); }
    }
}
