/*
 * Checks a file's Authenticode signers by running an out-of-process worker under a process-wide
 * gate and a per-call deadline. VerifyAsync takes the gate without waiting and builds the worker
 * start info through a replaceable factory. It sends one request line on stdin, reads stdout and
 * stderr with a size cap, and passes the parsed signer array to the policy. Every failure other
 * than caller cancellation becomes a verdict built by Sig. The gate is released only once the
 * worker is confirmed to have exited.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace Howl.Core;

/// <summary>
/// Runs the installed signed worker with an argument list and no shell. The worker
/// writes signer metadata as JSON to stdout, and the supplied policy evaluates it.
/// A worker timeout is reported as a verdict, not as an exception.
/// </summary>
public sealed class AuthenticodeVerifier : IAuthenticodeVerifier
{
    /// <summary>
    /// The gate is static, so the one-at-a-time limit covers every instance in the process,
    /// including ones built with a test factory.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly Func<string, ProcessStartInfo> _create;
    private readonly TimeSpan _deadline;
    private readonly Action<int>? _started;

    /// <summary>
    /// Uses the installed worker and a 25 second deadline.
    /// </summary>
    public AuthenticodeVerifier() : this(InstalledWorker, TimeSpan.FromSeconds(25), null) { }

    internal AuthenticodeVerifier(Func<string, ProcessStartInfo> create, TimeSpan deadline, Action<int>? started = null)
    {
        // The deadline must lie in (0, 25 s], and the public constructor uses the upper bound.
        if (deadline <= TimeSpan.Zero || deadline > TimeSpan.FromSeconds(25))
            throw new ArgumentOutOfRangeException(nameof(deadline));
        _create = create;
        _deadline = deadline;
        _started = started;
    }

    /// <summary>
    /// Runs one inspection at a time. A concurrent request is rejected as busy, and a
    /// deadline overrun is reported as a timeout. Any unreadable or malformed worker
    /// reply rejects the file.
    /// </summary>
    public async Task<SignatureVerdict> VerifyAsync(string protectedPath, PublisherTrustPolicy policy, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!policy.IsConfigured)
            return Sig(SignatureFailure.NotConfigured);
        var held = false;
        // This starts true so that a call failing before the worker starts still releases the
        // gate.
        var reaped = true;
        try
        {
            // With a zero timeout, a second caller gets Busy at once instead of queuing.
            held = await Gate.WaitAsync(0, ct);
            if (!held)
                return Sig(SignatureFailure.Busy);
            using var request = CancellationTokenSource.CreateLinkedTokenSource(ct);
            request.CancelAfter(_deadline);
            using var process = new Process();
            bool started = false;
            try
            {
                var start = _create(Path.GetFullPath(protectedPath));
                // These settings are forced after the factory runs, so whatever it returns still
                // gets redirected pipes and no shell.
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                start.RedirectStandardInput = true;
                using var job = TrustWorkerJob.Create();
                process.StartInfo = start;
                if (!process.Start()) return Sig(SignatureFailure.WorkerUnavailable);
                started = true;
                reaped = false;
                job.Attach(process);
                _started?.Invoke(process.Id);
                await process.StandardInput.WriteLineAsync("HOWL-TRUST-VERIFY-1".AsMemory(), request.Token);
                process.StandardInput.Close();
                var result = ReadBoundedAsync(process.StandardOutput, request.Token);
                var errors = ReadBoundedAsync(process.StandardError, request.Token);
                // Both streams are drained while waiting for exit, so a worker that fills one pipe
                // cannot stall, and the linked token stops all three at the deadline.
                await Task.WhenAll(result, errors, process.WaitForExitAsync(request.Token));
                // Exit code 121 is read as the worker's own timeout, and any other nonzero code
                // means there is no usable reply.
                if (process.ExitCode == 121) return Sig(SignatureFailure.Timeout);
                if (process.ExitCode != 0) return Sig(SignatureFailure.WorkerUnavailable);
                var signatures = JsonSerializer.Deserialize<NativeSignature[]>(
                    await result,
                    new JsonSerializerOptions { MaxDepth = 8, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow });
                // A null array or entry, or a key that is present but not exactly 64 ASCII hex
                // characters, rejects the reply; a null key is passed through to the policy.
                if (signatures is null || signatures.Any(s =>
                    s is null || s.SignerKeySha256 is { Length: not 64 } || s.SignerKeySha256?.Any(c => !char.IsAsciiHexDigit(c)) == true))
                    return Sig(SignatureFailure.WorkerUnavailable);
                return policy.Evaluate(signatures);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return Sig(SignatureFailure.Timeout);
            }
            catch when (!ct.IsCancellationRequested)
            {
                return Sig(SignatureFailure.WorkerUnavailable);
            }
            finally
            {
                if (started)
                {
                    try
                    {
                        if (!process.HasExited)
                            process.Kill(entireProcessTree: true);
                    }
                    catch
                    {
                    }
                    try
                    {
                        using var reap = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        await process.WaitForExitAsync(reap.Token);
                        // If the worker is still running after the kill and a five-second wait,
                        // reaped stays false and the gate is never released, so every later call
                        // returns Busy.
                        reaped = process.HasExited;
                    }
                    catch
                    {
                        reaped = false;
                    }
                }
            }
        }
        finally
        {
            if (held && reaped)
                Gate.Release();
        }
    }

    private static async Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken ct)
    {
        var text = new System.Text.StringBuilder();
        var buffer = new char[1024];
        while (true)
        {
            var count = await reader.ReadAsync(buffer.AsMemory(), ct);
            if (count == 0)
                return text.ToString();
            // For example, 32 full 1024-character reads reach 32768 exactly and succeed, but any
            // further nonzero read throws, and VerifyAsync maps that to WorkerUnavailable.
            if (text.Length + count > 32 * 1024)
                throw new InvalidDataException();
            text.Append(buffer, 0, count);
        }
    }

    private static ProcessStartInfo InstalledWorker(string path)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (!WindowsPipeIdentity.ValidateInstallation()) throw new UnauthorizedAccessException();
        var file = Path.Combine(WindowsPipeIdentity.InstallationDirectory, "HowlService.exe");
        return new ProcessStartInfo(file)
        {
            ArgumentList = { "--inspect-authenticode", path },
            WorkingDirectory = WindowsPipeIdentity.InstallationDirectory,
        };
    }

    internal static SignatureVerdict Sig(SignatureFailure code) => new(false, null, false, code);
}
