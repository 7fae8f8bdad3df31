/*
 * Translates interface strings by key from JSON tables embedded in the assembly. Resolve picks a
 * supported language from a saved choice, then from the OS interface culture, and otherwise
 * English. Use sets Current and raises Changed. T looks a key up in Current, then in English, and
 * finally returns the key itself. Load parses each language's table once under a lock and caches
 * it, so every later lookup reads from memory.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Howl.Core;

/// <summary>Interface-language lookup backed by embedded JSON translations; English is the
/// default and the fallback. An unresolved key echoes the key itself rather than a blank.</summary>
public static class Loc
{
    /// <summary>
    /// Raised by Use only when the resolved language differs from Current, so picking the active
    /// language again notifies no one.
    /// </summary>
    public static event Action? Changed;
    private const string Fallback = "en";

    /// <summary>
    /// The only codes Resolve accepts; a code missing here is never loaded, even if its JSON
    /// resource exists.
    /// </summary>
    public static readonly IReadOnlyList<string> Languages = ["ru", "en", "de", "es", "it", "fr"];

    public static readonly IReadOnlyDictionary<string, string> LanguageNames = new Dictionary<string, string>
    {
        ["ru"] = "Русский", ["en"] = "English", ["de"] = "Deutsch",
        ["es"] = "Español", ["it"] = "Italiano", ["fr"] = "Français",
    };

    /// <summary>
    /// Keyed by language code and guarded by Sync. A missing or unparsable resource is stored as an
    /// empty map, so it is not searched for again on every lookup.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Cache = [];
    private static readonly object Sync = new();
    private static string _current = Fallback;

    public static string Current
    {
        get => _current;
        private set => _current = value;
    }

    /// <summary>Returns the saved language when it is supported, otherwise the OS interface
    /// language when supported, otherwise English.</summary>
    public static string Resolve(string? saved)
    {
        // The match is case-sensitive, so "EN" is rejected and resolution moves on to the OS
        // culture. Example: saved "pt" with an OS culture of "de" gives "de"; with an OS culture
        // of "ja" it gives "en".
        if (!string.IsNullOrWhiteSpace(saved) && Languages.Contains(saved)) return saved;
        var two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        return Languages.Contains(two) ? two : Fallback;
    }

    public static void Use(string language)
    {
        language = Resolve(language);
        if (language == Current) return;
        Current = language;
        Changed?.Invoke();
    }

    public static string T(string key, params object[] args)
    {
        // Example: a key missing from the "ru" table but present in "en" yields the English text;
        // a key missing from both yields the key itself.
        var text = Lookup(Current, key) ?? Lookup(Fallback, key) ?? key;
        // Without arguments the text is returned untouched, so braces in it are harmless; with
        // arguments it must be a valid composite format string.
        return args.Length == 0 ? text : string.Format(text, args);
    }

    private static string? Lookup(string lang, string key)
        => Load(lang) is { } map && map.TryGetValue(key, out var v) ? v : null;

    private static Dictionary<string, string>? Load(string lang)
    {
        lock (Sync)
        {
            if (Cache.TryGetValue(lang, out var hit)) return hit;
            Dictionary<string, string>? map = null;
            try
            {
                var assembly = typeof(Loc).Assembly;
                // Takes the first manifest resource whose name ends with
                // "Localization.{lang}.json", ignoring case, whatever namespace prefix precedes
                // it.
                var res = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith($"Localization.{lang}.json", StringComparison.OrdinalIgnoreCase));
                if (res is not null)
                {
                    using var stream = assembly.GetManifestResourceStream(res);
                    if (stream is not null)
                        map = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
                }
            }
            catch { /* broken translation must not crash the UI */ }
            // Also covers JSON that deserializes to null, which leaves map unset.
            Cache[lang] = map ?? [];
            return Cache[lang];
        }
    }
}
