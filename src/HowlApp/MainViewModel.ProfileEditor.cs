/*
 * Runs the in-app editor for a profile's JSON config, along with the saved-profile manager
 * commands. ShowProfileEditor loads an edit snapshot into the draft. After that, every change made
 * through the ProfileConfigDraft setter increments a revision counter, cancels any pending format,
 * and reschedules search and automatic validation. RunEditorActionAsync runs a check or save under
 * shared busy flags. It uses the snapshot reference and the captured revision to drop results that
 * no longer match the open draft. LeaveProfileEditor asks before discarding a dirty draft.
 * CheckConfigurationEditorAsync drives this whole flow in screenshot mode and writes a JSON
 * pass/fail report.
 */
using Howl.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace HowlApp;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Walks the editor through opening, typing, checking, failing, loading the backup, busy
    /// blocking, search, format and undo, discard, save, copying a subscription, and switching
    /// profiles. Each step records one named boolean in checks. The steps share one catalog and one
    /// session, so their order matters. The return value is the number of false entries, so 0 means
    /// every check held.
    /// </summary>
    internal async Task<int> CheckConfigurationEditorAsync(string path)
    {
        // Refuses to run outside ScreenshotMode. The guard comes before anything is added to the
        // catalog, so normal use never gets the extra profiles.
        if (!ScreenshotMode)
            throw new InvalidOperationException("Requires isolated preview mode");
        var checks = new Dictionary<string, bool>();
        // Config and AppliedConfig start out identical. Later checks can then tell a saved
        // candidate (Config) apart from the reserve (AppliedConfig), which must stay unchanged.
        var local = _controller.Catalog.Add(new ClientProfile
        {
            Name = "Local",
            Config = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}",
            AppliedConfig = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}",
        });
        // Later editor actions go through this session, which validates with
        // SubscriptionCoreValidator.CheckAsync, instead of through _controller.
        var session = new ProfileEditorSession(_controller.Catalog, HowlPaths.UserDataDir,
            SubscriptionCoreValidator.CheckAsync);
        ShowProfileEditor(session.Open());
        checks["OpenShowsSelectedSource"] = ProfileConfigDraft ==
                "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}"
            && ProfileEditorName == "Local" && PageProfileEditorVisibility == Visibility.Visible
            && !ProfileConfigDirty;
        checks["LocalSaveAndBackupControls"] = ProfileEditorSaveLabel == Loc.T("editor_save")
            && EditorBackupVisibility == Visibility.Visible && CanUseProfileEditor;
        // The text of settings.json is captured once. Each later comparison with before proves
        // that the step wrote nothing to it.
        var file = Path.Combine(HowlPaths.UserDataDir, "settings.json");
        var before = File.ReadAllText(file);
        ProfileConfigDraft = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}}";
        checks["TypingDoesNotPersistDraft"] = ProfileConfigDirty && File.ReadAllText(file) == before;
        // Typing scheduled automatic validation, so this waits up to 8 seconds for it. On timeout
        // WaitAsync throws, which ends the whole run instead of recording a false entry.
        await _profileAutoValidationTask!.WaitAsync(TimeSpan.FromSeconds(8));
        checks["IdleTypingAutomaticallyValidatesWithoutSaving"] = ProfileEditorStatus == Loc.T("editor_valid")
            && CanUseProfileEditor && !_busy && File.ReadAllText(file) == before
            && local.AppliedConfig == "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}";
        // The draft is dirty here, so going back is expected to leave both the page and the typed
        // text in place.
        SettingsBack();
        checks["DecliningDiscardKeepsDraftAndPage"] = ProfileConfigDraft ==
                "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}}"
            && PageProfileEditorVisibility == Visibility.Visible;
        await RunEditorActionAsync(save: false, () => session.ValidateAsync(_profileEdit!, ProfileConfigDraft));
        checks["CheckShowsUnsavedResultWithoutWriting"] = ProfileEditorStatus == Loc.T("editor_valid")
            && ProfileConfigDirty && File.ReadAllText(file) == before;
        // The trailing space makes the text differ from the current draft, so the setter clears
        // the previous status to an empty string.
        ProfileConfigDraft = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}} ";
        checks["TypingInvalidatesPreviousCheckStatus"] = ProfileEditorStatus == "";
        // The failing operation goes through the catch path. Because the revision is unchanged,
        // the status becomes FriendlyError.Describe of the exception, and the save branch that
        // clears the editor never runs.
        await RunEditorActionAsync(save: true, () => Task.FromException(new ProfileEditorException("editor_core_rejected")));
        checks["FailureRetainsDraftAndReserve"] = ProfileConfigDraft ==
                "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}} "
            && _controller.Catalog.Selected!.AppliedConfig ==
                "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}"
            && ProfileEditorStatus == Loc.T("editor_core_rejected") && CanUseProfileEditor;
        // Copies the snapshot's WorkingConfig into the draft. In this run the backup equals the
        // original config.
        LoadWorkingConfigCommand.Execute(null);
        checks["LoadBackupChangesDraftOnly"] = ProfileConfigDraft ==
                "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}"
            && ProfileEditorStatus == Loc.T("editor_backup_loaded") && File.ReadAllText(file) == before;
        ProfileConfigDraft = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}}";
        // The TaskCompletionSource keeps the operation pending. RunEditorActionAsync sets its busy
        // flags before its first await, so they can be read on the very next line.
        var busyCheckDone = new TaskCompletionSource();
        var activeCheck = RunEditorActionAsync(save: false, () => busyCheckDone.Task);
        checks["CheckBlocksEditorAndProfileActions"] = !CanUseProfileEditor && !CanChangeProfiles && _profileEditorBusy;
        SwitchTab(HowlTab.Home);
        checks["CannotNavigateAwayDuringCheck"] = PageProfileEditorVisibility == Visibility.Visible
            && ProfileConfigDraft == "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}}";
        bool called = false;
        // A second action started while busy fails the CanUseProfileEditor guard, so the lambda
        // never runs and called stays false.
        await RunEditorActionAsync(save: true, () => { called = true; return Task.CompletedTask; });
        checks["DuplicateSaveCannotRun"] = !called;
        busyCheckDone.SetResult();
        await activeCheck;
        checks["CheckReleasesBusyFlags"] = CanUseProfileEditor && CanChangeProfiles && !_busy;
        // The draft changes while this check is still pending. When it completes, revision no
        // longer matches, so the status becomes editor_draft_changed instead of editor_valid.
        var changedCheckDone = new TaskCompletionSource();
        var changedCheck = RunEditorActionAsync(save: false, () => changedCheckDone.Task);
        ProfileConfigDraft = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}} ";
        changedCheckDone.SetResult();
        await changedCheck;
        checks["OldCheckCannotValidateChangedDraft"] = ProfileEditorStatus != Loc.T("editor_valid")
            && ProfileConfigDraft == "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}} ";
        // Setting the draft back to the snapshot's Config makes it clean. The search for direct
        // then finds three matches: the type, the tag and the final value.
        ProfileConfigDraft = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}";
        OpenProfileSearchCommand.Execute(null);
        ProfileSearchQuery = "direct";
        await _profileSearchTask!;
        checks["SearchFindsWithoutChangingDraftOrStorage"] = _profileMatches.Count == 3
            && !ProfileConfigDirty && File.ReadAllText(file) == before;
        // Finishing a search selects nothing; the index stays -1 until Next or Previous is used.
        checks["SearchWaitsForExplicitNavigation"] = _profileMatchIndex == -1;
        // Next moves from -1 to 0, then Previous from 0 is expected to wrap to the last index,
        // which is 2.
        NextProfileMatchCommand.Execute(null);
        PreviousProfileMatchCommand.Execute(null);
        checks["PreviousSearchWrapsFromFirstToLast"] = _profileMatchIndex == 2;
        NextProfileMatchCommand.Execute(null);
        checks["NextSearchWrapsToFirst"] = _profileMatchIndex == 0;
        // Two queries are set back to back. Only the last query's results may be kept, and missing
        // has zero matches.
        ProfileSearchQuery = "route";
        ProfileSearchQuery = "missing";
        await _profileSearchTask!;
        checks["OnlyLatestSearchQueryGetsResults"] = _profileMatches.Count == 0 && ProfileSearchQuery == "missing";
        CloseProfileSearchCommand.Execute(null);
        checks["ClosingSearchDoesNotLeaveEditor"] = !ProfileSearchOpen && PageProfileEditorVisibility == Visibility.Visible;
        ProfileConfigDraft = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}}";
        // Creates a real MainWindow bound to this view model, kept invisible and off the taskbar.
        // TextBox undo, selection and hint visibility can then be checked on actual controls.
        var editorWindow = new MainWindow(this) { Opacity = 0, ShowInTaskbar = false };
        editorWindow.Show();
        // Yields at Loaded priority so binding and layout finish before IsVisible and the text are
        // read.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Loaded);
        checks["AutomaticValidationExplanationIsVisible"] = editorWindow.ProfileAutoValidationHint.Text == Loc.T("editor_auto_hint")
            && editorWindow.ProfileAutoValidationHint.IsVisible;
        // Pushes the current draft into the TextBox so that the format below starts from what the
        // box really shows.
        editorWindow.ProfileDraftBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)!.UpdateTarget();
        // The format is expected to produce multi-line text that stays a dirty draft, with nothing
        // written to storage or to AppliedConfig.
        await FormatProfileDraftAsync();
        var formatApplied = ProfileConfigDraft.Contains('\n') && ProfileConfigDirty;
        checks["FormatChangesDraftOnly"] = formatApplied && File.ReadAllText(file) == before
            && _controller.Catalog.Selected!.AppliedConfig == "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}";
        var formattedDraft = ProfileConfigDraft;
        OpenProfileSearchCommand.Execute(null);
        ProfileSearchQuery = "direct";
        await _profileSearchTask!;
        // With no match selected, Previous is expected to jump to the last match. Next then wraps
        // to the first match and selects its text in the box.
        PreviousProfileMatchCommand.Execute(null);
        checks["InitialPreviousSelectsLastMatch"] = _profileMatchIndex == _profileMatches.Count - 1;
        NextProfileMatchCommand.Execute(null);
        checks["SearchSelectsRealEditorText"] = editorWindow.ProfileDraftBox.SelectedText == "direct";
        checks["SearchSelectionVisibleWithSearchFocus"] = editorWindow.ProfileDraftBox.IsInactiveSelectionHighlightEnabled;
        // The format must be exactly one undo step in the TextBox. One Undo restores the
        // single-line draft through the binding, and Redo brings the formatted text back.
        var undoAvailable = editorWindow.ProfileDraftBox.CanUndo;
        checks["FormatCreatesRealTextBoxUndo"] = undoAvailable;
        editorWindow.ProfileDraftBox.Undo();
        checks["UndoKeepsBindingAndDraftInSync"] = editorWindow.ProfileDraftBox.Text == ProfileConfigDraft;
        checks["UndoRestoresOriginalDraftTextBox"] = editorWindow.ProfileDraftBox.Text ==
            "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}}";
        checks["FormatIsOneRealTextBoxUndo"] = formatApplied && undoAvailable
            && ProfileConfigDraft == "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}}";
        editorWindow.ProfileDraftBox.Redo();
        checks["FormatRedoRestoresFormattedDraft"] = ProfileConfigDraft == formattedDraft;
        // After undoing, a space is appended, which reschedules search, and a selection is made.
        // Waiting for that background search shows whether it moved the selection.
        editorWindow.ProfileDraftBox.Undo();
        await _profileSearchTask!;
        ProfileConfigDraft += " ";
        editorWindow.ProfileDraftBox.Select(2, 4);
        await _profileSearchTask!;
        checks["BackgroundSearchPreservesEditorSelection"] = editorWindow.ProfileDraftBox.SelectionStart == 2
            && editorWindow.ProfileDraftBox.SelectionLength == 4;
        CloseProfileSearchCommand.Execute(null);
        // Starts a format and replaces the draft before awaiting it. The setter cancels
        // _profileFormatCancellation, so the stale format must not overwrite the newer text.
        var blockedFormat = FormatProfileDraftAsync();
        ProfileConfigDraft = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}} ";
        await blockedFormat;
        checks["OldFormatCannotReplaceNewTyping"] = ProfileConfigDraft
            == "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}} ";
        editorWindow.Close();
        // The callback confirms the discard, so the dirty draft is cleared without a message box
        // and nothing is saved.
        checks["ExplicitDiscardClearsSensitiveDraft"] = LeaveProfileEditor(() => true)
            && ProfileConfigDraft == "" && _profileEdit == null
            && File.ReadAllText(file) == before;
        ShowProfileEditor(session.Open());
        ProfileConfigDraft = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}}";
        // The snapshot and raw text are captured before the action, the same way the save command
        // does it, so the save uses exactly this text.
        var snapshot = _profileEdit!;
        var raw = ProfileConfigDraft;
        await RunEditorActionAsync(save: true, () => session.SaveAsync(snapshot, raw));
        checks["SaveReturnsToProfilesAndClearsDraft"] = PageProfilesVisibility == Visibility.Visible
            && _profileEdit == null && ProfileConfigDraft == "";
        // Saving is expected to store the draft in Config and leave AppliedConfig as the earlier
        // reserve.
        checks["SavePersistsCandidateButRetainsReserve"] = _controller.Catalog.Selected!.Config ==
                "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}}"
            && _controller.Catalog.Selected.AppliedConfig ==
                "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}";
        ShowProfileEditor(session.Open());
        // The draft is clean right after opening, so going back leaves the editor immediately.
        SettingsBack();
        checks["UnchangedBackReturnsToProfiles"] = PageProfilesVisibility == Visibility.Visible && ProfileConfigDraft == "";
        var remote = _controller.Catalog.Add(new ClientProfile
        {
            Name = "Subscription",
            Config = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}",
            SourceUrl = "https://example.test/subscription",
            AppliedConfig = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}",
        });
        // A profile with a SourceUrl opens with SaveAsCopy set. Saving it must create a new
        // selected local profile with an empty SourceUrl and leave the subscription's Config
        // untouched.
        ShowProfileEditor(session.Open());
        checks["SubscriptionClearlyOffersCopy"] = ProfileEditorSaveLabel == Loc.T("editor_save_copy")
            && ProfileEditorHint == Loc.T("editor_copy_hint");
        snapshot = _profileEdit!;
        ProfileConfigDraft = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}}";
        await RunEditorActionAsync(save: true, () =>
            session.SaveAsync(snapshot, "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"},\"log\":{\"level\":\"warn\"}}"));
        checks["SubscriptionSaveCreatesLocalAndKeepsOriginal"] = _controller.Catalog.Selected!.Id != remote.Id
            && _controller.Catalog.Selected.SourceUrl == ""
            && _controller.Catalog.Items.Single(p => p.Id == remote.Id).Config ==
                "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}";
        ShowProfileEditor(session.Open());
        // Selecting a different profile while the editor is open is expected to drop the edit and
        // return to the profiles page.
        _controller.Catalog.Select(local.Id);
        NotifyAll();
        checks["ProfileChangeInvalidatesDraft"] = _profileEdit == null && ProfileConfigDraft == ""
            && PageProfilesVisibility == Visibility.Visible;
        // The automatic validation checks add their own entries to the same dictionary before the
        // report is written.
        await CheckProfileAutoValidationAsync(checks);
        // The report stores the passed and failed counts along with every named result, as
        // indented JSON.
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            passed = checks.Values.Count(v => v),
            failed = checks.Values.Count(v => !v),
            checks,
        }, new JsonSerializerOptions { WriteIndented = true }));
        return checks.Values.Count(v => !v);
    }

    /// <summary>
    /// Each real change is made through this setter. Its side effects keep search, formatting,
    /// validation status and automatic validation tied to the current text.
    /// </summary>
    public string ProfileConfigDraft
    {
        get => _profileConfigDraft;
        set
        {
            // Returning on equal text keeps a binding write-back of identical text from bumping
            // the revision, clearing the status or restarting background work.
            if (_profileConfigDraft == value) return;
            _profileConfigDraft = value;
            // The revision increases on every real change. RunEditorActionAsync compares a
            // captured revision with it to detect typing that happened while an operation was
            // running.
            _profileDraftRevision++;
            // Cancels an in-flight format so it cannot replace text typed after the format
            // started.
            _profileFormatCancellation?.Cancel();
            ScheduleProfileSearch();
            // A status shown for older text no longer applies to the new text, so it is cleared.
            ProfileEditorStatus = "";
            Notify();
            NotifyProfileEditor();
            ScheduleProfileAutoValidation();
        }
    }
    /// <summary>
    /// Holds localized status or error text for the current draft; an empty string means there is
    /// no result yet.
    /// </summary>
    public string ProfileEditorStatus { get; private set; } = "";
    public string ProfileEditorName => _profileEdit?.Name ?? "";
    /// <summary>
    /// SaveAsCopy decides the text. When no edit is open, the null-conditional comparison is false,
    /// so the local wording is used.
    /// </summary>
    public string ProfileEditorHint => Loc.T(_profileEdit?.SaveAsCopy == true
        ? "editor_copy_hint" : "editor_local_hint");
    public string ProfileEditorSaveLabel => Loc.T(_profileEdit?.SaveAsCopy == true
        ? "editor_save_copy" : "editor_save");
    /// <summary>
    /// _busy is also part of CanChangeProfiles. RunEditorActionAsync sets both flags, so any
    /// running action disables the editor.
    /// </summary>
    public bool CanUseProfileEditor => !_profileEditorBusy && CanChangeProfiles && _profileEdit != null;
    /// <summary>
    /// Dirty is measured against the snapshot's Config, not against AppliedConfig. It is false when
    /// no edit is open.
    /// </summary>
    public bool ProfileConfigDirty => _profileEdit != null && ProfileConfigDraft != _profileEdit.Config;
    public Visibility PageProfileEditorVisibility => PageVis(SettingsPage.ProfileEditor);
    /// <summary>
    /// The backup control appears only when the snapshot carries a WorkingConfig.
    /// </summary>
    public Visibility EditorBackupVisibility =>
        _profileEdit?.WorkingConfig == null ? Visibility.Collapsed : Visibility.Visible;

    public ICommand OpenProfileEditorCommand { get; private set; } = null!;
    public ICommand CheckProfileConfigCommand { get; private set; } = null!;
    public ICommand SaveProfileConfigCommand { get; private set; } = null!;
    public ICommand LoadWorkingConfigCommand { get; private set; } = null!;
    public ICommand CancelProfileEditorCommand { get; private set; } = null!;

    /// <summary>
    /// Creates the editor commands. Check and save both route through RunEditorActionAsync and
    /// share its busy and revision handling.
    /// </summary>
    private void InitProfileEditor()
    {
        InitProfileDraftTools();
        // Refuses with a toast while profiles cannot change. The busy flags stay set while the
        // controller opens the snapshot, and the finally block releases them even if opening
        // fails.
        OpenProfileEditorCommand = new RelayCommand(async () =>
        {
            if (!CanChangeProfiles) { ShowToast(Loc.T("profiles_disconnect"), true); return; }
            _profileEditorBusy = true; _busy = true; NotifyAll();
            try { ShowProfileEditor(await _controller.OpenProfileEditorAsync()); }
            catch (Exception ex) { ShowToast(FriendlyError.Describe(ex), true); }
            finally { _profileEditorBusy = false; _busy = false; NotifyAll(); }
        });
        CheckProfileConfigCommand = new RelayCommand(async () =>
        {
            if (!CanUseProfileEditor) return;
            // The snapshot and draft are captured when the command runs, so the operation works on
            // exactly the text shown at that moment.
            var snapshot = _profileEdit!; var raw = ProfileConfigDraft;
            await RunEditorActionAsync(false, () => _controller.ValidateProfileConfigAsync(snapshot, raw));
        });
        SaveProfileConfigCommand = new RelayCommand(async () =>
        {
            if (!CanUseProfileEditor) return;
            var snapshot = _profileEdit!; var raw = ProfileConfigDraft;
            // Save shares the guard and capture pattern. The true flag means that on success the
            // editor is cleared and the view returns to the profiles page.
            await RunEditorActionAsync(true, () => _controller.SaveProfileConfigAsync(snapshot, raw));
        });
        LoadWorkingConfigCommand = new RelayCommand(() =>
        {
            // Does nothing unless the editor is usable and the snapshot has a non-null
            // WorkingConfig.
            if (!CanUseProfileEditor || _profileEdit?.WorkingConfig is not { } backup) return;
            // The setter clears the status, so the backup-loaded message is assigned afterwards
            // and then announced.
            ProfileConfigDraft = backup;
            ProfileEditorStatus = Loc.T("editor_backup_loaded");
            NotifyProfileEditor();
        });
        CancelProfileEditorCommand = new RelayCommand(() =>
        {
            // Ignored while busy. LeaveProfileEditor returns false when the user declines to
            // discard, and then the page stays open.
            if (_profileEditorBusy || !LeaveProfileEditor()) return;
            _settingsPage = SettingsPage.Profiles;
            RefreshNav();
        });
    }

    /// <summary>
    /// Writes the backing field directly, skipping the setter's search and validation scheduling.
    /// The revision still increases, so results captured under a previous edit cannot be applied to
    /// this one.
    /// </summary>
    private void ShowProfileEditor(ProfileEditSnapshot snapshot)
    {
        CancelProfileAutoValidation();
        ResetProfileDraftTools();
        _profileEdit = snapshot;
        _profileConfigDraft = snapshot.Config;
        _profileDraftRevision++;
        ProfileEditorStatus = "";
        _tab = HowlTab.Settings;
        _settingsPage = SettingsPage.ProfileEditor;
        RefreshNav();
    }

    /// <summary>
    /// Runs a check (save false) or a save (save true) with both busy flags set. A result is shown
    /// only if the same snapshot is still open. Example: a check starts at revision 5 and the user
    /// types, making it 6; success then shows editor_draft_changed instead of editor_valid.
    /// </summary>
    private async Task RunEditorActionAsync(bool save, Func<Task> operation)
    {
        // Returns without running the operation when the editor is busy, closed or blocked, which
        // is how a duplicate save is rejected.
        if (!CanUseProfileEditor) return;
        // Pending automatic validation is cancelled so it does not race with this explicit action.
        CancelProfileAutoValidation();
        var edit = _profileEdit!; var revision = _profileDraftRevision;
        _profileEditorBusy = true; _busy = true;
        ProfileEditorStatus = Loc.T("editor_checking"); NotifyAll();
        try
        {
            // Waits for any automatic validation still running to finish before the operation
            // starts.
            await _profileAutoValidationTask!;
            await operation();
            // After a successful save, the editor is cleared, the view returns to the profiles
            // page, and the server list and name are reset to none.
            if (save)
            {
                ClearProfileEditor();
                _settingsPage = SettingsPage.Profiles;
                Servers.Clear(); ServerName = Loc.T("server_none");
                ShowToast(Loc.T("editor_saved"), false);
            }
            else if (_profileEdit == edit)
                ProfileEditorStatus = Loc.T(revision == _profileDraftRevision
                    ? "editor_valid" : "editor_draft_changed");
        }
        catch (Exception ex)
        {
            // A failure is ignored if the edit was closed or replaced. If the draft changed
            // meanwhile, the error is reported as draft changed, because it described older text.
            if (_profileEdit == edit)
                ProfileEditorStatus = revision == _profileDraftRevision
                    ? FriendlyError.Describe(ex) : Loc.T("editor_draft_changed");
        }
        finally
        {
            // Flags are released in every case. If the draft changed during the operation,
            // validation is scheduled again for the newer text. After a save, _profileEdit is
            // null, so nothing is scheduled.
            _profileEditorBusy = false; _busy = false; NotifyAll();
            if (_profileEdit == edit && revision != _profileDraftRevision) ScheduleProfileAutoValidation();
        }
    }

    /// <summary>
    /// Bumping the revision as the draft is emptied makes any result still pending for the old edit
    /// look stale.
    /// </summary>
    private void ClearProfileEditor()
    {
        CancelProfileAutoValidation();
        ResetProfileDraftTools();
        _profileEdit = null; _profileConfigDraft = ""; _profileDraftRevision++;
        ProfileEditorStatus = ""; NotifyProfileEditor();
    }

    /// <summary>
    /// Returns false while busy and true when no edit is open. A dirty draft needs confirmation:
    /// the callback if one is given, otherwise a Yes/No message box. In ScreenshotMode no box
    /// appears and the answer counts as no.
    /// </summary>
    private bool LeaveProfileEditor(Func<bool>? confirmDiscard = null)
    {
        if (_profileEditorBusy) return false;
        if (_profileEdit == null) return true;
        if (ProfileConfigDirty)
        {
            var confirmed = confirmDiscard?.Invoke() ?? (!ScreenshotMode && System.Windows.MessageBox.Show(
                Loc.T("editor_discard"), Loc.T("editor_title"), MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes);
            if (!confirmed) return false;
        }
        ClearProfileEditor();
        return true;
    }

    /// <summary>
    /// Raises change notifications for every editor property, because all of them derive from
    /// _profileEdit and the draft.
    /// </summary>
    private void NotifyProfileEditor()
    {
        SyncProfileAutoValidationAvailability();
        NotifyProfileDraftTools();
        foreach (var p in new[] { nameof(ProfileConfigDraft), nameof(ProfileEditorStatus),
            nameof(ProfileEditorName), nameof(ProfileEditorHint), nameof(ProfileEditorSaveLabel),
            nameof(CanUseProfileEditor), nameof(PageProfileEditorVisibility),
            nameof(EditorBackupVisibility), nameof(ProfileConfigDirty) }) Notify(p);
    }

    public IReadOnlyList<ClientProfile> SavedProfiles => _controller.Catalog.Items;
    public string ActiveProfileName => _controller.Catalog.Selected?.Name ?? Loc.T("profiles_none");
    public Visibility PageProfilesVisibility => PageVis(SettingsPage.Profiles);
    /// <summary>
    /// Profiles can change only when no operation, refresh, token save, import or diagnostics is
    /// running and the tunnel is disconnected.
    /// </summary>
    public bool CanChangeProfiles => !_busy && !_refreshing && !_savingToken
        && !_importBusy && !DiagnosticsRunning && _state == TunnelState.Disconnected;
    public ClientProfile? ProfileSelection { get; set; }
    public string ProfileNameInput { get; set; } = "";
    public ICommand SelectProfileCommand { get; private set; } = null!;
    public ICommand RenameProfileCommand { get; private set; } = null!;
    public ICommand RemoveProfileCommand { get; private set; } = null!;
    /// <summary>
    /// For IsHowl profiles the state comes from the controller's SubscriptionInfo. Other profiles
    /// build it from their own timestamps, marked pending when Config differs from AppliedConfig
    /// and never marked empty. The applied time is shown in local time as day.month hour:minute.
    /// </summary>
    public string ProfileReserveText
    {
        get
        {
            var selected = _controller.Catalog.Selected;
            if (selected == null) return Loc.T("profiles_none");
            var state = selected.IsHowl ? _controller.SubscriptionInfo
                : new SubscriptionStateInfo(selected.ReceivedAt, selected.AppliedAt,
                    selected.Config != selected.AppliedConfig, false);
            var text = state.AppliedAt is { } appliedAt
                ? Loc.T("sub_applied_at", appliedAt.LocalDateTime.ToString("dd.MM HH:mm"))
                : Loc.T("profiles_no_reserve");
            // Empty and pending notes are appended to the base text, each joined with a middle
            // dot.
            if (state.Empty) text += " · " + Loc.T("sub_empty_confirmed");
            if (state.Pending) text += " · " + Loc.T("sub_pending_apply");
            return text;
        }
    }

    /// <summary>
    /// Each profile command runs inside ProfileActionAsync. Selecting or removing a profile resets
    /// the server list and name to none afterwards. Rename clears the input even when nothing is
    /// selected.
    /// </summary>
    private void InitProfileManager()
    {
        SelectProfileCommand = new RelayCommand(async () => await ProfileActionAsync(async () =>
        {
            if (ProfileSelection == null) return;
            await _controller.SelectProfileAsync(ProfileSelection.Id);
            Servers.Clear(); ServerName = Loc.T("server_none");
        }));
        RenameProfileCommand = new RelayCommand(async () => await ProfileActionAsync(async () =>
        {
            if (ProfileSelection != null) await _controller.RenameProfileAsync(ProfileSelection.Id, ProfileNameInput);
            ProfileNameInput = ""; Notify(nameof(ProfileNameInput));
        }));
        RemoveProfileCommand = new RelayCommand(async () => await ProfileActionAsync(async () =>
        {
            // Removal happens only after the user answers Yes; with no selection it returns
            // without asking.
            if (ProfileSelection == null || System.Windows.MessageBox.Show(Loc.T("profiles_remove_confirm"),
                Loc.T("profiles_title"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            await _controller.RemoveProfileAsync(ProfileSelection.Id);
            Servers.Clear(); ServerName = Loc.T("server_none");
        }));
    }
}
