/*
 * Runs and displays the connection checks for the server list sheet. LoadServersAsync asks the
 * controller for targets, rebuilds Servers, starts a generation on _checks and sends every
 * progress update, tagged with that generation, through AcceptCheckUpdate. The computed properties
 * turn MeasurePhase, the counters and _checks into status text, progress values and button
 * visibility. A network address change cancels the run, discards its results and marks the rows
 * stale. ApplyServerChecksPreview builds the same state from fixed data, only in screenshot mode.
 */
using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Howl.Core;
using WinClipboard = System.Windows.Clipboard;
using WinColor = System.Windows.Media.Color;
using WinColorConverter = System.Windows.Media.ColorConverter;
using WinForms = System.Windows.Forms;

namespace HowlApp;

/// <summary>
/// The window's single source of truth. Everything the UI shows lives here;
/// the root elements bind to these properties once and the view model swaps
/// components in and out underneath them.
/// </summary>
public sealed partial class MainViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// ProgramModeIndex 1 picks the "only" text; any other value picks the bypass text.
    /// </summary>
    public string ProgramsModeDescription => Loc.T(ProgramModeIndex == 1 ? "routing_programs_only" : "routing_programs_bypass");
    public string RoutingCombinationNote => Loc.T("routing_combination");
    /// <summary>
    /// Non-empty only when site mode is 1 and SplitInput parses to zero domains; both visibility
    /// properties test the note's length, so a note is shown exactly when it has text.
    /// </summary>
    public string SitesEmptyNote => SiteModeIndex == 1 && DomainSanitizer.Parse(SplitInput).Count == 0 ? Loc.T("routing_sites_empty") : "";
    public string ProgramsEmptyNote => ProgramModeIndex == 1 && string.IsNullOrWhiteSpace(_controller.Settings.SplitPrograms) ? Loc.T("routing_programs_empty") : "";
    public Visibility SitesEmptyVisibility => SitesEmptyNote.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ProgramsEmptyVisibility => ProgramsEmptyNote.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    // Text-block bindings snapshot their language on first evaluation; both
    // modes, description, subtitle and note must refresh together.
    private void NotifyRoutingModes()
    {
        // Every property whose text depends on the language or the two mode indices must be in
        // this list, or it keeps showing stale text.
        foreach (var property in new[]
        {
            nameof(SiteModeIndex), nameof(ProgramModeIndex), nameof(ProgramRoutingAvailable),
            nameof(SitesModeDescription), nameof(ProgramsModeDescription), nameof(RoutingCombinationNote),
            nameof(SitesEmptyNote), nameof(ProgramsEmptyNote), nameof(SitesEmptyVisibility), nameof(ProgramsEmptyVisibility),
        }) Notify(property);
    }

    /// <summary>
    /// Throws unless ScreenshotMode is set. Builds a fixed five-row list and drives it through the
    /// real AcceptCheckUpdate path, so each row state looks the same as in a live run; preview
    /// picks the ending scenario.
    /// </summary>
    private void ApplyServerChecksPreview(string preview)
    {
        if (!ScreenshotMode) throw new InvalidOperationException("Isolated preview required");
        StopMeasureClock();
        _controller.Settings.Token = "preview";
        _state = TunnelState.Connected;
        IsSheetOpen = true;
        ServerName = "North · VLESS";
        _autoNow = ServerName;
        Servers.Clear();
        Servers.Add(new("auto", Loc.T("server_auto"), "", false, true, "", AutoSubtitle(), RowProbe.Idle));
        var names = new[] { "North · VLESS", "North · Hysteria2", "South · AmneziaWG", "South · ShadowTLS", "West · VMess" };
        _checks = new();
        // Each synthetic update below carries the generation returned here, as live updates do.
        long generation = _checks.Begin(names, false);
        foreach (string name in names)
            Servers.Add(new(name, NodeSites.Label(name), "", name == ServerName, true, "", name.Split(" · ")[1], RowProbe.Queued));
        RenderCheckRows();
        DateTimeOffset now = DateTimeOffset.Now;
        // No update is sent for names[2] here, so that row stays queued unless a scenario below
        // updates it.
        AcceptCheckUpdate(generation, new(names[0], ConnectionProbeState.Working, 180, 1, now, null, null));
        AcceptCheckUpdate(generation, new(names[1], ConnectionProbeState.RetryWaiting, 0, 1, null, null, null));
        AcceptCheckUpdate(generation, new(names[3], ConnectionProbeState.Failed, 0, 0, now, null, null));
        AcceptCheckUpdate(generation, new(names[4], ConnectionProbeState.Checking, 0, 1, null, now.AddSeconds(-3), ConnectionProbe.FirstAttemptDeadline));
        MeasureTotal = names.Length;
        MeasureDone = _checks.Completed;
        MeasureAlive = _checks.Working;
        MeasuringServers = true;
        MeasurePhase = MeasureStage.Measuring;
        StartMeasureClock();
        // "servers" finishes every row and ends Done; "servers_retries" leaves one row retrying;
        // "servers_deadline" ends TimedOut; the last two go through CancelMeasure.
        if (preview == "servers")
        {
            AcceptCheckUpdate(generation, new(names[1], ConnectionProbeState.NoReply, 0, 2, now, null, null));
            AcceptCheckUpdate(generation, new(names[2], ConnectionProbeState.Working, 230, 2, now, null, null));
            AcceptCheckUpdate(generation, new(names[4], ConnectionProbeState.NoReply, 0, 2, now, null, null));
            MeasurePhase = MeasureStage.Done;
            MeasuringServers = false;
            StopMeasureClock();
        }
        else if (preview == "servers_retries")
        {
            AcceptCheckUpdate(generation, new(names[2], ConnectionProbeState.Working, 230, 1, now, null, null));
            AcceptCheckUpdate(generation, new(names[4], ConnectionProbeState.Working, 190, 1, now, null, null));
            AcceptCheckUpdate(generation, new(names[1], ConnectionProbeState.Retrying, 0, 2, null, now.AddSeconds(-2), ConnectionProbe.RetryAttemptDeadline));
        }
        else if (preview == "servers_deadline")
        {
            // ToArray copies the unfinished items first, because the updates inside the loop
            // change their Finished state.
            foreach (var item in _checks.Items.Where(p => !p.Finished).ToArray())
                AcceptCheckUpdate(generation, new(item.Name, ConnectionProbeState.NotChecked, 0, item.Attempt, null, null, null, ConnectionProbeIssue.Deadline));
            MeasurePhase = MeasureStage.TimedOut;
            MeasuringServers = false;
            StopMeasureClock();
        }
        else if (preview == "servers_stopped")
        {
            CancelMeasure(null);
        }
        else if (preview == "servers_failed")
        {
            CancelMeasure(null);
            // Set after CancelMeasure, so Failed is the phase that stays.
            MeasurePhase = MeasureStage.Failed;
        }
        NotifyMeasure(); NotifySheet(); NotifyLocationsCount();
    }

    private MeasureStage MeasurePhase { get; set; } = MeasureStage.Idle;
    public int MeasureDone { get; private set; }
    public int MeasureTotal { get; private set; }
    private int MeasureAlive { get; set; }
    /// <summary>
    /// True once every first-pass check has finished and at least one retry exists. Example: 5
    /// targets, 5 finished, 2 retries gives a bar with maximum 2 and value RetryCompleted.
    /// </summary>
    private bool ConfirmingConnections => _checks.Total > 0 && _checks.FirstPassCompleted == _checks.Total && _checks.RetryTotal > 0;
    /// <summary>
    /// Math.Max keeps the maximum at least 1, so an empty run with MeasureTotal 0 still gives the
    /// bar a nonzero range.
    /// </summary>
    public int MeasureProgressMaximum => Math.Max(1, ConfirmingConnections ? _checks.RetryTotal : MeasureTotal);
    public int MeasureProgressValue => ConfirmingConnections ? _checks.RetryCompleted : _checks.FirstPassCompleted;
    public string MeasureQueueText => Loc.T("checks_queue_counts", _checks.Running, _checks.Queued, _checks.WaitingToRetry);
    public string MeasureElapsedText => MeasuringServers
        ? Loc.T("checks_elapsed_limit", (int)_measureWatch.Elapsed.TotalSeconds, (int)ConnectionProbe.RunDeadline.TotalSeconds)
        : Loc.T("checks_elapsed_done", (int)_measureWatch.Elapsed.TotalSeconds);
    /// <summary>
    /// Loading also sets MeasuringServers, so the queue counts are hidden until the target list
    /// arrives.
    /// </summary>
    public Visibility MeasureQueueVisibility => MeasuringServers && !ServerChecksLoading ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MeasureTimeVisibility => MeasurePhase is MeasureStage.Measuring or MeasureStage.Done or MeasureStage.Stopped or MeasureStage.TimedOut ? Visibility.Visible : Visibility.Collapsed;
    public ICommand StopServerChecksCommand { get; private set; } = null!;
    public ICommand RetryServerChecksCommand { get; private set; } = null!;
    /// <summary>
    /// A check can start only while connected and while no diagnostics, busy work, refresh or soft
    /// switch is in progress.
    /// </summary>
    public bool ServerChecksCanStart => !MeasuringServers && !DiagnosticsRunning && !_busy && !_refreshing
        && _softSwitchCts == null && _state == TunnelState.Connected;
    public Visibility StopServerChecksVisibility => MeasuringServers ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Retry needs unresolved entries from the previous run in addition to the start conditions.
    /// </summary>
    public Visibility RetryServerChecksVisibility => ServerChecksCanStart && _checks.Unresolved.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RecheckVisibility => ServerChecksCanStart ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MeasureProgressVisibility => MeasuringServers ? Visibility.Visible : Visibility.Collapsed;
    public bool ServerChecksLoading => MeasurePhase == MeasureStage.Loading;

    /// <summary>
    /// NetworkAddressChanged is raised off the UI thread, so the handler posts the work to the
    /// dispatcher and skips it once shutdown has begun. The Exit handler removes the subscription
    /// and cancels any running check.
    /// </summary>
    private void InitServerChecks()
    {
        if (ScreenshotMode) return;
        NetworkAddressChangedEventHandler changed = (_, _) =>
        {
            var dispatcher = Application.Current.Dispatcher;
            if (!dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(InvalidateServerCheckNetwork);
        };
        NetworkChange.NetworkAddressChanged += changed;
        Application.Current.Exit += (_, _) =>
        {
            NetworkChange.NetworkAddressChanged -= changed;
            CancelMeasure("завершение приложения");
        };
    }

    private void InvalidateServerCheckNetwork()
    {
        // Nothing to invalidate when no results exist and no run is active.
        if (_checks.Items.Count == 0 && !MeasuringServers) return;
        CancelMeasure("изменение сети");
        _checks = new();
        // Every row except auto goes back to idle with its delay, reason and check time cleared,
        // and shows the stale text.
        for (int i = 0; i < Servers.Count; i++)
            if (Servers[i].Name != "auto")
                Servers[i] = Servers[i] with { DelayText = Loc.T("checks_stale"), Probe = RowProbe.Idle, Alive = true, DelayMs = 0, Reason = "", CheckedAt = null };
        MeasurePhase = MeasureStage.NetworkChanged;
        NotifyMeasure();
    }

    public string MeasureStatusText => MeasurePhase switch
    {
        MeasureStage.Loading => Loc.T("checks_loading"),
        MeasureStage.Measuring => ConfirmingConnections
            ? Loc.T("checks_confirmation_progress", _checks.RetryCompleted, _checks.RetryTotal)
            : Loc.T("checks_first_pass_progress", _checks.FirstPassCompleted, MeasureTotal),
        MeasureStage.Done => MeasureTotal == 0
            ? Loc.T("checks_empty")
            : Loc.T("checks_summary_detail", MeasureAlive, _checks.Items.Count > 0 ? _checks.Items.Count : MeasureTotal, _checks.Items.Count(p => p.State == ConnectionProbeState.NoReply), _checks.Items.Count(p => p.State == ConnectionProbeState.Failed)),
        MeasureStage.TimedOut => Loc.T("checks_time_limit", (int)ConnectionProbe.RunDeadline.TotalSeconds, MeasureDone, MeasureTotal),
        MeasureStage.Stopped => Loc.T("checks_stopped", MeasureDone, MeasureTotal),
        MeasureStage.NetworkChanged => Loc.T("checks_network_changed"),
        MeasureStage.Failed => Loc.T("checks_failed"),
        _ => "",
    };

    private async Task LoadServersAsync(bool unresolvedOnly = false)
    {
        // A running check does not block a new one; it is cancelled just below.
        if (ScreenshotMode || _state != TunnelState.Connected || DiagnosticsRunning || _busy || _refreshing) return;
        CancelMeasure(unresolvedOnly ? "новый проход повторов" : "новая проверка");
        // Each run owns its own token source; after every await, comparing _measureCts to cts
        // tells whether this run is still the current one.
        var cts = _measureCts = new CancellationTokenSource();
        var ct = cts.Token;
        string profile = _controller.Settings.SelectedProfileId;
        var clash = _controller.Clash;
        // A retries-only pass is honoured only when the core object and profile are the same as at
        // the last full pass; otherwise a full pass runs.
        unresolvedOnly = unresolvedOnly && ReferenceEquals(_checksCore, clash) && _checksProfile == profile;
        long generation = _checks.Generation;
        MeasuringServers = true;
        MeasureDone = 0;
        MeasureTotal = 1;
        MeasureAlive = 0;
        MeasurePhase = MeasureStage.Loading;
        NotifyMeasure();
        try
        {
            string[] probed;
            if (!unresolvedOnly || _checks.Items.Count == 0)
            {
                var result = await _controller.ListConnectionsToCheckAsync(ct);
                if (!IsCurrentMeasure()) return;
                _autoNow = result.AutoNow;
                bool autoSelected = result.Selected == "auto";
                // auto is dropped from the sorted routes and added back as the first row; the
                // others are ordered by location label, case-insensitive, in the current culture.
                var routes = result.Targets.Where(p => p.Name != "auto").OrderBy(p => LocationLabel(p.Name), StringComparer.CurrentCultureIgnoreCase).ToArray();
                // Only checkable targets are probed; the rest get the routing text, no protocol
                // and an idle probe.
                probed = routes.Where(p => p.Checkable).Select(p => p.Name).ToArray();
                _checks = new(); _checksCore = clash; _checksProfile = profile; generation = _checks.Begin(probed, true);
                Servers.Clear();
                if (result.Targets.Any(p => p.Name == "auto"))
                    Servers.Add(new("auto", Loc.T("server_auto"), "", autoSelected, true, "", AutoSubtitle(), RowProbe.Idle));
                // A location row is marked selected only when auto is not the selected target.
                foreach (var point in routes) Servers.Add(new(point.Name, LocationLabel(point.Name), Loc.T(point.Checkable ? "checks_queued" : "checks_routing"), !autoSelected && result.Selected == point.Name, true, "", point.Checkable ? ProtocolLabel(point.Protocol) : "", point.Checkable ? RowProbe.Queued : RowProbe.Idle));
                NotifyLocationsCount();
            }
            else
            {
                // The retry pass keeps the existing rows and starts a new generation over only the
                // unresolved names.
                probed = _checks.Unresolved;
                generation = _checks.Begin(probed, false);
                RenderCheckRows();
            }
            MeasureTotal = probed.Length;
            MeasureDone = 0;
            MeasureAlive = 0;
            MeasurePhase = MeasureStage.Measuring;
            StartMeasureClock();
            LogServerCheck($"первый проход: подключений {probed.Length}; общий лимит {(int)ConnectionProbe.RunDeadline.TotalSeconds} с");
            NotifyMeasure();
            if (probed.Length > 0)
            {
                // Progress<T> captures the UI synchronization context here, so AcceptCheckUpdate
                // runs on the UI thread.
                var progress = new Progress<ConnectionProbeUpdate>(u => AcceptCheckUpdate(generation, u));
                var updates = await _controller.CheckConnectionsAsync(probed, progress, ct);
                if (!IsCurrentMeasure()) return;
                // The final list is applied as well, so every returned state is recorded even if
                // progress callbacks are still pending.
                foreach (var update in updates) AcceptCheckUpdate(generation, update);
            }
            if (!IsCurrentMeasure()) return;
            MeasureDone = _checks.Completed;
            MeasureAlive = _checks.Items.Count(p => p.State == ConnectionProbeState.Working);
            // A single item with a Deadline issue turns the whole run into TimedOut.
            MeasurePhase = _checks.Items.Any(p => p.Issue == ConnectionProbeIssue.Deadline) ? MeasureStage.TimedOut : MeasureStage.Done;
            LogServerCheck($"итог: завершено {MeasureDone}/{MeasureTotal}; работают {MeasureAlive}; " +
                $"ошибок {_checks.Items.Count(p => p.State == ConnectionProbeState.Failed)}; общий таймаут {MeasurePhase == MeasureStage.TimedOut}; " +
                $"время {(int)_measureWatch.Elapsed.TotalSeconds} с");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch
        {
            // Other errors mark the run Failed only if it is still current, so a replaced run
            // never overwrites newer state.
            if (ReferenceEquals(_measureCts, cts))
            { _checks.Cancel(); RenderCheckRows(); MeasurePhase = MeasureStage.Failed; }
        }
        finally
        {
            // Only the current run resets the shared state; every run disposes its own token
            // source.
            if (ReferenceEquals(_measureCts, cts))
            {
                if (ct.IsCancellationRequested || !IsCurrentMeasure())
                {
                    if (MeasuringServers) CancelMeasure("изменился контекст проверки");
                    _checks.Cancel(); RenderCheckRows();
                    // A NetworkChanged or Failed phase is kept instead of being replaced by
                    // Stopped.
                    if (MeasurePhase is not MeasureStage.NetworkChanged and not MeasureStage.Failed)
                        MeasurePhase = MeasureStage.Stopped;
                }
                MeasuringServers = false;
                _measureCts = null;
                StopMeasureClock();
                NotifyMeasure();
            }
            cts.Dispose();
        }

        // The run is current only if it still owns _measureCts, is not cancelled, and the
        // controller's core and selected profile are unchanged since it began.
        bool IsCurrentMeasure() => ReferenceEquals(_measureCts, cts) && !ct.IsCancellationRequested
            && ReferenceEquals(_controller.Clash, clash) && _controller.Settings.SelectedProfileId == profile;
    }

    /// <summary>
    /// The protocol type is matched case-insensitively, with "awg" as an alias; any other value,
    /// including the empty string, gets the localized unknown label.
    /// </summary>
    private static string ProtocolLabel(string type) => type.ToLowerInvariant() switch
    {
        "vless" => "VLESS",
        "vmess" => "VMess",
        "hysteria2" => "Hysteria2",
        "hysteria" => "Hysteria",
        "amneziawg" or "awg" => "AmneziaWG",
        "wireguard" => "WireGuard",
        "shadowsocks" => "Shadowsocks",
        "shadowtls" => "ShadowTLS",
        "trusttunnel" => "TrustTunnel",
        "openconnect" => "OpenConnect",
        "trojan" => "Trojan",
        "tuic" => "TUIC",
        "http" => "HTTP",
        "socks" => "SOCKS",
        "ssh" => "SSH",
        _ => Loc.T("checks_protocol_unknown"),
    };

    private static string LocationLabel(string name)
        => NodeSites.Label(name) is { Length: > 0 } normalized ? normalized : name;

    private int IndexOfServer(string name)
    {
        // Linear search; returns the first row with that name, or -1 when there is none.
        for (int i = 0; i < Servers.Count; i++) if (Servers[i].Name == name) return i;
        return -1;
    }

    private void RenderCheckRows()
    {
        // Redraws the row of every item in the current generation, finished or not.
        foreach (var item in _checks.Items) RenderCheck(item);
    }
}
