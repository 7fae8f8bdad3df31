/*
 * Drives the update-offer and server-check state of the main window view model, and holds two
 * self-checks that run only in screenshot mode. Update status text is rebuilt on each read from a
 * stored signature failure or failure code, so it follows a language change. The progress, busy
 * and cancel properties derive from _updateProgress, _updateOperation and _updateCancellation.
 * Server-check updates pass through _checks, RenderCheck rewrites the matching row, and a
 * one-second timer redraws running attempts. The self-checks swap in their own HTTP handler and
 * update delegates, record named pass/fail results and write them as JSON.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Howl.Core;

namespace HowlApp
{
    /// <summary>Всё состояние главного окна + логика. Без системных вызовов
    /// (они — в HowlController), поэтому тестируется без запущенного GUI.</summary>
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Reading the status checks the signature failure first, then the update failure code,
        /// then the plain text. Because codes are stored instead of text, the German-language check
        /// in CheckUpdatesAsync sees a new translation without any new assignment.
        /// </summary>
        public string UpdateStatus
        {
            get
            {
                if (_updateSignatureFailure is { } signature) return new SignatureVerificationException(signature).Message;
                if (_updateFailure is { } failure) return UpdateFailures.Message(failure);
                return _updateStatus;
            }
            private set
            {
                // Assigning any status clears both stored failures, so an old failure message
                // cannot shadow it. UpdateRowSubtitle is notified as well because it changes with
                // the status.
                _updateSignatureFailure = null;
                _updateFailure = null;
                _updateStatus = value;
                Notify(nameof(UpdateStatus));
                Notify(nameof(UpdateRowSubtitle));
            }
        }
        public bool HasUpdate => _pendingUpdate is not null;
        /// <summary>
        /// A nonzero _updateOperation means an update operation is running. Volatile.Read returns
        /// the current value even when another thread changed it.
        /// </summary>
        public bool UpdateBusy => Volatile.Read(ref _updateOperation) != 0;

        public double UpdateProgressPercent
        {
            get
            {
                var progress = _updateProgress;
                // Returns 0 when there is no progress or the total is zero or less. Verifying
                // reports 100, and any other stage is capped at 99, so bytes alone never show
                // completion. For example, 40 MiB of 100 MiB gives 40, and 100 of 100 while
                // downloading gives 99.
                if (progress is null || progress.Total <= 0) return 0;
                return progress.Stage == UpdatePreparationStage.Verifying
                    ? 100 : Math.Min(99, 100.0 * progress.Bytes / progress.Total);
            }
        }
        public bool UpdateProgressIndeterminate
        {
            get
            {
                var progress = _updateProgress;
                // Only a missing progress or a total of exactly 0 counts as indeterminate. A
                // negative total gives a determinate bar at 0.
                return progress is null || progress.Total == 0;
            }
        }
        public Visibility UpdateProgressVisibility => UpdateBusy ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Cancel is offered only while busy, outside the UAC step, and while a cancellation source
        /// exists that has not been cancelled yet. The button therefore hides right after a cancel
        /// request.
        /// </summary>
        public Visibility UpdateCancelVisibility => UpdateBusy && !_updateUac
            && _updateCancellation is { IsCancellationRequested: false }
            ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Updates that _checks.Apply rejects for the given generation change nothing. Accepted
        /// ones redraw the row, then copy the completed and working counts from _checks into the
        /// measure properties.
        /// </summary>
        void AcceptCheckUpdate(long generation, ConnectionProbeUpdate update)
        {
            if (!_checks.Apply(generation, update)) return;
            RenderCheck(update);
            MeasureDone = _checks.Completed;
            MeasureAlive = _checks.Working;
            NotifyMeasure();
        }
        void RenderCheck(ConnectionProbeUpdate update)
        {
            // An update whose name has no row in Servers is ignored.
            var index = IndexOfServer(update.Name);
            if (index < 0) return;
            // Each probe state maps to a localized delay text and a row probe kind. An unlisted
            // state throws rather than leaving the row as it was.
            var (delay, probe) = update.State switch
            {
                ConnectionProbeState.Queued => (Loc.T("checks_queued"), RowProbe.Queued),
                ConnectionProbeState.Checking => (AttemptText(update), RowProbe.Pending),
                ConnectionProbeState.RetryWaiting => (Loc.T("checks_retry_wait"), RowProbe.Rechecking),
                ConnectionProbeState.Retrying => (AttemptText(update), RowProbe.Rechecking),
                ConnectionProbeState.Working => (Loc.T("checks_working", update.DelayMs), RowProbe.Done),
                ConnectionProbeState.NoReply => (Loc.T("checks_no_response"), RowProbe.Done),
                ConnectionProbeState.Failed => (Loc.T("checks_error"), RowProbe.Error),
                ConnectionProbeState.NotChecked => (Loc.T("checks_not_completed"), RowProbe.Cancelled),
                ConnectionProbeState.Cancelled => (Loc.T("checks_cancelled"), RowProbe.Cancelled),
                _ => throw new InvalidOperationException("Unknown checker state")
            };
            // The row is replaced with a modified copy, and setting the indexer is what reports
            // the change. Alive is false only for NoReply, so failed, queued and cancelled rows
            // stay alive. Reason gets a hint only for NoReply, NotChecked, RetryWaiting and
            // Failed, with a separate hint for a request that did not stop; otherwise it is empty.
            Servers[index] = Servers[index] with
            {
                DelayText = delay,
                Probe = probe,
                Alive = update.State != ConnectionProbeState.NoReply,
                DelayMs = update.DelayMs,
                CheckedAt = update.CheckedAt,
                Reason = update.State switch
                {
                    ConnectionProbeState.NoReply => Loc.T("checks_no_response_hint"),
                    ConnectionProbeState.NotChecked => Loc.T("checks_deadline_hint"),
                    ConnectionProbeState.RetryWaiting => Loc.T("checks_retry_after_first"),
                    ConnectionProbeState.Failed when update.Issue == ConnectionProbeIssue.RequestDidNotStop => Loc.T("checks_request_stalled"),
                    ConnectionProbeState.Failed => Loc.T("checks_error_hint"),
                    _ => "",
                }
            };
        }
        static string AttemptText(ConnectionProbeUpdate update)
        {
            // Without both a start time and a timeout, only the attempt number out of 2 is shown.
            if (update.StartedAt is not { } started || update.Timeout is not { } timeout)
                return Loc.T("checks_attempt", update.Attempt, 2);
            // The timeout is rounded up to whole seconds, with a minimum of 1, and elapsed time is
            // clamped to 0..total. A 4.2 s timeout gives a total of 5, so 7 s after the start the
            // text shows 5 of 5. A 0.3 s timeout still shows a total of 1.
            var total = Math.Max(1, (int)Math.Ceiling(timeout.TotalSeconds));
            var elapsed = Math.Clamp((int)(DateTimeOffset.UtcNow - started).TotalSeconds, 0, total);
            return Loc.T("checks_attempt_progress", update.Attempt,
                elapsed, total);
        }
        void StartMeasureClock()
        {
            // Restart zeroes the stopwatch for the new measurement. The timer is created once and
            // reused, and Background priority keeps its ticks behind input and rendering.
            _measureWatch.Restart();
            if (_measureTimer is null)
            {
                _measureTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
                _measureTimer.Tick += (_, _) =>
                {
                    // A tick stops the clock once measuring has ended. Otherwise it redraws only
                    // the Checking and Retrying rows, so their AttemptText seconds advance, and
                    // then refreshes the elapsed text.
                    if (!MeasuringServers) { StopMeasureClock(); return; }
                    foreach (var pending in _checks.Items.Where(p =>
                        p.State is ConnectionProbeState.Checking or ConnectionProbeState.Retrying)) RenderCheck(pending);
                    Notify(nameof(MeasureElapsedText));
                };
            }
            _measureTimer.Start();
        }
        void StopMeasureClock()
        {
            _measureTimer?.Stop();
            _measureWatch.Stop();
        }
        static void LogServerCheck(string message)
        {
            // Nothing is logged in screenshot mode.
            if (ScreenshotMode) return;
            try { AppEventLog.Log("локации", message); }
            catch { /* диагностика не должна мешать основному действию */ }
        }
        /// <summary>
        /// Raises change notifications for every measurement-bound property at once, because one
        /// state change can alter counts, texts and visibilities together.
        /// </summary>
        void NotifyMeasure()
        {
            foreach (var p in new[] { nameof(MeasuringServers), nameof(MeasureDone), nameof(MeasureTotal), nameof(MeasureStatusText),
                nameof(MeasureProgressVisibility), nameof(RecheckVisibility), nameof(StopServerChecksVisibility),
                nameof(RetryServerChecksVisibility), nameof(ServerChecksCanStart), nameof(ServerChecksLoading),
                nameof(MeasureProgressValue), nameof(MeasureProgressMaximum), nameof(MeasureQueueText),
                nameof(MeasureElapsedText), nameof(MeasureQueueVisibility), nameof(MeasureTimeVisibility) })
                Notify(p);
        }
        /// <summary>
        /// When no reason is passed, it is chosen from the calling member's name, which
        /// CallerMemberName supplies. For example, a call from SetState records the
        /// connection-state reason, and any other caller gets the generic context-change reason.
        /// </summary>
        void CancelMeasure(string? reason = null, [CallerMemberName] string source = "")
        {
            reason ??= source switch
            {
                nameof(SelectServerAsync) => "ручной выбор сервера",
                nameof(SetState) => "изменение состояния подключения",
                nameof(RunDiagnosticsAsync) => "запуск диагностики",
                nameof(OpenServersAsync) => "туннель не запущен",
                _ => "изменение контекста"
            };
            // Only a running measurement records the last cancellation and logs done/total and
            // elapsed seconds. The stopping steps below run either way.
            if (MeasuringServers)
            {
                _lastMeasureCancellation = (reason, source);
                LogServerCheck($"прервана: причина {reason}; источник {source}; завершено {MeasureDone}/{MeasureTotal}; время {(int)_measureWatch.Elapsed.TotalSeconds} с");
            }
            StopMeasureClock();
            _measureCts?.Cancel();
            // Запланированные таймауты не должны удерживать GC и вставать в очередь позже.
            _checks.Cancel();
            // Rows are redrawn only after _checks is cancelled, so they reflect its final state.
            // The measuring flag is cleared afterwards, and only the Lookup and Diagnostics phases
            // turn into Stopped.
            RenderCheckRows();
            MeasuringServers = false;
            if (MeasurePhase is MeasureStage.Lookup or MeasureStage.Diagnostics)
                MeasurePhase = MeasureStage.Stopped;
            NotifyMeasure();
        }

        /// <summary>Состояние видимых локаций, без измерений и управления Clash.</summary>
        async Task CheckSoftSwitchUiAsync(Dictionary<string, bool> checks)
        {
            // Throws unless screenshot mode is on.
            if (!ScreenshotMode) throw new InvalidOperationException("Isolated preview required");
            var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var puts = 0;
            var wait = true;
            // The handler answers /proxies with a group Howl whose current entry is A, out of A
            // and B, and it counts PUT requests. It treats every other request as the delay probe:
            // it signals started, waits for release or cancellation while wait is true, and then
            // answers with delay 0.
            var handler = new SoftSwitchCheckHandler(async (request, ct) =>
            {
                if (request.RequestUri!.AbsolutePath == "/proxies")
                    return TestJson("{\"proxies\":{\"Howl\":{\"now\":\"A\",\"all\":[\"A\",\"B\"]}}}");
                if (request.Method == HttpMethod.Put)
                {
                    puts++;
                    return TestJson("{}");
                }
                started.TrySetResult();
                if (wait) await release.Task.WaitAsync(ct);
                return TestJson("{\"delay\":0}");
            });
            // ClashApiClient is built through its non-public constructor that takes an
            // HttpMessageHandler, then put into the controller's Clash property by reflection. The
            // previous client is restored in finally.
            var clash = (ClashApiClient)typeof(ClashApiClient).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null,
                new[] { typeof(HttpMessageHandler) }, null)!.Invoke(new object[] { handler });
            var property = typeof(HowlController).GetProperty("Clash")!;
            var previous = _controller.Clash;
            property.SetValue(_controller, clash);
            try
            {
                // Fields are set directly so that the switch to B starts from a connected, idle
                // state with the locations sheet open.
                _state = TunnelState.Connected;
                _busy = false;
                _refreshing = false;
                DiagnosticsRunning = false;
                IsSheetOpen = true;
                var pending = SelectServerAsync("B");
                // Waits up to 3 s for the delay probe, and WaitAsync throws a TimeoutException if
                // it never arrives. The preflight status must then be showing with no PUT sent.
                await started.Task.WaitAsync(TimeSpan.FromSeconds(3));
                checks["SoftSwitchHasVisiblePreflightStatus"] =
                    SoftSwitchStatus == Loc.T("switch_checking") && puts == 0;
                checks["SoftSwitchBlocksCompetingChecks"] = !ServerChecksCanStart;
                // Closing the sheet while the probe is held must cancel the switch. Afterwards
                // there must be no PUT, no switch token, an empty status and a closed sheet.
                CloseServersCommand.Execute(null);
                await pending;
                checks["ClosingLocationsCancelsPendingSwitch"] = puts == 0 && _softSwitchCts is null &&
                    SoftSwitchStatus == "" && !IsSheetOpen;
                // With wait off, the probe answers delay 0 at once. The check expects this to be
                // reported as no response, with an error toast, the sheet still open and still no
                // PUT.
                wait = false;
                IsSheetOpen = true;
                await SelectServerAsync("B");
                checks["FailedSwitchShowsErrorAndKeepsLocationsOpen"] = ToastText ==
                    Loc.T("switch_no_response") && _toastIsError && IsSheetOpen && puts == 0;
                checks["FailedSwitchAlwaysClearsPreflightStatus"] =
                    SoftSwitchStatus == "" && _softSwitchCts is null;
            }
            finally
            {
                property.SetValue(_controller, previous);
                // Completing release lets any handler call still waiting on it finish.
                release.TrySetResult();
            }
        }
        /// <summary>
        /// Runs the update scenarios through InstallUpdateAsync with its own check and launch
        /// delegates, then records named results. It writes them as JSON to path and returns the
        /// number of failures.
        /// </summary>
        internal async Task<int> CheckUpdatesAsync(string path)
        {
            if (!ScreenshotMode) throw new InvalidOperationException("Isolated check required");
            // The log goes to the user data directory, so the log assertions near the end can read
            // it back.
            AppEventLog.DefaultDirectory = HowlPaths.UserDataDir;
            _controller.Catalog.Add(new ClientProfile { Name = "Fictional update acceptance", Config = """{"outbounds":[{"type":"direct","tag":"direct"}],"route":{"final":"direct"}}""", AppliedConfig = """{"outbounds":[{"type":"direct","tag":"direct"}],"route":{"final":"direct"}}""" });
            var checks = new Dictionary<string, bool>();
            // The window is shown transparent and off the taskbar, so real bindings and layout can
            // be inspected and rendered.
            var window = new MainWindow(this) { Opacity = 0, ShowInTaskbar = false };
            window.Show();
            SwitchTab(HowlTab.Settings);
            var launches = 0;
            // completed replaces the installer launch and only counts calls.
            Func<string, IProgress<UpdatePreparationProgress>, CancellationToken, Task> completed =
                (_, _, _) => { launches++; return Task.CompletedTask; };

            _pendingUpdate = TestUpdate("99.0.0");
            // A check that returns a newer version than the pending offer replaces the offer and
            // launches nothing. The second call, where the offer matches the check, launches once
            // and clears it.
            await InstallUpdateAsync(_ => Task.FromResult<UpdateInfo?>(TestUpdate("99.0.1")), completed, () => true);
            checks["Stale offer refreshes version and notes"] = _pendingUpdate is
                { Version: "99.0.1", Notes: "Fictional notes 99.0.1" };
            checks["New offer requires another Install click"] = launches == 0 && !UpdateBusy;
            await InstallUpdateAsync(_ => Task.FromResult<UpdateInfo?>(TestUpdate("99.0.1")), completed, () => true);
            checks["Confirmed current offer launches exactly once"] = launches == 1 && !HasUpdate && !UpdateBusy;

            // launches is reset here. The later launchers either throw or never finish, so the
            // retry after cancellation expects exactly 1.
            _pendingUpdate = TestUpdate("99.0.0"); launches = 0;
            await InstallUpdateAsync(_ => Task.FromResult<UpdateInfo?>(null), completed, () => true);
            checks["No longer available offer clears without launch"] = !HasUpdate && launches == 0;

            _pendingUpdate = TestUpdate("99.0.0");
            // The exception text carries a URL and a token, and the status must show only the
            // localized Network message.
            await InstallUpdateAsync(_ => Task.FromResult<UpdateInfo?>(TestUpdate("99.0.0")),
                (_, _, _) => throw new HttpRequestException("https://secret.example.test/private-token"), () => true);
            checks["Network error is localized without private text"] =
                UpdateStatus == UpdateFailures.Message(UpdateFailureCode.Network) && !UpdateStatus.Contains("private-token") && !UpdateBusy;

            _pendingUpdate = TestUpdate("99.0.0");
            await InstallUpdateAsync(_ => Task.FromResult<UpdateInfo?>(TestUpdate("99.0.0")),
                (_, _, _) => throw new SignatureVerificationException(SignatureFailure.Revoked), () => true);
            checks["Signature failure remains localized and retryable"] = HasUpdate && !UpdateBusy &&
                UpdateStatus == Loc.T("update_signature_revoked");
            // Switching to German without a new assignment must change the text, because the
            // getter rebuilds it from the stored signature failure.
            Loc.Use("de");
            checks["Signature failure follows changed GUI language"] = UpdateStatus == Loc.T("update_signature_revoked");
            Loc.Use("ru");
            var checksCount = 0;
            // The check delegate returns 99.0.0 on its first call and 99.0.2 on its second. After
            // the launcher reports OfferChanged, the offer must be 99.0.2 after exactly two
            // checks.
            await InstallUpdateAsync(_ => { checksCount++; return Task.FromResult<UpdateInfo?>(checksCount == 2 ? TestUpdate("99.0.2") : TestUpdate("99.0.0")); },
                (_, _, _) => throw new UpdatePreparationException(UpdateFailureCode.OfferChanged), () => true);
            checks["Latest race refreshes offer without restarting GUI"] = _pendingUpdate?.Version == "99.0.2" &&
                checksCount == 2 && !UpdateBusy;

            _pendingUpdate = TestUpdate("99.0.0");
            var entered = new TaskCompletionSource();
            IProgress<UpdatePreparationProgress>? late = null;
            // This launcher reports 40 MiB of 100 MiB, signals entered, then waits 5 s on the
            // token so the operation stays busy for the checks below. late keeps its reporter for
            // reports sent later.
            var pending = InstallUpdateAsync(_ => Task.FromResult<UpdateInfo?>(TestUpdate("99.0.0")), async (_, progress, token) =>
            {
                late = progress; progress.Report(new UpdatePreparationProgress("99.0.0", UpdatePreparationStage.Downloading, 40 * 1024 * 1024, 100 * 1024 * 1024));
                entered.TrySetResult();
                await Task.Delay(TimeSpan.FromSeconds(5), token);
            }, () => true);
            // Waits at most 500 ms for the launcher to start. If it does not start, the busy-state
            // checks are marked failed and the operation is awaited.
            if (await Task.WhenAny(entered.Task, Task.Delay(500)) == entered.Task)
            {
                // Yielding at ApplicationIdle lets pending binding updates run before the visual
                // tree is inspected.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                window.UpdateLayout();
                checks["Busy operation exposes cancel and honest progress"] = UpdateBusy &&
                    UpdateCancelVisibility == Visibility.Visible && UpdateProgressPercent == 40;
                checks["Install and Check commands disabled while downloading"] =
                    !InstallUpdateCommand.CanExecute(null) && !CheckUpdateCommand.CanExecute(null) &&
                    CancelUpdateCommand.CanExecute(null);
                var bar = VisualTree(window).OfType<System.Windows.Controls.ProgressBar>()
                    .FirstOrDefault(p => p.GetBindingExpression(System.Windows.Controls.Primitives.RangeBase.ValueProperty)?.ParentBinding.Path.Path == nameof(UpdateProgressPercent));
                checks["Actual progress bar binds to download bytes"] = bar is { Value: 40, IsIndeterminate: false };
                // The cancel button is found by reading the private _sync field of its
                // RelayCommand and comparing it with a CancelUpdate delegate. Delegates compare
                // equal when their target and method match.
                var cancel = VisualTree(window).OfType<System.Windows.Controls.Button>()
                    .FirstOrDefault(b => b.Command is RelayCommand r && Equals(r.GetType().GetField("_sync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(r), (Action)CancelUpdate));
                checks["Actual cancel button is available"] = cancel is { Visibility: Visibility.Visible, IsEnabled: true };
                // The menu is scrolled to its end, then the window content is rendered at 96 dpi
                // into ui-update-download.png next to path.
                VisualTree(window).OfType<System.Windows.Controls.ScrollViewer>()
                    .First(s => s.Name == "MenuScroll").ScrollToEnd();
                window.UpdateLayout();
                var surface = (FrameworkElement)window.Content;
                var image = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)surface.ActualWidth, (int)surface.ActualHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                image.Render(surface);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                using (var output = File.Create(Path.Combine(Path.GetDirectoryName(path)!, "ui-update-download.png")))
                    encoder.Save(output);
                // A full download report must show 99, not 100, and must not enter the UAC step. A
                // later report of 40 MiB must leave the bar at 99.
                late!.Report(new UpdatePreparationProgress("99.0.0", UpdatePreparationStage.Downloading, 100 * 1024 * 1024, 100 * 1024 * 1024));
                checks["Received bytes alone never claim verification complete"] = UpdateProgressPercent == 99 && !_updateUac;
                late!.Report(new UpdatePreparationProgress("99.0.0", UpdatePreparationStage.Downloading, 40 * 1024 * 1024, 100 * 1024 * 1024));
                checks["Regressive progress cannot move UI backwards"] = UpdateProgressPercent == 99;
                var repeated = 0;
                // While busy, a second install call must return without calling its check
                // delegate.
                await InstallUpdateAsync(_ => { repeated++; return Task.FromResult<UpdateInfo?>(TestUpdate("99.0.0")); }, completed, () => true);
                checks["Repeated install does not start another check"] = repeated == 0;
                CancelUpdate();
                await pending;
                checks["Cancel keeps offer and permits retry"] = !UpdateBusy && HasUpdate &&
                    UpdateStatus == UpdateFailures.Message(UpdateFailureCode.Cancelled);
                var statusAfterCancel = UpdateStatus;
                // A Verifying report arriving after cancellation must leave the cancelled status
                // unchanged.
                late!.Report(new UpdatePreparationProgress("99.0.0", UpdatePreparationStage.Verifying,
                    100, 100));
                checks["Late progress cannot overwrite cancelled state"] = UpdateStatus == statusAfterCancel;
            }
            else
            {
                checks["Busy operation exposes cancel and honest progress"] = false;
                checks["Repeated install does not start another check"] = false;
                checks["Cancel keeps offer and permits retry"] = false;
                checks["Late progress cannot overwrite cancelled state"] = false;
                await pending;
            }

            _pendingUpdate = TestUpdate("99.0.0");
            // With nothing running, installing the same offer launches it, which takes launches
            // from 0 to 1.
            await InstallUpdateAsync(_ => Task.FromResult<UpdateInfo?>(TestUpdate("99.0.0")), completed, () => true);
            checks["Explicit retry works after cancellation"] = !UpdateBusy && !HasUpdate && launches == 1;
            _pendingUpdate = TestUpdate("99.0.0");
            // The check expects this Win32 error code to map to UacCancelled and to keep the offer
            // for another try.
            await InstallUpdateAsync(_ => Task.FromResult<UpdateInfo?>(TestUpdate("99.0.0")),
                (_, _, _) => throw new System.ComponentModel.Win32Exception(1223), () => true);
            checks["UAC cancellation is distinct and retryable"] = HasUpdate && !UpdateBusy &&
                UpdateStatus == UpdateFailures.Message(UpdateFailureCode.UacCancelled);
            // The log must contain the result codes for the network failure and the started
            // installer, but neither the URL host nor the token.
            var log = File.ReadAllText(AppEventLog.PathIn(HowlPaths.UserDataDir));
            checks["Update diagnostics contain safe codes and no raw private errors"] =
                log.Contains("result=Network") && log.Contains("result=InstallerStarted") && !log.Contains("private-token") && !log.Contains("secret.example.test");
            // For every language, each failure code except 0 must have a message that differs from
            // its key update_error_<code>. The progress format must also show 12 as a percentage.
            foreach (var language in Loc.Languages)
            {
                Loc.Use(language);
                checks[language + " error codes have translated safe messages"] =
                    Enum.GetValues<UpdateFailureCode>().Where(c => c != 0).All(c =>
                        UpdateFailures.Message(c) != "update_error_" + c.ToString().ToLowerInvariant() &&
                        !UpdateFailures.Message(c).Contains("private-token"));
                checks[language + " progress formatting available"] =
                    Loc.T("update_downloading_bytes", 1.25, 10.0, 12).Contains("12%");
            }
            Loc.Use("ru");
            var exitEntered = new TaskCompletionSource();
            _pendingUpdate = TestUpdate("99.0.0");
            // This launcher waits on the token. Exiting the app mid-operation must end the
            // operation and set _updateExiting.
            var exiting = InstallUpdateAsync(_ => Task.FromResult<UpdateInfo?>(TestUpdate("99.0.0")),
                async (_, _, token) => { exitEntered.TrySetResult(); await Task.Delay(TimeSpan.FromSeconds(5), token); }, () => true);
            await exitEntered.Task; await OnAppExitAsync(); await exiting;
            checks["Application exit cancels update without launching installer"] = !UpdateBusy && _updateExiting;
            window.Close();

            // The file holds the passed and failed counts plus every named check. The return value
            // is the failed count, which is 0 when all checks pass.
            var failed = checks.Values.Count(v => !v);
            File.WriteAllText(path, JsonSerializer.Serialize(new { passed = checks.Count - failed, failed, checks }, new JsonSerializerOptions { WriteIndented = true }));
            return failed;
        }
    }
}
