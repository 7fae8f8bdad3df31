/*
 * Turns multiline text into a list of validated, de-duplicated program entries, each a bare .exe
 * name or an absolute drive path, and builds a case-insensitive regex for one entry.
 */
namespace Howl.Core;

using System.Text.RegularExpressions;

/// <summary>Validates and normalises one executable name or Windows executable path per line.</summary>
public static class ProgramBypass
{
    public static IReadOnlyList<string> Parse(string? input)
    {
        var values = new List<string>();
        // Splitting on both CR and LF, with empty pieces dropped, handles CRLF line endings.
        foreach (var raw in (input ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Whitespace is trimmed first and quotes second, so ` "C:\a.exe" ` becomes C:\a.exe.
            var value = raw.Trim().Trim('"');
            if (value.Length == 0)
                continue;
            var absolutePath = Regex.IsMatch(value, @"^[A-Za-z]:\\");
            // Bare names may not contain separators or colons. Drive paths may not contain a colon
            // after the drive prefix.
            if (!value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                value.IndexOfAny(['*', '?', '<', '>', '|', '\0']) >= 0 || value.Contains('"') ||
                value.Any(char.IsControl) ||
                (!absolutePath && value.IndexOfAny(['\\', '/', ':']) >= 0) ||
                (absolutePath && value[3..].Contains(':')))
                throw new FormatException("Each line must contain an executable name or an absolute Windows .exe path.");
            if (absolutePath)
            {
                // Normalises the path, so C:\a\..\b.exe becomes C:\b.exe.
                try { value = Path.GetFullPath(value); }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { throw new FormatException("Invalid executable path.", ex); }
            }
            // Repeats that differ only in case keep the first spelling.
            if (!values.Contains(value, StringComparer.OrdinalIgnoreCase))
                values.Add(value);
            // Repeats are not counted, and adding the 101st distinct entry throws.
            if (values.Count > 100)
                throw new FormatException("At most 100 programs are allowed.");
        }
        return values;
    }

    /// <summary>File names are anchored to a path boundary; full paths to the start.</summary>
    public static string Pattern(string executable) =>
        "(?i)" + (executable.Contains('\\') ? "^" : @"(?:^|\\)") +
        Regex.Escape(executable).Replace("\\ ", " ").Replace("\\#", "#") + "$";
}
