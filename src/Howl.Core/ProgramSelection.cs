/*
 * Builds the program list shown for selection by merging discovered executables with the saved
 * setting, which is parsed with ProgramBypass.Parse, so a saved entry that was not discovered
 * still appears. Matches filters that list by a search query.
 */
namespace Howl.Core;

/// <summary>A discoverable executable. The value is the durable setting.</summary>
public sealed record ProgramCatalogEntry(string Value, string Name, string Path);

/// <summary>Combines discovered names with persisted values without losing any unavailable selection.</summary>
public static class ProgramSelection
{
    public static IReadOnlyList<ProgramCatalogEntry> Merge(IEnumerable<ProgramCatalogEntry> discovered, string? saved)
    {
        // Discovered entries whose Values differ only in case collapse to the first one.
        var programs = discovered
            .GroupBy(p => p.Value, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var value in ProgramBypass.Parse(saved))
        {
            if (programs.ContainsKey(value))
                continue;
            // A saved full path equal to a discovered entry's Path replaces that entry under the
            // saved value while keeping the discovered name.
            var existing = programs.Values.FirstOrDefault(p => string.Equals(p.Path, value, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
                programs.Remove(existing.Value);
            // With no such match, the name is the file name without its extension, and Path stays
            // empty for a bare name.
            programs[value] = new ProgramCatalogEntry(value, existing?.Name ?? Path.GetFileNameWithoutExtension(value),
                value.Contains('\\') ? value : "");
        }
        return programs.Values.ToList();
    }

    /// <summary>
    /// The query is trimmed, and an empty or whitespace-only query matches every entry.
    /// </summary>
    public static bool Matches(ProgramCatalogEntry entry, string query) =>
        entry.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) ||
        entry.Value.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) ||
        entry.Path.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
}
