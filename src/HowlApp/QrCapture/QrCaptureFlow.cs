using System.Windows.Media.Imaging;

namespace HowlApp.QrCapture;

/// <summary>What the import confirmation shows of a decoded QR: its kind and host, never its path, query or token.</summary>
internal sealed record QrPreview(string Kind, string Host)
{
    /// <summary>
    /// Text that is not an absolute URI shows as kind "text" with an empty host. Uri.Host holds no
    /// path, query or user info.
    /// </summary>
    internal static QrPreview Of(string text) =>
        Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) ? new(uri.Scheme, uri.Host) : new("text", "");
}

/// <summary>Where a screen QR image comes from; null when the user dismissed the capture.</summary>
internal interface IScreenQrCapture
{
    Task<BitmapSource?> CaptureAsync(CancellationToken ct);
}

/// <summary>One screen QR import at a time: capture → decode → confirm → apply.</summary>
internal sealed class QrCaptureFlow
{
    public bool Running { get; private set; }

    /// <summary>False when the capture was already running, dismissed, declined or cancelled through <paramref name="ct"/>;
    /// any other failure passes through. <see cref="Running"/> is cleared in every case.</summary>
    public async Task<bool> RunAsync(IScreenQrCapture source, Func<BitmapSource, Task<string>> decode,
        Func<QrPreview, CancellationToken, Task<bool>> confirm, Func<string, CancellationToken, Task> apply,
        CancellationToken ct = default)
    {
        // A second call while one is pending returns false without touching the source.
        if (Running) return false;
        Running = true;
        try
        {
            var image = await source.CaptureAsync(ct);
            if (image is null || ct.IsCancellationRequested) return false;
            var text = await decode(image);
            // The token is checked again after confirm because the dialog can return after
            // cancellation, and a late yes must not apply.
            if (ct.IsCancellationRequested || !await confirm(QrPreview.Of(text), ct) || ct.IsCancellationRequested)
                return false;
            await apply(text, ct);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        finally { Running = false; }
    }
}
