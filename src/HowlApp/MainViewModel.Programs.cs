/*
 * Keeps the programs list of the routing page. LoadProgramsAsync reads installed programs off the
 * UI thread; SetProgramRows merges them and the programs added through the file dialog with the
 * saved SplitPrograms, putting selected rows first and then sorting by name; RenderProgramRows
 * copies the rows that match the search into ProgramRows. A toggled row rebuilds SplitPrograms
 * from every selected row, saves it and queues the config apply; if saving fails the old value and
 * rows come back.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Howl.Core;

namespace HowlApp;

/// <summary>The programs part of the routing page: installed programs merged with the saved choice
/// (<see cref="ProgramSelection"/>), filtered by the search; a toggle saves <c>SplitPrograms</c> and applies it like the
/// other routing settings.</summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Holds only the rows matching the search; _programRows holds all of them.
    /// </summary>
    public ObservableCollection<ProgramRow> ProgramRows { get; } = new();
    public ICommand AddProgramCommand { get; private set; } = null!;

    public string ProgramSearch
    {
        // A null backing field reads as empty, so an unset search shows every row.
        get => _programSearch ?? "";
        set
        {
            if (_programSearch == value) return;
            _programSearch = value;
            Notify();
            RenderProgramRows();
        }
    }

    public string ProgramSummary => Loc.T("programs_selected", SelectedPrograms().Count);
    /// <summary>
    /// Loading takes precedence over the no-programs message.
    /// </summary>
    public string ProgramStatus => _programLoading ? Loc.T("programs_loading")
        : ProgramRows.Count == 0 ? Loc.T("programs_none_found") : "";
    public Visibility ProgramEmptyVisibility => !_programLoading && ProgramRows.Count == 0
        ? Visibility.Visible : Visibility.Collapsed;

    private void InitProgramPicker() => AddProgramCommand = new RelayCommand(AddProgram);

    private async Task LoadProgramsAsync()
    {
        // Generation counter: if a second load starts before the first finishes, the first sees 1
        // != 2 on return and drops its result.
        var generation = ++_programLoadGeneration;
        _programLoading = true;
        NotifyPrograms();
        IReadOnlyList<ProgramCatalogEntry> found;
        // A failed read is logged and treated as an empty list, so the page shows no programs
        // found.
        try { found = await Task.Run(InstalledPrograms.Read); }
        catch (Exception ex) { UiErrors.Log("программы", ex); found = []; }
        if (generation != _programLoadGeneration) return;
        _programLoading = false;
        SetProgramRows(found);
    }

    private void SetProgramRows(IEnumerable<ProgramCatalogEntry> discovered)
    {
        // Selection comes from the saved setting, not from the old rows' state.
        var selected = SelectedPrograms();
        // Added programs are appended on every rebuild so they survive reloads; ordering by
        // !Selected puts selected rows (false) first.
        _programRows = ProgramSelection.Merge(discovered.Concat(_addedPrograms), _controller.Settings.SplitPrograms)
            .Select(entry => new ProgramRow(entry, selected.Contains(entry.Value, StringComparer.OrdinalIgnoreCase),
                ProgramSelectionChanged))
            .OrderBy(row => !row.Selected).ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        RenderProgramRows();
    }

    private void RenderProgramRows()
    {
        // The visible list is rebuilt in full on each search change.
        ProgramRows.Clear();
        foreach (var row in _programRows ?? [])
            if (ProgramSearch.Length == 0 || ProgramSelection.Matches(row.Entry, ProgramSearch)) ProgramRows.Add(row);
        NotifyPrograms();
    }

    private void AddProgram()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Programs (*.exe)|*.exe" };
        if (dialog.ShowDialog() != true) return;
        var entry = new ProgramCatalogEntry(dialog.FileName, Path.GetFileNameWithoutExtension(dialog.FileName), dialog.FileName);
        _addedPrograms.Add(entry);
        // Rebuilds from the current rows' entries instead of re-reading the registry; the new
        // program enters through _addedPrograms.
        SetProgramRows((_programRows ?? []).Select(row => row.Entry));
        _programRows!.First(row => row.Entry == entry).Selected = true;
    }

    /// <summary>A toggled row: the selected rows, hidden by the search or not, become the saved setting.</summary>
    private void ProgramSelectionChanged()
    {
        var previous = _controller.Settings.SplitPrograms;
        try
        {
            // Newline-separated Values of the selected rows, in row order.
            _controller.Settings.SplitPrograms = string.Join("\n",
                (_programRows ?? []).Where(row => row.Selected).Select(row => row.Entry.Value));
            _controller.Settings.Save();
        }
        catch (Exception ex)
        {
            // On failure the in-memory setting is put back and the rows rebuilt from it, so the
            // toggled row shows its saved state again.
            _controller.Settings.SplitPrograms = previous;
            SetProgramRows((_programRows ?? []).Select(row => row.Entry));
            ShowToast(FriendlyError.Describe(ex), true);
            return;
        }
        NotifyPrograms();
        NotifyRoutingModes();
        // In screenshot mode the choice is saved but not applied.
        if (!ScreenshotMode) QueueProgramApply();
    }

    /// <summary>
    /// Fire and forget: the apply task is discarded and reports through its two messages.
    /// </summary>
    private void QueueProgramApply() =>
        _ = ApplyConfigChangeAsync(Loc.T("split_saved"), Loc.T("split_applied"));

    private IReadOnlyList<string> SelectedPrograms()
    {
        // An unparsable setting counts as nothing selected, so the summary shows zero.
        try { return ProgramBypass.Parse(_controller.Settings.SplitPrograms); }
        catch (FormatException) { return []; }
    }

    private void NotifyPrograms()
    {
        foreach (var p in new[] { nameof(ProgramSummary), nameof(ProgramStatus), nameof(ProgramEmptyVisibility) }) Notify(p);
    }
}
