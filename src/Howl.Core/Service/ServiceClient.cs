using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Howl.Core;

/// <summary>Shared client for the service control protocol; clients never spawn the service.</summary>
public sealed class ServiceClient
{
    private readonly string _pipeName;
    private readonly Action<NamedPipeClientStream> _verifyServer;

    public ServiceClient()
    {
        _pipeName = ServiceProtocol.PipeName;
        // Off Windows the server identity cannot be checked, so every connection fails with
        // ServiceAccessException and the check is never skipped.
        _verifyServer = p => { if (!OperatingSystem.IsWindows()) throw new ServiceAccessException(); WindowsPipeIdentity.VerifyServer(p); };
    }

    public ServiceClient(string pipeName, Action<NamedPipeClientStream> verifyServer)
    {
        // A custom verifier is accepted only for pipes that ServiceProtocol marks as isolated test
        // pipes. The production pipe is therefore always checked through WindowsPipeIdentity.
        if (!ServiceProtocol.IsIsolatedTestPipe(pipeName)) throw new ArgumentException("Test pipe required");
        _pipeName = pipeName;
        _verifyServer = verifyServer;
    }

    private NamedPipeClientStream CreatePipe()
    {
        if (!OperatingSystem.IsWindows()) throw new ServiceAccessException();
        // Identification lets the server learn who the caller is without acting as the caller. The
        // handle is not inherited by child processes, and access is limited to read, write and
        // synchronize.
        return new NamedPipeClientStream(".", _pipeName, PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.Synchronize, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification, HandleInheritability.None);
    }
    private async Task<ServiceHello> AuthenticateAsync(NamedPipeClientStream pipe, CancellationToken ct)
    {
        // The server is verified before any frame is read, so a hello from an unverified pipe is
        // never parsed.
        _verifyServer(pipe);
        var hello = await PipeFraming.ReadAsync<ServiceHello>(pipe, ct);
        // A missing hello, a different protocol version and a refused user all end in the same
        // ServiceAccessException.
        if (hello is null || hello.Protocol != ServiceProtocol.Version || !hello.Authorized) throw new ServiceAccessException();
        return hello;
    }
    public Task<ServiceResponse> StartAsync(string configJson, bool? watchdogEnabled = null, CancellationToken ct = default)
        => SendAsync(new ServiceRequest("start", Config: configJson, Flag: watchdogEnabled, Lang: Loc.Current), ct);
    public Task<ServiceResponse> StartAttemptAsync(string config, bool watchdog, string id, long expires, CancellationToken ct)
        => SendAsync(new ServiceRequest("start", Config: config, Flag: watchdog, Lang: Loc.Current) { StartupId = id, StartupExpires = expires }, ct);
    /// <summary>Cancels one startup only if that same bounded attempt still holds the transaction.</summary>
    public Task<ServiceResponse> CancelStartupAsync(string id, long expires, CancellationToken ct)
        => SendAsync(new ServiceRequest("cancel-startup") { StartupId = id, StartupExpires = expires }, ct);
    public Task<ServiceResponse> SetWatchdogAsync(bool enabled, CancellationToken ct = default) => SendAsync(new ServiceRequest("watchdog", Flag: enabled), ct);
    public Task<ServiceResponse> SetKillSwitchAsync(bool enabled, CancellationToken ct = default) => SendAsync(new ServiceRequest("killswitch", Flag: enabled), ct);
    public Task<ServiceResponse> ClearLogsAsync(CancellationToken ct = default) => SendAsync(new ServiceRequest("clearlogs"), ct);
    public Task<ServiceResponse> PrepareUpdateAsync(string version, CancellationToken ct = default)
    {
        // A direct caller cannot name the cache path: the request carries the
        // verified version alone.
        if (UpdateChecker.ParseVersion(version) is null || !UpdateChecker.IsNewer(version, UpdateChecker.CurrentVersion))
            throw new InvalidOperationException(Loc.T("err_update_manifest"));
        return SendAsync(new ServiceRequest("prepare-update", UpdateVersion: version), ct);
    }

    public Task<ServiceResponse> StopAsync(CancellationToken ct = default) => SendAsync(new ServiceRequest("stop"), ct);

    /// <summary>Prepares while the service streams its read-only progress frames; <paramref name="progress"/> sees each one.</summary>
    public Task<ServiceResponse> PrepareUpdateWithProgressAsync(string version, IProgress<UpdatePreparationProgress> progress, CancellationToken ct = default)
    {
        // Unlike PrepareUpdateAsync, a bad version is returned as a faulted task carrying the
        // Manifest code rather than thrown synchronously.
        if (UpdateChecker.ParseVersion(version) is null || !UpdateChecker.IsNewer(version, UpdateChecker.CurrentVersion))
            return Task.FromException<ServiceResponse>(new UpdatePreparationException(UpdateFailureCode.Manifest));
        return SendAsync(new ServiceRequest("prepare-update", UpdateVersion: version, StreamUpdate: true), ct, progress);
    }

    public Task<ServiceResponse> StatusAsync(CancellationToken ct = default) => SendAsync(new ServiceRequest("status"), ct);
    public Task<ServiceResponse> ReliabilityAsync(ServiceRequest request, CancellationToken ct = default)
    {
        // This public entry rejects any request whose command ReliabilityProtocol does not
        // recognize.
        if (!ReliabilityProtocol.IsCommand(request.Cmd)) throw new ArgumentException("Reliability operation required");
        return SendAsync(request, ct);
    }

    /// <summary>Short, bounded probe used by monitoring instead of waiting for a user click.</summary>
    public async Task<bool> IsAvailableAsync(int timeoutMs = 1000, int attempts = 3)
    {
        for (int i = 0; i < attempts; i++)
        {
            try
            {
                // Each attempt has its own deadline. With the defaults the worst case is 3 × 1000
                // ms plus 2 × 300 ms of delay, 3.6 s in all.
                using var timeout = new CancellationTokenSource(timeoutMs);
                using var pipe = CreatePipe();
                await pipe.ConnectAsync(timeoutMs, timeout.Token);
                await AuthenticateAsync(pipe, timeout.Token);
                return true;
            }
            catch (ServiceAccessException e) { LogFailure("availability", e); throw; }
            catch (UnauthorizedAccessException e) { LogFailure("availability", e); throw new ServiceAccessException(); }
            catch (Exception e)
            {
                // Service creation can legitimately take longer than one pipe slice; only a
                // final failure other than a timeout is logged, genuine refusal fails at once.
                if (i == attempts - 1 && e is not (TimeoutException or OperationCanceledException)) LogFailure("availability", e);
                if (i < attempts - 1) await Task.Delay(300);
            }
        }
        // False means no attempt reached a verified service. A refusal never returns false; it
        // throws.
        return false;
    }

    private static ServiceResponse LocalizeUpdateRefusal(ServiceResponse response)
    {
        // Raw codes and protected-path text never reach the UI: both channels have
        // one honest localized message per failure.
        string message = response.UpdateSignatureFailure is { } f && f != SignatureFailure.None && Enum.IsDefined(f)
            ? new SignatureVerificationException(f).Message
            : response.UpdateFailure is { } code ? UpdateFailures.Message(code)
            : Loc.T("err_update_protected");
        // Update and UpdateProgress are cleared so a refused response can never carry a prepared
        // update on to the caller.
        return response with { Ok = false, Update = null, UpdateProgress = null, Error = message };
    }

    private async Task<ServiceResponse> SendAsync(ServiceRequest request, CancellationToken ct, IProgress<UpdatePreparationProgress>? progress = null)
    {
        // This is the per-command deadline from TimeoutFor. It is linked to ct, so caller
        // cancellation still takes effect first.
        var timeout = TimeoutFor(request.Cmd);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            using var pipe = CreatePipe();
            ServiceHello hello;
            using (var waitCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
            {
                // A streaming update gets 5 s for connect and handshake inside its 11-minute
                // budget, so an absent service reports ServiceUnavailable quickly. Other commands
                // bound only the connect to 5 s.
                if (request.StreamUpdate) waitCts.CancelAfter(TimeSpan.FromSeconds(5));
                try
                {
                await pipe.ConnectAsync(5_000, waitCts.Token);
                hello = await AuthenticateAsync(pipe, waitCts.Token);
                }
                catch (OperationCanceledException) when (request.StreamUpdate && !cts.IsCancellationRequested)
                { throw new UpdatePreparationException(UpdateFailureCode.ServiceUnavailable); }
                catch (TimeoutException) when (request.StreamUpdate)
                { throw new UpdatePreparationException(UpdateFailureCode.ServiceUnavailable); }
            }
            // A 1.0.43–1.0.44 service echoes protocol 2 and parses without
            // UpdateProgressSupported, answering a streaming request with one
            // final response and no PreparedUpdate, failure code, or message: it
            // must not be read as an empty success or a code-0 protocol state.
            if (request.StreamUpdate && !hello.UpdateProgressSupported)
                throw new UpdatePreparationException(UpdateFailureCode.ServiceUpgradeRequired);
            // The protocol version is stamped here, so the value a caller put in the request is
            // never sent.
            await PipeFraming.WriteAsync(pipe, request with { Protocol = ServiceProtocol.Version }, cts.Token);
            UpdatePreparationProgress? lastProgress = null;
            // Only streaming progress frames go round the loop again. An ordinary command returns
            // on the first frame.
            for (int frame = 0; ; frame++)
            {
                var response = await PipeFraming.ReadAsync<ServiceResponse>(pipe, cts.Token);
                if (!request.StreamUpdate)
                {
                    // Ordinary commands keep 1.0.43's wire behavior: a missing
                    // answer is a stopped service, and the update preflight below
                    // still refuses anything it cannot verify as a success.
                    response ??= new ServiceResponse(false, ServiceProtocol.StatusStopped, 0, Loc.T("err_empty_response"), true);
                    if (request.Cmd == "prepare-update" && (!response.Ok || response.UpdateSignatureFailure is not null))
                        return LocalizeUpdateRefusal(response);
                    return response;
                }
                // This is checked on every frame, so caller cancellation ends the run even while
                // frames keep arriving.
                ct.ThrowIfCancellationRequested();
                // Frames 0 through 4096 are accepted. A service that streams progress without ever
                // giving a final response fails with Protocol on the 4098th frame instead of
                // running out the 11 minutes.
                if (response is null || frame > 4096) throw new UpdatePreparationException(UpdateFailureCode.Protocol);
                if (response.UpdateProgress is { } p)
                {
                    // Malformed progress frames are rejected before the UI
                    // believes a byte: one bad frame ends the run.
                    if (!response.Ok || response.Update is not null || response.UpdateFailure is not null
                        || response.UpdateSignatureFailure is not null || response.Error is not null
                        || !UpdateProgressValidation.IsValid(p, request.UpdateVersion!, lastProgress))
                        throw new UpdatePreparationException(UpdateFailureCode.Protocol);
                    // Each frame is validated against the one accepted before it, so the first
                    // frame is checked with no predecessor.
                    lastProgress = p;
                    progress?.Report(p);
                    continue;
                }
                // A response that advertises a signature failure outranks any failure code.
                if (response.UpdateSignatureFailure is not null) return LocalizeUpdateRefusal(response);
                // An unknown, zero, or success-paired failure code is a protocol fault
                // instead of pairing an unknown code with a misleading explanation.
                if (response.UpdateFailure is { } code && (!Enum.IsDefined(code) || code == UpdateFailureCode.None || response.Ok))
                    throw new UpdatePreparationException(UpdateFailureCode.Protocol);
                // A success must name exactly the requested version and carry no error text.
                if (response.Ok && (response.Error is not null || response.Update is null || response.Update.Version != request.UpdateVersion))
                    throw new UpdatePreparationException(UpdateFailureCode.Protocol);
                // A failure without a code falls back to the ProtectedStorage message. The
                // service's own Error text is never passed on.
                return response with { Update = response.Ok ? response.Update : null, Error = response.Ok ? null : UpdateFailures.Message(response.UpdateFailure ?? UpdateFailureCode.ProtectedStorage) };
            }
        }
        catch (UnauthorizedAccessException e) { LogFailure("request", e); if (e is ServiceAccessException) throw; throw new ServiceAccessException(); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException($"служба не ответила на «{request.Cmd}» за {(int)timeout.TotalSeconds} с"); }
        catch (IOException) when (request.StreamUpdate) { ct.ThrowIfCancellationRequested(); throw new UpdatePreparationException(UpdateFailureCode.ServiceUnavailable); }
    }

    /// <summary>
    /// Only the exception type and HRESULT are logged, never the exception message.
    /// </summary>
    private static void LogFailure(string stage, Exception error) => AppEventLog.Log("служба", $"{stage}: {error.GetType().Name}; HRESULT={error.HResult:x8}");

    /// <summary>
    /// Reliability commands are short because RunAsync repeats them under its own 30 s budget. Any
    /// command not listed gets 15 s.
    /// </summary>
    internal static TimeSpan TimeoutFor(string cmd) => cmd switch
    {
        "status" or "reliability-submit" or "reliability-cancel" or "reliability-poll" => TimeSpan.FromSeconds(5),
        "start" or "stop" => TimeSpan.FromSeconds(60),
        "prepare-update" => TimeSpan.FromMinutes(11),
        _ => TimeSpan.FromSeconds(15),
    };
}
