/*
 * Connection-related parts of the main view model: DNS choice, split routing, kill switch,
 * importing profiles from text, clipboard or file, the exit IP line, connect and disconnect,
 * server switching and the Windows system proxy. Each settings setter writes to
 * `_controller.Settings`, saves at once and restores the old value if saving throws. A successful
 * change goes through `ApplyConfigChangeAsync`, which restarts the core only while connected. The
 * flags `_busy`, `_refreshing`, `_savingToken` and `_importBusy` keep operations from overlapping.
 * Separate CancellationTokenSources for toasts, exit IP checks, connecting and soft server
 * switches make a newer call supersede an older one. `SetState` updates `_state` and keeps
 * subscription maintenance in step with the tunnel.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Howl.Core;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Path = System.IO.Path;

namespace HowlApp;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    public int DnsChoiceIndex
    {
        get => _dnsChoice ?? (Array.IndexOf(DnsModes, _controller.Settings.DnsMode) is var i && i < 0
            ? Array.IndexOf(DnsModes, "custom")   // своя строка в настройках
            : i);
        set
        {
            // Out-of-range values are ignored, so `DnsModes[DnsChoiceIndex]` in `SaveDnsAsync`
            // stays in bounds for any value set here.
            if (value < 0 || value >= DnsModes.Length) return;
            // `DnsCustomVisibility` is derived from this index, so both are raised together.
            _dnsChoice = value; Notify(nameof(DnsChoiceIndex)); Notify(nameof(DnsCustomVisibility));
        }
    }

    public Visibility DnsCustomVisibility => DnsChoiceIndex == Array.IndexOf(DnsModes, "custom")
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// Свой резолвер — адрес как есть; сохранённый в старой версии заранее подставляется как есть.
    public string DnsCustomInput
    {
        get => !string.IsNullOrEmpty(_dnsCustomInput) || IsPreset(_controller.Settings.DnsMode)
            ? (_dnsCustomInput ?? "")
            : _controller.Settings.DnsMode;
        set => _dnsCustomInput = value;
    }

    /// <summary>
    /// Writes the chosen mode and saves it, undoing the change if the save fails. It restarts the
    /// core only when the stored mode actually differs from the one before.
    /// </summary>
    private async Task SaveDnsAsync()
    {
        // Kept both for rollback and to detect whether anything changed.
        var oldMode = _controller.Settings.DnsMode;
        var tag = DnsModes[DnsChoiceIndex];
        if (tag == "custom")
        {
            var raw = DnsCustomInput.Trim();
            // A custom resolver must parse as an IPv4 or IPv6 address. Otherwise an error toast is
            // shown and the settings are left untouched.
            if (!IPAddress.TryParse(raw, out _)) { ShowToast(Loc.T("dns_bad_address"), true); return; }
            _controller.Settings.DnsMode = raw;
        }
        else
        {
            _controller.Settings.DnsMode = tag;
        }
        try
        {
            _controller.Settings.Save();
        }
        catch (Exception error)
        {
            // Restores the in-memory value so it again matches what is on disk.
            _controller.Settings.DnsMode = oldMode;
            ShowToast(FriendlyError.Describe(error), true);
            return;
        }
        // The summary is refreshed even when the mode is unchanged, before the early return below.
        Notify(nameof(DnsSummary));
        // Ordinal comparison: re-saving the same mode shows no toast and triggers no restart.
        if (StringComparer.Ordinal.Equals(oldMode, _controller.Settings.DnsMode)) return;

        await ApplyConfigChangeAsync(Loc.T("dns_saved"), Loc.T("split_applied"));
    }

    /// <summary>
    /// The empty string counts as a preset, so an empty saved mode never shows up in the custom
    /// input box.
    /// </summary>
    private static bool IsPreset(string mode) => mode is "" or "cloudflare" or "google" or "adguard";

    // ——— Тост ———

    public string ToastText { get; private set; } = "";

    public Visibility ToastVisibility => string.IsNullOrEmpty(ToastText) ? Visibility.Collapsed : Visibility.Visible;
    public Brush ToastBrush => _toastIsError ? (Brush)Application.Current.Resources["Danger"] : (Brush)Application.Current.Resources["Mint"];

    /// <summary>
    /// Each call replaces the text and colour and starts a new 3.5-second hide timer. The previous
    /// timer is cancelled so it cannot hide the newer toast early.
    /// </summary>
    private void ShowToast(string text, bool isError = false)
    {
        ToastText = text;
        _toastIsError = isError;
        Notify(nameof(ToastText)); Notify(nameof(ToastVisibility)); Notify(nameof(ToastBrush));
        _toastCts?.Cancel(); _toastCts?.Dispose();
        var cts = new CancellationTokenSource();
        _toastCts = cts;
        // Fire-and-forget; the returned task is not awaited.
        _ = HideToastLaterAsync(cts.Token);
    }

    private async Task HideToastLaterAsync(CancellationToken ct)
    {
        // Cancellation means a newer toast took over, so the text is left as it is.
        try { await Task.Delay(3500, ct); } catch (OperationCanceledException) { return; }
        // `ToastBrush` is not re-raised because the toast is hidden anyway.
        ToastText = ""; Notify(nameof(ToastText)); Notify(nameof(ToastVisibility));
    }

    // ——— Живое применение настроек: профиль уже сохранён, перезапускаем ядро ———

    /// Изменение настройки через общую очередь: без подключения — только тост «сохранено»,
    /// при подключении — перезапуск ядра и тост «применено» либо ошибка.
    private async Task ApplyConfigChangeAsync(string savedMessage, string appliedMessage)
    {
        // The selected profile id is captured now. The first delegate lets the queue check that
        // the same profile is still selected when the work is due to run.
        var profile = _controller.Catalog.Selected?.Id;
        await _settingsApplyQueue.EnqueueAsync(
            () => profile == _controller.Catalog.Selected?.Id,
            () => ApplyConfigChangeNowAsync(savedMessage, appliedMessage),
            600);
    }

    private async Task ApplyConfigChangeNowAsync(string savedMessage, string appliedMessage)
    {
        // With no connected tunnel there is nothing to restart, so only the "saved" toast is
        // shown.
        if (_state != TunnelState.Connected) { ShowToast(savedMessage); return; }

        ShowToast(Loc.T("split_applying"));
        try
        {
            // A false result means `_busy` was already held or the tunnel was no longer connected,
            // so nothing ran.
            if (!await RunMaintenanceRestartAsync(() => _controller.ReapplyAsync()))
            {
                ShowToast(Loc.T("apply_busy"), true);
                return;
            }
            // A restart can change the exit route, so the external IP is checked again.
            RefreshExitIp();
            ShowToast(appliedMessage);
        }
        catch (Exception ex)
        {
            ShowToast(Loc.T("apply_failed_kept", FriendlyError.Describe(ex)), true);
            // After a failed restart the state is read back from the controller rather than
            // assumed.
            SetState(await _controller.QueryStateAsync());
        }
    }

    /// <summary>
    /// Setting the same value does nothing. If saving fails, the old value is restored and
    /// re-raised so the bound toggle moves back.
    /// </summary>
    public bool RussiaDirectEnabled
    {
        get => _controller.Settings.RussiaDirect;
        set
        {
            if (_controller.Settings.RussiaDirect == value) return;
            var oldValue = _controller.Settings.RussiaDirect;
            _controller.Settings.RussiaDirect = value;
            try
            {
                _controller.Settings.Save();
            }
            catch (Exception error)
            {
                _controller.Settings.RussiaDirect = oldValue;
                Notify(nameof(RussiaDirectEnabled));
                ShowToast(FriendlyError.Describe(error), true);
                return;
            }
            Notify(nameof(RussiaDirectEnabled));
            Notify(nameof(RussiaListInfo)); Notify(nameof(RussiaShortInfo));
            // при включении — подтянуть скачанный актуальный список (фоном, после переприменения ядро перечитает файл)
            if (value) _ = RefreshRussiaListAsync();
            // Queued for both enabling and disabling; it does not wait for the list refresh
            // started above.
            _ = ApplyConfigChangeAsync(Loc.T("split_saved"), Loc.T("split_applied"));
        }
    }

    /// <summary>
    /// After the list is refreshed, both count strings are raised so they are read again from the
    /// user data folder.
    /// </summary>
    private async Task RefreshRussiaListAsync()
    {
        await RussiaList.RefreshAsync(HowlPaths.UserDataDir);
        Notify(nameof(RussiaListInfo));
        Notify(nameof(RussiaShortInfo));
    }

    public string RussiaListInfo
    {
        // Reads the current list from disk on every get, giving the zone-suffix count and the
        // domain count.
        get { var list = RussiaList.Current(HowlPaths.UserDataDir); return Loc.T("ru_direct_count", list.ZoneSuffixes.Count, list.Domains.Count); }
    }

    public bool KillSwitchDetailsOpen { get; set; }
    /// <summary>
    /// Available when running through the service now, or when the service has been used before.
    /// </summary>
    public bool KillSwitchAvailable => _controller.ViaService || _controller.Settings.ServiceWasUsed;

    public string KillSwitchSubtitle => KillSwitchAvailable
        ? Loc.T("ks_row_sub")
        : Loc.T("ks_service_only");

    public string RussiaShortInfo
    {
        get { var list = RussiaList.Current(HowlPaths.UserDataDir); return Loc.T("ru_direct_row_sub", list.Domains.Count); }
    }

    /// <summary>
    /// Parses the split domains and turns punycode names (labels starting with "xn--") into Unicode
    /// for display. A name that fails conversion is kept raw. The result is a mode prefix plus at
    /// most two domains and a "+N" tail. For example, five domains give "a, b +3".
    /// </summary>
    public string SplitSummary
    {
        get
        {
            var idn = new System.Globalization.IdnMapping();
            var domains = Howl.Core.DomainSanitizer.Parse(_controller.Settings.SplitDomains)
                .Select(d => { try { return d.StartsWith("xn--") || d.Contains(".xn--") ? idn.GetUnicode(d) : d; } catch { return d; } })
                .ToList();
            return Loc.T(_controller.Settings.OnlySelectedDomains ? "routing_only_short" : "routing_bypass_short") + " · " +
                (domains.Count == 0 ? Loc.T("routing_empty_short") : string.Join(", ", domains.Take(2)) + (domains.Count > 2 ? $" +{domains.Count - 2}" : ""));
        }
    }

    public string DnsSummary
    {
        get
        {
            var mode = _controller.Settings.DnsMode ?? "";
            // Positions 0 to 3 of `DnsModes` map to fixed labels. Any other saved value, such as a
            // custom address, is shown through "dns_row_custom" with the value itself.
            return Array.IndexOf(DnsModes, mode) switch
            {
                0 => Loc.T("dns_auto"),
                1 => Loc.T("dns_cloudflare"),
                2 => Loc.T("dns_google"),
                3 => Loc.T("dns_adguard"),
                _ => Loc.T("dns_row_custom", mode),
            };
        }
    }

    /// <summary>
    /// Shows the update status while there is one, otherwise the version text.
    /// </summary>
    public string UpdateRowSubtitle => !string.IsNullOrEmpty(UpdateStatus) ? UpdateStatus : VersionText;
    public Visibility UpdateCheckVisibility => UpdateBusy ? Visibility.Collapsed : Visibility.Visible;

    public bool KillSwitchEnabled
    {
        get => _controller.Settings.KillSwitch;
        // There is no equality check, so assigning the current value still saves and pushes it
        // again.
        set
        {
            // Сохраняем и передаём в сервис.
            var oldValue = _controller.Settings.KillSwitch;
            _controller.Settings.KillSwitch = value;
            try
            {
                _controller.Settings.Save();
            }
            catch (Exception error)
            {
                _controller.Settings.KillSwitch = oldValue;
                Notify(nameof(KillSwitchEnabled));
                ShowToast(FriendlyError.Describe(error), true);
                return;
            }
            // Pushed to the service only after a successful save, without awaiting the call.
            _ = _controller.PushKillSwitchAsync(value);
            Notify(nameof(KillSwitchEnabled));
        }
    }

    public string ImportInput { get; set; } = "";
    public string ImportStatus { get; private set; } = "";

    /// Источник подписки: своя или импортированная чужая.
    public string SubscriptionSource => string.IsNullOrEmpty(_controller.Settings.ImportedConfig) ? Loc.T("sub_source_own") : Loc.T("sub_source_other");

    public bool IsImportLinkOpen { get; private set; }

    public Visibility ImportLinkVisibility => IsImportLinkOpen ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The button to forget an imported config appears only when a non-whitespace imported config
    /// is stored.
    /// </summary>
    public Visibility ForgetImportedVisibility => string.IsNullOrWhiteSpace(_controller.Settings.ImportedConfig)
        ? Visibility.Collapsed : Visibility.Visible;

    public Brush ImportStatusBrush => _importFailed ? (Brush)Application.Current.Resources["Danger"] : (Brush)Application.Current.Resources["Mint"];

    private void ToggleImportLink()
    {
        IsImportLinkOpen = !IsImportLinkOpen;
        Notify(nameof(IsImportLinkOpen)); Notify(nameof(ImportLinkVisibility));
    }

    private async Task ImportOtherAsync()
    {
        await ImportTextAsync(ImportInput);
    }

    private async Task PasteImportAsync()
    {
        await PasteImportAsync(
            System.Windows.Clipboard.ContainsImage,
            ClipboardQrImage,
            () => System.Windows.Clipboard.GetText());
    }

    /// <summary>
    /// The clipboard calls come in as delegates so they can be replaced. An image takes priority
    /// over text. Any exception escaping the image branch, including one from `ImportQrAsync`, is
    /// reported as "clipboard unavailable".
    /// </summary>
    private async Task PasteImportAsync(Func<bool> containsImage, Func<BitmapSource?> getImage, Func<string> getText)
    {
        // Ignored while another import is running.
        if (_importBusy) return;
        try
        {
            if (containsImage())
            {
                await ImportQrAsync(() =>
                {
                    // A missing image becomes a `QrImportException` carrying the key
                    // "qr_clipboard_empty".
                    var image = getImage() ?? throw new QrImportException("qr_clipboard_empty");
                    // QR decoding runs on the thread pool, off the UI thread.
                    return Task.Run(() => QrImageReader.ReadBitmap(image));
                });
                return;
            }
        }
        catch
        {
            SetImportStatus(Loc.T("qr_clipboard_unavailable"), true);
            return;
        }

        string text;
        // If reading the text fails, it is treated as empty, which leads to the "clipboard empty"
        // status.
        try { text = getText(); }
        catch { text = ""; }
        if (string.IsNullOrWhiteSpace(text))
        {
            SetImportStatus(Loc.T("add_server_clipboard_empty"), true);
            return;
        }
        await ImportTextAsync(text);
    }

    private async Task ImportFromFileAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Config (*.json;*.txt)|*.json;*.txt|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog() != true) return;

        string text;
        // Read errors go to the import status instead of being thrown.
        try { text = System.IO.File.ReadAllText(dialog.FileName); }
        catch (Exception ex) { SetImportStatus(FriendlyError.Describe(ex), true); return; }
        await ImportTextAsync(text);
    }

    /// <summary>
    /// Один импорт за раз: вызов во время уже идущего импорта игнорируется.
    /// </summary>
    private async Task ImportTextAsync(string raw)
    {
        // This check and the flag are not atomic. Both run on the calling thread before the first
        // await, so a second UI call sees the flag and returns.
        if (_importBusy) return;
        _importBusy = true;
        try
        {
            await ImportTextCoreAsync(raw);
        }
        finally
        {
            // Cleared in `finally`, so a failed or cancelled import does not block later ones.
            _importBusy = false;
            NotifyAll();
        }
    }

    /// <summary>
    /// Шов: <paramref name="parse"/> подменяет `UniversalImport.TryImportAsync`.
    /// </summary>
    private async Task ImportTextCoreAsync(string raw, CancellationToken ct = default, Func<string, CancellationToken, Task<ImportOutcome?>>? parse = null, ProfileImportContext? expected = null)
    {
        // Shows a "working" status before parsing starts.
        SetImportStatus(Loc.T("add_server_working"), false);
        ImportOutcome? outcome;
        // `parse` defaults to `UniversalImport.TryImportAsync`. An `OperationCanceledException` is
        // rethrown only when `ct` itself was cancelled; any other exception becomes an error
        // status.
        try { outcome = await (parse?.Invoke(raw, ct) ?? UniversalImport.TryImportAsync(raw, ct)); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { SetImportStatus(FriendlyError.Describe(ex), true); return; }
        // Stops before adopting anything if cancellation arrived after parsing.
        ct.ThrowIfCancellationRequested();
        // A null outcome means the input was not recognised as any supported format.
        if (outcome is null) { SetImportStatus(Loc.T("import_other_fail"), true); return; }

        // A Howl outcome carries a token that is adopted as the subscription. Every other kind is
        // added as an imported profile. Both get `expected`.
        if (outcome.Kind == ImportKind.Howl)
        {
            try { await _controller.AdoptTokenAsync(outcome.Token!, ct, expected); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { SetImportStatus(FriendlyError.Describe(ex), true); return; }
            SetImportStatus(Loc.T("import_howl_ok"), false);
        }
        else
        {
            try { await _controller.AddImportedProfileAsync(outcome, ct, expected); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { SetImportStatus(FriendlyError.Describe(ex), true); return; }
            SetImportStatus(Loc.T("import_other_ok", outcome.Summary), false);
        }
        // The input is cleared only after a successful import.
        ImportInput = "";
        Notify(nameof(ImportInput));
        Notify(nameof(SubscriptionSource));
        Notify(nameof(TokenMasked));
        NotifyAll();
    }

    private void SetImportStatus(string text, bool failed)
    {
        ImportStatus = text;
        _importFailed = failed;
        Notify(nameof(ImportStatus)); Notify(nameof(ImportStatusBrush));
    }

    public string ExitIpText { get; private set; } = "";
    public Visibility ExitIpVisibility => string.IsNullOrEmpty(ExitIpText) ? Visibility.Collapsed : Visibility.Visible;

    /// Каждый вызов отменяет предыдущую проверку внешнего IP; без подключения строка очищается.
    private void RefreshExitIp()
    {
        // Cancels the previous check first, so at most one check can update the line.
        _exitIpCts?.Cancel();
        // Without a connection the line is cleared and no lookup starts.
        if (_state != TunnelState.Connected) { SetExitIp(""); return; }
        var cts = new CancellationTokenSource();
        _exitIpCts = cts;
        SetExitIp(Loc.T("exit_ip_label") + ": " + Loc.T("exit_ip_checking"));
        // Waits 2 s, then makes up to three lookups with a 3 s pause after each miss. Three misses
        // take about 2 + 3 × 3 = 11 s plus the lookups themselves. Cancellation during a delay
        // throws and ends the background task.
        _ = Task.Run(async () =>
        {
            await Task.Delay(2000, cts.Token);
            ExitIp? info = null;
            for (var attempt = 0; attempt < 3 && info is null; attempt++)
            {
                if (cts.IsCancellationRequested) return;
                info = await ExitIpLookup.LookupAsync(cts.Token);
                if (info is null) await Task.Delay(3000, cts.Token);
            }
            if (cts.IsCancellationRequested) return;
            var text = info is null
                ? Loc.T("exit_ip_label") + ": " + Loc.T("exit_ip_unknown")
                : Loc.T("exit_ip_label") + ": " + info.Ip + (string.IsNullOrWhiteSpace(info.Country) ? "" : " · " + info.Country);
            // The result is applied on the UI thread. Cancellation is checked again there, so a
            // check started later is not overwritten by this one.
            Application.Current?.Dispatcher.Invoke(() => { if (!cts.IsCancellationRequested) SetExitIp(text); });
        }, cts.Token);
    }

    private void SetExitIp(string text)
    {
        ExitIpText = text;
        Notify(nameof(ExitIpText));
        Notify(nameof(ExitIpVisibility));
    }

    // ——— Данные и действия ———

    private async Task InitAsync()
    {
        // In screenshot mode nothing is queried or started.
        if (ScreenshotMode) return;
        SetState(await _controller.QueryStateAsync());
        RecoverSystemProxyIfStale();
        await RefreshAsync();
        // Auto-connect runs only when a token exists and the tunnel is down. An already-connected
        // portable session just gets its watchdog started.
        if (_controller.Settings.AutoConnect && _controller.HasToken && _state == TunnelState.Disconnected)
            await ToggleAsync();
        else if (_state == TunnelState.Connected && !_controller.ViaService && _controller.Settings.WatchdogEnabled)
            _watchdog.Start(false);
        await CheckUpdateAsync(true);
    }

    private async Task ToggleAsync()
    {
        // During a connect attempt, a second toggle only cancels it. The running call then handles
        // errors and cleanup.
        var activeConnect = _connectCts;
        if (activeConnect is not null)
        {
            activeConnect.Cancel();
            return;
        }
        _softSwitchCts?.Cancel();
        // Nothing happens while a refresh, token save, import or other busy operation is running.
        if (_busy || _refreshing || _savingToken || _importBusy) return;
        _busy = true;
        ErrorText = ""; ErrorDetails = ""; _connectionErrorText = null;
        try
        {
            // A service link that is unauthorized or unavailable also takes the disconnect path,
            // so the toggle can still tear things down.
            var connected = _state == TunnelState.Connected ||
                _controller.ServiceLink is ServiceLinkState.Unauthorized or ServiceLinkState.Unavailable;
            if (connected)
            {
                // Order: the watchdog is stopped, the system proxy is restored, then the core is
                // disconnected.
                SetState(TunnelState.Disconnecting);
                await _watchdog.StopAsync();
                RestoreSystemProxy();
                await _controller.DisconnectAsync();
                SetState(TunnelState.Disconnected);
                RefreshExitIp();
            }
            else
            {
                SetState(TunnelState.Connecting);
                // Stored so that a second toggle can cancel this attempt.
                _connectCts = new CancellationTokenSource();
                _connectStage = "subscription";
                // The progress handler is detached in `finally`, even when connecting fails.
                _controller.StartupProgress += HandleProgress;
                NotifyAll();
                try { await _controller.ConnectAsync(_connectCts.Token); }
                finally { _controller.StartupProgress -= HandleProgress; }
                // The system proxy is set only in portable mode, not when running through the
                // service.
                if (!_controller.ViaService) EnableSystemProxy();
                SetState(TunnelState.Connected);
                // Tells maintenance whether a fresh subscription was fetched.
                _maintenance.OnConnected(!_controller.UsedCachedSubscription);
                RefreshExitIp();
                if (_controller.UsedCachedSubscription)
                {
                    // Picks the toast for why the cached subscription was used. Any reason not
                    // listed falls back to the network message.
                    var key = _controller.SubscriptionFallback switch
                    {
                        SubscriptionFallbackReason.HttpError => "sub_cached_site",
                        SubscriptionFallbackReason.InvalidProfile => "sub_cached_invalid",
                        _ => "sub_cached_network",
                    };
                    ShowToast(Loc.T(key), true);
                }
                if (!_controller.ViaService && _controller.Settings.WatchdogEnabled) _watchdog.Start(false);
            }
        }
        catch (Exception ex)
        {
            // Logs the stage reached and whether the attempt was cancelled.
            AppEventLog.Log("connection-ui", $"stage={_connectStage}; cancelled={_connectCts?.IsCancellationRequested ?? false}; {StartupLog.Failure(ex)}");
            // A connect attempt whose cleanup is not confirmed gives "startup_cancel_unknown",
            // even if it was cancelled. A confirmed cancellation gives "startup_cancelled".
            // Everything else, including a failed disconnect where `_connectCts` is null, gets the
            // friendly description.
            ErrorText = _connectCts is not null && !_controller.StartupCleanupConfirmed ? Loc.T("startup_cancel_unknown") : _connectCts?.IsCancellationRequested == true ? Loc.T("startup_cancelled") :
                FriendlyError.Describe(ex);
            ErrorDetails = FriendlyError.Technical(ex);
            // Kept only for a real connect failure that was not cancelled and whose cleanup was
            // confirmed; otherwise null.
            _connectionErrorText = _connectCts is not null && !_connectCts.IsCancellationRequested && _controller.StartupCleanupConfirmed ? ErrorText : null;
            SetState(await _controller.QueryStateAsync());
        }
        finally
        {
            // Disposed and cleared so the next toggle starts a fresh attempt, and `_busy` is
            // released.
            _connectCts?.Dispose(); _connectCts = null; _busy = false;
            ClearRecoveredConnectionError();
            NotifyAll();
        }
    }

    private async Task RefreshAsync()
    {
        // Skipped while another operation holds `_busy`. `SetState` runs only when the state
        // actually differs.
        if (_busy) return;
        var actual = await _controller.QueryStateAsync();
        if (actual != _state) SetState(actual);
        Notify(nameof(StatusText)); Notify(nameof(HealthDetailText)); Notify(nameof(StatusBrush)); Notify(nameof(HasConfirmedConnection)); Notify(nameof(CanDisconnect)); Notify(nameof(GlowVisibility));
        await ObserveSelectedPathAsync(async () =>
        {
        if (_state == TunnelState.Connected && _controller.Clash is not null)
        {
            // While connected with a Clash API, the server line shows the live selection. An
            // automatic pick is wrapped in the "auto" prefix.
            var (now, auto) = await _controller.CurrentSelectionAsync();
            if (!string.IsNullOrEmpty(now))
            {
                ServerLabel = Loc.T("server_label");
                ServerName = auto ? Loc.T("server_auto_prefix", now) : now;
                Notify(nameof(ServerName)); Notify(nameof(ServerLabel));
            }
        }
        else
        {
            // Without a live selection, the line shows the active profile name, or "none" when
            // there is no token.
            ServerName = _controller.HasToken ? ActiveProfileName : Loc.T("server_none"); Notify(nameof(ServerName));
        }
        });
    }

    /// <summary>
    /// Status properties are raised in `finally`, so they refresh even if `observe` throws.
    /// </summary>
    private async Task ObserveSelectedPathAsync(Func<Task> observe)
    {
        try { await observe(); }
        finally
        {
            ClearRecoveredConnectionError();
            Notify(nameof(StatusText)); Notify(nameof(HealthDetailText)); Notify(nameof(StatusBrush)); Notify(nameof(HasConfirmedConnection)); Notify(nameof(CanDisconnect)); Notify(nameof(GlowVisibility));
        }
    }

    private async Task OpenServersAsync()
    {
        // The sheet opens in every case. When not connected, measuring is cancelled and the list
        // is emptied instead of being loaded.
        IsSheetOpen = true; NotifySheet(); NotifyLocationsCount();
        if (_state != TunnelState.Connected)
        {
            CancelMeasure(null);
            Servers.Clear(); NotifyLocationsCount();
            return;
        }
        await LoadServersAsync(false);
    }

    private string AutoSubtitle() => string.IsNullOrEmpty(_autoNow) ? Loc.T("server_auto_hint") : Loc.T("server_auto_now", _autoNow);

    public bool MeasuringServers { get; private set; }

    private async Task SelectServerAsync(string name)
    {
        // Ignored for an empty name, a tunnel that is not connected, or while another operation or
        // diagnostics is running.
        if (string.IsNullOrEmpty(name) || _state != TunnelState.Connected || _busy || _refreshing || DiagnosticsRunning) return;
        // A new pick cancels any switch still in progress.
        _softSwitchCts?.Cancel();
        var cts = new CancellationTokenSource();
        try
        {
        _softSwitchCts = cts;
        CancelMeasure(null);
        SoftSwitchStatus = Loc.T("switch_checking"); Notify(nameof(SoftSwitchStatus));
        try
        {
            await _controller.SelectServerAsync(name, cts.Token);
            // The result is dropped if a newer pick cancelled this one or the tunnel dropped
            // during the switch.
            if (cts.IsCancellationRequested || _state != TunnelState.Connected) return;
            RefreshExitIp(); IsSheetOpen = false; NotifySheet();
            await RefreshAsync(); ShowToast(Loc.T("switch_done"));
        }
        // Отмена — не ошибка: новый выбор запускает новый round.
        catch (OperationCanceledException) { }
        catch (Exception ex) { ShowToast(FriendlyError.Describe(ex), true); }
        finally
        {
            // Only the latest switch clears the status. An older switch that finishes later leaves
            // the newer one's status alone.
            if (ReferenceEquals(_softSwitchCts, cts))
            {
                _softSwitchCts = null; SoftSwitchStatus = ""; Notify(nameof(SoftSwitchStatus)); NotifyMeasure();
            }
        }
        }
        finally { cts.Dispose(); }
    }

    public string SoftSwitchStatus { get; private set; } = "";

    /// Применение ссылки приложения: токен из неё принимается как подписка.
    public async void ApplyDeepLink(string link) => await ApplyDeepLinkCoreAsync(link);

    /// <summary>
    /// `adopt` defaults to `_controller.AdoptTokenAsync`. An unparseable link sets an onboarding
    /// error without touching anything else.
    /// </summary>
    internal async Task ApplyDeepLinkCoreAsync(string link, Func<string, Task>? adopt = null)
    {
        var token = DeepLink.ParseToken(link);
        if (token is null) { OnboardingError = Loc.T("deeplink_bad"); NotifyAll(); return; }
        try
        {
            // Any screen QR import is cancelled before the token is adopted.
            CancelScreenQrImport();
            await (adopt?.Invoke(token) ?? _controller.AdoptTokenAsync(token));
            OnboardingError = ""; ShowToast(Loc.T("deeplink_ok"));
        }
        catch (Exception ex) { OnboardingError = FriendlyError.Describe(ex); ShowToast(OnboardingError, true); }
        NotifyAll();
    }

    private async Task AddSubscriptionAsync()
    {
        // Onboarding import. Token errors go to `OnboardingError`, profile errors go to a toast,
        // and the inputs are cleared only on success.
        var outcome = await UniversalImport.TryImportAsync(TokenInput);
        if (outcome is null) { OnboardingError = Loc.T("onboarding_bad_link"); Notify(nameof(OnboardingError)); Notify(nameof(OnboardingErrorVisibility)); return; }
        if (outcome.Kind == ImportKind.Howl)
        {
            try { await _controller.AdoptTokenAsync(outcome.Token!); }
            catch (Exception ex) { OnboardingError = FriendlyError.Describe(ex); NotifyAll(); return; }
        }
        else
        {
            try { await _controller.AddImportedProfileAsync(outcome); }
            catch (Exception ex) { ShowToast(FriendlyError.Describe(ex), true); return; }
        }
        OnboardingError = ""; TokenInput = ""; NotifyAll();
    }

    private void SetState(TunnelState state)
    {
        // Leaving Connected stops any server measurement.
        if (state != TunnelState.Connected) CancelMeasure(null);
        _state = state;
        // Обслуживание подписки следует за состоянием туннеля.
        if (state == TunnelState.Connected && !_maintenance.Active) _maintenance.OnConnected(false);
        else if (state == TunnelState.Disconnected && _maintenance.Active) _maintenance.OnDisconnected();
        NotifyAll();
    }

    private async Task<bool> RunMaintenanceRestartAsync(Func<Task> restart)
    {
        // Returns false without running `restart` when busy or not connected. Otherwise it holds
        // `_busy` for the whole restart.
        if (_busy || _state != TunnelState.Connected) return false;
        _busy = true;
        var portable = !_controller.ViaService;
        try
        {
            // In portable mode the watchdog is stopped before the restart. The `finally` block
            // starts it again if it is enabled, even when the restart throws.
            if (portable) await _watchdog.StopAsync();
            await restart();
            return true;
        }
        finally
        {
            // Без сервиса watchdog снова запускается, если он включён.
            if (portable && _controller.Settings.WatchdogEnabled) _watchdog.Start(true);
            _busy = false;
            // Asks WPF to re-evaluate command `CanExecute` now that `_busy` is cleared.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    // Системный прокси Windows на локальный порт; прежние настройки сохраняются для восстановления.
    private void EnableSystemProxy()
    {
        // `Enable` returns the previous proxy settings. A null result is recorded as "disabled"
        // with empty server and override values.
        var saved = SystemProxy.Enable(Branding.LocalSocksPort);
        var s = _controller.Settings;
        s.ProxyWasEnabled = saved?.Enabled ?? false;
        s.ProxyWasServer = saved?.Server ?? "";
        s.ProxyWasOverride = saved?.Override ?? "";
        // This persisted flag is what later allows `RestoreSystemProxy` to put the previous
        // settings back.
        s.ProxyIsOurs = true;
        s.Save();
    }

    private void RestoreSystemProxy()
    {
        var s = _controller.Settings;
        // Does nothing unless this app set the proxy. The flag is cleared and saved afterwards, so
        // a repeated call is a no-op.
        if (!s.ProxyIsOurs) return;
        SystemProxy.Restore(new SavedProxy(s.ProxyWasEnabled, s.ProxyWasServer, s.ProxyWasOverride));
        s.ProxyIsOurs = false;
        s.Save();
    }
}
