/*
 * Checks whether system name resolution and HTTPS work by sending a GET to each of two fixed
 * control addresses, each run bounded by the injected runner. The per-control outcomes are folded
 * into one DNS finding, one HTTPS finding and a cause. RequestAsync classifies a single control
 * from its status code, or from the HttpRequestError of a failed send. RunAsync keeps only the
 * runs the runner reports as completed, and one success outweighs any failure.
 */
using System.Net;
using System.Net.Http;

namespace Howl.Core;

/// <summary>System-channel evidence from two HTTPS controls, each run under its own budget.</summary>
public sealed record SystemHttpEvidence(
    HealthFinding Dns,
    HealthFinding Https,
    HealthCause Cause,
    int CompletedControls = 0);

public sealed class SystemHttpProbe
{
    /// <summary>
    /// Upper bound for the budget argument of RunAsync; larger or non-positive budgets are
    /// rejected, not clamped.
    /// </summary>
    public static readonly TimeSpan ObservationBudget = TimeSpan.FromSeconds(8);
    private readonly HttpMessageHandler? _handler;
    private readonly BoundedProbeRunner _runner;

    /// <summary>
    /// Each entry counts as success only when it answers 204 No Content at its own address;
    /// RunAsync compares completed runs against the number of entries.
    /// </summary>
    internal static readonly Uri[] Controls =
    [
        new("https://www.gstatic.com/generate_204"),
        new("https://cp.cloudflare.com/generate_204")
    ];

    private sealed record ControlEvidence(
        HealthFinding Dns, HealthFinding Https, HealthCause Cause);

    public SystemHttpProbe(HttpMessageHandler? handler = null, BoundedProbeRunner? runner = null)
    {
        _handler = handler;
        _runner = runner ?? BoundedProbeRunner.Default;
    }

    public async Task<SystemHttpEvidence> RunAsync(
        CancellationToken ct = default, TimeSpan? budget = null)
    {
        ct.ThrowIfCancellationRequested();
        var limit = budget ?? ObservationBudget;
        // With no budget given the full eight seconds applies; a budget of 0 or 9 s throws, and 8
        // s passes.
        if (limit <= TimeSpan.Zero || limit > ObservationBudget)
            throw new ArgumentOutOfRangeException(nameof(budget));
        var tasks = Controls.Select(uri =>
            _runner.RunAsync(
                token => RequestAsync(uri, token),
                limit,
                ct)).ToArray();
        var results = await Task.WhenAll(tasks).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        var completed = results
            .Where(x => x.Status == BoundedProbeStatus.Completed)
            .Select(x => x.Value!)
            .ToArray();
        // One successful control is enough: if one returns 204 and the other never completes, the
        // result is Success with CompletedControls 1.
        if (completed.Any(x => x.Https == HealthFinding.Success))
            return new(HealthFinding.Success, HealthFinding.Success, HealthCause.None, completed.Length);
        // Without a success, a run that did not complete leaves the evidence inconclusive, so DNS
        // is Unknown rather than Failure.
        if (completed.Length != Controls.Length)
            return new(HealthFinding.Unknown, HealthFinding.Unavailable,
                HealthCause.ProbeUnavailable, completed.Length);
        // DNS or TLS is blamed only when both controls failed the same way; one DNS failure and
        // one TLS failure fall through to HttpsRequestFailed.
        if (completed.All(x => x.Cause == HealthCause.SystemNameResolution))
            return new(HealthFinding.Failure, HealthFinding.Failure,
                HealthCause.SystemNameResolution, completed.Length);
        if (completed.All(x => x.Cause == HealthCause.TlsHandshakeFailed))
            return new(HealthFinding.Unknown, HealthFinding.Failure,
                HealthCause.TlsHandshakeFailed, completed.Length);
        return new(HealthFinding.Unknown, HealthFinding.Failure,
            HealthCause.HttpsRequestFailed, completed.Length);
    }

    private async Task<ControlEvidence> RequestAsync(Uri uri, CancellationToken ct)
    {
        using var http = _handler is null
            ? new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            })
            : new HttpClient(_handler, disposeHandler: false);
        // The client's own timeout is disabled so that only the token passed in by the runner ends
        // a slow request.
        http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        try
        {
            using var response = await http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var finalUri = response.RequestMessage?.RequestUri;
            // If the final request URI differs from the control, even a 204 counts as failure; a
            // null URI is taken as the control itself.
            var exactControl = finalUri == null || finalUri == uri;
            // Any response, even with a wrong status, shows name resolution worked, hence DNS
            // Success with HTTPS Failure.
            return response.StatusCode == HttpStatusCode.NoContent && exactControl
                ? new(HealthFinding.Success, HealthFinding.Success, HealthCause.None)
                : new(HealthFinding.Success, HealthFinding.Failure, HealthCause.HttpsRequestFailed);
        }
        catch (HttpRequestException error)
        {
            // Only send failures are classified here; other exceptions, including cancellation,
            // leave this method.
            return error.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError =>
                    new(HealthFinding.Failure, HealthFinding.Failure, HealthCause.SystemNameResolution),
                HttpRequestError.SecureConnectionError =>
                    new(HealthFinding.Unknown, HealthFinding.Failure, HealthCause.TlsHandshakeFailed),
                _ => new(HealthFinding.Unknown, HealthFinding.Failure, HealthCause.HttpsRequestFailed)
            };
        }
    }
}
