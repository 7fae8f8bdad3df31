/*
 * Builds the programs-tab catalog from the uninstall subkeys of both the machine and the user
 * hive, in the native and the WOW6432Node path. Each subkey with a non-empty string DisplayName
 * adds the executables that Executables finds for it: the .exe its DisplayIcon names, else the
 * .exe files at the top of its InstallLocation. Files named howl-core.exe are left out, entries
 * with the same Value collapse to the first one met, and the list is sorted by Name.
 */
using System.IO;
using Microsoft.Win32;
using Howl.Core;

namespace HowlApp;

/// <summary>The installed programs' executables for the programs tab, read from the uninstall registry keys.</summary>
internal static class InstalledPrograms
{
    private static readonly string[] UninstallKeys =
    [
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    ];

    public static IReadOnlyList<ProgramCatalogEntry> Read()
    {
        var entries = new List<ProgramCatalogEntry>();
        // Four hive and path pairs, LocalMachine first; since DistinctBy keeps the first entry, a
        // machine-wide listing wins over a per-user one for the same Value.
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        foreach (var path in UninstallKeys)
        {
            using var uninstall = hive.OpenSubKey(path);
            // A path absent from a hive opens as null and yields no names, so the null-forgiving
            // open below runs only on an opened key.
            foreach (var name in uninstall?.GetSubKeyNames() ?? [])
            {
                using var program = uninstall!.OpenSubKey(name);
                // A subkey removed between listing and opening, or one without a non-empty string
                // DisplayName, adds nothing.
                if (program?.GetValue("DisplayName") is not string display || display.Length == 0) continue;
                foreach (var exe in Executables(program))
                    if (!Path.GetFileName(exe).Equals("howl-core.exe", StringComparison.OrdinalIgnoreCase))
                        entries.Add(new ProgramCatalogEntry(Path.GetFileName(exe), display, exe));
            }
        }
        return entries.DistinctBy(e => e.Value, StringComparer.OrdinalIgnoreCase)
            .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The executable <c>DisplayIcon</c> names (<c>"C:\x\app.exe",0</c>), else those at the top of <c>InstallLocation</c>.</summary>
    private static IEnumerable<string> Executables(RegistryKey program)
    {
        if (program.GetValue("DisplayIcon") is string icon)
        {
            icon = icon.Trim();
            // Quoted form keeps the text up to the closing quote: "C:\x\app.exe",0 becomes
            // C:\x\app.exe. Unquoted, a trailing comma followed by an integer is an icon index and
            // is cut: C:\x\app.exe,0 becomes C:\x\app.exe; a comma not followed by an integer
            // stays in the path.
            var file = icon.StartsWith('"') ? icon[1..].Split('"')[0]
                : icon.LastIndexOf(',') is var comma and > 0 && int.TryParse(icon[(comma + 1)..], out _) ? icon[..comma] : icon;
            file = Environment.ExpandEnvironmentVariables(file);
            // An icon that is not an existing .exe, such as an .ico file, falls through to
            // InstallLocation.
            if (file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(file)) return [file];
        }
        try
        {
            // Quotes and spaces around InstallLocation are trimmed; an unreadable folder gives no
            // executables instead of failing the whole read.
            return program.GetValue("InstallLocation") is string dir && dir.Trim('"', ' ') is { Length: > 0 } folder && Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.exe").Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }
}
