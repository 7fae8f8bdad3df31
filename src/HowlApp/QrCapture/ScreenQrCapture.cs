/*
 * Provides the real desktop for the screen QR import, in physical pixels throughout. It reads the
 * virtual-screen rectangle and the monitor list from user32, shows a borderless topmost dimmed
 * window over given bounds on which a left-button drag picks a region, waits two DWM compositions
 * so the closed window is gone from the screen, and copies the region's pixels into a WPF bitmap.
 * ScreenQrCaptureSession calls these members in its own order through IScreenQrDesktop, with this
 * object as the desktop.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace HowlApp.QrCapture;

/// <summary>The desktop a screen QR is taken from: its layout, the user's selection and the pixels.</summary>
internal interface IScreenQrDesktop
{
    ScreenQrDesktopSnapshot ReadSnapshot();
    /// <summary>The region the user selected within <paramref name="bounds"/>; null when they dismissed the selection.</summary>
    Task<PixelRect?> SelectAsync(PixelRect bounds, CancellationToken ct);
    /// <summary>Waits until the screen has been composed without the selection overlay.</summary>
    Task FlushAsync(CancellationToken ct);
    BitmapSource Capture(PixelRect region);
}

/// <summary>The real desktop: the virtual screen and its monitors, a topmost overlay on which the user drags a
/// region, and that region's pixels. <see cref="ScreenQrCaptureSession"/> decides the order and the checks.</summary>
internal sealed class ScreenQrCapture : IScreenQrCapture, IScreenQrDesktop
{
    public Task<BitmapSource?> CaptureAsync(CancellationToken ct) => ScreenQrCaptureSession.CaptureAsync(this, ct);

    public ScreenQrDesktopSnapshot ReadSnapshot() => ReadDesktopSnapshot();

    internal static ScreenQrDesktopSnapshot ReadDesktopSnapshot()
    {
        var monitors = new List<ScreenQrMonitor>();
        // Null DC and clip enumerate every monitor; each RECT turns into width and height, e.g.
        // Left 1920 and Right 3840 give width 1920. The callback returns true to keep enumerating;
        // a failed call throws with the last Win32 error.
        if (!EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr handle, IntPtr _, ref NativeRect r, IntPtr _) =>
            {
                monitors.Add(new(handle, new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top)));
                return true;
            }, IntPtr.Zero))
            throw new Win32Exception();
        // SM_XVIRTUALSCREEN, SM_YVIRTUALSCREEN, SM_CXVIRTUALSCREEN, SM_CYVIRTUALSCREEN
        return new(new(GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79)), [.. monitors]);
    }

    public async Task<PixelRect?> SelectAsync(PixelRect bounds, CancellationToken ct)
    {
        // Completes once: with the dragged region, or with null when the window closes first;
        // TrySetResult makes the later completion a no-op.
        var done = new TaskCompletionSource<PixelRect?>();
        // Hidden until the first drag movement, so a bare press draws nothing.
        var frame = new Rectangle { Stroke = Brushes.White, StrokeThickness = 1, Visibility = Visibility.Collapsed,
            Fill = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)) };
        var canvas = new Canvas { Background = new SolidColorBrush(Color.FromArgb(0x60, 0, 0, 0)), Children = { frame } };
        var overlay = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false, Cursor = Cursors.Cross, Content = canvas,
        };
        // The bounds are physical pixels: the window is placed in them, not in WPF's device-independent units.
        overlay.SourceInitialized += (_, _) => SetWindowPos(new WindowInteropHelper(overlay).Handle, IntPtr.Zero,
            bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0014); // SWP_NOZORDER | SWP_NOACTIVATE
        Point? start = null;
        // Capturing the mouse keeps move and release events coming to the canvas while the button
        // is held.
        canvas.MouseLeftButtonDown += (_, e) => { start = e.GetPosition(canvas); canvas.CaptureMouse(); };
        canvas.MouseMove += (_, e) =>
        {
            if (start is not { } from) return;
            // Rect built from two points normalizes the corners, so dragging up or left works too.
            var drawn = new Rect(from, e.GetPosition(canvas));
            Canvas.SetLeft(frame, drawn.X); Canvas.SetTop(frame, drawn.Y);
            frame.Width = drawn.Width; frame.Height = drawn.Height; frame.Visibility = Visibility.Visible;
        };
        canvas.MouseLeftButtonUp += (_, e) =>
        {
            if (start is not { } from) return;
            canvas.ReleaseMouseCapture();
            start = null;
            // PointToScreen turns device-independent canvas points into physical screen pixels, as
            // PixelRect needs. Rounding the corners, a = (100.4, 50.6) and b = (20.2, 200.5) give
            // x 20, y 51, width 100 - 20 = 80 and height 200 - 51 = 149, since Math.Round rounds
            // 200.5 to even.
            Point a = canvas.PointToScreen(from), b = canvas.PointToScreen(e.GetPosition(canvas));
            int x = (int)Math.Round(Math.Min(a.X, b.X)), y = (int)Math.Round(Math.Min(a.Y, b.Y));
            int width = (int)Math.Round(Math.Max(a.X, b.X)) - x, height = (int)Math.Round(Math.Max(a.Y, b.Y)) - y;
            if (width == 0 || height == 0) { frame.Visibility = Visibility.Collapsed; return; } // a click: select again
            done.TrySetResult(new PixelRect(x, y, width, height));
            // Closing raises Closed, whose null result is ignored because the region is already
            // set.
            overlay.Close();
        };
        // Escape and a right click dismiss the selection, which completes with null through
        // Closed.
        overlay.KeyDown += (_, e) => { if (e.Key == Key.Escape) overlay.Close(); };
        canvas.MouseRightButtonUp += (_, _) => overlay.Close();
        overlay.Closed += (_, _) => done.TrySetResult(null);
        overlay.Show();
        overlay.Activate();
        // Cancellation closes the window through the captured synchronization context, on the
        // window's own thread; the registration ends when the method returns.
        using var cancel = ct.Register(overlay.Close, useSynchronizationContext: true);
        return await done.Task;
    }

    /// <summary>Two compositor frames: the first may still hold the overlay that was just closed.</summary>
    public Task FlushAsync(CancellationToken ct) => Task.Run(() =>
    {
        // Runs on the thread pool so the UI thread is not blocked; a failing HRESULT throws, and
        // the token only prevents a start that is already cancelled.
        Marshal.ThrowExceptionForHR(DwmFlush());
        Marshal.ThrowExceptionForHR(DwmFlush());
    }, ct);

    public BitmapSource Capture(PixelRect region)
    {
        using var bitmap = new System.Drawing.Bitmap(region.Width, region.Height);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(region.X, region.Y, 0, 0, bitmap.Size);
        // The GDI bitmap handle belongs to the caller and is freed in finally once the WPF bitmap
        // has been created from it.
        var handle = bitmap.GetHbitmap();
        try { return Imaging.CreateBitmapSourceFromHBitmap(handle, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()); }
        finally { DeleteObject(handle); }
    }

    /// <summary>
    /// Sequential layout matches the native RECT field order Left, Top, Right, Bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr dc, ref NativeRect bounds, IntPtr data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnumProc callback, IntPtr data);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("dwmapi.dll")] private static extern int DwmFlush();
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
}
