/*
 * Runs a scripted self-check of the server-check screen inside the isolated preview and records
 * each expectation as a named pass or fail flag. Each block loads a canned state through
 * ApplyServerChecksPreview, then drives progress updates, commands, timers and cancellation
 * against shared view-model state such as Servers, _checks, the measure timer and the stopwatch.
 * Steps run in a fixed order because some assertions depend on what the previous step left behind,
 * such as Stop before retry. The flags are written as indented JSON to the given path, and the
 * count of failed flags is returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Howl.Core;

namespace HowlApp
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the number of failed checks, so zero means every recorded expectation held.
        /// </summary>
        internal async Task<int> CheckServerChecksAsync(string path)
        {
            // The steps below overwrite rows, the selected profile and cancellation state, so they
            // run only in the preview.
            if (!ScreenshotMode) throw new InvalidOperationException("Isolated preview required");
            var results = new Dictionary<string, bool>();

            ApplyServerChecksPreview("servers_live");
            // Row names in display order are captured once; later steps address rows by name
            // through this snapshot and compare against it to prove that rows never reorder.
            var before = Servers.Select(s => s.Name).ToArray();
            results["SeparateProtocolSubtitle"] = Servers[1].Display == Servers[2].Display
                && Servers[1].Subtitle != Servers[2].Subtitle;
            // Row 0 is the automatic entry, so it is excluded from the total: six rows give a
            // MeasureTotal of 5.
            results["AutoNotTestedOrCounted"] = MeasureTotal == Servers.Count - 1
                && Servers[0].DelayText == "";
            results["ProgressAndStopVisible"] = MeasureProgressVisibility == Visibility.Visible
                && StopServerChecksVisibility == Visibility.Visible;
            results["NoSecondRunWhileBusy"] = !ServerChecksCanStart && !RecheckServersCommand.CanExecute(null)
                && RetryServerChecksVisibility == Visibility.Collapsed;
            results["QueuedAndRetryAreDistinct"] =
                Servers[2].Probe == RowProbe.Rechecking && Servers[3].Probe == RowProbe.Queued;
            results["SuccessHasTimeAndDelay"] = Servers[1].CheckedAt.HasValue
                && Servers[1].DelayMs == 180 && Servers[1].Note.Contains("VLESS");
            results["ControlErrorIsNotServerFailure"] = Servers[4].Probe == RowProbe.Error && Servers[4].Alive;
            results["FirstPassCountsVisitedInsteadOfOnlyFinalResults"] = MeasureStatusText ==
                Loc.T("checks_first_pass_progress", 3, 5);
            // Simulates row 5 as checking, having started 3 seconds ago with a 5 second budget, so
            // its text should read "3/5".
            AcceptCheckUpdate(_checks.Generation, new ConnectionProbeUpdate(before[5],
                ConnectionProbeState.Checking, 0, 1, null, DateTimeOffset.UtcNow.AddSeconds(-3),
                TimeSpan.FromSeconds(5)));
            results["ActiveAttemptShowsElapsedAndBudget"] = Servers[5].DelayText.Contains("3/5");
            // The first-pass bar counts the three visited rows out of 5, including the one still
            // waiting for confirmation.
            results["FirstPassBarIncludesWaitingConfirmation"] = MeasureProgressMaximum == 5
                && MeasureProgressValue == 3;
            results["AllQueueCountersAreVisible"] = MeasureQueueVisibility == Visibility.Visible
                && MeasureQueueText == Loc.T("checks_queue_counts", 1, 1, 1);
            results["OverallTimeLimitIsVisible"] = MeasureTimeVisibility == Visibility.Visible
                && MeasureElapsedText.Contains("60");

            var beforeTick = Servers[5].DelayText;
            var clockNotifications = 0;
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the CollectionChanged handler.
            var clockAdvanced = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            System.Collections.Specialized.NotifyCollectionChangedEventHandler countClockTick = (_, e) =>
            {
                // Row refreshes arrive as collection changes that carry the new ServerRow. Only a
                // change to row 5 whose text differs from the snapshot is counted, because no
                // probe update is sent here, so only the clock can cause it.
                if (e.NewItems?[0] is ServerRow row && row.Name == before[5] && row.DelayText != beforeTick)
                {
                    clockNotifications++;
                    clockAdvanced.TrySetResult();
                }
            };
            Servers.CollectionChanged += countClockTick;
            try
            {
                // Waits up to 4 seconds for the dispatcher timer. On timeout the count stays zero,
                // so the assertion below fails instead of blocking.
                await clockAdvanced.Task.WaitAsync(TimeSpan.FromSeconds(4));
            }
            catch (TimeoutException)
            {
                // Reported below as an assertion instead of hanging the whole suite.
            }
            finally
            {
                // Unsubscribing here keeps later row changes from being counted as clock ticks.
                Servers.CollectionChanged -= countClockTick;
            }
            results["DispatcherTimerUpdatesWithoutAnyNewProbeResponse"] =
                clockNotifications > 0 && Servers[5].DelayText != beforeTick;

            var measurementTime = Servers[1].CheckedAt;
            // The generation from before Stop is kept so that a stale update can be replayed after
            // the stop.
            var generation = _checks.Generation;
            StopServerChecksCommand.Execute(null);
            results["StopPreservesSuccess"] = Servers[1].DelayMs == 180 && Servers[1].CheckedAt == measurementTime;
            results["StopMarksUnfinishedNotUnavailable"] = Servers[2].Probe == RowProbe.Cancelled
                && Servers[3].Alive;
            results["StopEnablesRetry"] = RetryServerChecksVisibility == Visibility.Visible
                && RecheckServersCommand.CanExecute(null);
            // If _measureTimer is null, `?.IsEnabled == false` evaluates to false, so this check
            // passes only when a timer exists and is stopped.
            results["StopShutsDownTheClock"] = _measureTimer?.IsEnabled == false && !_measureWatch.IsRunning;
            // A callback from the cancelled run must not revive its remaining row.
            AcceptCheckUpdate(generation, new ConnectionProbeUpdate(before[2], ConnectionProbeState.Working,
                1, 0));
            results["LateUiCallbackRejected"] = Servers[2].Probe == RowProbe.Cancelled;
            results["RowsDoNotJump"] = Servers.Select(s => s.Name).SequenceEqual(before);

            // Unresolved rows become the retry set. Begin returns a fresh generation, and the
            // progress callback below captures it so that its updates pass the generation check.
            var retry = _checks.Unresolved;
            generation = _checks.Begin(retry);
            RenderCheckRows();
            results["RetryLeavesSuccessUntouched"] =
                Servers[1].CheckedAt == measurementTime && Servers[1].DelayMs == 180 && Servers[2].CheckedAt is null;
            var progress = new Progress<ConnectionProbeUpdate>(u => AcceptCheckUpdate(generation, u));
            // The probe delegate yields 250 on attempt 2 and 0 on every other attempt. A zero
            // retry delay keeps the run short.
            await ConnectionProbe.RunAsync(retry, (_, attempt, _) =>
                Task.FromResult(attempt == 2 ? 250 : 0),
                progress, retryDelay: TimeSpan.Zero);
            // Progress<T> posts its callbacks through the captured context. Yielding at
            // ApplicationIdle lets those queued updates reach the rows before completion is
            // asserted.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            results["AsyncProgressReachesUi"] = _checks.Completed == retry.Length
                && retry.All(n => _checks.Items.Single(i => i.Name == n).Finished);
            results["RetryKeepsOrderAndSelection"] = Servers.Select(s => s.Name).SequenceEqual(before)
                && Servers[1].Selected;

            ApplyServerChecksPreview("servers");
            // The canned "servers" state is expected to yield 5 done with 2 alive.
            results["SummaryUsesAllConnections"] = MeasureDone == 5 && MeasureAlive == 2
                && MeasurePhase == MeasureStage.Done;
            results["NoResponseRemainsSelectable"] = Servers[2].Probe == RowProbe.Done
                && !Servers[2].Alive && SelectServerCommand.CanExecute(Servers[2].Name);
            var noResponseReason = Servers[2].Reason;
            results["NoSpeculativeBlockingDiagnosis"] =
                noResponseReason == Loc.T("checks_no_response_hint")
                && noResponseReason != Loc.T("why_blocked");
            // The summary arguments expected here are 2, 5, 2 and 1, matching the alive count, the
            // total, and the separate no-response and control-error tallies.
            results["FinalSummarySeparatesNoResponseAndControlErrors"] =
                MeasureStatusText == Loc.T("checks_summary_detail", 2, 5, 2, 1);

            // DiagnosticsRunning is set only for this assertion and cleared right after, so later
            // steps are not blocked.
            DiagnosticsRunning = true;
            results["DiagnosticsPreventsCompetingManualCheck"] = !ServerChecksCanStart;
            DiagnosticsRunning = false;
            InvalidateServerCheckNetwork();
            // Skip(1) leaves out the automatic row, which carries no measurement.
            results["NetworkChangeInvalidatesCompletedResults"] = Servers.Skip(1).All(s =>
                !s.CheckedAt.HasValue && s.DelayMs == 0 && s.Probe == RowProbe.Idle);
            results["NewNetworkRequiresFullCheck"] = RetryServerChecksVisibility == Visibility.Collapsed
                && _checks.Items.Count == 0 && MeasurePhase == MeasureStage.NetworkChanged;
            ApplyServerChecksPreview("servers");
            // Switching the selected profile and resetting the editors must empty both the rows
            // and the retry targets.
            _controller.Settings.SelectedProfileId = "different-isolated-profile";
            ResetProfileEditors();
            results["ProfileChangeDropsOldRowsAndRetryTargets"] = Servers.Count == 0 && _checks.Items.Count == 0;

            ApplyServerChecksPreview("servers_live");
            // A NotChecked update with the Deadline issue models a row left unfinished by the
            // overall time limit.
            AcceptCheckUpdate(_checks.Generation, new ConnectionProbeUpdate(Servers[3].Name,
                ConnectionProbeState.NotChecked, 0, 0, null, null, null, ConnectionProbeIssue.Deadline));
            results["DeadlineHasItsOwnUnfinishedRowStatus"] = Servers[3].DelayText ==
                Loc.T("checks_not_completed") && Servers[3].Alive && !Servers[3].CheckedAt.HasValue;
            results["DeadlineExplainsMissingResultWithoutBlamingServer"] =
                Servers[3].Reason == Loc.T("checks_deadline_hint");
            ApplyServerChecksPreview("servers_retries");
            // The "servers_retries" state puts the view in confirmation, which has its own 0 of 1
            // bar and a 9 second budget on row 2.
            results["ConfirmationUsesItsOwnProgressBar"] = ConfirmingConnections
                && MeasureProgressMaximum == 1 && MeasureProgressValue == 0
                && MeasureStatusText == Loc.T("checks_confirmation_progress", 0, 1);
            results["ConfirmationCountdownUsesItsLongerBudget"] = Servers[2].DelayText.Contains("2/9");
            ApplyServerChecksPreview("servers_deadline");
            results["OverallTimeoutHasAnExplicitFinalStatus"] =
                MeasurePhase == MeasureStage.TimedOut
                && MeasureStatusText == Loc.T("checks_time_limit", 60, 2, 5)
                && RetryServerChecksVisibility == Visibility.Visible;
            results["OverallTimeoutStopsClockAndPreservesSuccess"] = !MeasuringServers
                && _measureTimer?.IsEnabled == false && !_measureWatch.IsRunning
                && Servers[1].DelayMs == 180 && Servers[1].CheckedAt.HasValue;
            // The deadline state is expected to leave four unresolved names, and each unfinished
            // row must remain alive and selectable.
            results["UnfinishedRowsStaySelectableAndCanBeRetried"] = _checks.Unresolved.Length == 4
                && Servers.Where(s => s.DelayText == Loc.T("checks_not_completed"))
                    .All(s => s.Alive && SelectServerCommand.CanExecute(s.Name));

            // The soft-switch checks add their entries to the same dictionary, so they are
            // included in the written totals.
            await CheckSoftSwitchUiAsync(results);

            ApplyServerChecksPreview("servers_live");
            // The stop command records its own reason, and the CancelMeasure call that follows
            // must not replace it.
            StopServerChecksCommand.Execute(null);
            results["StopButtonHasExplicitCancellationReason"] =
                _lastMeasureCancellation?.Reason == "кнопка остановки";
            CancelMeasure("изменился контекст проверки");
            results["CleanupCannotOverwriteOriginalCancellationReason"] =
                _lastMeasureCancellation?.Reason == "кнопка остановки";

            ApplyServerChecksPreview("servers_live");
            // Each of the following blocks reloads a live preview so that a fresh run exists for
            // the next trigger to cancel, and then checks the reason that trigger records.
            CloseServersCommand.Execute(null);
            results["PanelCloseDistinguishedFromStop"] =
                _lastMeasureCancellation?.Reason == "закрытие панели локаций";

            ApplyServerChecksPreview("servers_live");
            InvalidateServerCheckNetwork();
            results["NetworkChangeHasExplicitReason"] =
                _lastMeasureCancellation?.Reason == "изменение сети";

            ApplyServerChecksPreview("servers_live");
            SetState(TunnelState.Disconnected);
            results["ConnectionStateChangeHasExplicitReason"] =
                _lastMeasureCancellation?.Reason == "изменение состояния подключения";

            // The exit task is not awaited: it must already have completed successfully, because
            // the preview has no tunnel to clean up.
            var exit = OnAppExitAsync();
            results["PreviewExitCompletesWithoutVpnCleanup"] = exit.IsCompletedSuccessfully;

            // A zero total in the Done phase must produce the dedicated empty-list status instead
            // of a zero summary.
            MeasureTotal = 0;
            MeasurePhase = MeasureStage.Done;
            results["EmptyListHasExplicitStatus"] = MeasureStatusText == Loc.T("checks_empty");
            // Writes the pass and fail counts alongside the full name-to-result map so that
            // failures can be located by name.
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                passed = results.Count(p => p.Value),
                failed = results.Count(p => !p.Value),
                results
            }, new JsonSerializerOptions { WriteIndented = true }));
            return results.Count(p => !p.Value);
        }
    }
}
