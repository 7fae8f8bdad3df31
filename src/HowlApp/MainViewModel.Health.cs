/*
 * Holds the view model's shared state and adds two features: an offscreen UI self-check, and the
 * commands and bindable state for diagnostics. CheckConnectionHealthUiAsync runs only in
 * ScreenshotMode. It writes tunnel, startup and health state straight into fields, raises change
 * notifications and lets the dispatcher render. It then inspects the live MainWindow's text blocks
 * and records named pass/fail results, saving a PNG of the final frame and a JSON summary. The
 * diagnostics members derive their visibility flags from DiagnosticsRunning, DiagnosticsText and
 * _diagnosticReport, so NotifyDiagnostics must run after any of those change.
 */
using Howl.Core;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using Expander = System.Windows.Controls.Expander;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyboardDevice = System.Windows.Input.KeyboardDevice;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using TextBlock = System.Windows.Controls.TextBlock;

namespace HowlApp;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// When set, this presentation replaces live health data. The self-check below fills it for
    /// each scenario, and its finally block resets it to null.
    /// </summary>
    private ConnectionHealthView? _healthPreview;
    /// <summary>
    /// Last completed report. Save stays hidden and SaveDiagnostics does nothing while this is
    /// null.
    /// </summary>
    private DiagnosticReport? _diagnosticReport;
    /// <summary>
    /// Cancelled by CancelDiagnosticsCommand. The null-conditional call makes cancel a no-op when
    /// no run owns a source.
    /// </summary>
    private CancellationTokenSource? _diagnosticCts;
    private readonly HowlController _controller = new();
    private readonly DispatcherTimer _poll;
    private readonly ConnectivityWatchdog _watchdog;
    private readonly SubscriptionMaintenance _maintenance;
    private readonly ClipboardWatcher _clipboard;
    private CancellationTokenSource? _exitIpCts;
    private TunnelState _state;
    private bool _busy;
    private bool _pollBusy;
    private HowlTab _tab;
    private SettingsPage _settingsPage;
    private string? _connectionErrorText;
    private string? _clipboardToken;
    private bool _addingClipboard;
    private int? _dnsChoice;
    private string? _dnsCustomInput;
    private bool _toastIsError;
    private CancellationTokenSource? _toastCts;
    private readonly SettingsApplyQueue _settingsApplyQueue = new();
    private bool _importFailed;
    private bool _importBusy;
    /// <summary>
    /// During the self-check, a toggle while connecting is expected to cancel this source rather
    /// than start a new connect.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    /// <summary>
    /// Current startup stage name. The self-check walks six stage names through it and expects each
    /// one to produce a localized hint.
    /// </summary>
    private string? _connectStage;
    private CancellationTokenSource? _softSwitchCts;
    private string? _splitInput;
    private bool _refreshing;
    private bool _savingToken;
    private bool _authorizingService;
    private bool _e2eOwnsConnection;
    private readonly Func<ProfileEditSnapshot, string, CancellationToken, Task>? _validateProfileDraft;
    private CancellationTokenSource? _profileAutoValidationCancellation;
    /// <summary>
    /// Starts as a completed task so it can be awaited before any validation has ever run.
    /// </summary>
    private Task? _profileAutoValidationTask = Task.CompletedTask;
    private Task? _profileAutoValidationOperation;
    private bool _profileAutoValidationRunning;
    private bool _profileAutoValidationPending;
    private bool _profileEditorExiting;
    private bool _profileAutoValidationResume;
    private bool _profileAutoValidationChecking;
    private long _profileAutoValidationRequest;
    private long _profileAutoValidationDue;
    private IReadOnlyList<TextSpan>? _profileMatches;
    private int _profileMatchIndex;
    private Task? _profileSearchTask;
    private string? _profileSearchQuery;
    private bool _profileSearchRunning;
    private bool _profileSearchPending;
    private bool _profileFormatBusy;
    private long _profileSearchRequest;
    private CancellationTokenSource? _profileSearchCancellation;
    private CancellationTokenSource? _profileFormatCancellation;
    private ProfileEditSnapshot? _profileEdit;
    private string? _profileConfigDraft;
    private long _profileDraftRevision;
    private bool _profileEditorBusy;
    private string? _editorsProfileId;
    private List<ProgramRow>? _programRows;
    private readonly List<ProgramCatalogEntry> _addedPrograms = [];
    private string? _programSearch;
    private bool _programLoading;
    private int _programLoadGeneration;
    private int _programRowsGeneration;
    private CancellationTokenSource? _programApplyDelay;
    private bool _programApplying;
    private bool _programApplyPending;
    private readonly QrCapture.QrCaptureFlow _screenQrFlow = new();
    private CancellationTokenSource? _screenQrCancellation;
    private int? _siteModeDraft;
    private CancellationTokenSource? _measureCts;
    private (string Reason, string Source)? _lastMeasureCancellation;
    private ConnectionCheckSession? _checks = new();
    private ClashApiClient? _checksCore;
    private string? _checksProfile;
    private string? _autoNow;
    private readonly System.Diagnostics.Stopwatch _measureWatch = new();
    private DispatcherTimer? _measureTimer;
    private readonly UpdateChecker _updates = new();
    private UpdateInfo? _pendingUpdate;
    private int _updateOperation;
    private CancellationTokenSource? _updateCancellation;
    private bool _updateExiting;
    private bool _updateUac;
    private UpdatePreparationProgress? _updateProgress;
    private UpdateFailureCode? _updateFailure;
    private SignatureFailure? _updateSignatureFailure;
    private string? _updateStatus;

    internal async Task<int> CheckConnectionHealthUiAsync(string path)
    {
        // Everything after this point mutates live state: token, tunnel state, busy flag and error
        // texts. It refuses to run outside the isolated preview.
        if (!ScreenshotMode) throw new InvalidOperationException("Isolated preview required");
        var checks = new Dictionary<string, bool>();
        _controller.Settings.Token = "preview";
        _state = TunnelState.Connected;
        // The window is shown far off-screen, without activation or a taskbar entry. It gets real
        // layout and render passes that the checks can measure, without appearing to the user.
        var window = new MainWindow(this)
        {
            ShowInTaskbar = false,
            ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -10000,
            Top = -10000
        };
        window.Show();
        try
        {
            // Every language is crossed with all eight health states, and each pair writes four
            // keys. For example, lang "en" with Failed yields "en_Failed_status_binding" and three
            // siblings.
            foreach (string lang in Loc.Languages)
            {
                Loc.Use(lang);
                foreach (HealthState state in new[]
                {
                    HealthState.Available, HealthState.Connecting,
                    HealthState.Checking, HealthState.Recovering,
                    HealthState.Off, HealthState.Failed,
                    HealthState.Degraded, HealthState.Unverified
                })
                {
                    // Only Failed carries a cause, and only Available and Failed carry the
                    // selected-exit scope. Every other state gets None for both.
                    var cause = state == HealthState.Failed
                        ? HealthCause.ProbeUnavailable
                        : HealthCause.None;
                    var observedSnapshot = new HealthSnapshot(state, cause,
                        state == HealthState.Available ||
                        state == HealthState.Failed
                            ? HealthScope.SelectedExitResponse
                            : HealthScope.None,
                        Environment.TickCount64, 0, true);
                    _healthPreview = ConnectionHealthPresentation.Present(
                        observedSnapshot, true, true,
                        ServiceLinkState.Connected, false, false);
                    NotifyAll();
                    window.UpdateLayout();
                    // Yielding at Render priority lets bindings and layout settle before the
                    // visual tree is searched. Without it, the text blocks could still show the
                    // previous state.
                    await Dispatcher.Yield(DispatcherPriority.Render);
                    var visibleStatus = TextBlocks(window)
                        .FirstOrDefault(p => p.Text == StatusText && p.IsVisible);
                    // Passes only when a visible text block shows exactly StatusText and that text
                    // does not still begin with "health_".
                    checks[lang + "_" + state + "_status_binding"] =
                        visibleStatus != null && !StatusText.StartsWith("health_");
                    checks[lang + "_" + state + "_detail_binding"] =
                        TextBlocks(window).Any(p =>
                        p.Text == HealthDetailText && p.IsVisible) &&
                        !HealthDetailText.StartsWith("health_");
                    // Because == binds tighter than &&, this requires CanDisconnect and also
                    // requires HasConfirmedConnection to be true for Available and false for every
                    // other state.
                    checks[lang + "_" + state + "_scope_and_disconnect"] =
                        CanDisconnect && HasConfirmedConnection ==
                        (state == HealthState.Available);
                    // Status text must wrap and stay within 350.1 device-independent units of
                    // width.
                    checks[lang + "_" + state + "_wrapped_status"] =
                        visibleStatus != null && visibleStatus.TextWrapping ==
                            TextWrapping.Wrap &&
                        visibleStatus.ActualWidth <= 350.1;
                }
            }
        // Simulates an in-progress connect: Connecting state, busy flag and a live cancellation
        // source. The hint text is then checked at each startup stage.
        _state = TunnelState.Connecting;
        _busy = true;
        _connectCts = new CancellationTokenSource();
        foreach (string lang in Loc.Languages)
        {
            Loc.Use(lang);
            foreach (string stage in new[]
            {
                "subscription", "service-start", "core-ready",
                "exit-check", "reserve-check", "cleanup"
            })
            {
                _connectStage = stage;
                NotifyAll();
                window.UpdateLayout();
                await Dispatcher.Yield(DispatcherPriority.Render);
                // The hint must contain the localized "startup_cancel" text and must not contain a
                // "startup_" fragment.
                checks[lang + "_startup_" + stage + "_localized"] =
                    !HintText.Contains("startup_", StringComparison.Ordinal) &&
                    HintText.Contains(Loc.T("startup_cancel"), StringComparison.Ordinal);
                var hint = TextBlocks(window).FirstOrDefault(x =>
                    x.IsVisible && x.Text == HintText);
                checks[lang + "_startup_" + stage + "_fits"] =
                    hint != null && hint.TextWrapping == TextWrapping.Wrap &&
                    hint.ActualWidth <= 340.1;
            }
        }
        checks["startup_busy_button_can_cancel"] = ToggleCommand.CanExecute(null);
        // First toggle: the check expects the source to be cancelled while _busy stays true.
        await ToggleAsync();
        checks["startup_click_cancels_without_new_connect"] =
            _connectCts.IsCancellationRequested && _busy;
        // Second toggle: the check expects cancellation to remain requested and the state to stay
        // Connecting, with no second connect.
        await ToggleAsync();
        checks["startup_repeat_cancel_idempotent"] =
            _connectCts.IsCancellationRequested && _state == TunnelState.Connecting;
        // The simulated connect is torn down by hand so later scenarios start from a plain
        // Connected state.
        _connectCts.Dispose();
        _connectCts = null;
        _busy = false;
        _state = TunnelState.Connected;
        _healthPreview = ConnectionHealthPresentation.Present(new HealthSnapshot(
            HealthState.Available, HealthCause.None, HealthScope.SelectedExitResponse,
            Environment.TickCount64, 0, true), true, true,
            ServiceLinkState.Connected, false, false);
        // Scenario one: ErrorText matches _connectionErrorText and health is Available, so both
        // error fields are expected to become empty.
        ErrorText = "owned startup failure";
        ErrorDetails = "local detail";
        _connectionErrorText = ErrorText;
        ClearRecoveredConnectionError();
        checks["successful_recovery_clears_owned_startup_error"] =
            ErrorText == "" && ErrorDetails == "";
        // Scenario two: _connectionErrorText differs from ErrorText, so the displayed error is
        // expected to survive.
        ErrorText = "unrelated error";
        _connectionErrorText = "old startup failure";
        ClearRecoveredConnectionError();
        checks["recovery_preserves_unrelated_error"] = ErrorText == "unrelated error";
        // Scenario three: the texts match but health is Unverified, so the error is expected to
        // stay.
        ErrorText = "still failing";
        _connectionErrorText = ErrorText;
        _healthPreview = ConnectionHealthPresentation.Present(new HealthSnapshot(
            HealthState.Unverified, HealthCause.None, HealthScope.None, 0, 0, false),
            true, true, ServiceLinkState.Connected, false, false);
        ClearRecoveredConnectionError();
        checks["unverified_state_does_not_clear_failure"] = ErrorText == "still failing";
        ErrorText = "";
        ErrorDetails = "";
        _connectionErrorText = null;
        // Only the details are set here. The check expects the expander to be visible but
        // collapsed, with the detail text not shown anywhere.
        ErrorDetails = "fixture technical detail";
        NotifyAll();
        window.UpdateLayout();
        await Dispatcher.Yield(DispatcherPriority.Render);
        Expander? details = FindErrorDetails(window);
        checks["technical_error_hidden_until_expanded"] = details != null &&
            !details.IsExpanded && details.IsVisible &&
            !TextBlocks(window).Any(x => x.IsVisible &&
            x.Text == ErrorDetails);
        // Expanding and rendering again must reveal the same detail text. The expander is
        // collapsed and the details cleared afterwards.
        if (details != null)
        {
            details.IsExpanded = true;
            window.UpdateLayout();
            await Dispatcher.Yield(DispatcherPriority.Render);
        }
        checks["technical_error_available_on_request"] =
            TextBlocks(window).Any(x =>
                x.IsVisible && x.Text == ErrorDetails);
        if (details != null) details.IsExpanded = false;
        ErrorDetails = "";
        // Runs in the "ru" language with no health snapshot and an unavailable service while the
        // tunnel reads Disconnected. The check expects the disconnect hint and an enabled
        // disconnect.
        Loc.Use("ru");
        _state = TunnelState.Disconnected;
        _healthPreview = ConnectionHealthPresentation.Present(null, false, false,
            ServiceLinkState.Unavailable, false, false);
        NotifyAll();
        window.UpdateLayout();
        await Dispatcher.Yield(DispatcherPriority.Render);
        checks["unknown_service_stopped_state_action_hint"] = CanDisconnect &&
            HintText == Loc.T("hint_disconnect") &&
            HintText != Loc.T("hint_connect");
        _state = TunnelState.Connected;
        _healthPreview = ConnectionHealthPresentation.Present(new HealthSnapshot(
            HealthState.Available, HealthCause.None, HealthScope.SelectedExitResponse,
            Environment.TickCount64, 0, true), true, true,
            ServiceLinkState.Connected, false, false);
        NotifyAll();
        window.UpdateLayout();
        await Dispatcher.Yield(DispatcherPriority.Render);
        // The callback swaps health to Unverified inside ObserveSelectedPathAsync. The check looks
        // for the new StatusText after a single layout and render pass, with no extra NotifyAll.
        await ObserveSelectedPathAsync(() =>
        {
            _healthPreview = ConnectionHealthPresentation.Present(new HealthSnapshot(
                HealthState.Unverified, HealthCause.None, HealthScope.None,
                0, 0, false), true, true, ServiceLinkState.Connected, false, false);
            return Task.CompletedTask;
        });
        window.UpdateLayout();
        await Dispatcher.Yield(DispatcherPriority.Render);
        checks["observed_metadata_revokes_visible_green_in_same_refresh"] =
            TextBlocks(window).Any(p =>
            p.IsVisible && p.Text == StatusText);
        _healthPreview = ConnectionHealthPresentation.Present(new HealthSnapshot(
            HealthState.Available, HealthCause.None, HealthScope.SelectedExitResponse,
            Environment.TickCount64, 0, true), true, true,
            ServiceLinkState.Connected, false, false);
        NotifyAll();
        window.UpdateLayout();
        await Dispatcher.Yield(DispatcherPriority.Render);
        // Here the callback publishes Degraded health and then throws. The exception is swallowed
        // so the check can confirm the revoked status still reached the window.
        try
        {
            await ObserveSelectedPathAsync(() =>
            {
                _healthPreview = ConnectionHealthPresentation.Present(new HealthSnapshot(
                    HealthState.Degraded, HealthCause.None,
                    HealthScope.None, 0, 0, false), true, true,
                    ServiceLinkState.Connected, false, false);
                throw new InvalidOperationException("fixture");
            });
        }
        catch (InvalidOperationException) { }
        window.UpdateLayout();
        await Dispatcher.Yield(DispatcherPriority.Render);
        checks["failed_metadata_read_still_publishes_revoked_health"] =
            TextBlocks(window).Any(p =>
            p.IsVisible && p.Text == StatusText);
        // This Failed/ServiceUnavailable frame is the one captured in the PNG.
        _healthPreview = ConnectionHealthPresentation.Present(new HealthSnapshot(
            HealthState.Failed, HealthCause.ServiceUnavailable,
            HealthScope.None, Environment.TickCount64, 0, true), true, true,
            ServiceLinkState.Connected, false, false);
        NotifyAll();
        window.UpdateLayout();
        await Dispatcher.Yield(DispatcherPriority.Render);
        // The bitmap is twice the window's pixel size and uses 192 DPI, double the 96 DPI WPF
        // baseline, so the image is rendered at 2x scale. The PNG is written next to the JSON path
        // under a .png extension.
        var source = new RenderTargetBitmap(
            (int)window.ActualWidth * 2, (int)window.ActualHeight * 2, 192, 192,
            System.Windows.Media.PixelFormats.Pbgra32);
        source.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using (var output = File.Create(Path.ChangeExtension(path, ".png"))) encoder.Save(output);
        }
        finally
        {
            // The window closes and the preview clears even when a step throws. The JSON report is
            // written only after the try completes normally.
            window.Close();
            _healthPreview = null;
        }
        // The return value is the number of false entries, so 0 means every check passed. The JSON
        // records the total count, the failure count and every named result.
        int failed = checks.Count(p => !p.Value);
        File.WriteAllText(path, JsonSerializer.Serialize(
            new { checks = checks.Count, failed, results = checks },
            new JsonSerializerOptions { WriteIndented = true }));
        return failed;
    }

    public ICommand RunDiagnosticsCommand { get; private set; }
    public ICommand CancelDiagnosticsCommand { get; private set; }
    public ICommand SaveDiagnosticsCommand { get; private set; }
    public bool DiagnosticsRunning { get; private set; }
    public bool DiagnosticsCanRun => !DiagnosticsRunning;
    public string DiagnosticsText { get; private set; } = "";
    /// <summary>
    /// Collapsed while DiagnosticsText is null or empty, so no report panel shows before a first
    /// result exists.
    /// </summary>
    public Visibility DiagnosticsReportVisibility => string.IsNullOrEmpty(DiagnosticsText) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility DiagnosticsCancelVisibility => DiagnosticsRunning ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DiagnosticsSaveVisibility => _diagnosticReport == null ? Visibility.Collapsed : Visibility.Visible;
    private void InitDiagnostics()
    {
        // The async lambda is awaited inside the command, so exceptions from RunDiagnosticsAsync
        // surface there and not at the binding.
        RunDiagnosticsCommand = new RelayCommand(async () => await RunDiagnosticsAsync());
        CancelDiagnosticsCommand = new RelayCommand(() => _diagnosticCts?.Cancel());
        SaveDiagnosticsCommand = new RelayCommand(SaveDiagnostics);
    }
    /// <summary>
    /// Missing median, spread or Mbps render as "—". Mbps uses "0.##" in the current culture, so
    /// 12.345 shows as "12.35" in an English culture. The status key has dashes replaced, so a
    /// status "a-b" looks up "diag_status_a_b". A changed selection appends a blank line and the
    /// diag_changed text.
    /// </summary>
    private string DiagnosticsSummary(DiagnosticReport report) =>
        Loc.T("diag_result", report.Location, report.Protocol,
            report.SuccessfulProbes, report.DelaySamplesMs.Count,
            report.MedianMs?.ToString() ?? "—", report.SpreadMs?.ToString() ?? "—",
            report.Download.Mbps?.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) ?? "—",
            report.Download.Bytes, report.Download.DurationMs,
            Loc.T("diag_status_" + report.Download.Status.Replace('-', '_')),
            report.Events.NetworkChanges, report.Events.RecoveryEvents,
            report.Events.CoreFailures) + (report.SelectionChanged ? "\n\n" + Loc.T("diag_changed") : "");
    private void SaveDiagnostics()
    {
        // With no report there is nothing to save, which matches the hidden Save button.
        if (_diagnosticReport == null) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"howl-diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.json",
            Filter = "JSON (*.json)|*.json", DefaultExt = ".json"
        };
        // ShowDialog returns bool?, so both cancel and null leave without writing.
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The report's ToSafeJson output is written as UTF-8. Any exception during the write
            // ends in the error toast, not a crash.
            File.WriteAllText(dialog.FileName, _diagnosticReport.ToSafeJson(), System.Text.Encoding.UTF8);
            ShowToast(Loc.T("corelog_saved"), false);
        }
        catch { ShowToast(Loc.T("diag_save_failed"), true); }
    }
    private void NotifyDiagnostics()
    {
        // The measure-related notifications go out first. Then every diagnostics property,
        // including the computed visibility ones, is raised by name, because none of them notify
        // on their own.
        NotifyMeasure();
        foreach (var p in new[] { nameof(DiagnosticsRunning), nameof(DiagnosticsCanRun),
            nameof(DiagnosticsText), nameof(DiagnosticsReportVisibility),
            nameof(DiagnosticsCancelVisibility), nameof(DiagnosticsSaveVisibility) }) Notify(p);
    }

    public MainViewModel() : this(null)
    {
    }
}
