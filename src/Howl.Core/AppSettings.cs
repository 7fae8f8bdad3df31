using System.Security.Cryptography;
using System.Text.Json;

namespace Howl.Core;

/// <summary>Application settings — split settings, subscription token, whether the connection is on (for auto-reconnect), etc.</summary>
public sealed class AppSettings
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    readonly ProfilePreferences _legacyPreferences = new();
    ProfilePreferences? _activePreferences;

    // Routing and DNS are profile-scoped from the first profile-aware build. Older settings
    // files carry the same fields above; they are profile-one fallback only until saved.
    internal ProfilePreferences LegacyPreferences() => _legacyPreferences with { };
    internal ProfilePreferences CurrentPreferences() => (_activePreferences ?? _legacyPreferences) with { };
    internal void BindPreferences(ProfilePreferences preferences) => _activePreferences = preferences;

    /// <summary>Schema marker: older settings may contain duplicate names or unknown remembered
    /// profile fields, which must not block the migration that quarantines them.</summary>
    public bool ProfilesMigrated { get; set; }
    /// <summary>Profile catalog and selected profile. Owned by <see cref="ProfileCatalog"/>.</summary>
    public List<ClientProfile> Profiles { get; set; } = [];
    public string SelectedProfileId { get; set; } = "";
    public string Token { get; set; } = "";
    /// <summary>
    /// Once BindPreferences has run, these setters write to the bound preferences and leave the
    /// legacy ones as they were. Values set by deserialization land in the legacy set.
    /// </summary>
    public string SplitDomains { get => (_activePreferences ?? _legacyPreferences).SplitDomains; set => (_activePreferences ?? _legacyPreferences).SplitDomains = value; }
    public string SplitPrograms { get => (_activePreferences ?? _legacyPreferences).SplitPrograms; set => (_activePreferences ?? _legacyPreferences).SplitPrograms = value; }
    /// <summary>Proxy-only: nothing but the selected domains goes through the tunnel.</summary>
    public bool OnlySelectedDomains { get => (_activePreferences ?? _legacyPreferences).OnlySelectedDomains; set => (_activePreferences ?? _legacyPreferences).OnlySelectedDomains = value; }
    /// <summary>Proxy-only: nothing but the selected programs goes through the tunnel.</summary>
    public bool OnlySelectedPrograms { get => (_activePreferences ?? _legacyPreferences).OnlySelectedPrograms; set => (_activePreferences ?? _legacyPreferences).OnlySelectedPrograms = value; }
    /// <summary>Whether Howl should reconnect on startup (if it was still on when the app closed).</summary>
    public bool AutoConnect { get; set; }
    /// <summary>Whether the shell's watchdog revives the connection on its own after an unexpected death.</summary>
    public bool WatchdogEnabled { get; set; } = true;
    /// <summary>System proxy state at the moment Howl turned it on: whether it was enabled at all, and its server and override then — restored when Howl turns it off.</summary>
    public bool ProxyWasEnabled { get; set; }
    public string ProxyWasServer { get; set; } = "";
    public string ProxyWasOverride { get; set; } = "";
    /// <summary>True when Howl enabled the system proxy itself and owns it until they turn it off (restore proxy).</summary>
    public bool ProxyIsOurs { get; set; }
    /// <summary>Was the sing-box service used by us (True) or were we in console mode (False) — on close we undo exactly that, and don't touch an external service we didn't manage.</summary>
    public bool ServiceWasUsed { get; set; }
    /// <summary>DNS resolver mode: "" / "auto", "custom" — your own server, "none" — don't change the system DNS.</summary>
    public string DnsMode { get => (_activePreferences ?? _legacyPreferences).DnsMode; set => (_activePreferences ?? _legacyPreferences).DnsMode = value; }
    /// <summary>Manual DNS server (when DnsMode = "custom").</summary>
    public string DnsCustom { get => (_activePreferences ?? _legacyPreferences).DnsCustom; set => (_activePreferences ?? _legacyPreferences).DnsCustom = value; }
    /// <summary>Fail-safe mode: allow traffic over the tunnel only (block direct-bind leaks).</summary>
    public bool KillSwitch { get; set; }
    /// <summary>Language override: "" — system, or a code from <see cref="Loc.Languages"/>.</summary>
    public string Language { get; set; } = "";
    public bool RussiaDirect { get => (_activePreferences ?? _legacyPreferences).RussiaDirect; set => (_activePreferences ?? _legacyPreferences).RussiaDirect = value; }
    public string ImportedConfig { get; set; } = "";
    /// <summary>Clash API secret of the last core Howl manages. Persisted so that the next shell can recognise the core it finds as its own.</summary>
    public string LastClashSecret { get; set; } = "";

    static string FilePath => Path.Combine(HowlPaths.UserDataDir, "settings.json");

    public static AppSettings Load() => LoadFrom(FilePath);
    public static AppSettings LoadFrom(string path)
    {
        // Only a missing file yields defaults. Unreadable JSON throws, as shown below.
        if (!File.Exists(path)) return new();
        try
        {
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path))
                ?? throw new InvalidDataException(Loc.T("profiles_settings_invalid"));
            // Legacy duplicate names may rename while being copied into the client; the import
            // copy, the in-memory array, and saved snapshots must keep one count all together.
            _ = new ProfileCatalog(settings, static () => { });
            return settings;
        }
        catch (JsonException)
        {
            // No fallback to replacement defaults is safer: Save may run periodically and would
            // turn a temporary parser or permission condition into the only available profile set.
            throw new InvalidDataException(Loc.T("profiles_settings_invalid"));
        }
    }

    public void Save() => SaveTo(FilePath);
    public void SaveTo(string path)
    {
        // A unique temporary name keeps concurrent saves apart, and CreateNew fails rather than
        // reuse an existing file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(JsonSerializer.SerializeToUtf8Bytes(this, Options));
                // The data reaches disk before the rename makes it the settings file.
                stream.Flush(flushToDisk: true);
            }
            // The file at path is replaced in one move, so a reader sees either the old settings
            // or the new ones.
            File.Move(temp, path, overwrite: true);
        }
        finally { try { File.Delete(temp); } catch { } }
    }
}
