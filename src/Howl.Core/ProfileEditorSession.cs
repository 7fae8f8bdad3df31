/*
 * Edits the configuration of the catalog's selected profile while guarding against changes made
 * elsewhere. Open records a snapshot holding a fingerprint of the profile's id, token, source URL
 * and source config. ValidateAsync and SaveAsync compare that fingerprint with the current
 * selection through EnsureCurrent, both before and after the injected verify callback. A mismatch
 * raises SubscriptionChangedException. Saving overwrites a plain local profile but adds a local
 * copy for a Howl subscription or a profile with a source URL. ValidateJson is also the structural
 * check that ProfileDraftTools.Format relies on.
 */
namespace Howl.Core;

using System.Text.Json;

/// <summary>
/// The message is the localized text for the key, not the key itself.
/// </summary>
public sealed class ProfileEditorException : InvalidOperationException
{
    public ProfileEditorException(string key) : base(Loc.T(key)) { }
}

/// <summary>
/// SourceHash is the fingerprint taken at Open. SaveAsCopy uses the same test SaveAsync applies
/// when deciding whether to add a copy.
/// </summary>
public sealed record ProfileEditSnapshot(
    string ProfileId,
    string Name,
    string SourceHash,
    string Config,
    string WorkingConfig,
    bool SaveAsCopy);

/// <summary>
/// A strict editor. The profile must still be current immediately before save.
/// </summary>
public sealed class ProfileEditorSession
{
    private readonly ProfileCatalog _catalog;
    private readonly string _userDirectory;
    /// <summary>
    /// Receives the candidate config. Any exception it throws, other than cancellation, is reported
    /// as editor_core_rejected.
    /// </summary>
    private readonly Func<string, CancellationToken, Task> _verify;

    public ProfileEditorSession(ProfileCatalog catalog, string userDirectory, Func<string, CancellationToken, Task> verify)
    {
        _catalog = catalog;
        _userDirectory = userDirectory;
        _verify = verify;
    }

    /// <summary>
    /// Non-Howl profiles use their stored Config. Howl profiles read cached state from their
    /// directory under the user directory with their token, and a null result throws
    /// editor_no_cached_config.
    /// </summary>
    private string Source(ClientProfile profile)
    {
        if (!profile.IsHowl)
            return profile.Config;
        return SubscriptionState.ForApply(ProfileCatalog.DirectoryIn(_userDirectory, profile), profile.Token)
               ?? throw new ProfileEditorException("editor_no_cached_config");
    }

    /// <summary>
    /// Serializing the four values as a JSON array before hashing keeps their boundaries apart, so
    /// id "ab" with token "c" does not hash like id "a" with token "bc".
    /// </summary>
    private static string Fingerprint(ClientProfile profile, string source) =>
        SubscriptionState.Hash(JsonSerializer.Serialize(new[] { profile.Id, profile.Token, profile.SourceUrl, source }));

    public ProfileEditSnapshot Open()
    {
        var profile = _catalog.Selected ?? throw new ProfileEditorException("profiles_none");
        var source = Source(profile);
        // Also catches an empty or whitespace-only stored config on a non-Howl profile, which
        // Source returns without checking.
        if (string.IsNullOrWhiteSpace(source))
            throw new ProfileEditorException("editor_no_cached_config");
        // The working text comes from Howl's working state or from the applied config, depending
        // on the profile kind.
        var working = profile.IsHowl
            ? SubscriptionState.WorkingForEdit(ProfileCatalog.DirectoryIn(_userDirectory, profile), profile.Token)
            : profile.AppliedConfig;
        return new ProfileEditSnapshot(profile.Id, profile.Name, Fingerprint(profile, source), source, working,
            profile.IsHowl || profile.SourceUrl.Length > 0);
    }

    private ClientProfile EnsureCurrent(ProfileEditSnapshot snapshot, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var profile = _catalog.Selected;
        // Recomputing the fingerprint calls Source again, so a Howl cache that vanished since Open
        // throws editor_no_cached_config instead.
        if (profile is null || profile.Id != snapshot.ProfileId ||
            Fingerprint(profile, Source(profile)) != snapshot.SourceHash)
        {
            throw new SubscriptionChangedException();
        }
        return profile;
    }

    public static void ValidateJson(string raw)
    {
        // The size limit is counted in UTF-8 bytes.
        if (string.IsNullOrWhiteSpace(raw) ||
            System.Text.Encoding.UTF8.GetByteCount(raw) > SubscriptionProfile.MaxBytes)
            throw new ProfileEditorException("editor_invalid_json");
        try
        {
            using var document = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 64 });
            var root = document.RootElement;
            // Because && binds tighter than ||, either a non-empty outbounds array or a non-empty
            // endpoints array is enough: {"outbounds":[],"endpoints":[{}]} passes.
            if (root.ValueKind != JsonValueKind.Object ||
                !(root.TryGetProperty("outbounds", out var outbounds) && outbounds.ValueKind == JsonValueKind.Array &&
                  outbounds.GetArrayLength() > 0 ||
                  root.TryGetProperty("endpoints", out var endpoints) && endpoints.ValueKind == JsonValueKind.Array &&
                  endpoints.GetArrayLength() > 0))
                throw new ProfileEditorException("editor_invalid_json");
            // Duplicate names are checked only after the root shape has been accepted.
            Unique(root);
        }
        catch (JsonException)
        {
            // Malformed JSON, including nesting deeper than 64, ends up with the same key as the
            // other failures.
            throw new ProfileEditorException("editor_invalid_json");
        }
    }

    /// <summary>
    /// Rejects an object that repeats a property name at any depth. Names are compared ordinally,
    /// so "tag" and "Tag" count as different names.
    /// </summary>
    private static void Unique(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in node.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new ProfileEditorException("editor_invalid_json");
                Unique(property.Value);
            }
        }
        else if (node.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in node.EnumerateArray())
                Unique(item);
        }
    }

    public async Task ValidateAsync(ProfileEditSnapshot snapshot, string raw, CancellationToken ct = default)
    {
        // The first check fails fast before the possibly slow verify call. The second check
        // catches a profile change made while verify was awaited.
        EnsureCurrent(snapshot, ct);
        ValidateJson(raw);
        // Cancellation is rethrown unchanged so callers can tell it apart from a rejection. Every
        // other exception is replaced, and its details are dropped.
        try { await _verify(raw, ct); }
        catch (OperationCanceledException) { throw; }
        catch { throw new ProfileEditorException("editor_core_rejected"); }
        EnsureCurrent(snapshot, ct);
    }

    /// <returns>The saved profile. A linked subscription gets a new local copy.</returns>
    public async Task<ClientProfile> SaveAsync(ProfileEditSnapshot snapshot, string raw, CancellationToken ct = default)
    {
        await ValidateAsync(snapshot, raw, ct);
        // Checks once more right before writing and supplies the profile used below.
        var profile = EnsureCurrent(snapshot, ct);
        // The copy is named from the localized editor_copy_name text with the original name and
        // keeps its Preferences. The subscription itself is left unchanged.
        if (profile.IsHowl || profile.SourceUrl.Length > 0)
            return _catalog.AddLocalCopy(Loc.T("editor_copy_name", profile.Name), raw, profile.Preferences);
        // Only a plain local profile is changed in place, and its ReceivedAt is stamped with the
        // current UTC time.
        var updated = profile with { Config = raw, ReceivedAt = DateTimeOffset.UtcNow };
        _catalog.Replace(updated);
        return _catalog.Selected!;
    }
}
