/*
 * Captures a user-chosen desktop region as a frozen bitmap, or returns null when the selection
 * yields nothing. A snapshot of desktop bounds and monitors is taken first, then compared again
 * after flushing and after capturing; any layout change raises QrImportException. Cancellation is
 * checked between every awaited or blocking step.
 */
using System.Runtime;
using System.Windows.Media.Imaging;

namespace HowlApp.QrCapture;

internal sealed record ScreenQrDesktopSnapshot(PixelRect Bounds, ScreenQrMonitor[] Monitors)
{
    /// <summary>
    /// Both monitor lists are sorted by handle, so the same monitors in a different order still
    /// compare equal.
    /// </summary>
    internal bool SameLayout(ScreenQrDesktopSnapshot other) =>
        Bounds == other.Bounds &&
        Monitors.OrderBy(m => m.Handle.ToInt64()).SequenceEqual(
            other.Monitors.OrderBy(m => m.Handle.ToInt64()));
}

internal static class ScreenQrCaptureSession
{
    internal static async Task<BitmapSource?> CaptureAsync(
        IScreenQrDesktop desktop,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var before = desktop.ReadSnapshot();
        var selected = await desktop.SelectAsync(before.Bounds, ct);
        ct.ThrowIfCancellationRequested();
        if (selected is null)
            return null;
        await desktop.FlushAsync(ct);
        ct.ThrowIfCancellationRequested();
        if (!before.SameLayout(desktop.ReadSnapshot()))
            throw new QrImportException("qr_screen_unavailable");
        selected.Value.Validate(before.Bounds);
        var image = desktop.Capture(selected.Value);
        // Freezing makes the WPF bitmap immutable, so it can be used from other threads.
        image.Freeze();
        ct.ThrowIfCancellationRequested();
        if (!before.SameLayout(desktop.ReadSnapshot()))
            throw new QrImportException("qr_screen_unavailable");
        ct.ThrowIfCancellationRequested();
        return image;
    }
}
