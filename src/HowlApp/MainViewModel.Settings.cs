/*
 * Handles the settings side of the main window: saving user choices, showing subscription and log
 * status, viewing and clearing logs, tearing down on exit, and end-to-end test hooks. The setters
 * backed by `_controller.Settings` all work the same way. They assign the value and call `Save`,
 * put the old value back and show a toast if saving throws, and then call `Notify` so bound
 * controls re-read the value actually kept. On exit, pending work is cancelled first, a tunnel
 * running in this process is stopped and the proxy restored, and background tasks are awaited
 * last. The E2E methods connect, report the outbound IP, and disconnect only a connection the test
 * itself started.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Howl.Core;
using Microsoft.Win32;

namespace HowlApp;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Cancellation requests and the exiting flags come first, so in-flight connect, update,
    /// validation and switch operations stop before teardown. The tasks that may still be running
    /// are awaited only at the end.
    /// </summary>
    public async Task OnAppExitAsync()
    {
        _connectCts?.Cancel();
        // The startup cleanup is started here without being awaited, so it runs alongside the rest
        // of the teardown; its task is awaited on the last line.
        var startupCleanup = _controller.CancelPendingStartupAsync();
        _updateExiting = true;
        _updateCancellation?.Cancel();
        _profileEditorExiting = true;
        CancelProfileAutoValidation();
        CancelScreenQrImport();
        _softSwitchCts?.Cancel();
        // In screenshot mode the measurement, tunnel and proxy are left untouched; only the
        // cancellations above and the awaits below run.
        if (!ScreenshotMode)
        {
            CancelMeasure(null, nameof(OnAppExitAsync));
            try
            {
                // Only a tunnel running inside our own process is stopped here;
                // a connection held by the service keeps running.
                if (!_controller.ViaService && _state == TunnelState.Connected)
                    await _controller.DisconnectAsync();
            }
            catch
            {
                // Silently ignored: on exit the proxy must still be restored.
            }
            // The controller's Disconnect doesn't know about the proxy — restore it here.
            RestoreSystemProxy();
        }
        // The validation was cancelled above; awaiting it lets it finish before exit. Because of
        // `ConfigureAwait(false)`, the code after this point may run off the UI thread.
        try { await _profileAutoValidationOperation.ConfigureAwait(false); }
        catch { /* closing: the UI is already going away */ }
        await startupCleanup.ConfigureAwait(false);
    }

    /// <summary>
    /// Rolls back a system-proxy switch left over from a previous session.
    /// A switch owned by a local tunnel that is still connected is left
    /// alone; the flag is only cleared if the proxy no longer points at us.
    /// </summary>
    public void RecoverSystemProxyIfStale()
    {
        var s = _controller.Settings;
        if (!s.ProxyIsOurs) return;
        if (_state == TunnelState.Connected && !_controller.ViaService) return;
        // If the proxy no longer points at the local SOCKS port, it is not rewritten; the
        // ownership flag is just cleared and saved. Only a proxy still pointing at us is restored.
        if (!SystemProxy.PointsToUs(Branding.LocalSocksPort))
        {
            s.ProxyIsOurs = false;
            s.Save();
            return;
        }
        RestoreSystemProxy();
    }

    /// <summary>
    /// Only the raw text is stored; nothing is saved here. The preview and routing-mode bindings
    /// are refreshed on every change, and persisting happens in `SaveSplitAsync`.
    /// </summary>
    public string SplitInput {
        get => _splitInput;
        set {
            _splitInput = value;
            Notify(nameof(RecognizedDomains));
            NotifyRoutingModes();
        }
    }

    /// <summary>
    /// Builds a preview of the domains the parser accepted. Punycode names are shown in Unicode,
    /// and a name the IDN mapper rejects is shown as typed rather than failing the whole list.
    /// </summary>
    public string RecognizedDomains {
        get {
            var list = DomainSanitizer.Parse(_splitInput);
            if (list.Count == 0) return Loc.T("split_none");
            var idn = new System.Globalization.IdnMapping();
            var shown = list.Select(d => {
                // Both checks are needed because punycode can appear in the first label (`xn--…`)
                // or in any later one (`….xn--…`).
                try { return d.StartsWith("xn--") || d.Contains(".xn--") ? idn.GetUnicode(d) : d; }
                catch { return d; }
            });
            return Loc.T("split_recognized", string.Join(", ", shown));
        }
    }

    public string NewTokenInput { get; set; } = "";

    /// <summary>
    /// A token of 12 or more characters shows its first 6 and last 4 around an ellipsis, so a
    /// 20-character token becomes 6 + "…" + 4. Shorter tokens, including empty ones, are shown in
    /// full.
    /// </summary>
    public string TokenMasked {
        get {
            var t = _controller.Settings.Token;
            return t.Length >= 12 ? $"{t[..6]}…{t[^4..]}" : t;
        }
    }

    /// <summary>
    /// The getter asks `Autostart` every time, so `Notify` after a failed set makes the checkbox
    /// show the real state again.
    /// </summary>
    public bool AutostartEnabled
    {
        get => Autostart.IsEnabled();
        set { try { Autostart.SetEnabled(value); } catch (Exception error) { ShowToast(FriendlyError.Describe(error), true); } Notify(); }
    }

    public bool AutoConnectEnabled
    {
        get => _controller.Settings.AutoConnect;
        set
        {
            // The old value is kept so that a failed `Save` leaves the setting as it was in memory
            // and on disk.
            var oldValue = _controller.Settings.AutoConnect;
            _controller.Settings.AutoConnect = value;
            try { _controller.Settings.Save(); }
            catch (Exception error)
            {
                _controller.Settings.AutoConnect = oldValue;
                ShowToast(FriendlyError.Describe(error), true);
            }
            Notify();
        }
    }

    public IReadOnlyList<string> LanguageNames
        => Loc.Languages.Select(l => Loc.LanguageNames[l]).ToList();

    // Chosen language is saved immediately with the other settings.
    public int LanguageIndex
    {
        get {
            // If the current language is not in the list, the first entry is shown as selected.
            int i = Loc.Languages.ToList().IndexOf(Loc.Current);
            return i >= 0 ? i : 0;
        }
        set {
            // Out-of-range indexes and re-selecting the current language are ignored without
            // saving.
            if (value < 0 || value >= Loc.Languages.Count) return;
            var lang = Loc.Languages[value];
            if (lang == Loc.Current) return;
            var oldLanguage = _controller.Settings.Language;
            _controller.Settings.Language = lang;
            // Saving comes before `Loc.Use`, so a failed save leaves the interface in the old
            // language; the `Notify` on failure moves the selector back.
            try { _controller.Settings.Save(); }
            catch (Exception error)
            {
                _controller.Settings.Language = oldLanguage;
                Notify();
                ShowToast(FriendlyError.Describe(error), true);
                return;
            }
            Loc.Use(lang);
            LocSource.Current.Refresh();   // rebinds all static Loc.-strings
            NotifyAll();                    // updates data-bound values (status etc.)
        }
    }

    /// <summary>
    /// After a successful save the setting is pushed to the service in every mode. The in-process
    /// watchdog is only started or stopped when the tunnel is local, and it starts only if already
    /// connected.
    /// </summary>
    public bool WatchdogEnabled
    {
        get => _controller.Settings.WatchdogEnabled;
        set
        {
            var oldValue = _controller.Settings.WatchdogEnabled;
            _controller.Settings.WatchdogEnabled = value;
            try { _controller.Settings.Save(); }
            catch (Exception error)
            {
                _controller.Settings.WatchdogEnabled = oldValue;
                Notify();
                ShowToast(FriendlyError.Describe(error), true);
                return;
            }
            // The push task is not awaited, so the setter returns without waiting for the service.
            _ = _controller.PushWatchdogSettingAsync(value, CancellationToken.None);
            if (_controller.ViaService)
            {
                Notify();
                return;
            }
            if (value && _state == TunnelState.Connected) _watchdog.Start(false);
            else _ = _watchdog.StopAsync();
            Notify();
        }
    }


    public string ModeText => _controller.ViaService ? Loc.T("mode_service") : Loc.T("mode_local");

    // Total size of the log files on disk.
    public string CoreLogInfo
    {
        get
        {
            // Adds up the current and rotated core and event logs in both data directories,
            // skipping missing files. The total is shown in whole KiB, so 1500 bytes shows as 1
            // and 800 bytes as 0, while only a total of exactly 0 shows the empty text.
            long total = 0;
            foreach (var f in LogCandidates())
                if (File.Exists(f)) total += new FileInfo(f).Length;
            return total == 0 ? Loc.T("log_empty") : Loc.T("log_size", total / 1024);
        }
    }

    /// <summary>
    /// Shows major.minor.build of this assembly, or "dev" when it has no version.
    /// </summary>
    public string VersionText => Loc.T("version_line", Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "dev");

    // The service binary's version can differ from the desktop one.
    public string ServiceVersionText
    {
        get
        {
            try
            {
                var svc = Path.Combine(AppContext.BaseDirectory, "HowlService.exe");
                if (!File.Exists(svc)) return "";
                // `ProductVersion` can carry build metadata after `+`, so "1.2.3+abc" becomes
                // "1.2.3". A missing file, empty version or any exception yields an empty string.
                var v = FileVersionInfo.GetVersionInfo(svc).ProductVersion ?? "";
                v = v.Split('+')[0].Trim();   // strip InformationalVersion build metadata, keep semver
                return string.IsNullOrEmpty(v) ? "" : Loc.T("version_service", v);
            }
            catch { return ""; }
        }
    }

    /// <summary>
    /// Re-evaluates `ServiceVersionText`, which reads the file again, and hides the line when that
    /// returns empty.
    /// </summary>
    public Visibility ServiceVersionVisibility
        => string.IsNullOrEmpty(ServiceVersionText) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Yields eight paths in a fixed order: the service directory first, then the user directory,
    /// each with the core log, its rotated copy, the events log and its rotated copy. The size
    /// total, folder opening and log clearing all depend on this order and set.
    /// </summary>
    private static IEnumerable<string> LogCandidates()
    {
        foreach (var dir in new[] { HowlPaths.ServiceDataDir, HowlPaths.UserDataDir })
        {
            yield return Path.Combine(dir, "howl-core.log");
            yield return Path.Combine(dir, "howl-core.log.1");
            yield return Path.Combine(dir, "howl-events.log");
            yield return Path.Combine(dir, "howl-events.log.1");
        }
    }

    private string LogDirForView()
    {
        var primary = _controller.LogDir;
        // The controller's own directory wins if it has either a core log or an event log; the
        // fallback below only looks for a core log.
        if (File.Exists(Howl.Core.CoreLogReader.PathIn(primary)) ||
            File.Exists(AppEventLog.PathIn(primary))) return primary;
        // Nothing in the primary dir — fall back to the first data dir that holds a core log.
        foreach (var dir in new[] { HowlPaths.ServiceDataDir, HowlPaths.UserDataDir })
            if (File.Exists(Howl.Core.CoreLogReader.PathIn(dir))) return dir;
        // When no directory holds logs, the primary one is still returned so the viewer has a
        // place to look.
        return primary;
    }

    private void OpenSettings() => SwitchTab(HowlTab.Settings);

    // Subscription refresh: show when it last refreshed, and refresh now.
    public string SubscriptionUpdatedText
    {
        get
        {
            // An imported config takes precedence over subscription status; the unavailable and
            // never-received cases are checked next, in that order.
            if (!string.IsNullOrWhiteSpace(_controller.Settings.ImportedConfig))
                return ProfileReserveText;
            var info = _controller.SubscriptionInfo;
            if (_controller.SubscriptionUnavailable)
                return Loc.T("sub_empty_confirmed");
            if (info.ReceivedAt is not { } receivedAt)
                return Loc.T("sub_validated_never");
            // Times are converted to local time and shown as day.month hour:minute.
            var text = Loc.T("sub_received_at", receivedAt.LocalDateTime.ToString("dd.MM HH:mm"));
            if (info.AppliedAt is { } appliedAt)
                text += " · " + Loc.T("sub_applied_at", appliedAt.LocalDateTime.ToString("dd.MM HH:mm"));
            // The suffix shows a pending apply if one is waiting; otherwise, when nothing has been
            // applied, it says the running config already matches.
            return text + (info.Pending
                ? " · " + Loc.T("sub_pending_apply")
                : info.AppliedAt is null ? " · " + Loc.T("sub_matches_running") : "");
        }
    }

    private async Task RefreshProfileAsync()
    {
        // Refused while any other profile, import or token operation is running, so two config
        // changes never overlap.
        if (_refreshing || _busy || _importBusy || _savingToken) return;
        _refreshing = true;
        try
        {
            ShowToast(Loc.T("sub_refreshing"), false);
            // The default token means this refresh cannot be cancelled from here; `n` feeds the
            // counts in both result messages.
            int n = await _controller.RefreshSelectedProfileAsync(default);
            Notify(nameof(SubscriptionUpdatedText));
            await ApplyConfigChangeAsync(
                Loc.T("sub_refreshed", n),
                Loc.T("sub_refreshed_applied", n));
        }
        catch (Exception ex)
        { ShowToast(FriendlyError.Describe(ex), true); }
        finally { _refreshing = false; NotifyAll(); }
    }

    private async Task SaveTokenAsync()
    {
        // A save already in progress and a state where profiles cannot be changed get the same
        // message.
        if (_savingToken || !CanChangeProfiles)
        {
            ShowToast(Loc.T("profiles_disconnect"), true);
            return;
        }
        // A null result from the parser means the input held no usable token.
        var token = SubscriptionLink.ParseToken(NewTokenInput);
        if (token is null) { ShowToast(Loc.T("sub_bad"), true); return; }
        if (token == _controller.Settings.Token)
        { ShowToast(Loc.T("sub_same")); return; }
        // Replacing the link here makes the profile subscription-backed with
        // that link.
        _savingToken = true;
        try
        {
            ShowToast(Loc.T("sub_checking"));
            try
            {
                // On failure the toast is shown and the method returns; the outer `finally` still
                // clears `_savingToken`.
                await _controller.AdoptTokenAsync(token);
            }
            catch (Exception ex)
            {
                ShowToast(FriendlyError.Describe(ex), true);
                return;
            }
            // `NewTokenInput` is a plain auto-property with no change event, so it is cleared and
            // notified by hand.
            NewTokenInput = "";
            Notify(nameof(NewTokenInput));
            Notify(nameof(TokenMasked));
            Notify(nameof(SubscriptionSource));
            Notify(nameof(SubscriptionUpdatedText));
            await ApplyConfigChangeAsync(
                Loc.T("sub_updated"),
                Loc.T("sub_replaced_applied"));
        }
        finally
        {
            _savingToken = false;
            NotifyAll();
        }
    }

    private void ForgetImported() => OpenSettingsPage(SettingsPage.Profiles);

    private async Task SaveSplitAsync()
    {
        // Both fields are saved together, so a failed `Save` rolls both back.
        var previousSplit = _controller.Settings.SplitDomains;
        var previousOnly = _controller.Settings.OnlySelectedDomains;
        try
        {
            _controller.Settings.SplitDomains = SplitInput;
            // Index 1 turns on only-selected-domains; any other index turns it off.
            _controller.Settings.OnlySelectedDomains = SiteModeIndex == 1;
            _controller.Settings.Save();
        }
        catch (Exception ex)
        {
            _controller.Settings.SplitDomains = previousSplit;
            _controller.Settings.OnlySelectedDomains = previousOnly;
            ShowToast(FriendlyError.Describe(ex), true);
            return;
        }
        Notify(nameof(SplitSummary));
        NotifyRoutingModes();
        await ApplyConfigChangeAsync(
            Loc.T("split_saved"),
            Loc.T("split_applied"));
    }

    public bool IsCoreLogOpen { get; private set; }
    public Visibility CoreLogVisibility => IsCoreLogOpen ? Visibility.Visible : Visibility.Collapsed;
    public string CoreLogText { get; private set; } = "";

    private void ToggleCoreLog()
    {
        // The log is read only when the panel opens; closing keeps the last text without
        // re-reading.
        IsCoreLogOpen = !IsCoreLogOpen;
        if (IsCoreLogOpen)
        {
            var text = _controller.ReadLogText(600);
            CoreLogText = string.IsNullOrWhiteSpace(text) ? Loc.T("corelog_empty") : text;
        }
        Notify(nameof(IsCoreLogOpen));
        Notify(nameof(CoreLogVisibility));
        Notify(nameof(CoreLogText));
    }

    private void CopyCoreLog()
    {
        try
        {
            // Clipboard access can throw, for example when another process holds the clipboard, so
            // it is reported as a toast.
            System.Windows.Clipboard.SetText(CoreLogText);
            ShowToast(Loc.T("corelog_copied"), false);
        }
        catch (Exception ex)
        { ShowToast(FriendlyError.Describe(ex), true); }
    }

    private void SaveLog()
    {
        var dlg = new SaveFileDialog
        {
            FileName = $"howl-log-{DateTime.Now:yyyy-MM-dd-HHmm}.txt",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            DefaultExt = ".txt"
        };
        if (dlg.ShowDialog() != true) return;                  // The user cancelled
        try
        {
            // The whole log is read at save time, not the text currently shown in the panel.
            var text = _controller.ReadLogText(0);
            File.WriteAllText(dlg.FileName, text, System.Text.Encoding.UTF8);
            ShowToast(Loc.T("corelog_saved"), false);
        }
        catch (Exception ex) { ShowToast(FriendlyError.Describe(ex), true); }
    }

    private void OpenLogFolder()
    {
        // Select the first existing log file; otherwise open the user data folder.
        foreach (var f in LogCandidates())
            if (File.Exists(f)) { Process.Start("explorer.exe", "/select,\"" + f + "\""); return; }
        Process.Start("explorer.exe", HowlPaths.UserDataDir);
    }

    private async Task AuthorizeServiceAsync()
    {
        // The flag blocks a second request while one is in progress and is cleared in `finally`.
        if (_authorizingService) return;
        if (MessageBox.Show(Loc.T("service_access_confirm"), "Howl",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _authorizingService = true;
        try
        {
            await ServiceAuthorization.AuthorizeCurrentUserAsync();
            ShowToast(Loc.T("service_access_done"), false);
        }
        catch (Exception ex)
        { ShowToast(FriendlyError.Describe(ex), true); }
        finally { _authorizingService = false; }
    }

    private async Task ClearLogAsync()
    {
        if (MessageBox.Show(Loc.T("log_clear_confirm"), Loc.T("log_clear"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // Service logs first, then delete the files in our own data directory.
            if (_controller.ViaService) await _controller.ClearServiceLogsAsync();
            // Only files in the user data directory, compared case-insensitively, are deleted from
            // here; service-directory logs are cleared only through the service.
            foreach (var f in LogCandidates().Where(p => string.Equals(Path.GetDirectoryName(p), HowlPaths.UserDataDir, StringComparison.OrdinalIgnoreCase)))
                if (File.Exists(f)) File.Delete(f);
        }
        catch (Exception ex) { ShowToast(FriendlyError.Describe(ex), true); return; }
        CoreLogText = Loc.T("corelog_empty");
        ShowToast(Loc.T("log_cleared"), false);
        Notify(nameof(CoreLogInfo));
        Notify(nameof(CoreLogText));
    }

    // ---- E2E test: connect + verify outbound IP, then restore environment -------

    public async Task<bool> E2EConnectAsync()
    {
        // If the tunnel is already up (the user's own session), never touch it
        // — the test is cancelled instead.
        if (await _controller.QueryStateAsync() == TunnelState.Connected)
        {
            Console.Error.WriteLine("e2e: туннель уже поднят (вероятно, пользователем) — тест отменён, чужое соединение не трогаем");
            return false;
        }
        // Waits up to 60 × 500 ms = 30 s for a running operation to finish before deciding.
        for (int i = 0; i < 60 && _busy; i++) await Task.Delay(500);
        // A connection that came up during the wait is reported as success without setting
        // ownership, so `E2EDisconnectAsync` will leave it running.
        if (_state == TunnelState.Connected) return true;
        _e2eOwnsConnection = true;
        await ToggleAsync();
        // Refreshes state up to three times, one second apart; if the tunnel drops, the loop ends
        // early and false is returned.
        for (int i = 0; i < 3 && _state == TunnelState.Connected; i++)
        { await RefreshAsync(); await Task.Delay(1000); }
        return _state == TunnelState.Connected;
    }

    public Task E2EDisconnectAsync()
        => _e2eOwnsConnection && _state == TunnelState.Connected ? ToggleAsync() : Task.CompletedTask;

    public async Task<string> E2EReportAsync()
    {
        string ip = "err: no attempts";
        // Each request times out after 10 s. With four attempts and a 4 s pause after each
        // failure, a full failure takes about 56 s.
        using var hc = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // Retry a few times; on failure `ip` keeps the last error.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            // `Trim` strips the trailing newline from the response. On success the loop stops at
            // once; otherwise `ip` keeps the last error message.
            try { ip = (await hc.GetStringAsync("https://api.ipify.org")).Trim(); break; }
            catch (Exception e) { ip = "err: " + e.GetBaseException().Message; await Task.Delay(4000); }
        }
        var mode = _controller.ViaService ? "service-tun" : "local-socks";
        return $"mode={mode} state={_state} server=\"{ServerName}\" systemIp={ip}";
    }
}
