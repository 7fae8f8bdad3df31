/*
 * Refreshes the selected imported profile from its source URL through injected fetch and verify
 * delegates and writes the result back to ProfileCatalog. ForConnectAsync adds a fallback to the
 * last applied or saved text when a fetch fails. Before any write to the catalog after an await,
 * EnsureCurrent checks that the selection and its text are still the snapshot taken at the start.
 * MarkApplied records which text was connected.
 */
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Formats.Asn1;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;

namespace Howl.Core;

public interface IClashReliability
{
    Task<int> ProbeAsync(string name, int attempt, CancellationToken ct);

    Task SelectAsync(string group, string name, bool manual, string expected, CancellationToken ct,
        Func<bool>? originalGuard = null);

    Func<bool> CaptureGuard();

    /// <summary>
    /// Has an empty default body, so implementers need not handle proxy documents.
    /// </summary>
    public void ObserveProxies(JsonNode document) { }
}

public sealed class ImportedProfileSession
{
    private readonly ProfileCatalog catalog;
    private readonly Func<string, CancellationToken, Task<ImportOutcome>> fetch;
    private readonly Func<string, CancellationToken, Task> verify;

    public ImportedProfileSession(
        ProfileCatalog catalog,
        Func<string, CancellationToken, Task<ImportOutcome>> fetch,
        Func<string, CancellationToken, Task> verify)
    {
        this.catalog = catalog;
        this.fetch = fetch;
        this.verify = verify;
    }

    /// <summary>
    /// Besides the id, this compares Config text, so a concurrent refresh of the same profile also
    /// counts as a change. A null selection throws too.
    /// </summary>
    private void EnsureCurrent(ClientProfile profile, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (catalog.Selected?.Id != profile.Id || catalog.Selected.Config != profile.Config)
            throw new SubscriptionChangedException();
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var profile = catalog.Selected ?? throw new SubscriptionChangedException();
        // Built-in profiles and profiles without a URL cannot be refreshed; this exception is not
        // among the ones ForConnectAsync falls back on, so it propagates.
        if (profile.IsHowl || profile.SourceUrl.Length == 0)
            throw new InvalidOperationException(Loc.T("profiles_local"));
        var outcome = await fetch(profile.SourceUrl, ct);
        // A null outcome, any other import kind, or a missing config text all count as an invalid
        // profile.
        if (outcome?.Kind != ImportKind.ForeignConfig || outcome.ConfigJson is not { } raw)
            throw new SubscriptionProfileException();
        await verify(raw, ct);
        // Runs after the awaits, so a result for a profile that was deselected or changed in the
        // meantime is discarded instead of overwriting it.
        EnsureCurrent(profile, ct);
        catalog.Replace(profile with { Config = raw, ReceivedAt = DateTimeOffset.UtcNow });
    }

    // Returns the profile text that passed verification. On a fetch or profile failure the
    // last applied text (or the saved one) is verified and returned as a fallback.
    public async Task<SubscriptionFetchResult> ForConnectAsync(CancellationToken ct = default)
    {
        var profile = catalog.Selected ?? throw new SubscriptionChangedException();
        // Profiles without a URL skip the refresh and only verify their saved text.
        if (profile.SourceUrl.Length > 0)
        {
            try
            {
                await RefreshAsync(ct);
                profile = catalog.Selected!;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) when (e is HttpRequestException or TimeoutException or TaskCanceledException or SubscriptionProfileException)
            {
                EnsureCurrent(profile, ct);
                // Prefers the last applied text when it is non-empty, otherwise the saved Config.
                // A verify failure here propagates rather than falling back further.
                var backup = profile.AppliedConfig is { Length: > 0 } applied ? applied : profile.Config;
                await verify(backup, ct);
                EnsureCurrent(profile, ct);
                // Example: an HttpRequestException with status 404 gives HttpError; one without a
                // status code (connection failure) or a TimeoutException gives Network.
                var reason = e is SubscriptionProfileException ? SubscriptionFallbackReason.InvalidProfile
                    : e is HttpRequestException { StatusCode: not null } ? SubscriptionFallbackReason.HttpError
                    : SubscriptionFallbackReason.Network;
                return new SubscriptionFetchResult(backup, true, reason);
            }
        }
        await verify(profile.Config, ct);
        EnsureCurrent(profile, ct);
        return new SubscriptionFetchResult(profile.Config, false, SubscriptionFallbackReason.None);
    }

    /// <summary>
    /// Accepts only text equal to the current Config or AppliedConfig, which are the texts
    /// ForConnectAsync can return. Anything else, or a changed or built-in selection, throws.
    /// </summary>
    public void MarkApplied(string profileId, string raw)
    {
        var current = catalog.Selected;
        if (current is null || current.IsHowl || current.Id != profileId || (raw != current.Config && raw != current.AppliedConfig))
            throw new SubscriptionChangedException();
        catalog.Replace(current with { AppliedConfig = raw, AppliedAt = DateTimeOffset.UtcNow });
    }
}
