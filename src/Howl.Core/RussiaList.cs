/*
 * Keeps an in-memory list of zone suffixes and domains, seeded from a built-in list and replaced
 * by a downloaded copy. On first use, Current loads lazily from the on-disk cache. RefreshAsync
 * downloads at most once per 24 hours, and only text that Parse accepts replaces the in-memory
 * list and is written to the cache. Parse and Strings validate the JSON and trim entries, and they
 * cap each list at 5000.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Howl.Core;

public sealed record RussiaLists(IReadOnlyList<string> ZoneSuffixes, IReadOnlyList<string> Domains);

/// <summary>The current Russia list: bundled seed, then refreshed from the publisher and cached.</summary>
public static class RussiaList
{
    private const string Url = "https://lists.example/downloads/howl/ru-direct.json";
    private const string CacheName = "ru-direct.json";
    /// <summary>
    /// MaxEntries caps each list separately, so a document can yield up to 5000 zones and 5000
    /// domains.
    /// </summary>
    private const int MinRefreshIntervalHours = 24, MaxEntries = 5000;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly RussiaLists Bundled = new(
        [".ru", ".su", ".xn--p1ai", ".moscow", ".tatar"],
        ["vk.com", "vk.me", "userapi.com", "vk-cdn.net", "vkuservideo.net", "mycdn.me",
            "yandex.net", "yandex.com", "yastatic.net", "sberbank.com", "sberdevices.ru", "gosuslugi.ru", "tbank.ru", "t-bank.ru"]);

    /// <summary>
    /// This stays null until the first Current call or a successful refresh. A refresh sets it even
    /// if Current was never called, which also skips reading the cache.
    /// </summary>
    private static RussiaLists? _current;
    private static DateTime _lastRefresh = DateTime.MinValue;

    /// <summary>Returns the latest cached list, falling back to the bundled seed.</summary>
    public static RussiaLists Current(string cacheDir) => _current ??= ReadCache(cacheDir) ?? Bundled;

    /// <summary>Fetches the remote list at most once per interval and caches it. A bad fetch keeps the current list.</summary>
    public static async Task RefreshAsync(string cacheDir, CancellationToken ct = default)
    {
        if (DateTime.UtcNow - _lastRefresh < TimeSpan.FromHours(MinRefreshIntervalHours)) return;
        // The timestamp is set before fetching, so a failed or rejected download still waits the
        // full 24 hours before the next attempt.
        _lastRefresh = DateTime.UtcNow;
        try
        {
            var text = await Http.GetStringAsync(Url, ct);
            if (Parse(text) is not { } lists) return;
            _current = lists;
            // The raw downloaded text is cached rather than the trimmed lists, so ReadCache parses
            // and trims it again on the next start.
            try { File.WriteAllText(Path.Combine(cacheDir, CacheName), text); } catch { }
            AppEventLog.Log("россия", $"списки обновлены: зон {lists.ZoneSuffixes.Count}, доменов {lists.Domains.Count}");
        }
        catch { }
    }

    private static RussiaLists? ReadCache(string cacheDir)
    {
        try
        {
            var path = Path.Combine(cacheDir, CacheName);
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
        }
        catch { return null; }
    }

    /// <summary>Parses the domains document; missing or empty keys fall back to the bundled seed per key.</summary>
    public static RussiaLists? Parse(string text)
    {
        try
        {
            if (JsonNode.Parse(text) is not JsonObject root) return null;
            var zones = Strings(root, "zone_suffixes");
            var domains = Strings(root, "domains");
            // Null only when neither key yields a usable list. For example, {"domains":["a.ru"]}
            // gives the bundled zones with the single domain a.ru.
            return zones is null && domains is null
                ? null
                : new RussiaLists(zones ?? Bundled.ZoneSuffixes, domains ?? Bundled.Domains);
        }
        catch { return null; }
    }

    private static IReadOnlyList<string>? Strings(JsonObject root, string key)
    {
        if (root[key] is not JsonArray array) return null;
        var result = new List<string>();
        foreach (var node in array)
            if (node is JsonValue value && value.TryGetValue<string>(out var text) && text.Trim() is { Length: > 0 } t)
            {
                result.Add(t);
                if (result.Count >= MaxEntries) break;
            }
        // An array holding only blanks or non-strings counts the same as a missing key.
        return result.Count > 0 ? result : null;
    }
}
