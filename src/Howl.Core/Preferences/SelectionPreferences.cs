/*
 * Keeps per-profile selector preferences in one JSON document, reached through an injected reader
 * and an atomic writer, and turns manual selections into saved preferences. A caller first
 * captures an intent and later acknowledges it. Only the most recent local intent can be written,
 * and guard callbacks are checked again just before the write. Every public method holds one lock,
 * reloads and validates the whole document, and changes only that fresh copy before saving it
 * back.
 */
using System.Text.Json;

namespace Howl.Core;

public sealed class SelectionPreferences
{
    /// <summary>
    /// Both limits apply on load and on save: at most 128 selector entries across all profiles and
    /// at most 128 profiles, and at most 65,536 characters of serialized JSON.
    /// </summary>
    public const int MaximumEntries = 128, MaximumCharacters = 65_536;
    private readonly object _gate = new();
    /// <summary>
    /// _latestLocal is the only intent Acknowledge will persist. _savedIntent and _savedPreference
    /// record the last successful write, so acknowledging that intent again can answer Saved
    /// without writing a second time.
    /// </summary>
    private ManualSelectionIntent? _latestLocal, _savedIntent;
    private SelectionPreference? _savedPreference;
    private long _sequence;
    private Func<string?> read;
    private Action<string> writeAtomically;

    public SelectionPreferences(Func<string?> read, Action<string> writeAtomically)
    {
        this.read = read;
        this.writeAtomically = writeAtomically;
    }

    public ManualSelectionIntent CaptureManualIntent(SelectionIntentScope scope, string target, bool isLocal = true)
    {
        lock (_gate)
        {
            // Only local intents advance the sequence and replace the latest intent. A remote
            // intent gets sequence 0 and is later rejected by Acknowledge.
            var intent = new ManualSelectionIntent(scope, target, isLocal, isLocal ? ++_sequence : 0);
            if (isLocal) _latestLocal = intent;
            return intent;
        }
    }

    public SelectionPreferenceRead Read(string profileId, string selector)
    {
        lock (_gate)
        {
            var (status, profiles) = Load();
            SelectionPreference? preference = null;
            // An invalid profile id or selector yields no preference but still reports the store
            // status, for example Corrupt.
            if (Canonical(profileId) is { } key && ValidText(selector) && profiles.TryGetValue(key, out var selectors)) selectors.TryGetValue(selector, out preference);
            return new(status, preference);
        }
    }

    public PreferenceWriteResult Acknowledge(ManualSelectionIntent intent, bool accepted, Func<bool> originalCurrentGuard)
    {
        lock (_gate)
        {
            if (!accepted || !intent.IsLocal || !ValidScope(intent.Scope) || !ValidText(intent.Target)) return PreferenceWriteResult.Rejected;
            // The latest-intent check runs again after the guard because the lock is reentrant, so
            // a guard running on this thread could capture a newer intent. A throwing guard counts
            // as not current.
            if (!ReferenceEquals(intent, _latestLocal) || !Current(originalCurrentGuard) || !ReferenceEquals(intent, _latestLocal)) return PreferenceWriteResult.Stale;
            var (status, profiles) = Load();
            if (Unwritable(status) is { } unavailable) return unavailable;

            var profileId = Canonical(intent.Scope.ProfileId)!;
            // Acknowledging the already saved intent again answers Saved only if the stored entry
            // still equals what was written and the intent is still current. Nothing is rewritten
            // in that case.
            if (ReferenceEquals(intent, _savedIntent)) return profiles.TryGetValue(profileId, out var selectors) && selectors.GetValueOrDefault(intent.Scope.Selector) == _savedPreference && Current(originalCurrentGuard) && ReferenceEquals(intent, _latestLocal) ? PreferenceWriteResult.Saved : PreferenceWriteResult.Stale;
            if (!profiles.TryGetValue(profileId, out var mutable)) profiles[profileId] = mutable = new(StringComparer.Ordinal);
            // A missing entry counts as revision 0, so the first write stores revision 1. This
            // matches Load's rule that revisions are at least 1.
            var revision = mutable.GetValueOrDefault(intent.Scope.Selector)?.Revision ?? 0;
            if (revision == long.MaxValue) return PreferenceWriteResult.LimitExceeded;
            mutable[intent.Scope.Selector] = new(intent.Target, revision + 1);
            // The changes made so far touch only the freshly loaded copy, so returning here leaves
            // the store and the cached state unchanged.
            if (profiles.Sum(p => p.Value.Count) > MaximumEntries) return PreferenceWriteResult.LimitExceeded;
            // The save guard checks currency again right before the write. The cached saved state
            // is updated only when the result is Saved.
            var result = Save(profiles, () => Current(originalCurrentGuard) && ReferenceEquals(intent, _latestLocal));
            if (result == PreferenceWriteResult.Saved)
            {
                _savedIntent = intent;
                _savedPreference = mutable[intent.Scope.Selector];
            }
            return result;
        }
    }

    public PreferenceWriteResult RemoveProfile(string profileId, bool deletedSuccessfully, Func<bool>? originalCurrentGuard = null)
    {
        lock (_gate)
        {
            if (!deletedSuccessfully || Canonical(profileId) is not { } key) return PreferenceWriteResult.Rejected;
            var (status, profiles) = Load();
            if (Unwritable(status) is { } unavailable) return unavailable;
            if (!profiles.Remove(key)) return PreferenceWriteResult.NotFound;
            var result = Save(profiles, () => originalCurrentGuard is null || Current(originalCurrentGuard));
            if (result != PreferenceWriteResult.Saved) return result;
            // Clearing the latest intent for the removed profile makes any pending acknowledgement
            // for that profile return Stale.
            if (Canonical(_latestLocal?.Scope.ProfileId) == key) _latestLocal = null;
            return PreferenceWriteResult.Removed;
        }
    }

    private static bool Current(Func<bool> guard)
    {
        try { return guard(); } catch { return false; }
    }
    /// <summary>
    /// Corrupt or unsupported stores become read-only, and read failures pass through as
    /// ReadFailed. Missing and Ready stores are writable, and a Missing store starts empty.
    /// </summary>
    private static PreferenceWriteResult? Unwritable(PreferenceStoreStatus status) => status is PreferenceStoreStatus.Corrupt or PreferenceStoreStatus.UnsupportedVersion ? PreferenceWriteResult.ReadOnly : status == PreferenceStoreStatus.ReadFailed ? PreferenceWriteResult.ReadFailed : null;
    private PreferenceWriteResult Save(Dictionary<string, Dictionary<string, SelectionPreference>> profiles, Func<bool> guard)
    {
        // CamelCase naming writes members such as Revision as revision, which Load's exact
        // property checks expect. Dictionary keys are written unchanged.
        var json = JsonSerializer.Serialize(new { version = 1, profiles }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        if (json.Length > MaximumCharacters) return PreferenceWriteResult.LimitExceeded;
        // Size is checked before the guard, so the guard runs as late as possible before the
        // write.
        if (!guard()) return PreferenceWriteResult.Stale;
        try { writeAtomically(json); return PreferenceWriteResult.Saved; } catch { return PreferenceWriteResult.WriteFailed; }
    }

    private (PreferenceStoreStatus Status, Dictionary<string, Dictionary<string, SelectionPreference>> Profiles) Load()
    {
        var profiles = new Dictionary<string, Dictionary<string, SelectionPreference>>(StringComparer.Ordinal);
        string? raw;
        // A throwing reader gives ReadFailed and a null result gives Missing, both with an empty
        // dictionary.
        try { raw = read(); } catch { return (PreferenceStoreStatus.ReadFailed, profiles); }
        if (raw is null) return (PreferenceStoreStatus.Missing, profiles);
        // Any validation failure below throws into the catch, which reports Corrupt and discards
        // everything parsed so far.
        try
        {
            if (raw.Length > MaximumCharacters) throw new FormatException();
            using var document = JsonDocument.Parse(raw, new() { MaxDepth = 8 });
            var root = document.RootElement;
            // JSON may repeat a property, so version must occur exactly once. It is read before
            // the full shape check, so a newer version that has other properties reports
            // UnsupportedVersion rather than Corrupt.
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count(p => p.Name == "version") != 1 || !root.GetProperty("version").TryGetInt32(out var version)) throw new FormatException();
            if (version != 1) return (PreferenceStoreStatus.UnsupportedVersion, profiles);
            if (!ExactProperties(root, "version", "profiles")) throw new FormatException();
            var profilesValue = root.GetProperty("profiles");
            if (profilesValue.ValueKind != JsonValueKind.Object) throw new FormatException();
            var entries = 0;
            foreach (var profile in profilesValue.EnumerateObject())
            {
                // Profile names must already be in lowercase 32-digit canonical form. An uppercase
                // name turns into a different string through Canonical, which makes the store
                // Corrupt.
                if (Canonical(profile.Name) != profile.Name || profiles.ContainsKey(profile.Name) || profile.Value.ValueKind != JsonValueKind.Object) throw new FormatException();
                var selectors = new Dictionary<string, SelectionPreference>(StringComparer.Ordinal);
                foreach (var selector in profile.Value.EnumerateObject())
                {
                    // entries counts selectors across all profiles, so the 129th selector anywhere
                    // in the document fails.
                    if (++entries > MaximumEntries || !ValidText(selector.Name) || selectors.ContainsKey(selector.Name) || !ExactProperties(selector.Value, "target", "revision")) throw new FormatException();
                    var targetValue = selector.Value.GetProperty("target").GetString();
                    if (!ValidText(targetValue) || !selector.Value.GetProperty("revision").TryGetInt64(out var revision) || revision < 1) throw new FormatException();
                    selectors.Add(selector.Name, new(targetValue, revision));
                }
                // This check runs before each add, so at most 128 profiles are accepted.
                if (profiles.Count >= MaximumEntries) throw new FormatException();
                profiles.Add(profile.Name, selectors);
            }
            return (PreferenceStoreStatus.Ready, profiles);
        }
        catch { return (PreferenceStoreStatus.Corrupt, new(StringComparer.Ordinal)); }
    }

    private static bool ExactProperties(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object) return false;
        var keys = element.EnumerateObject().Select(p => p.Name).ToArray();
        // True only for an object whose keys are exactly the given names, each appearing once.
        // Extra, missing or duplicated keys fail.
        return keys.Length == names.Length && keys.Distinct(StringComparer.Ordinal).Count() == names.Length && names.All(n => keys.Contains(n, StringComparer.Ordinal));
    }

    /// <summary>
    /// Text must be non-blank, at most 256 characters long and free of control characters.
    /// </summary>
    internal static bool ValidText(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 256 && !value.Any(char.IsControl);

    /// <summary>
    /// Accepts only 32 hex digits without separators and returns them lowercased, so differently
    /// cased ids map to one key. Anything else yields null.
    /// </summary>
    internal static string? Canonical(string? value) => value is { Length: 32 } && Guid.TryParseExact(value, "N", out var guid) ? guid.ToString("N") : null;
    /// <summary>
    /// The generations and the manual revision only need to be non-negative.
    /// </summary>
    private static bool ValidScope(SelectionIntentScope scope) => Canonical(scope.ProfileId) is not null && ValidText(scope.OwnerId) && ValidText(scope.SessionId) && ValidText(scope.Selector) && scope.ConfigGeneration >= 0 && scope.NetworkGeneration >= 0 && scope.ManualRevision >= 0;
}
