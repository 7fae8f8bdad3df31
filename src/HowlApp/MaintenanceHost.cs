/*
 * Adapts HowlController to IMaintenanceHost, mostly by forwarding calls one to one. Eligibility
 * joins an outside predicate with controller state. Selection lookup turns failures into null.
 * Applying a subscription and restarting the core both go through the supplied exclusive runner.
 */
using System.Collections.Generic;
using Howl.Core;

namespace HowlApp;

// Адаптер профилактики к методам HowlController.
// Операции, меняющие ядро или подписку, выполняются через exclusive.
internal sealed class MaintenanceHost(
    HowlController controller,
    Func<bool> eligible,
    Func<Func<Task>, Task<bool>> exclusive) : IMaintenanceHost
{
    /// <summary>
    /// The outside predicate is checked first. After it there must be a running Clash instance, no
    /// imported config and a non-empty token, all checked in order with short-circuiting.
    /// </summary>
    public bool Eligible => eligible() && controller.Clash != null
        && string.IsNullOrWhiteSpace(controller.Settings.ImportedConfig)
        && !string.IsNullOrEmpty(controller.Settings.Token);

    public bool SubscriptionUnavailable => controller.SubscriptionUnavailable;
    public void ConfirmEquivalentSubscription(string raw) =>
        controller.ConfirmEquivalentSubscription(raw);
    public Task<string?> FetchSubscriptionAsync(CancellationToken ct) =>
        controller.FetchFreshSubscriptionAsync(ct);
    public void SaveSubscription(string raw) => controller.SaveSubscription(raw);
    public string ReadRunningConfig() => controller.ReadRunningConfig();
    public Task<IReadOnlyList<PoolEntry>> MeasurePoolAsync(CancellationToken ct) =>
        controller.MeasurePoolAsync(ct);
    public async Task<string?> CurrentTagAsync(CancellationToken ct)
    {
        try
        {
            var (item, _) = await controller.CurrentSelectionAsync(ct);
            // An empty selection reads as "no tag", the same as a failed lookup.
            return string.IsNullOrEmpty(item) ? null : item;
        }
        // Отмена — не «селектора нет», а отказ: пробрасываем её дальше.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }
    public Task<(long Up, long Down)?> TrafficTotalsAsync(CancellationToken ct) =>
        controller.TrafficTotalsAsync(ct);
    /// <summary>
    /// The bool returned comes from exclusive, which receives the controller call only as a Task to
    /// run.
    /// </summary>
    public Task<bool> ApplySubscriptionAsync(string raw, CancellationToken ct) =>
        exclusive(() => controller.ApplySubscriptionAsync(raw, ct));
    public Task<bool> RestartCoreAsync(CancellationToken ct) =>
        exclusive(() => controller.RestartSameConfigAsync(ct));
    public string NetworkIdentity() => Howl.Core.NetworkIdentity.Current();
    public void Log(string message) => AppEventLog.Log("профилактика", message);
}
