/*
 * Fetches a small JSON manifest for the newest installer, validates every field and offers it only
 * when its x.y.z version beats this build's. DownloadIntoAsync then streams that installer,
 * counting the bytes and hashing them with SHA-256. Each size limit is checked twice, once against
 * Content-Length and once against the bytes read, because the header can be absent. A bad manifest
 * and a bad download raise UpdatePreparationException with different codes; HTTP errors come from
 * EnsureSuccessStatusCode.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Howl.Core;

/// <summary>An update offer read from the update manifest.</summary>
public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public long Size { get; init; }
    public string Sha256 { get; init; } = "";
    public string? Notes { get; init; }
    public string DownloadUrl { get; init; } = "";
}

/// <summary>Reads the update manifest (<see cref="Branding.UpdateManifestUrl"/>) and streams the installer it names.</summary>
public sealed class UpdateChecker
{
    /// <summary>
    /// 256 shifted left by 20 bits is 256 MiB.
    /// </summary>
    private const long MaxInstaller = 256L << 20;
    private const int MaxManifest = 64 * 1024;
    private readonly HttpClient _http;

    public UpdateChecker() : this(new HttpClientHandler()) { }

    /// <summary>
    /// The ten-minute timeout has to cover the installer download; CheckAsync sets its own shorter
    /// deadline.
    /// </summary>
    internal UpdateChecker(HttpMessageHandler handler) => _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>This build's version, three parts.</summary>
    public static string CurrentVersion { get; } = typeof(UpdateChecker).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>An <c>x.y.z</c> version; null for anything else.</summary>
    public static Version? ParseVersion(string? value)
    {
        var parts = value?.Split('.');
        if (parts is not { Length: 3 } || parts.Any(p => p.Length is 0 or > 5 || !p.All(char.IsAsciiDigit))) return null;
        return new Version(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
    }

    /// <summary>
    /// If either side is unparsable, the candidate is not newer. Version compares numerically, so
    /// IsNewer("1.10.0", "1.9.9") is true.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
        => ParseVersion(candidate) is { } a && ParseVersion(current) is { } b && a > b;

    /// <summary>The manifest's offer when it is newer than this build, else null. A manifest that does not hold a complete offer is a <see cref="UpdateFailureCode.Manifest"/> failure.</summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Headers and body together must arrive within 15 seconds, unless ct cancels first.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await _http.GetAsync(Branding.UpdateManifestUrl, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        // This rejects an oversized manifest early; the body length is checked again after
        // reading, because Content-Length may be missing.
        if (response.Content.Headers.ContentLength > MaxManifest) throw new UpdatePreparationException(UpdateFailureCode.Manifest);
        UpdateInfo? info;
        try
        {
            var body = await response.Content.ReadAsByteArrayAsync(deadline.Token);
            if (body.Length > MaxManifest) throw new UpdatePreparationException(UpdateFailureCode.Manifest);
            info = JsonSerializer.Deserialize<UpdateInfo>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException) { throw new UpdatePreparationException(UpdateFailureCode.Manifest); }
        // The offer must be complete: an x.y.z version, a size from 1 to MaxInstaller, a SHA-256
        // of 64 hex digits and an absolute https URL. Notes is the only optional field.
        if (info is null || ParseVersion(info.Version) is null || info.Size is <= 0 or > MaxInstaller
            || info.Sha256.Length != 64 || !info.Sha256.All(char.IsAsciiHexDigit)
            || !Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
            throw new UpdatePreparationException(UpdateFailureCode.Manifest);
        return IsNewer(info.Version, CurrentVersion) ? info : null;
    }

    /// <summary>Streams the installer into <paramref name="output"/>, reporting <see cref="UpdatePreparationStage.Downloading"/>; a size or SHA-256 that differs from the offer is an <see cref="UpdateFailureCode.Integrity"/> failure.</summary>
    public async Task DownloadIntoAsync(UpdateInfo info, Stream output, CancellationToken ct, IProgress<UpdatePreparationProgress>? progress)
    {
        using var response = await _http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // A declared length that differs from the offer fails before anything is written to
        // output.
        if (response.Content.Headers.ContentLength is { } length && length != info.Size)
            throw new UpdatePreparationException(UpdateFailureCode.Integrity);
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        progress?.Report(new UpdatePreparationProgress(info.Version, UpdatePreparationStage.Downloading, 0, info.Size));
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            total += read;
            // Checked for each chunk, so a body longer than Size stops before its excess is
            // written.
            if (total > info.Size) throw new UpdatePreparationException(UpdateFailureCode.Integrity);
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            progress?.Report(new UpdatePreparationProgress(info.Version, UpdatePreparationStage.Downloading, total, info.Size));
        }
        await output.FlushAsync(ct);
        // A body that is too short still leaves the loop, so total is compared again here.
        // ToHexString gives uppercase hex, so the hash is compared ignoring case.
        if (total != info.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdatePreparationException(UpdateFailureCode.Integrity);
    }
}
