/*
 * View model for the main WPF window. The constructor binds each user command to a handler and its
 * enable rule. It builds a connectivity watchdog and a subscription-maintenance object that only
 * receive callbacks into the controller. It starts a clipboard watcher for onboarding and a
 * two-second dispatcher poll that ticks maintenance and refreshes state. Navigation is a tab plus
 * a settings page; SwitchTab, OpenSettingsPage and SettingsBack each ask LeaveProfileEditor first,
 * cancel screen QR import, then raise notifications through RefreshNav. The many computed
 * properties are read from the tunnel state, health view, tab and page, so after changing those
 * fields the matching names must be notified.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HowlApp;

using Core = Howl.Core;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The optional delegate replaces profile-draft validation; passing null keeps the controller's
    /// own validator. Every command, the watchdog, maintenance, the clipboard watcher and the poll
    /// timer are created here, so ScreenshotMode has to be set before this runs.
    /// </summary>
    internal MainViewModel(
        Func<Core.ProfileEditSnapshot, string, System.Threading.CancellationToken, Task>? validateProfileDraft)
    {
        _validateProfileDraft = validateProfileDraft
            ?? _controller.ValidateProfileDraftAsync;
        // The watchdog only gets delegates, each forwarding to the controller. The log callback
        // ignores the message text and just raises CoreLogInfo, so the UI rereads the log itself.
        _watchdog = new Core.ConnectivityWatchdog(
            // Переключение на самый быстрый узел.
            ct => _controller.SwitchToFastestAsync(ct),
            msg => { Notify(nameof(CoreLogInfo)); },
            // Байты трафика.
            async ct => await _controller.TrafficTotalsAsync(ct),
            ct => _controller.SwitchNodeAsync(ct),
            () => _controller.ResetCarousel(),
            ct => _controller.RestoreNodeChoiceAsync(ct),
            ct => _controller.NodeRespondsAsync(ct),
            ct => _controller.CheckConnectionHealthAsync(ct));
        // The predicate is evaluated on each call, not captured once. Maintenance may restart only
        // while connected and while no connect, refresh, server measurement, diagnostics run or
        // soft switch (_softSwitchCts set) is in progress.
        _maintenance = new Core.SubscriptionMaintenance(new MaintenanceHost(
            _controller,
            () => _state == Core.TunnelState.Connected && !_busy && !_refreshing
                  && !MeasuringServers && !DiagnosticsRunning && _softSwitchCts == null,
            RunMaintenanceRestartAsync));
        // While _connectCts is set the toggle stays enabled even though _busy may be true, because
        // pressing it then cancels the startup; otherwise it is disabled during busy, refresh,
        // token save or import.
        ToggleCommand = new RelayCommand(async () => await ToggleAsync(),
            // Во время старта кнопка остаётся нажимаемой — это «отмена».
            () => _connectCts != null || (!_busy && !_refreshing && !_savingToken && !_importBusy));
        // The locations sheet can be opened only in the Connected state.
        OpenServersCommand = new RelayCommand(async () => await OpenServersAsync(),
            () => _state == Core.TunnelState.Connected);
        // Closing cancels a pending soft switch and any running measurement, then NotifySheet
        // updates the sheet and all three tab brushes.
        CloseServersCommand = new RelayCommand(() => { _softSwitchCts?.Cancel(); IsSheetOpen = false; CancelMeasure("закрытие панели локаций"); NotifySheet(); });
        // Recheck measures every row, while Retry below passes unresolvedOnly: true to measure
        // only rows still without a result; both share the ServerChecksCanStart rule.
        RecheckServersCommand = new RelayCommand(async () => await LoadServersAsync(unresolvedOnly: false),
            () => ServerChecksCanStart);
        StopServerChecksCommand = new RelayCommand(() => CancelMeasure("кнопка остановки"));
        RetryServerChecksCommand = new RelayCommand(async () => await LoadServersAsync(unresolvedOnly: true),
            () => ServerChecksCanStart);
        InitServerChecks();
        // _tab is set directly instead of through SwitchTab, which would reset the page to Menu;
        // OpenSettingsPage then selects ImportOther, and that page is only visible because the tab
        // is already Settings.
        AddServerFromSheetCommand = new RelayCommand(() =>
        {
            IsSheetOpen = false; CancelMeasure("переход к добавлению сервера"); NotifySheet();
            _tab = HowlTab.Settings;
            OpenSettingsPage(SettingsPage.ImportOther);
        });
        SelectServerCommand = new RelayCommand<string>(async name => await SelectServerAsync(name));
        AddSubscriptionCommand = new RelayCommand(async () => await AddSubscriptionAsync());
        OpenSettingsCommand = new RelayCommand(OpenSettings);
        CloseSettingsCommand = new RelayCommand(SettingsBack);
        HomeTabCommand = new RelayCommand(() => SwitchTab(HowlTab.Home));
        SettingsTabCommand = new RelayCommand(() => SwitchTab(HowlTab.Settings));
        LocationsTabCommand = new RelayCommand(async () => await OpenServersAsync());
        // The page name from the view is parsed as a SettingsPage; a name that does not parse is
        // ignored and nothing changes.
        OpenPageCommand = new RelayCommand<string>(name =>
        {
            if (Enum.TryParse(name, out SettingsPage page)) OpenSettingsPage(page);
            return Task.CompletedTask;
        });
        ImportOtherCommand = new RelayCommand(async () => await ImportOtherAsync());
        PasteImportCommand = new RelayCommand(async () => await PasteImportAsync());
        ImportFromFileCommand = new RelayCommand(async () => await ImportFromFileAsync());
        ImportQrFileCommand = new RelayCommand(async () => await ImportQrFileAsync());
        ImportScreenQrCommand = new RelayCommand(async () => await ImportScreenQrAsync(), () => CanChangeProfiles);
        CancelScreenQrCommand = new RelayCommand(CancelScreenQrImport);
        ToggleImportLinkCommand = new RelayCommand(ToggleImportLink);
        SaveDnsCommand = new RelayCommand(async () => await SaveDnsAsync());
        ForgetImportedCommand = new RelayCommand(ForgetImported);
        SaveTokenCommand = new RelayCommand(async () => await SaveTokenAsync());
        RefreshProfileCommand = new RelayCommand(async () => await RefreshProfileAsync());
        SaveSplitCommand = new RelayCommand(async () => await SaveSplitAsync());
        InitProfileManager();
        InitProfileEditor();
        InitProgramPicker();
        InitDiagnostics();
        OpenLogFolderCommand = new RelayCommand(OpenLogFolder);
        ClearLogCommand = new RelayCommand(async () => await ClearLogAsync());
        AuthorizeServiceCommand = new RelayCommand(async () => await AuthorizeServiceAsync());
        ToggleCoreLogCommand = new RelayCommand(ToggleCoreLog);
        CopyCoreLogCommand = new RelayCommand(CopyCoreLog);
        SaveLogCommand = new RelayCommand(SaveLog);
        OpenCabinetCommand = new RelayCommand(OpenCabinet);
        ToggleManualCommand = new RelayCommand(() => { IsManualInputOpen = !IsManualInputOpen; Notify(nameof(ManualInputVisibility)); });
        AddClipboardCommand = new RelayCommand(async () => await AddFromClipboardAsync());
        // Skipping mutes the offered token so the watcher stops offering it, then hides the banner
        // by clearing _clipboardToken.
        SkipClipboardCommand = new RelayCommand(() =>
        {
            _clipboard.Mute(_clipboardToken ?? "");
            _clipboardToken = null;
            Notify(nameof(ClipboardBannerVisibility));
        });
        // Checking and installing are both disabled while UpdateBusy; installing also needs
        // HasUpdate.
        CheckUpdateCommand = new RelayCommand(async () => await CheckUpdateAsync(false), () => !UpdateBusy);
        InstallUpdateCommand = new RelayCommand(async () => await InstallUpdateAsync(),
            () => HasUpdate && !UpdateBusy);
        // Cancel is enabled exactly when the cancel control is shown.
        CancelUpdateCommand = new RelayCommand(CancelUpdate, () => UpdateCancelVisibility == Visibility.Visible);
        // A token equal to the saved subscription token is ignored; any other token is stored and
        // shows the clipboard banner.
        _clipboard = new ClipboardWatcher(token =>
        {
            if (_controller.Settings.Token == token) return; // это наша подписка уже в буфере
            _clipboardToken = token;
            Notify(nameof(ClipboardBannerVisibility));
        });
        // The watcher runs only before any token exists and outside screenshot mode;
        // AddFromClipboardAsync stops it once a token is adopted.
        if (!_controller.HasToken && !ScreenshotMode) _clipboard.Start();

        _poll = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2) };
        _poll.Tick += async (_, _) =>
        {
            // The DispatcherTimer keeps firing while RefreshAsync is awaited, so this flag drops
            // overlapping ticks. Example: a tick at 0 s whose refresh takes 5 s makes the ticks at
            // 2 s and 4 s return at once; the tick at 6 s runs normally.
            if (_pollBusy) return;
            _pollBusy = true;
            try
            {
                _maintenance.TickAsync();
                await RefreshAsync();
            }
            catch (Exception ex) { UiErrors.Log("опрос состояния", ex); }
            finally { _pollBusy = false; }
        };
        // In screenshot mode the poll is never started, so the prepared screen is not overwritten
        // by live state.
        if (!ScreenshotMode)
        {
            _poll.Start();
        }
        ResetProfileEditors();
        InitAsync();
    }

    // Только для скриншотов: отключает живой опрос службы и слежение за буфером обмена,
    // чтобы показанный экран не перезаписался реальным состоянием. Выставляется ДО конструктора.
    public static bool ScreenshotMode { get; set; }

    public ICommand ToggleCommand { get; }
    public ICommand OpenServersCommand { get; }
    public ICommand CloseServersCommand { get; }
    public ICommand RecheckServersCommand { get; }
    public ICommand AddServerFromSheetCommand { get; }
    public ICommand SelectServerCommand { get; }
    public ICommand AddSubscriptionCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand CloseSettingsCommand { get; }
    public ICommand HomeTabCommand { get; }
    public ICommand LocationsTabCommand { get; }
    public ICommand SettingsTabCommand { get; }
    public ICommand OpenPageCommand { get; }
    public ICommand ImportOtherCommand { get; }
    public ICommand PasteImportCommand { get; }
    public ICommand ImportFromFileCommand { get; }
    public ICommand ImportQrFileCommand { get; }
    public ICommand ImportScreenQrCommand { get; }
    public ICommand CancelScreenQrCommand { get; }
    public ICommand ToggleImportLinkCommand { get; }
    public ICommand SaveDnsCommand { get; }
    public ICommand ForgetImportedCommand { get; }
    public ICommand SaveTokenCommand { get; }
    public ICommand RefreshProfileCommand { get; }
    public ICommand SaveSplitCommand { get; }
    public ICommand OpenLogFolderCommand { get; }
    public ICommand ClearLogCommand { get; }
    public ICommand AuthorizeServiceCommand { get; }
    public ICommand ToggleCoreLogCommand { get; }
    public ICommand CopyCoreLogCommand { get; }
    public ICommand SaveLogCommand { get; }
    public ICommand OpenCabinetCommand { get; }
    public ICommand ToggleManualCommand { get; }
    public ICommand AddClipboardCommand { get; }
    public ICommand SkipClipboardCommand { get; }
    public ICommand CheckUpdateCommand { get; }
    public ICommand InstallUpdateCommand { get; }

    public System.Collections.ObjectModel.ObservableCollection<ServerRow> Servers { get; } = new();
    public bool IsSheetOpen { get; private set; }
    /// <summary>
    /// Setting false always selects Home, whatever tab was active before.
    /// </summary>
    private bool IsSettingsOpen
    {
        get => _tab == HowlTab.Settings;
        set => _tab = value ? HowlTab.Settings : HowlTab.Home;
    }

    public string TokenInput { get; set; } = "";
    public string OnboardingError { get; private set; } = "";
    public string ErrorText { get; private set; } = "";
    public string ErrorDetails { get; private set; } = "";
    /// Подпись заголовка поля «детали» — локализованно, как и всё остальное в UI.
    public string ErrorDetailsHeader => Core.Loc.T("err_details");

    /// Старая ошибка подключения уходит только после подтверждённого соединения и завершения работы.
    /// Очищается только текст, поставленный подключением, пока ErrorText всё ещё совпадает с ним.
    /// Ошибка, появившаяся позже, не исчезает.
    private void ClearRecoveredConnectionError()
    {
        // All conditions must hold together: a connection error was recorded, it is still the text
        // on screen, no operation is busy, the state is Connected and the health view reports the
        // link available. Example: if a save error replaced the connection error, ErrorText no
        // longer equals _connectionErrorText and nothing is cleared.
        if (_connectionErrorText != null && ErrorText == _connectionErrorText
                                         && !_busy && _state == Core.TunnelState.Connected && HasConfirmedConnection)
        {
            ErrorText = "";
            ErrorDetails = "";
            _connectionErrorText = null;
            Notify(nameof(ErrorText));
            Notify(nameof(ErrorDetails));
            Notify(nameof(ErrorVisibility));
            Notify(nameof(ErrorDetailsVisibility));
        }
    }
    public Visibility ErrorDetailsVisibility =>
        string.IsNullOrEmpty(ErrorDetails) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Onboarding is shown whenever the controller has no token; it also hides the bottom
    /// navigation and the main screen.
    /// </summary>
    private bool ShowOnboarding => !_controller.HasToken;
    public Visibility BottomNavVisibility => ShowOnboarding ? Visibility.Collapsed : Visibility.Visible;
    public bool IsHomeTab => _tab == HowlTab.Home;
    public bool IsSettingsTab => _tab == HowlTab.Settings;
    /// <summary>
    /// While the sheet is open only Locations is highlighted, even though _tab still holds Home or
    /// Settings underneath.
    /// </summary>
    public Brush HomeTabBrush => TabBrush(_tab == HowlTab.Home && !IsSheetOpen);
    public Brush LocationsTabBrush => TabBrush(IsSheetOpen);
    public Brush SettingsTabBrush => TabBrush(_tab == HowlTab.Settings && !IsSheetOpen);
    /// <summary>
    /// The "auto" row is not counted. Example: rows auto, A, B, C give 3 and text "3"; zero gives
    /// an empty string so the badge shows nothing. LocationsEmptyVisibility counts all rows, so a
    /// list holding only "auto" shows no count and no empty state.
    /// </summary>
    public int LocationsCount => Servers.Count(s => s.Name != "auto");
    public string LocationsCountText => LocationsCount > 0 ? LocationsCount.ToString() : "";
    /// <summary>
    /// Brushes are looked up in the application resources on every read, so a theme change in the
    /// resources appears once the property is notified again.
    /// </summary>
    private static Brush TabBrush(bool active) =>
        active ? (Brush)System.Windows.Application.Current.Resources["Mint"]
               : (Brush)System.Windows.Application.Current.Resources["TextMuted"];

    /// <summary>
    /// The main screen needs both a token and the Home tab.
    /// </summary>
    public Visibility MainVisibility =>
        ShowOnboarding || _tab != HowlTab.Home ? Visibility.Collapsed : Visibility.Visible;

    public Visibility OnboardingVisibility =>
        ShowOnboarding ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Visible only on the settings menu itself; SettingsMenuVisibility returns the same value.
    /// </summary>
    public Visibility SettingsVisibility =>
        _tab == HowlTab.Settings && _settingsPage == SettingsPage.Menu ? Visibility.Visible : Visibility.Collapsed;

    public Visibility SettingsMenuVisibility => SettingsVisibility;
    public Visibility SettingsSubPageVisibility =>
        _tab == HowlTab.Settings && _settingsPage != SettingsPage.Menu ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PageSubscriptionVisibility => PageVis(SettingsPage.Subscription);
    public Visibility PageRoutingVisibility => PageVis(SettingsPage.Routing);
    public Visibility PageProgramsVisibility => PageVis(SettingsPage.Programs);
    public Visibility PageDnsVisibility => PageVis(SettingsPage.Dns);
    public Visibility PageDiagnosticsVisibility => PageVis(SettingsPage.Diagnostics);
    public Visibility PageImportOtherVisibility => PageVis(SettingsPage.ImportOther);
    /// <summary>
    /// A sub-page shows only when the tab is Settings and it is the current page; at most one page
    /// matches at a time.
    /// </summary>
    private Visibility PageVis(SettingsPage p) =>
        _tab == HowlTab.Settings && _settingsPage == p ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Menu and any page without its own entry fall back to the general settings title.
    /// </summary>
    public string SettingsPageTitle => _settingsPage switch
    {
        SettingsPage.Profiles     => Core.Loc.T("profiles_title"),
        SettingsPage.ProfileEditor => Core.Loc.T("editor_title"),
        SettingsPage.Subscription => Core.Loc.T("set_subscription"),
        SettingsPage.Routing      => Core.Loc.T("split_title"),
        SettingsPage.Programs     => Core.Loc.T("program_title"),
        SettingsPage.Dns          => Core.Loc.T("set_dns"),
        SettingsPage.Diagnostics  => Core.Loc.T("set_diagnostics"),
        SettingsPage.ImportOther  => Core.Loc.T("import_other_title"),
        _                         => Core.Loc.T("nav_settings"),
    };

    /// <summary>
    /// If LeaveProfileEditor returns false the tab stays as it is. Entering Settings always starts
    /// at the menu; going Home leaves _settingsPage untouched, but it is reset again on the next
    /// switch to Settings.
    /// </summary>
    private void SwitchTab(HowlTab tab)
    {
        if (!LeaveProfileEditor()) return;
        CancelScreenQrImport();
        _tab = tab;
        if (tab == HowlTab.Settings) _settingsPage = SettingsPage.Menu;
        RefreshNav();
    }

    /// <summary>
    /// ProfileEditor cannot be opened through this method and returns early. It does not change
    /// _tab either, so the chosen page is visible only if the tab is already Settings.
    /// </summary>
    private void OpenSettingsPage(SettingsPage page)
    {
        if (page == SettingsPage.ProfileEditor || !LeaveProfileEditor()) return;
        CancelScreenQrImport();
        switch (page)
        {
            // Each page resets its draft inputs on entry; Routing reloads split domains from saved
            // settings, so an unsaved edit from a previous visit is dropped.
            case SettingsPage.Routing:
                _siteModeDraft = null;
                SplitInput = _controller.Settings.SplitDomains;
                break;
            case SettingsPage.Programs:
                ProgramSearch = ""; LoadProgramsAsync();
                break;
            case SettingsPage.Subscription:
                NewTokenInput = "";
                break;
            case SettingsPage.ImportOther:
                ImportInput = "";
                ImportStatus = "";
                IsImportLinkOpen = false;
                break;
            case SettingsPage.Diagnostics:
                IsCoreLogOpen = false;
                break;
            case SettingsPage.Dns:
                _dnsChoice = null; _dnsCustomInput = "";
                break;
        }
        // The page is switched only after its inputs are reset, and RefreshNav then notifies both.
        _settingsPage = page;
        RefreshNav();
    }

    /// <summary>
    /// Back moves editor → Profiles, any other sub-page → Menu, and Menu → Home tab.
    /// </summary>
    private void SettingsBack()
    {
        // The page is read before LeaveProfileEditor runs, so the decision uses the page at the
        // moment Back was pressed.
        var returnToProfiles = _settingsPage == SettingsPage.ProfileEditor;
        if (!LeaveProfileEditor()) return;
        CancelScreenQrImport();
        if (returnToProfiles) _settingsPage = SettingsPage.Profiles;
        else if (_settingsPage != SettingsPage.Menu) _settingsPage = SettingsPage.Menu;
        else _tab = HowlTab.Home;
        RefreshNav();
    }

    /// <summary>
    /// The three input fields are notified by name before NotifyAll, after the page resets above
    /// have changed them.
    /// </summary>
    private void RefreshNav()
    {
        Notify(nameof(SplitInput));
        Notify(nameof(NewTokenInput));
        Notify(nameof(ImportInput));
        NotifyAll();
    }

    public Visibility SheetVisibility => IsSheetOpen ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Opening or closing the sheet changes the highlight of all three tabs, so every brush is
    /// notified along with the sheet.
    /// </summary>
    private void NotifySheet()
    {
        Notify(nameof(IsSheetOpen));
        Notify(nameof(SheetVisibility));
        Notify(nameof(HomeTabBrush));
        Notify(nameof(LocationsTabBrush));
        Notify(nameof(SettingsTabBrush));
    }

    private void NotifyLocationsCount()
    {
        Notify(nameof(LocationsCount));
        Notify(nameof(LocationsCountText));
        Notify(nameof(LocationsEmptyVisibility));
    }

    public Visibility LocationsEmptyVisibility =>
        Servers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The glow appears only when the health view reports the connection as available.
    /// </summary>
    public Visibility GlowVisibility => HealthView.IsAvailable ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RingVisibility =>
        _state is Core.TunnelState.Connecting or Core.TunnelState.Disconnecting
        ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ErrorVisibility =>
        string.IsNullOrEmpty(ErrorText) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility OnboardingErrorVisibility =>
        string.IsNullOrEmpty(OnboardingError) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// In screenshot mode a set preview replaces live data. Otherwise the view is rebuilt on each
    /// read from the controller's health, the service link and the tunnel state; the third argument
    /// is true for Connected, false for Disconnected and null while connecting or disconnecting.
    /// </summary>
    private Core.ConnectionHealthView HealthView => ScreenshotMode && _healthPreview != null
        ? _healthPreview
        : Core.ConnectionHealthPresentation.Present(
            _controller.ConnectionHealth,
            _state is Core.TunnelState.Connecting or Core.TunnelState.Connected,
            _state == Core.TunnelState.Connected ? true : _state == Core.TunnelState.Disconnected ? false : null,
            _controller.ServiceLink,
            _state == Core.TunnelState.Connecting,
            _state == Core.TunnelState.Disconnecting);

    public string StatusText => Core.Loc.T(HealthView.StatusKey);
    /// <summary>
    /// An unsaved preference takes priority over everything. Otherwise a temporary fallback shows
    /// its own text, with the detail appended only when the link is not available; in all other
    /// cases only the detail text is shown.
    /// </summary>
    public string HealthDetailText =>
        !_controller.PreferenceNotSaved
            ? _controller.TemporaryFallback
                ? Core.Loc.T("health_temporary_fallback") +
                  (HealthView.IsAvailable ? "" : " " + Core.Loc.T(HealthView.DetailKey))
                : Core.Loc.T(HealthView.DetailKey)
            : Core.Loc.T("health_preference_not_saved");
    /// <summary>
    /// Both values come from the same health view, so they change together with the state and
    /// health inputs.
    /// </summary>
    public bool HasConfirmedConnection => HealthView.IsAvailable;
    public bool CanDisconnect => HealthView.CanDisconnect;
    /// <summary>
    /// During startup the hint joins the localized stage, looked up as "startup_" plus
    /// _connectStage, with the cancel hint. It is empty while connecting or disconnecting without
    /// startup, and otherwise shows the connect or disconnect hint according to CanDisconnect.
    /// </summary>
    public string HintText => _connectCts != null
        ? Core.Loc.T("startup_" + _connectStage) + " · " + Core.Loc.T("startup_cancel")
        : _state is Core.TunnelState.Connecting or Core.TunnelState.Disconnecting ? ""
        : Core.Loc.T(CanDisconnect ? "hint_disconnect" : "hint_connect");

    /// <summary>
    /// Uses the accent colour only when the link is available, not merely when the state is
    /// Connected.
    /// </summary>
    public Brush StatusBrush => !HealthView.IsAvailable
        ? (Brush)System.Windows.Application.Current.Resources["TextPrimary"]
        : (Brush)System.Windows.Application.Current.Resources["Mint"];
    public Brush DiscBrush => _state == Core.TunnelState.Connected
        ? (Brush)System.Windows.Application.Current.Resources["Mint"]
        : (Brush)System.Windows.Application.Current.Resources["SurfaceHigh"];
    public Brush DiscStrokeBrush => _state switch
    {
        Core.TunnelState.Connected => Brushes.Transparent, // на светлом мяте обводка не нужна
        Core.TunnelState.Connecting or Core.TunnelState.Disconnecting
            => (Brush)System.Windows.Application.Current.Resources["MintDim"],
        _ => (Brush)System.Windows.Application.Current.Resources["Mint"],
    };

    public Brush DiscIconBrush => _state switch
    {
        Core.TunnelState.Connected => (Brush)System.Windows.Application.Current.Resources["Ink"],
        Core.TunnelState.Connecting or Core.TunnelState.Disconnecting
            => (Brush)System.Windows.Application.Current.Resources["TextMuted"],
        _ => (Brush)System.Windows.Application.Current.Resources["Mint"],
    };
    public bool IsConnected => _state == Core.TunnelState.Connected;
    /// <summary>
    /// Label and name start from a localized label and a fixed name until state updates replace
    /// them.
    /// </summary>
    public string ServerLabel { get; private set; } = Core.Loc.T("server_label");
    public string ServerName { get; private set; } = "Howl";

    // Инлайн-ввод вместо отдельного окна.
    public bool IsManualInputOpen { get; private set; }
    public Visibility ManualInputVisibility =>
        IsManualInputOpen ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The banner is shown while a clipboard token is waiting for the user to add or skip it.
    /// </summary>
    public Visibility ClipboardBannerVisibility =>
        _clipboardToken == null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Opens the locale-specific page through the shell; any failure is swallowed, so the UI stays
    /// as it was.
    /// </summary>
    private void OpenCabinet()
    {
        var url = Core.Branding.CabinetUrl(Core.Loc.Current);
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// _addingClipboard blocks a second run while the token is being adopted. On failure the token
    /// is kept, so the banner stays and the user can retry after the shown error.
    /// </summary>
    private async Task AddFromClipboardAsync()
    {
        if (_clipboardToken is not { } token || _addingClipboard) return;
        _addingClipboard = true;
        try
        {
            await _controller.AdoptTokenAsync(token);
            _clipboard.Mute(token); // этот токен из буфера больше не предлагаем
            // A different token may have arrived during the await; only the adopted one is
            // cleared, so a newer offer still shows.
            if (_clipboardToken == token) _clipboardToken = null;
            _clipboard.Stop();
            OnboardingError = "";
        }
        catch (Exception ex)
        {
            OnboardingError = Core.FriendlyError.Describe(ex);
            ShowToast(OnboardingError, isError: true);
        }
        finally
        {
            // NotifyAll runs on success and on failure, so the onboarding screen, banner and
            // navigation reflect the new token state.
            _addingClipboard = false;
            NotifyAll();
        }
    }
}
