/*
 * The partial class does three jobs. First, it puts the view model into fixed preview states:
 * ApplyPreview writes backing fields and sample data directly, then raises change notifications
 * for every bound property. Second, it runs debounced auto-validation of the profile config draft.
 * Third, it provides search and formatting for that draft. The validation loop and the search loop
 * share one pattern: a request counter plus snapshots of the edit session and draft revision mark
 * stale results. Each has a pending flag that a running loop consumes, so there is at most one
 * loop of each kind at a time. A cancellation source lets the next request or a reset stop the
 * work in flight.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Howl.Core;

namespace HowlApp;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    public void ApplyPreview(string preview)
    {
        _poll.Stop(); // иначе замер подменит заглушки
        // In screenshot mode, the three profile previews first add one sample profile, then fall
        // through to the matching settings page. Outside screenshot mode these names match no case
        // below, so only the notifications at the end run.
        if (ScreenshotMode && preview is "profile_dns" or "profile_routing" or "profile_programs")
        {
            _controller.Catalog.Add(new ClientProfile
            {
                Name = "Howl — Рабочий профиль",
                Config = "{}"
            });
            // Publishes the catalog change before the preview name is rewritten and the
            // page-specific state is applied.
            NotifyAll();
            // Slices off the prefix and re-prefixes the rest. For example, "profile_routing" loses
            // its first eight characters to become "routing", then "page_routing", which selects
            // the routing case below.
            preview = "page_" + preview["profile_".Length..];
        }
        switch (preview)
        {
            // The `when` guard applies to all three names, so outside screenshot mode none of the
            // editor previews runs.
            case "profile_editor" or "profile_editor_subscription" or "profile_editor_search" when ScreenshotMode:
                var draft = "{\r\n  \"outbounds\": [\r\n    { \"type\": \"direct\", \"tag\": \"direct\" }\r\n  ],\r\n  \"route\": { \"final\": \"direct\" }\r\n}";
                // The profile gets the same text as both the draft and the applied config, and an
                // applied time one day back. Only the subscription variant gets a source URL; the
                // others get an empty one.
                _controller.Catalog.Add(new ClientProfile
                {
                    Name = "Howl — Work",
                    Config = draft,
                    AppliedConfig = draft,
                    AppliedAt = DateTimeOffset.UtcNow.AddDays(-1),
                    SourceUrl = preview == "profile_editor_subscription" ? "https://example.test/subscription" : ""
                });
                // The editor session is built on the shared catalog with a callback that does
                // nothing and completes at once. Open's result is passed straight to the editor.
                ShowProfileEditor(new ProfileEditorSession(_controller.Catalog, HowlPaths.UserDataDir, (_, _) => Task.CompletedTask).Open());
                if (preview == "profile_editor_search")
                {
                    // Search state is written through the backing fields rather than the
                    // ProfileSearchQuery setter. That way no debounced search is scheduled, and
                    // the matches computed here stay in place with no match selected (index -1).
                    ProfileSearchOpen = true;
                    _profileSearchQuery = "direct";
                    _profileMatches = ProfileDraftTools.Find(draft, "direct");
                    _profileMatchIndex = -1;
                    Notify(nameof(ProfileSearchQuery));
                    NotifyProfileDraftTools();
                }
                break;
            case "profiles" when ScreenshotMode:
                // Add returns the stored profile, so its Id can be used to select it in the
                // catalog and in the bound selection.
                var work = _controller.Catalog.Add(new ClientProfile { Name = "Howl — Work", Token = "fictional-preview-token-work" });
                _controller.Catalog.Add(new ClientProfile { Name = "Howl — Personal", Token = "fictional-preview-token-home" });
                _controller.Catalog.Add(new ClientProfile { Name = "Imported profile", Config = "{}" });
                _controller.Catalog.Select(work.Id);
                ProfileSelection = work;
                // _tab and _settingsPage are plain fields here. Their dependent properties only
                // refresh through the NotifyAll call at the end of the method.
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.Profiles;
                break;
            case "connected":
                _controller.Settings.Token = "preview";
                _state = TunnelState.Connected;
                ServerName = Loc.T("server_auto_prefix", "🛡 DE Франкфурт");
                break;
            case "connecting":
                _controller.Settings.Token = "preview";
                _state = TunnelState.Connecting;
                break;
            case "disconnected":
                _controller.Settings.Token = "preview";
                _state = TunnelState.Disconnected;
                break;
            case "onboarding":
                _controller.Settings.Token = ""; // шаг один — когда токена нет
                break;
            case "onboarding_clip":
                _controller.Settings.Token = "";
                _clipboardToken = "preview-token-placeholder";
                break;
            case "connected_ip":
                _controller.Settings.Token = "preview";
                _state = TunnelState.Connected;
                ServerName = Loc.T("server_auto_prefix", "🛡 NL Амстердам");
                // The exit address shown is a documentation-range example, put after the localized
                // label.
                SetExitIp(Loc.T("exit_ip_label") + ": 203.0.113.17 · Netherlands");
                break;
            case "servers_failed" or "servers_live" or "servers_retries" or
                 "servers_stopped" or "servers" or "servers_deadline":
                ApplyServerChecksPreview(preview);
                break;
            case "corelog":
                _controller.Settings.Token = "preview-token-placeholder";
                _state = TunnelState.Disconnected;
                _tab = HowlTab.Settings;
                IsCoreLogOpen = true;
                // The log lines are joined with "\n" into a single text block, so the log view
                // shows them as separate lines.
                CoreLogText = string.Join("\n",
                    "+0300 2026-07-24 20:29:38 INFO inbound/tun[tun-in]: started at tun0",
                    "+0300 2026-07-24 20:29:38 INFO sing-box started (0.43s)",
                    "+0300 2026-07-24 20:29:41 INFO outbound/vless[NL Амстердам]: outbound connection to www.gstatic.com:443",
                    "+0300 2026-07-24 20:30:02 INFO dns: lookup succeed for vk.com: 87.240.132.72",
                    "+0300 2026-07-24 20:32:36 INFO outbound/vless[NL Амстердам]: outbound connection to 203.0.113.82:443");
                break;
            case "watchdog":
                _controller.Settings.Token = "preview-token-placeholder";
                _state = TunnelState.Disconnected;
                _tab = HowlTab.Settings;
                break;
            case "settings_menu":
                _controller.Settings.Token = "preview-token-placeholder";
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.Menu;
                break;
            case "settings_update":
                _controller.Settings.Token = "preview";
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.Menu;
                // Sets a pending update with fixed values. UpdateStatus is then derived from those
                // same values, so the two cannot disagree.
                _pendingUpdate = new UpdateInfo { Version = "1.0.28", Size = 65_649_021, Notes = "Автопочинка стала аккуратнее: не меняет рабочий сервер, пока приложение само перезапускает соединение, а при замене сначала пробует другой сервер и другой протокол. Большая выгрузка файлов больше не принимается за зависший сервер." };
                // The size goes to megabytes by two integer divisions, which truncate. For
                // example, 65,649,021 / 1024 = 64,110, and 64,110 / 1024 = 62, so 62 is shown.
                UpdateStatus = Loc.T("update_available_size", _pendingUpdate.Version, _pendingUpdate.Size / 1024 / 1024);
                break;
            case "page_subscription":
                _controller.Settings.Token = "preview-token-placeholder";
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.Subscription;
                break;
            case "page_routing_only":
                _controller.Settings.Token = "preview";
                _controller.Settings.OnlySelectedDomains = true;
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.Routing;
                SplitInput = "example.com\nпример.рф";
                break;
            case "page_routing":
                _controller.Settings.Token = "preview";
                _controller.Settings.RussiaDirect = true;
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.Routing;
                SplitInput = "sberbank.ru\nгосуслуги.рф";
                break;
            case "page_programs" or "page_programs_only" or "page_programs_search" or "page_programs_empty":
                _controller.Settings.Token = "preview";
                _controller.Settings.ServiceWasUsed = true;
                // One case covers four program previews. The flags are derived from the preview
                // name: only "page_programs_only" sets OnlySelectedPrograms, and only
                // "page_programs_empty" leaves the list and the rows empty.
                _controller.Settings.OnlySelectedPrograms = preview == "page_programs_only";
                _controller.Settings.SplitPrograms = preview == "page_programs_empty" ? "" : "opera.exe\ncaddy.exe";
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.Programs;
                // An empty array is passed for the empty variant, so the empty-state visibility
                // can show. The other variants get six fixed catalog rows.
                SetProgramRows(preview == "page_programs_empty"
                    ? Array.Empty<ProgramCatalogEntry>()
                    : [new("opera.exe", "Opera", ""), new("caddy.exe", "Caddy", ""),
                       new("chrome.exe", "Google Chrome", ""), new("firefox.exe", "Mozilla Firefox", ""),
                       new("Telegram.exe", "Telegram Desktop", ""), new("Code.exe", "Visual Studio Code", "")]);
                // Only the search variant sets ProgramSearch, and it goes through the property
                // rather than a field.
                if (preview == "page_programs_search") ProgramSearch = "opera";
                break;
            case "page_dns":
                _controller.Settings.Token = "preview";
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.Dns;
                break;
            case "page_dns_custom":
                _controller.Settings.Token = "preview";
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.Dns;
                // The choice index is looked up by value, so it follows wherever "custom" sits in
                // DnsModes.
                _dnsChoice = Array.IndexOf(DnsModes, "custom");
                _dnsCustomInput = "9.9.9.9";
                ToastText = Loc.T("dns_saved");
                break;
            case "page_killswitch":
                KillSwitchDetailsOpen = true;
                _controller.Settings.Token = "preview";
                _controller.Settings.ServiceWasUsed = true;
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.Menu;
                break;
            case "page_import":
                _controller.Settings.Token = "preview";
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.ImportOther;
                break;
            case "page_import_link":
                _controller.Settings.Token = "preview";
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.ImportOther;
                IsImportLinkOpen = true;
                ImportStatus = Loc.T("import_other_ok", "2 сервера") + " " + Loc.T("import_foreign_note");
                break;
            case "locations_empty":
                _controller.Settings.Token = "preview";
                _state = TunnelState.Disconnected;
                IsSheetOpen = true;
                // Clearing Servers with the sheet open gives the empty locations list that this
                // preview is for.
                Servers.Clear();
                break;
            case "page_log":
                _controller.Settings.Token = "preview";
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.Diagnostics;
                IsCoreLogOpen = true;
                CoreLogText = string.Join("\n",
                    "+0300 2026-07-28 09:14:02 EVENT [старт] Howl 1.0.6 · Windows 10.0.26200 x64 · служба (TUN) · профиль: подписка Howl · автоподбор=auto",
                    "+0300 2026-07-28 09:14:04 INFO inbound/tun[tun-in]: started at tun0",
                    "+0300 2026-07-28 09:14:05 INFO outbound/vless[🛡 DE Франкфурт]: outbound connection to www.gstatic.com:443",
                    "+0300 2026-07-28 10:02:11 EVENT [сеть] интерфейс → Ethernet",
                    "+0300 2026-07-28 10:02:41 EVENT [сторож] трафик встал — узел молчит, меняю узел",
                    "+0300 2026-07-28 10:02:43 EVENT [узел] увёл на «⚡ NL Амстердам» (был «🛡 DE Франкфурт»)",
                    "+0300 2026-07-28 10:02:58 EVENT [сторож] связь восстановилась");
                break;
            case "page_diagnostics":
                _controller.Settings.Token = "preview";
                _tab = HowlTab.Settings;
                _settingsPage = SettingsPage.Diagnostics;
                _diagnosticReport = new DiagnosticReport(
                    "1.0.30", "1.14.0-lx.29", "service", "DE / node-9A0BC123",
                    "VLESS", true, false, DateTimeOffset.UtcNow,
                    new[] { 180, 192, 185 }, new DownloadSample("ok", ConnectionDiagnostics.DownloadLimit, 650),
                    new DiagnosticEvents(2, 1, 0, 40, null, null));
                // The summary text is produced by DiagnosticsSummary from the sample report. It
                // therefore has the same layout a real report would get.
                DiagnosticsText = DiagnosticsSummary(_diagnosticReport);
                break;
            case "settings":
                _controller.Settings.Token = "preview-token-placeholder";
                _state = TunnelState.Disconnected;
                _tab = HowlTab.Settings;
                SplitInput = "sberbank.ru\nгосуслуги.рф";
                break;
            case "sheet":
                _controller.Settings.Token = "preview";
                _state = TunnelState.Connected;
                ServerName = Loc.T("server_auto_prefix", "🛡 DE Франкфурт");
                IsSheetOpen = true;
                _autoNow = "🛡 DE Франкфурт";
                Servers.Clear();
                // The auto row goes first, followed by the fixed rows, each built by PreviewRow
                // with its own delay value.
                Servers.Add(new ServerRow("auto", Loc.T("server_auto"), "", true, true, "", AutoSubtitle(), RowProbe.Idle, 0, null));
                Servers.Add(PreviewRow("🛡 DE Франкфурт", 82));
                Servers.Add(PreviewRow("⚡ DE Франкфурт", 95));
                Servers.Add(PreviewRow("🛡 NL Амстердам", 77));
                Servers.Add(PreviewRow("🐺 NL Амстердам", 210));
                break;
        }
        // Needed because the cases above set fields such as _state, _tab and _settingsPage
        // directly, bypassing setters that would raise PropertyChanged.
        NotifyAll();
        NotifyMeasure();
    }

    /// <summary>
    /// Builds a finished row for the server sheet. The name is used for both of the first two
    /// arguments, and the delay appears both as a localized millisecond label and as a raw number,
    /// with the probe state set to Done.
    /// </summary>
    private static ServerRow PreviewRow(string name, int delay)
        => new(name, name, Loc.T("ms_suffix", delay), false, true, "", "",
               RowProbe.Done, delay, null);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling member's name, so a property setter can call Notify()
    /// with no argument.
    /// </summary>
    private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Refreshes the whole screen. It first calls the group notifiers for update, profile manager,
    /// measuring, editor and routing modes, then raises PropertyChanged one by one for the long
    /// list of computed properties. Any new bound property that depends on fields written elsewhere
    /// needs adding here, or a preview will not refresh it.
    /// </summary>
    private void NotifyAll()
    {
        NotifyUpdateFlow();
        NotifyProfileManager();
        NotifyMeasure();
        NotifyProfileEditor();
        NotifyRoutingModes();
        foreach (var n in new[] { nameof(MainVisibility), nameof(OnboardingVisibility), nameof(SheetVisibility),
                 nameof(SettingsVisibility), nameof(GlowVisibility), nameof(RingVisibility),
                 nameof(StatusText), nameof(HealthDetailText), nameof(HasConfirmedConnection), nameof(CanDisconnect),
                 nameof(HintText), nameof(StatusBrush), nameof(DiscBrush), nameof(DiscStrokeBrush), nameof(DiscIconBrush),
                 nameof(ServerName), nameof(ServerLabel), nameof(ErrorText), nameof(ErrorVisibility),
                 nameof(OnboardingError), nameof(OnboardingErrorVisibility),
                 nameof(TokenMasked), nameof(ModeText), nameof(CoreLogInfo),
                 nameof(RecognizedDomains), nameof(ToastText), nameof(ToastVisibility),
                 nameof(AutostartEnabled), nameof(AutoConnectEnabled), nameof(VersionText),
                 nameof(ServiceVersionText), nameof(ServiceVersionVisibility),
                 nameof(WatchdogEnabled), nameof(MeasuringServers), nameof(ExitIpText),
                 nameof(ExitIpVisibility), nameof(IsConnected), nameof(ErrorDetails),
                 nameof(ErrorDetailsVisibility), nameof(ErrorDetailsHeader),
                 nameof(BottomNavVisibility), nameof(IsHomeTab), nameof(IsSettingsTab),
                 nameof(HomeTabBrush), nameof(SettingsTabBrush),
                 nameof(SettingsMenuVisibility), nameof(SettingsPageTitle),
                 nameof(SettingsSubPageVisibility), nameof(PageProfilesVisibility),
                 nameof(PageSubscriptionVisibility), nameof(PageRoutingVisibility), nameof(PageDnsVisibility),
                 nameof(PageProgramsVisibility), nameof(ProgramSummary), nameof(ProgramStatus), nameof(ProgramEmptyVisibility),
                 nameof(PageDiagnosticsVisibility), nameof(PageImportOtherVisibility),
                 nameof(DiagnosticsText), nameof(DiagnosticsReportVisibility), nameof(DiagnosticsCancelVisibility), nameof(DiagnosticsSaveVisibility),
                 nameof(KillSwitchSubtitle), nameof(KillSwitchDetailsOpen),
                 nameof(RussiaShortInfo), nameof(SplitSummary),
                 nameof(DnsSummary), nameof(UpdateRowSubtitle), nameof(UpdateCheckVisibility),
                 nameof(UpdateActionVisibility), nameof(UpdateBadgeVisibility), nameof(UpdateActionText),
                 nameof(UpdateNotes), nameof(UpdateNotesVisibility),
                 nameof(DnsChoiceIndex), nameof(DnsCustomVisibility), nameof(DnsCustomInput),
                 nameof(KillSwitchEnabled), nameof(KillSwitchAvailable), nameof(RussiaDirectEnabled),
                 nameof(RussiaListInfo), nameof(ImportInput), nameof(ImportStatus), nameof(SubscriptionSource),
                 nameof(ManualInputVisibility), nameof(ClipboardBannerVisibility),
                 nameof(LocationsTabBrush), nameof(LocationsCount), nameof(LocationsCountText),
                 nameof(LocationsEmptyVisibility),
                 nameof(IsImportLinkOpen), nameof(ImportLinkVisibility), nameof(ImportStatusBrush),
                 nameof(ForgetImportedVisibility), nameof(ToastBrush), nameof(TokenInput), nameof(SubscriptionUpdatedText) })
            Notify(n);
    }
    private void CancelProfileAutoValidation()
    {
        // Bumping the request counter makes every IsCurrent check captured by a running validation
        // fail. Its result or error is then dropped even if it completes later.
        _profileAutoValidationRequest++;
        _profileAutoValidationPending = false;
        _profileAutoValidationResume = false;
        // Stops a pending delay or a running check. The loop reacts through its catch blocks and
        // its stale checks.
        _profileAutoValidationCancellation?.Cancel();
        // The status is only cleared when a check message is showing, so other status text
        // survives a cancel.
        if (_profileAutoValidationChecking) ProfileEditorStatus = "";
        _profileAutoValidationChecking = false;
    }
    private void ScheduleProfileAutoValidation()
    {
        CancelProfileAutoValidation();
        if (_profileEditorExiting || _profileEdit == null) return;
        if (!CanUseProfileEditor)
        {
            // When the editor can't be used, validation is remembered for later, unless the editor
            // is busy. SyncProfileAutoValidationAvailability reschedules once the editor is usable
            // again.
            _profileAutoValidationResume = !_profileEditorBusy;
            return;
        }
        // The due time is on the monotonic millisecond tick, so wall-clock changes do not shorten
        // or stretch the delay.
        _profileAutoValidationDue = Environment.TickCount64 +
            (long)ProfileAutoValidationDelay.TotalMilliseconds;
        _profileAutoValidationPending = true;
        // If a loop is already running, it picks up the pending flag on its next pass instead of a
        // second loop being started.
        if (!_profileAutoValidationRunning) _profileAutoValidationTask = RunProfileAutoValidationLoopAsync();
    }
    /// <summary>
    /// Called when editor availability may have changed. It does nothing without an open,
    /// non-exiting, non-busy edit session.
    /// </summary>
    private void SyncProfileAutoValidationAvailability()
    {
        if (_profileEdit == null || _profileEditorExiting || _profileEditorBusy) return;
        if (!CanUseProfileEditor)
        {
            // Only cancels when there is something to cancel: a pending request, a check on
            // screen, or a live cancellation source. It then marks the work to resume.
            if (_profileAutoValidationPending || _profileAutoValidationChecking ||
                _profileAutoValidationCancellation?.IsCancellationRequested == false)
            {
                CancelProfileAutoValidation();
                _profileAutoValidationResume = true;
            }
        }
        else if (_profileAutoValidationResume)
        {
            ScheduleProfileAutoValidation();
        }
    }
    /// <summary>
    /// Runs one validation per pass for as long as new requests keep arriving. The running flag is
    /// reset in the outer finally, so a later Schedule can start a fresh loop even after an
    /// exception.
    /// </summary>
    private async Task RunProfileAutoValidationLoopAsync()
    {
        _profileAutoValidationRunning = true;
        try
        {
            while (_profileAutoValidationPending)
            {
                // The flag is consumed before the work. A Schedule call made during this pass sets
                // it again, and the while condition then runs one more pass with fresh state.
                _profileAutoValidationPending = false;
                // Snapshots the request, edit session, draft revision and text. IsCurrent compares
                // them later to tell whether the result still applies.
                var request = _profileAutoValidationRequest;
                var edit = _profileEdit;
                var revision = _profileDraftRevision;
                var raw = ProfileConfigDraft;
                var cancellation = new CancellationTokenSource();
                bool IsCurrent() => request == _profileAutoValidationRequest && edit == _profileEdit &&
                    revision == _profileDraftRevision && CanUseProfileEditor;
                try
                {
                    // Published so CancelProfileAutoValidation can stop this pass's delay or
                    // check.
                    _profileAutoValidationCancellation = cancellation;
                    try
                    {
                        // The remaining wait is clamped at zero. If the due time has already
                        // passed, the value would be negative, and Task.Delay rejects negative
                        // spans other than -1 ms.
                        await Task.Delay(
                            TimeSpan.FromMilliseconds(Math.Max(
                                0, _profileAutoValidationDue - Environment.TickCount64)), cancellation.Token);
                        // A stale or cancelled pass skips validation; the finally blocks still
                        // clear the source and dispose it.
                        if (!IsCurrent() || cancellation.IsCancellationRequested) continue;
                        _profileAutoValidationChecking = true;
                        ProfileEditorStatus = Loc.T("editor_checking");
                        NotifyProfileEditor();
                        // The timeout starts only now, so it covers the check itself and not the
                        // debounce delay.
                        cancellation.CancelAfter(ProfileAutoValidationTimeout);
                        // Validation runs on the thread pool with the snapshot values. The token
                        // also stops the task from starting if cancellation comes first.
                        _profileAutoValidationOperation = Task.Run(() => ValidateProfileDraftAsync(
                            raw, request, edit, revision),
                            cancellation.Token);
                        await _profileAutoValidationOperation;
                        if (IsCurrent())
                        {
                            _profileAutoValidationChecking = false;
                            // If the timeout fired but the check still completed without throwing,
                            // the status reports the timeout rather than success.
                            ProfileEditorStatus = Loc.T(cancellation.IsCancellationRequested ?
                                "editor_auto_timeout" : "editor_valid");
                            NotifyProfileEditor();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation by a newer request has already changed the counter, so
                        // IsCurrent fails and nothing is shown. Only a timeout in the current pass
                        // reaches the status.
                        if (IsCurrent())
                        {
                            _profileAutoValidationChecking = false;
                            ProfileEditorStatus = Loc.T("editor_auto_timeout");
                            NotifyProfileEditor();
                        }
                    }
                    catch (Exception e)
                    {
                        if (IsCurrent())
                        {
                            _profileAutoValidationChecking = false;
                            // An error raised after the timeout fired is reported as the timeout.
                            // Otherwise the error goes through FriendlyError.Describe.
                            ProfileEditorStatus = cancellation.IsCancellationRequested ?
                                Loc.T("editor_auto_timeout") :
                                FriendlyError.Describe(e);
                            NotifyProfileEditor();
                        }
                    }
                    finally
                    {
                        _profileAutoValidationCancellation = null;
                        // The checking flag is only cleared when no newer request has been made
                        // since this pass began. This keeps a stale pass from clearing the flag
                        // for a newer request.
                        if (request == _profileAutoValidationRequest) _profileAutoValidationChecking = false;
                    }
                }
                finally { cancellation.Dispose(); }
            }
        }
        finally { _profileAutoValidationRunning = false; }
    }
    /// <summary>
    /// The private setter raises no notification. Callers follow it with NotifyProfileDraftTools.
    /// </summary>
    public bool ProfileSearchOpen { get; private set; }
    public string ProfileSearchQuery
    {
        get => _profileSearchQuery;
        set
        {
            // Null is stored as an empty string. An unchanged value returns early, so re-setting
            // the same query schedules no new search.
            value ??= "";
            if (_profileSearchQuery == value) return;
            _profileSearchQuery = value;
            Notify(nameof(ProfileSearchQuery));
            ScheduleProfileSearch();
        }
    }
    public Visibility ProfileSearchVisibility => ProfileSearchOpen ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Shows the searching label only while a search runs, with a non-empty query and no matches
    /// yet. Otherwise it shows position over count; with no match selected the index is -1, so the
    /// position shows as 0.
    /// </summary>
    public string ProfileSearchCount => _profileSearchRunning && _profileMatches.Count == 0 &&
        ProfileSearchQuery.Length > 0 ? Loc.T("editor_searching") :
        Loc.T("editor_search_count", _profileMatchIndex + 1, _profileMatches.Count);
    /// <summary>
    /// Navigation needs at least one match, so MoveProfileMatch never takes a modulo by zero.
    /// </summary>
    public bool CanNavigateProfileSearch => _profileMatches.Count > 0 && CanUseProfileEditor;
    public bool CanFormatProfileDraft => CanUseProfileEditor && !_profileFormatBusy;
    public ICommand OpenProfileSearchCommand { get; private set; } = null!;
    public ICommand CloseProfileSearchCommand { get; private set; } = null!;
    public ICommand NextProfileMatchCommand { get; private set; } = null!;
    public ICommand PreviousProfileMatchCommand { get; private set; } = null!;
    public ICommand FormatProfileDraftCommand { get; private set; } = null!;
    /// <summary>
    /// Listeners receive the formatted draft to put into the text box, a match span to select, or a
    /// request to focus the search field. The draft text itself is not changed here.
    /// </summary>
    public event Action<string>? ProfileDraftReplacementRequested;
    public event Action<TextSpan>? ProfileMatchSelectionRequested;
    public event Action? ProfileSearchFocusRequested;
    /// <summary>
    /// The commands start as `null!` and are only assigned here. This must run before the view
    /// binds to them.
    /// </summary>
    private void InitProfileDraftTools()
    {
        OpenProfileSearchCommand = new RelayCommand(() =>
        {
            if (!CanUseProfileEditor) return;
            ProfileSearchOpen = true;
            NotifyProfileDraftTools();
            // Opening the search re-runs it for the current query, then asks the view to focus the
            // search field.
            ScheduleProfileSearch();
            ProfileSearchFocusRequested?.Invoke();
        });
        CloseProfileSearchCommand = new RelayCommand(() =>
        {
            ProfileSearchOpen = false;
            // With the search closed, ScheduleProfileSearch cancels any running search, clears the
            // matches and leaves nothing pending.
            ScheduleProfileSearch();
            NotifyProfileDraftTools();
        });
        NextProfileMatchCommand = new RelayCommand(() => MoveProfileMatch(1));
        PreviousProfileMatchCommand = new RelayCommand(() => MoveProfileMatch(-1));
        FormatProfileDraftCommand = new RelayCommand(async () => await FormatProfileDraftAsync());
    }
    private void ScheduleProfileSearch()
    {
        // Each call clears the matches and the selection at once and cancels the running search. A
        // search is marked pending only if the panel is open, an edit is active and the query is
        // non-empty.
        _profileSearchRequest++;
        _profileMatches = Array.Empty<TextSpan>();
        _profileMatchIndex = -1;
        _profileSearchCancellation?.Cancel();
        _profileSearchPending = ProfileSearchOpen && _profileEdit != null && ProfileSearchQuery.Length > 0;
        if (_profileSearchPending && !_profileSearchRunning) _profileSearchTask = RunProfileSearchLoopAsync();
        NotifyProfileDraftTools();
    }
    private async Task RunProfileSearchLoopAsync()
    {
        _profileSearchRunning = true;
        try
        {
            while (_profileSearchPending)
            {
                _profileSearchPending = false;
                var request = _profileSearchRequest;
                var edit = _profileEdit;
                var revision = _profileDraftRevision;
                var draft = ProfileConfigDraft;
                var query = ProfileSearchQuery;
                // `using var` disposes the source at the end of each loop pass. It is also
                // published so the next ScheduleProfileSearch can cancel it.
                using var cancellation = new CancellationTokenSource();
                _profileSearchCancellation = cancellation;
                try
                {
                    // A 150 ms debounce: typing again within that time cancels the delay, and the
                    // loop moves on to the newer query.
                    await Task.Delay(150, cancellation.Token);
                    // The search runs on the thread pool with the same token, so a cancel can stop
                    // it mid-scan.
                    var matches = await Task.Run(() => ProfileDraftTools.Find(
                        draft, query, cancellation.Token), cancellation.Token);
                    // Matches are applied only if nothing has changed since the snapshot: same
                    // request, edit session and revision, and the search still open. Selection
                    // restarts at -1.
                    if (!cancellation.IsCancellationRequested && request == _profileSearchRequest &&
                        edit == _profileEdit && revision == _profileDraftRevision && ProfileSearchOpen)
                    {
                        _profileMatches = matches;
                        _profileMatchIndex = -1;
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    // Search errors go to the editor status only for the current request and when
                    // the editor isn't busy. Cancellations are ignored.
                    if (request == _profileSearchRequest && edit == _profileEdit &&
                        revision == _profileDraftRevision && !_profileEditorBusy)
                        ProfileEditorStatus = FriendlyError.Describe(e);
                }
                finally { _profileSearchCancellation = null; }
            }
        }
        finally
        {
            _profileSearchRunning = false;
            // Refreshes the editor bindings once the loop ends, so the searching label gives way
            // to the count.
            NotifyProfileEditor();
        }
    }
    private void MoveProfileMatch(int direction)
    {
        if (!CanNavigateProfileSearch) return;
        // With nothing selected, forward picks the first match and backward the last. Otherwise
        // the index wraps: with 3 matches, (0 - 1 + 3) % 3 = 2, and (2 + 1 + 3) % 3 = 0. Adding
        // the count keeps the value non-negative for a backward step.
        _profileMatchIndex = _profileMatchIndex < 0
            ? (direction > 0 ? 0 : _profileMatches.Count - 1)
            : (_profileMatchIndex + direction + _profileMatches.Count) % _profileMatches.Count;
        ProfileMatchSelectionRequested?.Invoke(_profileMatches[_profileMatchIndex]);
        NotifyProfileDraftTools();
    }
    /// <summary>
    /// Formats the draft off the UI thread. The result is applied only if the same edit session and
    /// revision are still open and the editor is usable.
    /// </summary>
    private async Task FormatProfileDraftAsync()
    {
        if (!CanFormatProfileDraft) return;
        var edit = _profileEdit;
        var revision = _profileDraftRevision;
        var raw = ProfileConfigDraft;
        using var cancellation = new CancellationTokenSource();
        // Published so ResetProfileDraftTools can cancel a format that is still running.
        _profileFormatCancellation = cancellation;
        _profileFormatBusy = true;
        ProfileEditorStatus = Loc.T("editor_formatting");
        NotifyProfileEditor();
        try
        {
            // Yielding first returns control to the caller, so the formatting status can reach the
            // UI before the work starts.
            await Task.Yield();
            var formatted = await Task.Run(() => ProfileDraftTools.Format(raw, cancellation.Token),
                                           cancellation.Token);
            if (edit != _profileEdit || revision != _profileDraftRevision ||
                cancellation.IsCancellationRequested || !CanUseProfileEditor) return;
            // The replacement goes out only when the text actually changed. The formatted status
            // is set either way.
            if (formatted != ProfileConfigDraft) ProfileDraftReplacementRequested?.Invoke(formatted);
            ProfileEditorStatus = Loc.T("editor_formatted");
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            if (edit == _profileEdit && revision == _profileDraftRevision && !_profileEditorBusy)
                ProfileEditorStatus = FriendlyError.Describe(e);
        }
        finally
        {
            _profileFormatCancellation = null;
            // The busy flag is reset whatever the outcome, so CanFormatProfileDraft becomes true
            // again after an error or a cancel.
            _profileFormatBusy = false;
            NotifyProfileEditor();
        }
    }
    /// <summary>
    /// Closes the search and clears the query before ScheduleProfileSearch runs. That call
    /// therefore cancels the search and leaves nothing pending; it also cancels any running format.
    /// </summary>
    private void ResetProfileDraftTools()
    {
        _profileFormatCancellation?.Cancel();
        ProfileSearchOpen = false;
        _profileSearchQuery = "";
        ScheduleProfileSearch();
        Notify(nameof(ProfileSearchQuery));
        NotifyProfileDraftTools();
    }
    /// <summary>
    /// Raises change notifications for the five search and format properties that change together.
    /// </summary>
    private void NotifyProfileDraftTools()
    {
        foreach (var name in new[] {
            nameof(ProfileSearchOpen), nameof(ProfileSearchVisibility), nameof(ProfileSearchCount),
            nameof(CanNavigateProfileSearch), nameof(CanFormatProfileDraft) }) Notify(name);
    }
}
