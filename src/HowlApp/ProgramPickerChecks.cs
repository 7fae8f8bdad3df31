/*
 * Runs self-checks on the installed-program picker and writes the pass/fail counts and each named
 * result to a JSON report at the given path. It reads the installed-program catalog and confirms
 * each entry points at an existing executable, then drives ProgramRow selection to confirm the
 * change callback and PropertyChanged each fire once per real change. Finally it rebuilds the
 * saved program list the way settings do and round-trips it through JSON.
 */
using System.IO;
using System.Text.Json;
using Howl.Core;

namespace HowlApp;

internal static class ProgramPickerChecks
{
    public static void Run(string reportPath)
    {
        Dictionary<string, bool> checks = [];
        IReadOnlyList<ProgramCatalogEntry> entries = InstalledPrograms.Read();
        checks["InstalledProgramsFound"] = entries.Count > 0;
        checks["ExecutableFilesExist"] = entries.All(entry => File.Exists(entry.Path)
            && entry.Value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        checks["OwnCoreExcluded"] = entries.All(entry =>
            !entry.Value.Equals("howl-core.exe", StringComparison.OrdinalIgnoreCase));
        // The rows are built only to count loaded icons, so the selection callback is a no-op; at
        // least one icon is enough to pass.
        int icons = entries.Select(entry => new ProgramRow(entry, false, static () => { }))
            .Count(row => row.Icon is not null);
        checks["IconsLoaded"] = icons > 0;

        int changed = 0;
        ProgramRow opera = new(
            new ProgramCatalogEntry("opera.exe", "Opera", ""),
            false,
            () => changed++);
        int notified = 0;
        opera.PropertyChanged += (_, _) => notified++;
        // The second identical assignment must not raise anything, so one callback and one
        // notification are expected after both.
        opera.Selected = true;
        opera.Selected = true;
        checks["ToggleNotifiesOnce"] = changed == 1 && notified == 1 && opera.Selected;
        opera.Selected = false;
        checks["ToggleOffNotifies"] = changed == 2 && !opera.Selected;

        ProgramRow[] rows =
        [
            opera,
            new ProgramRow(new ProgramCatalogEntry("caddy.exe", "Caddy", ""), true, static () => { })
        ];
        AppSettings settings = new()
        {
            SplitPrograms = string.Join("\n",
                rows.Where(row => row.Selected).Select(row => row.Entry.Value))
        };
        // Opera was switched off above, so only the preselected caddy row is joined into
        // SplitPrograms. That row does not match the "opera" filter, so the check shows that a row
        // hidden by a filter still persists as "caddy.exe" after a JSON round trip.
        checks["HiddenSelectedRowPersists"] = !ProgramSelection.Matches(rows[1].Entry, "opera")
            && JsonSerializer.Deserialize<AppSettings>(
                JsonSerializer.Serialize(settings))!.SplitPrograms == "caddy.exe";

        File.WriteAllText(reportPath, JsonSerializer.Serialize(new
        {
            passed = checks.Values.Count(value => value),
            failed = checks.Values.Count(value => !value),
            programs = entries.Count,
            icons,
            results = checks
        }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
