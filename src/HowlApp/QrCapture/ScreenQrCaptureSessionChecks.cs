/*
 * Runs scripted checks of the screen QR capture session and QrCaptureFlow and returns a map from
 * check name to pass flag. The fake Desktop serves a snapshot it can swap, counts pixel reads,
 * throws configured failures and runs hooks at selection, flush and capture, so each check can
 * change the desktop at one chosen step. Source routes every flow capture through the real
 * ScreenQrCaptureSession over that fake. Most checks build a fresh Desktop and QrCaptureFlow; the
 * retry checks reuse both, and the last check reads the real desktop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Howl.Core;

namespace HowlApp.QrCapture;

/// <summary>
/// Checks of the screen QR capture session against a scripted desktop. The
/// cancellation checks pass their CancellationToken through QrCaptureFlow,
/// and capture, snapshot and flush failures propagate out of that same flow.
/// </summary>
internal static class ScreenQrCaptureSessionChecks
{
    /// <summary>
    /// Each hook runs before the matching failure is thrown, so a check can swap the layout or
    /// cancel at that step even when the step then fails.
    /// </summary>
    private sealed class Desktop : IScreenQrDesktop
    {
        private BitmapSource capture;
        internal ScreenQrDesktopSnapshot Current;
        internal Action? OnSelect, OnFlush, OnCapture;
        internal Exception? CaptureFailure, SnapshotFailure, FlushFailure;
        /// <summary>
        /// Counts Capture calls, including calls that then throw, because the increment comes
        /// before the failure check.
        /// </summary>
        internal int Captures;

        public Desktop(ScreenQrDesktopSnapshot initial, BitmapSource frame)
        {
            capture = frame;
            Current = initial;
            // The default selection lies inside the left monitor, whose bounds start at 0,0 and
            // span 1000 in each direction.
            Selection = new PixelRect(20, 20, 360, 360);
        }

        /// <summary>
        /// Null stands for a dismissed selection and is returned by SelectAsync as is.
        /// </summary>
        internal PixelRect? Selection;

        public ScreenQrDesktopSnapshot ReadSnapshot()
        {
            if (SnapshotFailure is not null) throw SnapshotFailure;
            return Current;
        }

        public Task<PixelRect?> SelectAsync(PixelRect bounds, CancellationToken ct)
        {
            // The fake ignores its token, so any cancellation a check observes must come from the
            // caller's own token checks.
            OnSelect?.Invoke();
            return Task.FromResult(Selection);
        }

        public Task FlushAsync(CancellationToken ct)
        {
            OnFlush?.Invoke();
            if (FlushFailure is not null) throw FlushFailure;
            return Task.CompletedTask;
        }

        public BitmapSource Capture(PixelRect region)
        {
            Captures++;
            OnCapture?.Invoke();
            if (CaptureFailure is not null) throw CaptureFailure;
            return capture;
        }
    }

    /// <summary>
    /// Adapts Desktop to the interface QrCaptureFlow consumes, delegating each capture to the real
    /// session.
    /// </summary>
    private sealed class Source : IScreenQrCapture
    {
        private Desktop desktop;
        public Source(Desktop desktop) => this.desktop = desktop;
        public Task<BitmapSource> CaptureAsync(CancellationToken ct) =>
            ScreenQrCaptureSession.CaptureAsync(desktop, ct);
    }

    internal static async Task<Dictionary<string, bool>> RunAsync()
    {
        var results = new Dictionary<string, bool>();
        // A 3000 by 1000 envelope holding three 1000-wide monitors side by side at x = 0, 1000 and
        // 2000.
        var bounds = new PixelRect(0, 0, 3000, 1000);
        var left = new ScreenQrMonitor(new(1), new(0, 0, 1000, 1000));
        var middle = new ScreenQrMonitor(new(2), new(1000, 0, 1000, 1000));
        var right = new ScreenQrMonitor(new(3), new(2000, 0, 1000, 1000));
        // Each case differs from this baseline in exactly one way: a monitor removed, a new
        // handle, width 1000 to 800, x 1000 to 1100, or envelope width 3000 to 3001.
        var snapshot = new ScreenQrDesktopSnapshot(bounds, [left, middle, right]);
        (string Name, ScreenQrDesktopSnapshot Layout)[] cases =
        [
            ("RemovedMiddleMonitor", new(bounds, [left, right])),
            ("ReplacedMonitor", new(bounds, [left, middle with { Handle = new(4) }, right])),
            ("ResizedMiddleMonitor",
                new(bounds, [left, middle with { Bounds = new(1000, 0, 800, 1000) }, right])),
            ("MovedMiddleMonitor",
                new(bounds, [left, middle with { Bounds = new(1100, 0, 1000, 1000) }, right])),
            ("ChangedEnvelope", new(new(0, 0, 3001, 1000), [left, middle, right])),
        ];
        // The frame is a QR image of a JSON config and serves as the pixels every successful
        // Capture returns.
        var frame = QrImportChecks.Image(
            "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}",
            transparent: false, inverted: false);
        foreach (var (name, layout) in cases)
        {
            var desktop = new Desktop(snapshot, frame);
            // The layout changes once the user selects, so the session must reject before reading
            // pixels, giving Captures == 0.
            desktop.OnSelect = () => desktop.Current = layout;
            var rejected = false;
            try { await ScreenQrCaptureSession.CaptureAsync(desktop, default); }
            catch (QrImportException exception)
            {
                // A rejection counts only when its message equals the localized unavailable text,
                // not for any QrImportException.
                rejected = exception.Message == Loc.T("qr_screen_unavailable");
            }
            results[name + "BeforeCaptureRejected"] =
                rejected && desktop.Captures == 0;

            desktop = new Desktop(snapshot, frame);
            // Here the layout changes while pixels are read, so one capture happens yet the result
            // must still be rejected before decoding.
            desktop.OnCapture = () => desktop.Current = layout;
            var flow = new QrCaptureFlow();
            var decoded = 0;
            var confirmed = 0;
            var applied = 0;
            rejected = false;
            try
            {
                await flow.RunAsync(new Source(desktop), _ =>
                {
                    decoded++;
                    return Task.FromResult(
                        "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],"
                        + "\"route\":{\"final\":\"direct\"}}");
                }, (_, _) =>
                {
                    confirmed++;
                    return Task.FromResult(true);
                }, async (_, _) =>
                {
                    applied++;
                    await Task.CompletedTask;
                });
            }
            catch (QrImportException exception)
            {
                rejected = exception.Message == Loc.T("qr_screen_unavailable");
            }
            // Running false shows the flow released its capture gate despite the exception.
            results[name + "DuringCaptureCannotImport"] = rejected
                && desktop.Captures == 1 && decoded == 0 && confirmed == 0
                && applied == 0 && flow.Running == false;
        }

        var stable = new Desktop(snapshot, frame);
        // The same three monitors in another order must not count as a layout change.
        stable.OnSelect = () => stable.Current = new(bounds, [right, left, middle]);
        var captured = await ScreenQrCaptureSession.CaptureAsync(stable, default);
        // The capture must come back frozen and read pixels exactly once.
        results["MonitorEnumerationOrderDoesNotCancelSelection"] =
            captured is { IsFrozen: true }
            && stable.Captures == 1;
        foreach (var stage in new[]
                 { "BeforeSelection", "AfterSelection", "AfterFlush", "DuringPixels" })
        {
            var imported = 0;
            using var cancellation = new CancellationTokenSource();
            var changing = new Desktop(snapshot, frame);
            // Cancelled before the run starts, so no session step should reach Capture.
            if (stage == "BeforeSelection") cancellation.Cancel();
            if (stage == "AfterSelection") changing.OnSelect = cancellation.Cancel;
            if (stage == "AfterFlush") changing.OnFlush = cancellation.Cancel;
            if (stage == "DuringPixels") changing.OnCapture = cancellation.Cancel;
            var flow = new QrCaptureFlow();
            // The decoder and preview throw, so a cancelled run that reached them would fault
            // instead of returning false.
            var completed = await flow.RunAsync(new Source(changing), _ =>
                throw new Exception("Cancelled capture reached decoder"),
                (_, _) => throw new Exception(
                    "Cancelled capture reached preview"),
                (_, _) => { imported++; return Task.CompletedTask; },
                cancellation.Token);
            // Only DuringPixels cancels inside Capture, so it alone expects one pixel read.
            results[stage + "CancellationCannotImport"] = !completed
                && imported == 0 && !flow.Running
                && changing.Captures == (stage == "DuringPixels" ? 1 : 0);
        }

        // One native and one managed failure; each must propagate unchanged and release the gate.
        foreach (var failure in new Exception[]
        {
            new Win32Exception(5), new InvalidOperationException("fictional-private-path"),
        })
        {
            var capture = new Desktop(snapshot, frame) { CaptureFailure = failure };
            var flow = new QrCaptureFlow();
            var propagated = false;
            try
            {
                await flow.RunAsync(new Source(capture),
                    _ => throw new Exception("Failed capture decoded"),
                    (_, _) => throw new Exception("Failed capture previewed"),
                    (_, _) => throw new Exception("Failed capture imported"));
            }
            catch (Exception exception) when (exception == failure) { propagated = true; }
            results[failure.GetType().Name + "ReleasesCaptureGate"] = propagated
                && !flow.Running;
            // The same desktop and flow are reused after clearing the failure, proving a failed
            // run leaves the flow able to run again; the pass flag is RunAsync's own result.
            capture.CaptureFailure = null;
            results[failure.GetType().Name + "AllowsExplicitRetry"] =
                await flow.RunAsync(new Source(capture),
                    _ => Task.FromResult(
                        "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],"
                        + "\"route\":{\"final\":\"direct\"}}"),
                    (_, _) => Task.FromResult(true), (_, _) => Task.CompletedTask);
        }

        var dismissed = new Desktop(snapshot, frame) { Selection = null };
        // A dismissed selection must yield null without any pixel read.
        results["DismissedSelectionNeverReadsPixels"] =
            await ScreenQrCaptureSession.CaptureAsync(dismissed, default) is null
            && dismissed.Captures == 0;

        foreach (var stage in new[] { "Snapshot", "Flush" })
        {
            var failure = new Win32Exception(5);
            var desktop = new Desktop(snapshot, frame);
            // A snapshot failure throws from ReadSnapshot; a flush failure throws after the
            // OnFlush hook.
            if (stage == "Snapshot") desktop.SnapshotFailure = failure;
            else desktop.FlushFailure = failure;
            var flow = new QrCaptureFlow();
            var rejected = false;
            try
            {
                await flow.RunAsync(new Source(desktop),
                    _ => throw new Exception("Unavailable desktop decoded"),
                    (_, _) => throw new Exception(
                        "Unavailable desktop previewed"),
                    (_, _) => throw new Exception(
                        "Unavailable desktop imported"));
            }
            catch (Exception exception) when (exception == failure)
            {
                rejected = true;
            }
            // Either failure must surface before any pixel read, decode or import, and leave the
            // gate released.
            results[stage + "FailureDoesNotReadPixelsOrImport"] = rejected
                && desktop.Captures == 0 && !flow.Running;
        }

        // Reads the real desktop, so this result depends on the machine running the checks having
        // at least one monitor.
        var monitors = ScreenQrCapture.ReadDesktopSnapshot();
        results["NativeMonitorEnumerationReturnsPhysicalGeometry"] =
            monitors.Monitors.Length > 0
            && Array.TrueForAll(monitors.Monitors, m => m.Bounds.Width > 0 && m.Bounds.Height > 0)
            && monitors.Bounds.Width > 0 && monitors.Bounds.Height > 0;
        return results;
    }
}
