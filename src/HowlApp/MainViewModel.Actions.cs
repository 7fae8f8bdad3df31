/*
 * Runs the connection diagnostics and installs a pending update for the main view model.
 * Diagnostics need a connected tunnel with a Clash client; they stop any location check, gather a
 * report, add the controller's health and recovery to it and show a summary or the error. An
 * update install is guarded by the _updateOperation flag so only one runs, re-reads the offer,
 * requires the service, shows validated download progress and finally starts the prepared
 * installer elevated. Both methods reset their running state in finally so the next click can
 * start again.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using Howl.Core;

namespace HowlApp;

public sealed partial class MainViewModel
{
    /// <summary>Measures the running connection (<see cref="ConnectionDiagnostics"/>); the report is shown and can be saved.</summary>
    private async Task RunDiagnosticsAsync()
    {
        // A call while diagnostics already run is dropped, not queued.
        if (DiagnosticsRunning) return;
        // Without a Connected tunnel and a Clash client there is nothing to measure, so only a
        // toast is shown.
        if (_state != TunnelState.Connected || _controller.Clash is not { } clash)
        {
            ShowToast(Loc.T("diag_connect_first"), true);
            return;
        }
        CancelMeasure();
        // The local cts is what the finally disposes and what the cancellation filter checks,
        // whatever the field holds by then.
        var cts = _diagnosticCts = new CancellationTokenSource();
        DiagnosticsRunning = true;
        _diagnosticReport = null;
        DiagnosticsText = Loc.T("diag_running");
        NotifyDiagnostics();
        try
        {
            using var http = new HttpClient();
            // The core version falls back to an empty string when it cannot be detected; the mode
            // is "service" or "portable" from ViaService.
            var report = await ConnectionDiagnostics.RunAsync(clash.GetProxiesAsync,
                ct => clash.MeasureAsync("Howl", 6000, ct), http,
                () => DiagnosticEvents.FromLog(AppEventLog.ReadAll(HowlPaths.UserDataDir)),
                UpdateChecker.CurrentVersion, CoreVersion.Detect() ?? "", _controller.ViaService ? "service" : "portable",
                cts.Token);
            // The controller's current health and recovery replace whatever RunAsync put in those
            // two fields.
            _diagnosticReport = report with { Health = _controller.ConnectionHealth, Recovery = _controller.Recovery };
            DiagnosticsText = DiagnosticsSummary(_diagnosticReport);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { DiagnosticsText = Loc.T("diag_cancelled"); }
        catch (Exception ex) { DiagnosticsText = FriendlyError.Describe(ex); }
        finally
        {
            _diagnosticCts = null;
            cts.Dispose();
            DiagnosticsRunning = false;
            NotifyDiagnostics();
        }
    }

    /// <summary>
    /// Installs the offer shown: reads the offer again (a changed or withdrawn offer is only shown, a new click installs
    /// it), has the service prepare and verify the installer with progress, and starts it. Failures keep the offer for a
    /// retry and show one localized message; the log gets only codes.
    /// </summary>
    private async Task InstallUpdateAsync(Func<CancellationToken, Task<UpdateInfo?>>? check = null,
        Func<string, IProgress<UpdatePreparationProgress>, CancellationToken, Task>? launch = null, Func<bool>? viaService = null)
    {
        // Short-circuit order matters: CompareExchange runs only when an offer exists and the app
        // is not exiting, and it turns 0 into 1 for exactly one caller, so the flag is never set
        // on these early returns and is released only by the finally.
        if (_updateExiting || _pendingUpdate is not { } offer || Interlocked.CompareExchange(ref _updateOperation, 1, 0) != 0)
            return;
        using var cancellation = new CancellationTokenSource();
        _updateCancellation = cancellation;
        _updateProgress = null;
        _updateUac = false;
        UpdateStatus = Loc.T("update_checking");
        NotifyUpdateFlow();
        try
        {
            // Null check, launch and viaService fall back to the real manifest check, service
            // launch and controller mode.
            if (!await OfferStandsAsync(check ?? _updates.CheckAsync, offer, cancellation.Token)) return;
            // Portable mode fails with ServiceUnavailable; because _pendingUpdate is cleared only
            // after a launch, the offer stays for a retry.
            if (!(viaService ?? (() => _controller.ViaService))())
                throw new UpdatePreparationException(UpdateFailureCode.ServiceUnavailable);
            var progress = new UpdateProgressReporter(p =>
            {
                // Reports arriving after this install ended or was cancelled, or rejected by
                // IsValid against the offer version and the last accepted report, are ignored.
                if (_updateCancellation != cancellation || cancellation.IsCancellationRequested
                    || !UpdateProgressValidation.IsValid(p, offer.Version, _updateProgress)) return;
                _updateProgress = p;
                // Bytes become megabytes by dividing by 1048576, e.g. 5242880 bytes shows as 5.0.
                UpdateStatus = Loc.T("update_downloading_bytes", p.Bytes / 1048576.0, p.Total / 1048576.0, (int)UpdateProgressPercent);
                NotifyUpdateFlow();
            });
            // OfferChanged only refreshes the shown offer and returns without a failure message;
            // the next click installs the new offer.
            try { await (launch ?? LaunchPreparedUpdateAsync)(offer.Version, progress, cancellation.Token); }
            catch (UpdatePreparationException e) when (e.Code == UpdateFailureCode.OfferChanged)
            {
                await OfferStandsAsync(check ?? _updates.CheckAsync, offer, cancellation.Token);
                return;
            }
            _pendingUpdate = null;
            AppEventLog.Log("обновление", $"version={UpdateProgressValidation.SafeVersion(offer.Version)}; result=InstallerStarted");
            UpdateStatus = Loc.T("update_installer_started");
        }
        catch (Exception error) { ShowUpdateFailure(error); }
        finally
        {
            _updateCancellation = null;
            _updateUac = false;
            // The flag is released last, after the other update fields are reset, so the next
            // install starts from a clean state.
            Volatile.Write(ref _updateOperation, 0);
            NotifyUpdateFlow();
        }
    }

    /// <summary>True when the manifest still offers <paramref name="offer"/>; otherwise what it offers now is shown.</summary>
    private async Task<bool> OfferStandsAsync(Func<CancellationToken, Task<UpdateInfo?>> check, UpdateInfo offer, CancellationToken ct)
    {
        var current = await check(ct);
        ct.ThrowIfCancellationRequested();
        // A null manifest result or a different version means the offer no longer stands.
        if (current?.Version == offer.Version) return true;
        _pendingUpdate = current;
        UpdateStatus = current is null ? Loc.T("update_latest")
            : Loc.T("update_available_size", current.Version, Math.Max(1L, current.Size / 1024 / 1024));
        return false;
    }

    /// <summary>The service prepares the verified installer (<see cref="ServiceClient.PrepareUpdateWithProgressAsync"/>);
    /// it is started elevated, after which nothing can be cancelled.</summary>
    private async Task LaunchPreparedUpdateAsync(string version, IProgress<UpdatePreparationProgress> progress, CancellationToken ct)
    {
        var response = await new ServiceClient().PrepareUpdateWithProgressAsync(version, progress, ct);
        // A failed response throws with the service's error text, or the ProtectedStorage message
        // when there is none.
        if (!response.Ok || response.Update is not { } prepared)
            throw new InvalidOperationException(response.Error ?? UpdateFailures.Message(UpdateFailureCode.ProtectedStorage));
        // Last point where cancellation is honoured; once _updateUac is set the installer starts
        // elevated through the shell and is not waited for.
        ct.ThrowIfCancellationRequested();
        _updateUac = true;
        NotifyUpdateFlow();
        Process.Start(new ProcessStartInfo(prepared.Path) { UseShellExecute = true, Verb = "runas" })?.Dispose();
    }
}
