using System.Globalization;

namespace Howl.Core;

/// <summary>The domains in the split-routing input: one per line or comma; a pasted address counts as its host
/// (scheme, path and port dropped), international names in their ASCII form, invalid entries left out, each once.</summary>
public static class DomainSanitizer
{
    public static IReadOnlyList<string> Parse(string? input)
    {
        var idn = new IdnMapping();
        var domains = new List<string>();
        foreach (var entry in (input ?? "").Split(['\n', '\r', ',', ';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the text after the first "://" is kept.
            var host = entry.Contains("://") ? entry[(entry.IndexOf("://", StringComparison.Ordinal) + 3)..] : entry;
            host = host.Split('/', '?', '#')[0].Split(':')[0].TrimStart('*', '.').TrimEnd('.');
            // IdnMapping throws ArgumentException for names it cannot convert, an empty one
            // included; such an entry is skipped.
            try { host = idn.GetAscii(host.ToLowerInvariant()); }
            catch (ArgumentException) { continue; }
            var labels = host.Split('.');
            // A name is kept only if it is at most 253 characters, has two or more labels and is
            // not already listed. Its last label must not be all digits, which rejects IPv4
            // addresses. Each label must be 1–63 ASCII letters, digits or hyphens, with no hyphen
            // at either end.
            if (host.Length <= 253 && labels.Length > 1 && !labels[^1].All(char.IsAsciiDigit) && !domains.Contains(host)
                && labels.All(l => l.Length is > 0 and <= 63 && l[0] != '-' && l[^1] != '-' && l.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')))
                domains.Add(host);
        }
        return domains;
    }
}
