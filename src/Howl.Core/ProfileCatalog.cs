/*
 * Keeps client profiles in the shared AppSettings, together with the selected id, and copies the
 * selected profile's token, config and preferences into the flat settings fields. Every change
 * builds a new list and passes through Commit. Commit swaps the values into the settings, calls
 * the save delegate, and increments Revision only if the save succeeds; if the save throws, it
 * restores the previous values. Migrate converts the older single token and imported config into
 * profiles, and can copy subscription state files into per-profile folders.
 */
namespace Howl.Core;

public sealed record ProfilePreferences
{
    public string DnsMode { get; set; } = ""; public string DnsCustom { get; set; } = "";
    public string SplitDomains { get; set; } = ""; public string SplitPrograms { get; set; } = "";
    public bool OnlySelectedDomains { get; set; } public bool OnlySelectedPrograms { get; set; }
    public bool RussiaDirect { get; set; }
}

public sealed record ClientProfile
{
    /// <summary>
    /// This can be null for profiles stored before preferences existed; Migrate fills in the
    /// missing ones.
    /// </summary>
    public ProfilePreferences Preferences { get; init; } = null!;
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; init; } = "Howl"; public string Token { get; init; } = "";
    public string Config { get; init; } = ""; public string SourceUrl { get; init; } = "";
    public string AppliedConfig { get; init; } = "";
    public DateTimeOffset? ReceivedAt { get; init; }
    public DateTimeOffset? AppliedAt { get; init; }
    /// <summary>
    /// A non-empty token marks a profile that Add deduplicates by token rather than by source or
    /// config.
    /// </summary>
    public bool IsHowl => Token.Length > 0;
    public override string ToString() => Name;
}

public sealed class ProfileCatalog
{
    readonly AppSettings _settings; readonly Action _save;
    /// <summary>
    /// Counts successful commits only; a failed save leaves it unchanged.
    /// </summary>
    public long Revision { get; private set; }
    public IReadOnlyList<ClientProfile> Items => _settings.Profiles;
    public ClientProfile? Selected => Items.FirstOrDefault(p => p.Id == _settings.SelectedProfileId);
    public ProfileCatalog(AppSettings settings, Action save) { _settings = settings; _save = save;
        // Each id must be a 32-digit hex GUID in "N" form and unique, so two profiles with the
        // same id fail here.
        if (settings.Profiles is null || settings.Profiles.Any(p => p is null || !Guid.TryParseExact(p.Id, "N", out _))
            || settings.Profiles.Select(p => p.Id).Distinct().Count() != settings.Profiles.Count)
            throw new InvalidDataException(Loc.T("profiles_settings_invalid"));
        // After migration, a non-empty list must have a selection that matches one of its
        // profiles, and an empty list must have an empty selection.
        if (settings.ProfilesMigrated && (settings.Profiles.Count > 0
            ? settings.Profiles.All(p => p.Id != settings.SelectedProfileId)
            : settings.SelectedProfileId.Length > 0))
            throw new InvalidDataException(Loc.T("profiles_settings_invalid"));
        // Refreshes the flat fields from the selection so that code reading Token or
        // ImportedConfig sees the selected profile.
        if (settings.ProfilesMigrated) { settings.Token = Selected?.Token ?? ""; settings.ImportedConfig = Selected?.Config ?? "";
            settings.BindPreferences(Selected?.Preferences); } }

    public bool Migrate(string? legacyDirectory = null)
    {
        if (_settings.ProfilesMigrated)
        {
            // Returns false when there is nothing to back-fill, so nothing is saved.
            if (Items.All(p => p.Preferences is not null)) return false;
            Commit(Items.Select(p => p.Preferences is null ? p with { Preferences = _settings.LegacyPreferences() } : p).ToList(),
                _settings.SelectedProfileId);
            return true;
        }
        var profiles = new List<ClientProfile>();
        // The token profile is added before the imported one, so when both exist the last one, the
        // imported config, becomes selected.
        if (!string.IsNullOrWhiteSpace(_settings.Token)) profiles.Add(new ClientProfile { Token = _settings.Token });
        if (!string.IsNullOrWhiteSpace(_settings.ImportedConfig)) profiles.Add(new ClientProfile { Name = Loc.T("profiles_imported"), Config = _settings.ImportedConfig });
        if (legacyDirectory is not null) foreach (var p in profiles.Where(p => p.IsHowl))
        {
            var source = SubscriptionState.PathIn(legacyDirectory, p.Token);
            // File.Copy does not overwrite here, so an existing target file makes it throw and
            // stops the migration before the commit.
            if (File.Exists(source)) { var dir = DirectoryIn(legacyDirectory, p); Directory.CreateDirectory(dir); File.Copy(source, SubscriptionState.PathIn(dir, p.Token), false); }
        }
        profiles = [.. profiles.Select(p => p with { Preferences = _settings.LegacyPreferences() })];
        Commit(profiles, profiles.LastOrDefault()?.Id ?? "", true); return true; }

    public ClientProfile Add(ClientProfile profile)
    {
        if (!Guid.TryParseExact(profile.Id, "N", out _)) throw new InvalidDataException("Invalid profile identity");
        // A token profile matches any entry with the same token. Any other profile matches a
        // non-token entry with the same SourceUrl when one is given, and otherwise with the same
        // Config.
        var existing = Items.FirstOrDefault(p => profile.IsHowl ? p.Token == profile.Token
            : !p.IsHowl && (profile.SourceUrl.Length > 0 ? p.SourceUrl == profile.SourceUrl : p.Config == profile.Config));
        if (existing is not null)
        {
            // A matching token profile is kept unchanged. A matching non-token profile takes the
            // new config and receive time but keeps its own id, name and preferences, and it
            // becomes selected.
            var updated = existing.IsHowl ? existing : existing with { Config = profile.Config, ReceivedAt = profile.ReceivedAt };
            Commit(Items.Select(p => p.Id == existing.Id ? updated : p).ToList(), existing.Id);
            return updated;
        }
        if (Items.Any(p => p.Id == profile.Id)) throw new InvalidDataException("Invalid profile identity");
        // The empty with-expression copies the preferences, so the stored profile never shares an
        // instance with the caller or the settings.
        profile = profile with { Preferences = (profile.Preferences ?? _settings.CurrentPreferences()) with { } };
        Commit([.. Items, profile], profile.Id); return profile;
    }

    public ClientProfile AddLocalCopy(string name, string config, ProfilePreferences preferences)
    {
        var profile = new ClientProfile { Name = name, Config = config, ReceivedAt = DateTimeOffset.UtcNow, Preferences = (preferences ?? _settings.CurrentPreferences()) with { } };
        Commit([.. Items, profile], profile.Id); return profile;
    }

    public void Select(string id)
    {
        if (Items.All(p => p.Id != id)) throw new InvalidOperationException("Unknown profile");
        // Recommits a copy of the current list so the flat fields are rebound to the new selection
        // and saved.
        Commit([.. Items], id);
    }

    public void Rename(string id, string name)
    {
        // For example, "  " trims to an empty string and is rejected, and so is an 81-character
        // name.
        name = name.Trim(); if (name.Length is < 1 or > 80 || name.Any(char.IsControl))
            throw new InvalidOperationException(Loc.T("profiles_bad_name"));
        Replace(Items.Single(p => p.Id == id) with { Name = name });
    }

    public void Replace(ClientProfile profile)
    {
        if (Items.All(p => p.Id != profile.Id)) throw new InvalidOperationException("Unknown profile");
        // Preferences always come from the stored entry, so Replace cannot change them.
        profile = profile with { Preferences = Items.Single(p => p.Id == profile.Id).Preferences };
        Commit(Items.Select(p => p.Id == profile.Id ? profile : p).ToList(), _settings.SelectedProfileId);
    }

    public void Remove(string id)
    {
        var rest = Items.Where(p => p.Id != id).ToList();
        // Removing the selected profile selects the first remaining one, or none; an unknown id
        // commits the list unchanged.
        Commit(rest, id == _settings.SelectedProfileId ? rest.FirstOrDefault()?.Id ?? "" : _settings.SelectedProfileId);
    }

    void Commit(List<ClientProfile> profiles, string selected, bool? migrated = null)
    {
        var old = _settings.Profiles; var oldSelected = _settings.SelectedProfileId;
        var oldToken = _settings.Token; var oldConfig = _settings.ImportedConfig; var oldMigrated = _settings.ProfilesMigrated;
        _settings.Profiles = profiles; _settings.SelectedProfileId = selected;
        _settings.ProfilesMigrated = migrated ?? oldMigrated;
        _settings.Token = Selected?.Token ?? ""; _settings.ImportedConfig = Selected?.Config ?? "";
        _settings.BindPreferences(Selected?.Preferences);
        try { _save(); Revision++; } catch
        {
            _settings.Profiles = old; _settings.SelectedProfileId = oldSelected; _settings.Token = oldToken;
            _settings.ImportedConfig = oldConfig; _settings.ProfilesMigrated = oldMigrated;
            // Selected now resolves against the restored list and id, so the preferences are
            // rebound to the old selection before the exception is rethrown.
            _settings.BindPreferences(Selected?.Preferences); throw;
        }
    }

    public static string DirectoryIn(string root, ClientProfile profile)
    {
        // Requiring an "N" GUID keeps the id free of path separators, so the folder always stays
        // under root/profiles.
        if (!Guid.TryParseExact(profile.Id, "N", out _)) throw new InvalidDataException("Invalid profile identity");
        return Path.Combine(root, "profiles", profile.Id);
    }
}

public readonly record struct ProfileImportContext(string ProfileId, long CatalogRevision);
