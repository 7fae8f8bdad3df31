using System.Windows;
using Howl.Core;

namespace HowlApp;

public sealed partial class MainViewModel
{
    /// <summary>Another selected profile: the editor draft, the server rows and the check results of the old one go.</summary>
    private void ResetProfileEditors()
    {
        var profile = _controller.Settings.SelectedProfileId;
        if (_editorsProfileId == profile) return;
        _editorsProfileId = profile;
        // The running check belongs to the old profile, so it is cancelled before its rows are
        // cleared and no late update can land on them.
        CancelMeasure("смена профиля");
        Servers.Clear();
        _checks = new();
        // A null profile here stops LoadServersAsync from treating a retry pass as a continuation
        // of the old profile's results.
        _checksProfile = null;
        ClearProfileEditor();
        // An editor page left open would show the old profile's draft, so the view falls back to
        // the profile list.
        if (_settingsPage == SettingsPage.ProfileEditor) _settingsPage = SettingsPage.Profiles;
        NotifyMeasure();
    }

    private void NotifyProfileManager()
    {
        // The reset runs before the notifications so every binding reads the new profile's state.
        ResetProfileEditors();
        foreach (var p in new[] { nameof(SavedProfiles), nameof(ActiveProfileName), nameof(ProfileReserveText),
            nameof(CanChangeProfiles), nameof(PageProfilesVisibility), nameof(PageProfileEditorVisibility) }) Notify(p);
    }

    /// <summary>One profile action at a time, only while disconnected; its failure becomes a toast.</summary>
    private async Task ProfileActionAsync(Func<Task> action)
    {
        // The refusal returns before _busy is set, so a refused action leaves no busy state
        // behind.
        if (!CanChangeProfiles) { ShowToast(Loc.T("profiles_disconnect"), true); return; }
        // _busy is raised before the await, so a second action or a server check cannot start
        // while this one runs.
        _busy = true; NotifyAll();
        try { await action(); }
        catch (Exception ex) { ShowToast(FriendlyError.Describe(ex), true); }
        finally { _busy = false; NotifyAll(); }
    }

    /// <summary>The automatic check of an idle draft, unless a newer request or draft replaced it.</summary>
    private Task ValidateProfileDraftAsync(string raw, long request, ProfileEditSnapshot? edit, long revision) =>
        edit is null || request != _profileAutoValidationRequest || revision != _profileDraftRevision
            ? Task.CompletedTask
            : _validateProfileDraft!(edit, raw, _profileAutoValidationCancellation?.Token ?? CancellationToken.None);

    /// <summary>Self-check of the automatic draft check: a rejection shows its reason, a draft changed while the check
    /// ran never shows that check's result.</summary>
    private async Task CheckProfileAutoValidationAsync(Dictionary<string, bool> checks)
    {
        var release = new TaskCompletionSource();
        var started = new TaskCompletionSource();
        var vm = new MainViewModel(async (_, _, ct) =>
        {
            started.TrySetResult();
            await release.Task.WaitAsync(ct);
            throw new ProfileEditorException("editor_core_rejected");
        });
        vm.ShowProfileEditor(new ProfileEditorSession(_controller.Catalog, HowlPaths.UserDataDir,
            SubscriptionCoreValidator.CheckAsync).Open());
        // Changing the draft starts the automatic check; the wait on started confirms it actually
        // began.
        vm.ProfileConfigDraft += " ";
        // The 8-second limits turn a hung check into a TimeoutException instead of a stuck
        // self-check.
        await started.Task.WaitAsync(TimeSpan.FromSeconds(8));
        release.SetResult();
        await vm._profileAutoValidationTask!.WaitAsync(TimeSpan.FromSeconds(8));
        checks["AutoValidationShowsRejection"] = vm.ProfileEditorStatus == Loc.T("editor_core_rejected");
        release = new TaskCompletionSource();
        started = new TaskCompletionSource();
        vm.ProfileConfigDraft += " ";
        await started.Task.WaitAsync(TimeSpan.FromSeconds(8));
        // This edit lands while the check is blocked, so the rejection released next belongs to an
        // outdated draft and must be dropped.
        vm.ProfileConfigDraft += " ";
        release.SetResult();
        // The wait is half of ProfileAutoValidationDelay: the released stale check has time to
        // finish, but the wait stays below that delay.
        await Task.Delay(ProfileAutoValidationDelay / 2);
        checks["ChangedDraftDropsRunningAutoValidation"] = vm.ProfileEditorStatus != Loc.T("editor_core_rejected");
        vm.LeaveProfileEditor(() => true);
    }
}
