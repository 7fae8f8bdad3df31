/*
 * Adds QR-code profile import to the view model from an image file, the clipboard or a screen
 * capture, plus a scripted self-check and the site and program routing-mode properties. The import
 * paths share the `_importBusy` gate, which blocks profile changes while a decode or import is
 * running. Screen import also publishes a cancellation source in `_screenQrCancellation` and takes
 * a profile-import context before any await, so later controller writes can be checked against the
 * state at start. All paths report progress through `SetImportStatus` with localized keys.
 * `QrImportException` messages are shown as-is, while any other exception is replaced by a generic
 * localized message.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Collections.Generic;
using Howl.Core;
using HowlApp.QrCapture;

namespace HowlApp;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Runs a fixed script against the live catalog and settings file and returns named checks,
    /// each true when the expected outcome was seen. Checks build on one another: later steps rely
    /// on the profiles added and the selection left by earlier steps.
    /// </summary>
    internal async Task<Dictionary<string, bool>> CheckQrEntryAsync()
    {
        // The script adds profiles, changes the selection and shows a window, so it is refused
        // outside the isolated preview mode.
        if (!ScreenshotMode) throw new InvalidOperationException("Requires isolated preview mode");
        var original = _controller.Catalog.Add(new ClientProfile
        {
            Name = "Existing",
            Config = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}",
            AppliedConfig = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}"
        });
        // The raw settings text is kept so each rejection check can require the file to be
        // unchanged character for character.
        var before = File.ReadAllText(Path.Combine(HowlPaths.UserDataDir, "settings.json"));
        await ImportQrAsync(() => throw new QrImportException("qr_multiple"));
        var checks = new Dictionary<string, bool> {
            ["AmbiguousQrDoesNotChangeProfile"] =
                _controller.Catalog.Selected?.Id == original.Id && ImportStatus == Loc.T("qr_multiple") && _importFailed && !_importBusy
        };
        // A Wi-Fi payload decodes fine but is not a profile, so the import must fail after
        // decoding without touching the catalog.
        await ImportQrAsync(() => Task.FromResult("WIFI:T:WPA;S:Example;P:fictional;;"));
        checks["NonProfileQrDoesNotChangeCatalogOrReserve"] =
            _controller.Catalog.Items.Count == 1 &&
            _controller.Catalog.Selected?.AppliedConfig == "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}" &&
            _importFailed;
        checks["RejectedQrDoesNotWriteSettings"] =
            File.ReadAllText(Path.Combine(HowlPaths.UserDataDir, "settings.json")) == before;
        // The decode task is left pending so the gate can be observed while the first import is
        // still in flight.
        var ready = new TaskCompletionSource<string>();
        var pending = ImportQrAsync(() => ready.Task);
        checks["DecodeBlocksConcurrentProfileChange"] = _importBusy && !CanChangeProfiles;
        var calls = 0;
        // While `_importBusy` is set, `ImportQrAsync` returns at its first check, so this decoder
        // never runs and `calls` stays 0.
        await ImportQrAsync(() => { calls++; return Task.FromResult("ignored"); });
        checks["DuplicateImportDoesNotStartDecode"] = calls == 0;
        // Completing the pending decode with a non-profile payload lets the first import fail and
        // reach its finally block, which reopens the gate.
        ready.SetResult("WIFI:T:WPA;S:Example;P:fictional;;");
        await pending;
        checks["ImportGateReleasedAfterFailure"] = !_importBusy && CanChangeProfiles;
        var textReads = 0;
        var imageReads = 0;
        const string wifi = "WIFI:T:WPA;S:Example;P:fictional;;";
        // The three delegates stand in for the clipboard: whether an image is present, reading the
        // image, and reading text. With an image present, the text reader must not be called.
        await PasteImportAsync(
            () => true,
            () => { imageReads++; return SnapshotQrImage(QrImportChecks.Image(wifi)); },
            () => { textReads++; return "howl://import-remote-profile?url=https%3A%2F%2Fprofiles.example%2Fsub.html%3Ft%3Dfictional-qr-import-token%26format%3Dsingbox%23Howl"; });
        checks["ClipboardImageTakesPriorityOverText"] =
            imageReads == 1 && textReads == 0 && ImportStatus == Loc.T("import_other_fail") && _importFailed;
        // When no image is reported, the image reader would throw if called, so a success here
        // shows that only the text path ran.
        await PasteImportAsync(() => false, () => throw new InvalidOperationException(), () => { textReads++; return wifi; });
        checks["ClipboardTextStillSupported"] =
            textReads == 1 && ImportStatus == Loc.T("import_other_fail");
        // An image is reported but none can be read, which must end in the empty-clipboard status
        // rather than an attempt to read text.
        await PasteImportAsync(() => true, () => null, () => throw new InvalidOperationException());
        checks["MissingClipboardImageReported"] =
            ImportStatus == Loc.T("qr_clipboard_empty") && _importFailed && !_importBusy;
        // A throwing presence probe models a clipboard held by another process, and it must be
        // reported without reading any payload.
        await PasteImportAsync(() => throw new InvalidOperationException(), () => null, () => "");
        checks["ClipboardBusyReportedWithoutPayload"] =
            ImportStatus == Loc.T("qr_clipboard_unavailable") && _importFailed;
        await PasteImportAsync(() => false, () => null, () => "");
        checks["EmptyClipboardHandled"] = ImportStatus == Loc.T("add_server_clipboard_empty") && _importFailed;
        checks["ClipboardFailuresPreserveExistingProfile"] =
            _controller.Catalog.Selected?.Id == original.Id &&
            File.ReadAllText(Path.Combine(HowlPaths.UserDataDir, "settings.json")) == before;
        int confirmations = 0;
        await ImportScreenQrAsync(new TestScreenSource(_ => Task.FromResult(QrImportChecks.Image("https://example.test/private?access=secret"))),
            (preview, _) => {
                confirmations++;
                checks["ScreenPreviewDoesNotExposeUrlSecret"] =
                    preview.Host == "example.test" && !preview.ToString().Contains("secret");
                return Task.FromResult(false);
            });
        checks["DeclinedScreenQrDoesNotFetchOrChangeProfile"] =
            confirmations == 1 && _controller.Catalog.Items.Count == 1 &&
            File.ReadAllText(Path.Combine(HowlPaths.UserDataDir, "settings.json")) == before;
        // The capture is held open so the gate and cancel button can be inspected while a screen
        // import is running.
        var delayedCapture = new TaskCompletionSource<BitmapSource>();
        var delayedScreen = ImportScreenQrAsync(
            new TestScreenSource(_ => delayedCapture.Task),
            (_, __) => { confirmations++; return Task.FromResult(true); });
        checks["ScreenCaptureSharesImportAndProfileGate"] =
            _importBusy && !CanChangeProfiles && ScreenQrCancelVisibility == Visibility.Visible;
        // The check expects the tab switch to cancel the screen import before the released capture
        // reaches confirmation.
        SwitchTab(HowlTab.Home);
        delayedCapture.SetResult(QrImportChecks.Image(
            "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}"));
        await delayedScreen;
        checks["NavigationCancelsScreenImportBeforePreview"] =
            confirmations == 1 && !_importBusy && ScreenQrCancelVisibility == Visibility.Collapsed;
        checks["CancelledScreenImportPreservesProfileAndReserve"] =
            _controller.Catalog.Selected?.Id == original.Id &&
            File.ReadAllText(Path.Combine(HowlPaths.UserDataDir, "settings.json")) == before;
        // The confirmation callback cancels the import itself and then returns true, so the check
        // covers a cancellation that arrives together with approval.
        await ImportScreenQrAsync(
            new TestScreenSource(_ => Task.FromResult(QrImportChecks.Image(
                "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}"))),
            (_, __) => { CancelScreenQrImport(); return Task.FromResult(true); });
        checks["CancelledPreviewDoesNotAddProfile"] =
            _controller.Catalog.Items.Count == 1 &&
            File.ReadAllText(Path.Combine(HowlPaths.UserDataDir, "settings.json")) == before;
        // Two unrelated exception types, one with a path-like message. Both must produce the same
        // generic status, so neither exception's text can reach the UI.
        Exception[] failures = { new System.ComponentModel.Win32Exception(5),
                                 new InvalidOperationException("fictional-private-path") };
        foreach (var failure in failures)
        {
            // The source throws from inside its delegate, and confirmation throws if it is ever
            // reached, so a failed capture cannot get as far as the preview.
            await ImportScreenQrAsync(new TestScreenSource(_ => throw failure),
                (_, __) => throw new System.Exception("Failed capture reached preview"));
            checks[failure.GetType().Name + "ScreenErrorIsSanitizedAndRetryable"] =
                ImportStatus == Loc.T("qr_screen_unavailable") && _importFailed && !_importBusy && CanChangeProfiles;
            checks[failure.GetType().Name + "ScreenErrorPreservesCatalogAndReserve"] =
                _controller.Catalog.Selected?.Id == original.Id &&
                _controller.Catalog.Selected?.AppliedConfig == "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}" &&
                File.ReadAllText(Path.Combine(HowlPaths.UserDataDir, "settings.json")) == before;
        }

        // A 64×64 Gray8 image with one byte per pixel, so the stride is 64 bytes. Every pixel is
        // zero, so it contains no QR code.
        var black = BitmapSource.Create(64, 64, 96, 96, System.Windows.Media.PixelFormats.Gray8,
            null, new byte[64 * 64], 64);
        // Freezing lets the bitmap be read on the worker thread that `Task.Run` uses in the decode
        // step.
        black.Freeze();
        await ImportScreenQrAsync(new TestScreenSource(_ => Task.FromResult(black)),
            (_, __) => throw new System.Exception("Black capture reached preview"));
        checks["BlackScreenDoesNotReportSuccessfulQrImport"] =
        ImportStatus == Loc.T("qr_not_found") && _importFailed && !_importBusy && CanChangeProfiles;
        checks["BlackScreenPreservesCatalogAndReserve"] =
            _controller.Catalog.Selected?.Id == original.Id &&
            File.ReadAllText(Path.Combine(HowlPaths.UserDataDir, "settings.json")) == before;

        // The token is cancelled before either controller call, so both calls must throw before
        // writing anything.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        var cancellations = 0;
        try { await _controller.AddImportedProfileAsync(
            new ImportOutcome(ImportKind.EditableProfile, null, "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}", "test"),
            cancelled.Token); }
        catch (OperationCanceledException) { cancellations++; }
        try { await _controller.AdoptTokenAsync("fictional-qr-import-token", cancelled.Token); }
        catch (OperationCanceledException) { cancellations++; }
        checks["PreCancelledControllerImportCannotWrite"] = cancellations == 2 &&
            File.ReadAllText(Path.Combine(HowlPaths.UserDataDir, "settings.json")) == before;

        // This profile's config text ends with a space, which lets the later `AppliedConfig` check
        // tell it apart from the first profile.
        var b = _controller.Catalog.Add(new ClientProfile
        {
            Name = "B",
            Config = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}} ",
            AppliedConfig = "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}} "
        });
        _controller.Catalog.Select(original.Id);
        var parsing = new TaskCompletionSource();
        var remoteResult = new TaskCompletionSource<ImportOutcome?>();
        // The parse delegate records its token and signals that parsing has started, then holds
        // the import open after confirmation.
        CancellationToken importToken = default;
        var delayedImport = ImportScreenQrAsync(
            new TestScreenSource(_ => Task.FromResult(QrImportChecks.Image("https://example.test/sub"))),
            (_, __) => Task.FromResult(true),
            (_, ct) => { importToken = ct; parsing.SetResult(); return remoteResult.Task; });
        await parsing.Task;
        // A deep link applied mid-import selects B. The check then expects the screen import's
        // token to be cancelled and the late result to be discarded.
        await ApplyDeepLinkCoreAsync("howl://import-remote-profile?url=https%3A%2F%2Fprofiles.example%2Fsub.html%3Ft%3Dfictional-qr-import-token%26format%3Dsingbox%23Howl",
            _ => { _controller.Catalog.Select(b.Id); return Task.CompletedTask; });
        remoteResult.SetResult(null);
        await delayedImport;
        checks["DeepLinkCancelsAlreadyConfirmedScreenImport"] =
            importToken.IsCancellationRequested && ImportStatus == Loc.T("qr_cancelled");
        checks["LateScreenImportPreservesNewProfileAndReserve"] =
            _controller.Catalog.Selected?.Id == b.Id &&
            _controller.Catalog.Selected.AppliedConfig == "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}} " &&
            _controller.Catalog.Items.Count == 2;
        // A real but invisible window, kept out of the taskbar, is needed so that minimizing can
        // be driven. The yield at Loaded priority lets the window finish loading first.
        var window = new MainWindow(this) { Opacity = 0, ShowInTaskbar = false };
        window.Show();
        await Dispatcher.Yield(DispatcherPriority.Loaded);
        var minimizedSource = new TaskCompletionSource<BitmapSource>();
        var minimizedScreen = ImportScreenQrAsync(new TestScreenSource(_ => minimizedSource.Task),
            (_, __) => { confirmations++; return Task.FromResult(false); });
        // Minimizing while the capture is still pending must cancel it before the preview, so
        // `confirmations` stays at its earlier value of 1.
        window.WindowState = WindowState.Minimized;
        minimizedSource.SetResult(QrImportChecks.Image(
            "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}"));
        await minimizedScreen;
        checks["MinimizingCancelsCaptureBeforePreview"] = confirmations == 1;
        window.WindowState = WindowState.Normal;
        var delayedMinParse = new TaskCompletionSource();
        var minResult = new TaskCompletionSource<ImportOutcome?>();
        CancellationToken minimizedImportToken = default;
        var minimizedImport = ImportScreenQrAsync(
            new TestScreenSource(_ => Task.FromResult(QrImportChecks.Image(
                "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}"))),
            (_, __) => Task.FromResult(true),
            (_, ct) =>
            {
                minimizedImportToken = ct;
                delayedMinParse.SetResult();
                return minResult.Task;
            });
        await delayedMinParse.Task;
        // This time the window is minimized after confirmation, while parsing is still pending.
        window.WindowState = WindowState.Minimized;
        minResult.SetResult(null);
        await minimizedImport;
        checks["MinimizingCancelsAlreadyConfirmedImport"] =
            minimizedImportToken.IsCancellationRequested && ImportStatus == Loc.T("qr_cancelled");
        window.Close();

        // The selection goes to the first profile and back to B, so it ends on the same id. Both
        // writes are still expected to be rejected with the captured context, so the check expects
        // staleness to be detected even when the id matches again.
        var staleContext = _controller.CaptureProfileImportContext();
        _controller.Catalog.Select(original.Id);
        _controller.Catalog.Select(b.Id);
        int staleRejections = 0;
        try { await _controller.AddImportedProfileAsync(
            new ImportOutcome(ImportKind.EditableProfile, null, "{\"outbounds\":[{\"type\":\"direct\",\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}", "test"),
            expected: staleContext); }
        catch (SubscriptionChangedException) { staleRejections++; }
        try { await _controller.AdoptTokenAsync("fictional-qr-import-token", expected: staleContext); }
        catch (SubscriptionChangedException) { staleRejections++; }
        checks["ControllerRejectsStaleImportInsideProfileGate"] =
            staleRejections == 2 && _controller.Catalog.Items.Count == 2 &&
            _controller.Catalog.Selected?.Id == b.Id;
        return checks;
    }

    /// <summary>
    /// Visible only while a screen import has a live source that has not been cancelled. A null or
    /// cancelled source gives Collapsed.
    /// </summary>
    public Visibility ScreenQrCancelVisibility => _screenQrCancellation is { IsCancellationRequested: false }
        ? Visibility.Visible : Visibility.Collapsed;

    internal void CancelScreenQrImport()
    {
        _screenQrCancellation?.Cancel();
        // The visibility depends on the source's cancellation flag, which raises no change
        // notification, so it is raised here by hand.
        Notify(nameof(ScreenQrCancelVisibility));
    }

    /// <summary>
    /// Optional arguments default to the real screen capture, the confirmation dialog and the
    /// standard parser. A null `parse` is passed on to `ImportTextCoreAsync` as-is. `_screenQrFlow`
    /// drives the steps in order: capture, decode on a worker thread, confirm, then import the
    /// text.
    /// </summary>
    private async Task ImportScreenQrAsync(IScreenQrCapture? source = null,
        Func<QrPreview, CancellationToken, Task<bool>>? confirm = null,
        Func<string, CancellationToken, Task<ImportOutcome>>? parse = null)
    {
        // Checks `CanChangeProfiles` rather than only `_importBusy`, so screen import is also
        // refused whenever profile changes are blocked.
        if (!CanChangeProfiles) return;
        // The finally block clears the field before the source is disposed at the end of the
        // method, so a later `CancelScreenQrImport` finds null instead of a disposed source.
        using var cancellation = new CancellationTokenSource();
        _screenQrCancellation = cancellation;
        _importBusy = true;
        // The context is taken before the first await, so a selection change during capture or
        // confirmation makes the eventual write stale.
        var context = _controller.CaptureProfileImportContext();
        NotifyAll();
        Notify(nameof(ScreenQrCancelVisibility));
        SetImportStatus(Loc.T("qr_screen_select"), false);
        try
        {
            // A false result from the flow means it stopped without an import, which is reported
            // as a cancellation rather than an error.
            if (!await _screenQrFlow.RunAsync(source ?? new ScreenQrCapture(), image =>
            {
                SetImportStatus(Loc.T("qr_reading"), false);
                return Task.Run(() => QrImageReader.ReadBitmap(image));
            }, confirm ?? QrImportConfirmation.ShowAsync, async (text, ct) =>
            {
                // This stops before any write when cancellation arrived during the confirmation
                // step.
                ct.ThrowIfCancellationRequested();
                await ImportTextCoreAsync(text, ct, parse, context);
            }, cancellation.Token))
                SetImportStatus(Loc.T("qr_cancelled"), false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is shown with the failure flag false, so it is not treated as an error.
            SetImportStatus(Loc.T("qr_cancelled"), false);
        }
        catch (QrImportException ex) { SetImportStatus(ex.Message, true); }
        catch { SetImportStatus(Loc.T("qr_screen_unavailable"), true); }
        finally { _screenQrCancellation = null; _importBusy = false; NotifyAll(); Notify(nameof(ScreenQrCancelVisibility)); }
    }

    private async Task ImportQrFileAsync()
    {
        // The gate is checked before the dialog opens, so no file is chosen while another import
        // is running.
        if (_importBusy) return;
        var dialog = new OpenFileDialog
        {
            Filter = "QR images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog() != true) return;
        var path = dialog.FileName;
        // The file is read and decoded on a worker thread, and the decoded text then goes through
        // the shared gated import path.
        await ImportQrAsync(() => Task.Run(() => QrImageReader.ReadFile(path)));
    }

    private static BitmapSource? ClipboardQrImage()
    {
        // `GetImage` gives null when the clipboard holds no image, and that null is passed on so
        // callers can report an empty clipboard.
        var image = Clipboard.GetImage();
        if (image is null) return null;
        return SnapshotQrImage(image);
    }

    internal static BitmapSource SnapshotQrImage(BitmapSource image)
    {
        // Dimensions are checked before cloning, so an image that fails `CheckDimensions` is never
        // copied.
        QrImageReader.CheckDimensions(image.PixelWidth, image.PixelHeight);
        // A frozen copy of the current value can be handed to a worker thread and does not change
        // if the source bitmap changes.
        var snapshot = image.CloneCurrentValue();
        snapshot.Freeze();
        return snapshot;
    }

    /// <summary>
    /// Unlike screen import, this path takes no import context and offers no cancellation. Any
    /// decode or import failure other than `QrImportException` becomes the invalid-image status.
    /// </summary>
    private async Task ImportQrAsync(Func<Task<string>> decode)
    {
        if (_importBusy) return;
        _importBusy = true; NotifyAll();
        SetImportStatus(Loc.T("qr_reading"), false);
        try
        {
            var text = await decode();
            await ImportTextCoreAsync(text);
        }
        catch (QrImportException ex) { SetImportStatus(ex.Message, true); }
        catch { SetImportStatus(Loc.T("qr_image_invalid"), true); }
        finally { _importBusy = false; NotifyAll(); }
    }

    public int SiteModeIndex
    {
        // An unsaved draft takes priority. Otherwise 1 means only selected domains and 0 means the
        // opposite.
        get => _siteModeDraft ?? (_controller.Settings.OnlySelectedDomains ? 1 : 0);
        set
        {
            // Values other than 0 or 1 and unchanged values are ignored. A change is only stored
            // as a draft here and is not saved to settings.
            if (value is < 0 or > 1 || value == SiteModeIndex) return;
            _siteModeDraft = value;
            NotifyRoutingModes();
        }
    }

    /// <summary>
    /// Program routing is offered while the service is in use or has been used before.
    /// </summary>
    public bool ProgramRoutingAvailable => _controller.ViaService || _controller.Settings.ServiceWasUsed;

    /// <summary>
    /// Unlike site mode, a change is written to settings and saved at once.
    /// </summary>
    public int ProgramModeIndex
    {
        get => _controller.Settings.OnlySelectedPrograms ? 1 : 0;
        set
        {
            if (value is < 0 or > 1 || value == ProgramModeIndex) return;
            if (value == 1 && !ProgramRoutingAvailable)
            {
                ShowToast(Loc.T("routing_service_required"), true);
                // Raising the notification without changing the value makes a bound control snap
                // back to the current mode.
                Notify(nameof(ProgramModeIndex));
                return;
            }
            var previous = _controller.Settings.OnlySelectedPrograms;
            try
            {
                _controller.Settings.OnlySelectedPrograms = value == 1;
                _controller.Settings.Save();
            }
            catch (Exception ex)
            {
                // The previous value is restored so that in-memory settings still match the saved
                // file after a failed save.
                _controller.Settings.OnlySelectedPrograms = previous;
                ShowToast(FriendlyError.Describe(ex), true);
                NotifyRoutingModes();
                return;
            }
            NotifyRoutingModes(); Notify(nameof(ProgramSummary));
            // Program changes are not applied in screenshot mode.
            if (!ScreenshotMode) QueueProgramApply();
        }
    }

    /// <summary>
    /// Picks the description text that matches the current site mode, including a draft that has
    /// not been saved.
    /// </summary>
    public string SitesModeDescription => Loc.T(SiteModeIndex == 1
        ? "routing_sites_only" : "routing_sites_bypass");
}
