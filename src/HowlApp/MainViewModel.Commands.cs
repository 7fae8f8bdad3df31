/*
 * Drives the app-update flow and wires command targets to the controller and to other view-model
 * methods. CheckUpdateAsync claims an interlocked guard and publishes a cancellation source that
 * CancelUpdate uses. Its outcome goes into status text and failure fields, which the computed
 * visibility properties read. NotifyUpdateFlow then refreshes those bindings and makes WPF
 * re-query command availability. The rest covers a polling tick that skips overlapping runs and a
 * progress handler that marshals stage changes to the dispatcher. It also holds visual-tree
 * walkers and test doubles for HTTP, screen capture and update info.
 */
using System.Collections;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Howl.Core;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace HowlApp;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The install action is hidden while an update operation is busy, but the badge stays visible
    /// as long as an update is pending.
    /// </summary>
    public Visibility UpdateActionVisibility => HasUpdate && !UpdateBusy ? Visibility.Visible : Visibility.Collapsed;
    public Visibility UpdateBadgeVisibility => HasUpdate ? Visibility.Visible : Visibility.Collapsed;
    public string UpdateActionText => Loc.T("update_install_short");
    /// <summary>
    /// A missing pending update or missing notes yields an empty string, which collapses
    /// UpdateNotesVisibility.
    /// </summary>
    public string UpdateNotes => _pendingUpdate?.Notes?.Trim() ?? "";
    public Visibility UpdateNotesVisibility => HasUpdate && UpdateNotes.Length > 0
        ? Visibility.Visible : Visibility.Collapsed;

    public ICommand CancelUpdateCommand { get; private set; } = null!;

    private void CancelUpdate()
    {
        // While _updateUac is set, cancellation requests are ignored and no change notification is
        // raised.
        if (_updateUac)
        {
            return;
        }
        // With no operation running the source is null and nothing is cancelled, but bindings are
        // still refreshed.
        _updateCancellation?.Cancel();
        NotifyUpdateFlow();
    }

    private void NotifyUpdateFlow()
    {
        // These are computed properties with no setters, so a new update-related property bound in
        // the UI must be added here or its binding will not refresh.
        foreach (var property in new[]
                 {
                     nameof(UpdateStatus), nameof(UpdateRowSubtitle), nameof(HasUpdate),
                     nameof(UpdateBusy), nameof(UpdateProgressPercent),
                     nameof(UpdateProgressIndeterminate), nameof(UpdateProgressVisibility),
                     nameof(UpdateCancelVisibility), nameof(UpdateActionVisibility),
                     nameof(UpdateBadgeVisibility), nameof(UpdateActionText),
                     nameof(UpdateNotes), nameof(UpdateNotesVisibility),
                     nameof(UpdateCheckVisibility)
                 })
        {
            Notify(property);
        }
        // WPF re-evaluates CanExecute mostly on input events, so this forces CanCheckAppUpdate,
        // CanInstallAppUpdate and CanCancelAppUpdate to be re-checked after state changes.
        CommandManager.InvalidateRequerySuggested();
    }

    private void ShowUpdateFailure(Exception error)
    {
        // A signature failure keeps its own code and clears the general one; any other error is
        // mapped by UpdateFailures.Code and the signature code is cleared, so at most one of the
        // two fields holds a value.
        _updateSignatureFailure = (error as SignatureVerificationException)?.FailureCode;
        _updateFailure = _updateSignatureFailure is null
            ? UpdateFailures.Code(error) : null;
        // Only stable codes and success/failure classes go to the diagnostic
        // log; no manifest URL, asset URL, user path, or response excerpt.
        AppEventLog.Log("обновление",
            $"version={UpdateProgressValidation.SafeVersion(_pendingUpdate?.Version)}; " +
            $"result={_updateFailure}");
        NotifyUpdateFlow();
    }

    private async Task CheckUpdateAsync(bool silent = false)
    {
        // CompareExchange atomically moves _updateOperation from 0 to 1; if it was already 1,
        // another update operation holds the guard and this call returns without touching any
        // state.
        if (_updateExiting || Interlocked.CompareExchange(
                ref _updateOperation, 1, 0) != 0)
        {
            return;
        }
        // The source is disposed when the method ends, which is after the finally block has
        // cleared _updateCancellation, so CancelUpdate cannot reach a disposed source through that
        // field.
        using var cancellation = new CancellationTokenSource();
        _updateCancellation = cancellation;
        _updateProgress = null;
        _updateUac = false;
        if (!silent)
        {
            // A silent check leaves the previous status text in place.
            UpdateStatus = Loc.T("update_checking");
        }
        NotifyUpdateFlow();
        try
        {
            var result = await _updates.CheckAsync(cancellation.Token);
            // If cancellation arrived after CheckAsync completed, the result is discarded here and
            // handled in the catch block, so _pendingUpdate is not replaced.
            cancellation.Token.ThrowIfCancellationRequested();
            _pendingUpdate = result;
            // Size is in bytes and is shown in whole megabytes, with a floor of 1. For example,
            // 104_857_600 / 1024 / 1024 gives 100, while 300_000 gives 0 and is raised to 1.
            UpdateStatus = result is null
                ? Loc.T("update_latest")
                : Loc.T("update_available_size",
                    result.Version, Math.Max(1L, result.Size / 1024 / 1024));
        }
        catch (Exception error)
        {
            // Silent checks swallow errors unless the user cancelled, so background checks stay
            // quiet on network failures.
            if (!silent || cancellation.IsCancellationRequested)
            {
                ShowUpdateFailure(error);
            }
        }
        finally
        {
            _updateCancellation = null;
            // Releases the guard for the next check or install; it runs in finally so an exception
            // cannot leave the flag stuck at 1.
            Volatile.Write(ref _updateOperation, 0);
            NotifyUpdateFlow();
        }
    }

    private static readonly string[] DnsModes = { "", "cloudflare", "google", "adguard", "custom" };
    private static readonly TimeSpan ProfileAutoValidationDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ProfileAutoValidationTimeout = TimeSpan.FromSeconds(10);

    private sealed record DraftAttempt(string Raw, CancellationToken Cancellation);

    /// <summary>
    /// Depth-first and lazy: the tree is walked again on every enumeration. Only elements already
    /// in the visual tree are found, so unrendered or untemplated content is missed.
    /// </summary>
    internal static IEnumerable<System.Windows.Controls.TextBlock> TextBlocks(DependencyObject node)
    {
        if (node is System.Windows.Controls.TextBlock t) yield return t;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            foreach (var x in TextBlocks(VisualTreeHelper.GetChild(node, i))) yield return x;
        }
    }

    /// <summary>
    /// Returns the first match in pre-order. The static Equals compares the header with
    /// ErrorDetailsHeader by value where the type overrides Equals, such as strings.
    /// </summary>
    private System.Windows.Controls.Expander? FindErrorDetails(DependencyObject node)
    {
        if (node is System.Windows.Controls.Expander e &&
            Equals(e.Header, ErrorDetailsHeader)) return e;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var found = FindErrorDetails(VisualTreeHelper.GetChild(node, i));
            if (found != null) return found;
        }
        return null;
    }

    private Task SoftSwitchCoreAsync(CancellationToken ct) => _controller.SwitchToFastestAsync(ct);

    private void Log(string message)
    {
        Notify(nameof(CoreLogInfo));
    }

    private Task<(long Upload, long Download)?> TrafficTotalsAsync(CancellationToken ct) =>
        _controller.TrafficTotalsAsync(ct);

    private Task<bool> NodeSwitchAsync(CancellationToken ct) => _controller.SwitchNodeAsync(ct);
    private void ResetNodeCarousel() => _controller.ResetCarousel();

    private Task<string?> RestoreNodeChoiceAsync(CancellationToken ct) =>
        _controller.RestoreNodeChoiceAsync(ct);

    private Task<bool> NodeResponds(CancellationToken ct) => _controller.NodeRespondsAsync(ct);

    private Task<HealthSnapshot> HealthCheckAsync(CancellationToken ct) =>
        _controller.CheckConnectionHealthAsync(ct);

    /// <summary>
    /// A soft switch needs a connected tunnel and no other busy operation, and a non-null
    /// _softSwitchCts blocks a second switch from starting.
    /// </summary>
    private bool CanSoftSwitch() => _state == TunnelState.Connected && !_busy && !_refreshing &&
                                    !MeasuringServers && !DiagnosticsRunning && _softSwitchCts == null;

    private async Task AutoSoftSwitchAsync() => await ToggleAsync();

    /// <summary>
    /// While a connection attempt is in progress (_connectCts set), the command stays enabled
    /// regardless of the busy flags.
    /// </summary>
    private bool CanStartConnection() => _connectCts != null ||
                                         !_busy && !_refreshing && !_savingToken && !_importBusy;

    private async Task ServersButtonAsync() => await OpenServersAsync();


    /// <summary>
    /// Cancels the switch, closes the sheet and stops any running measurement before NotifySheet
    /// refreshes the sheet bindings.
    /// </summary>
    private void CancelSoftSwitch()
    {
        _softSwitchCts?.Cancel();
        IsSheetOpen = false;
        CancelMeasure("закрытие панели локаций", ".ctor");
        NotifySheet();
    }

    /// <summary>
    /// Checks every server, whereas RefreshSheetAsync passes unresolvedOnly: true to re-check only
    /// unresolved entries.
    /// </summary>
    private async Task CheckSheetAsync() => await LoadServersAsync(unresolvedOnly: false);
    private bool CanRunServerChecks() => ServerChecksCanStart;

    private void CancelFromSheet() => CancelMeasure("кнопка остановки", ".ctor");

    private async Task RefreshSheetAsync() => await LoadServersAsync(unresolvedOnly: true);
    private bool CanRefreshSheet() => ServerChecksCanStart;

    /// <summary>
    /// Measurement is stopped before leaving the sheet so no checks keep running while the settings
    /// import page is shown.
    /// </summary>
    private void AddSubscriptionButton()
    {
        IsSheetOpen = false;
        CancelMeasure("переход к добавлению сервера", ".ctor");
        NotifySheet();
        _tab = HowlTab.Settings;
        OpenSettingsPage(SettingsPage.ImportOther);
    }

    private async Task SelectServerCommandAsync(string name) => await SelectServerAsync(name);

    private async Task AddSubscriptionCommandAsync() => await AddSubscriptionAsync();

    private void HomeTab() => SwitchTab(HowlTab.Home);
    private void SettingsTab() => SwitchTab(HowlTab.Settings);

    private async Task ImportButtonAsync() => await OpenServersAsync();

    private Task ShowSettingsPageAsync(string name)
    {
        // Unknown names are ignored silently. TryParse is case-sensitive here and also accepts
        // numeric strings such as "0".
        if (Enum.TryParse<SettingsPage>(name, out var target)) OpenSettingsPage(target);
        return Task.CompletedTask;
    }
    private async Task ImportOtherCommandAsync() => await ImportOtherAsync();
    private async Task PasteImportCommandAsync() => await PasteImportAsync();
    private async Task ImportFromFileCommandAsync() => await ImportFromFileAsync();
    private async Task ImportQrFileCommandAsync() => await ImportQrFileAsync();
    private async Task ImportScreenQrCommandAsync() => await ImportScreenQrAsync(null, null, null);
    private bool CanChangeSettingsProfiles() => CanChangeProfiles;
    private async Task SaveDnsCommandAsync() => await SaveDnsAsync();
    private async Task SaveTokenCommandAsync() => await SaveTokenAsync();
    private async Task RefreshProfileCommandAsync() => await RefreshProfileAsync();
    private async Task SaveSplitCommandAsync() => await SaveSplitAsync();
    private async Task ClearCoreLogAsync() => await ClearLogAsync();
    private async Task SetupServiceAsync() => await AuthorizeServiceAsync();

    private void ShowManualInput()
    {
        IsManualInputOpen = !IsManualInputOpen;
        Notify(nameof(ManualInputVisibility));
    }

    private async Task AddFromClipboardCommandAsync() => await AddFromClipboardAsync();

    private void MuteClipboard()
    {
        // A null token is passed as an empty string, and clearing the field hides the banner.
        _clipboard.Mute(_clipboardToken ?? "");
        _clipboardToken = null;
        Notify(nameof(ClipboardBannerVisibility));
    }

    private async Task CheckAppUpdateAsync() => await CheckUpdateAsync();
    private bool CanCheckAppUpdate() => !UpdateBusy;
    private async Task InstallAppUpdateAsync() => await InstallUpdateAsync();
    private bool CanInstallAppUpdate() => HasUpdate && !UpdateBusy;
    private bool CanCancelAppUpdate() => UpdateCancelVisibility == Visibility.Visible;

    private void ShowClipboardImport(string token)
    {
        // A clipboard token equal to the saved one does not raise the banner.
        if (_controller.Settings.Token == token) return;
        _clipboardToken = token;
        Notify(nameof(ClipboardBannerVisibility));
    }

    private async void OnTick(object? s, EventArgs e)
    {
        // _pollBusy is reset in finally, so a failing refresh does not block later ticks.
        if (_pollBusy) return; // a slow health check in progress — do not overlap requests
        _pollBusy = true;
        try
        {
            _maintenance.TickAsync();
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // This is an async void event handler, so errors are logged here rather than allowed
            // to escape to the dispatcher.
            UiErrors.Log("опрос состояния", ex);
        }
        finally
        {
            _pollBusy = false;
        }
    }

    private void HandleProgress(string stage)
    {
        // Marshals to the UI dispatcher, so progress may be reported from any thread; updates are
        // queued in the order they were posted.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // `reserve-verified` reads as the generic exit-check.
            _connectStage = stage == "reserve-verified" ? "exit-check" : stage;
            Notify(nameof(HintText));
        });
    }

    internal static HttpResponseMessage TestJson(string json) =>
        new(HttpStatusCode.OK) { Content = new StringContent(json) };

    /// <summary>
    /// Unlike TextBlocks, this yields the node itself first, then all descendants in pre-order.
    /// </summary>
    internal static IEnumerable<DependencyObject> VisualTree(DependencyObject node)
    {
        yield return node;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
        {
            foreach (var descendant in VisualTree(VisualTreeHelper.GetChild(node, index)))
                yield return descendant;
        }
    }

    /// <summary>
    /// 104_857_600 bytes is exactly 100 MiB, which CheckUpdateAsync reports as 100.
    /// </summary>
    internal static UpdateInfo TestUpdate(string version = "99.0.0") =>
        new() { Version = version, Size = 104_857_600, Notes = "Fictional notes " + version };

    /// <summary>
    /// A test double that forwards captures to the supplied delegate, so screen-QR import can run
    /// without a real screen.
    /// </summary>
    private sealed class TestScreenSource : QrCapture.IScreenQrCapture
    {
        private readonly Func<CancellationToken, Task<BitmapSource?>> _capture;

        public TestScreenSource(Func<CancellationToken, Task<BitmapSource?>> capture) =>
            _capture = capture;

        public Task<BitmapSource?> CaptureAsync(CancellationToken ct) => _capture(ct);
    }

    /// <summary>
    /// Routes every request to the supplied delegate, letting an HttpClient built on it return
    /// canned responses such as TestJson without network access.
    /// </summary>
    private sealed class SoftSwitchCheckHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, CancellationToken,
            Task<HttpResponseMessage>> _send;

        public SoftSwitchCheckHandler(Func<HttpRequestMessage, CancellationToken,
            Task<HttpResponseMessage>> send) => _send = send;

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken ct) => _send(request, ct);
    }
}
