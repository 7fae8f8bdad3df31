using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Howl.Core;

/// <summary>
/// What the maintenance loop needs from the running service that owns the proxy —
/// subscription access, node pool, core and traffic — which lives in HowlApp (for
/// the Desktop build, its sing-box runtime and tray). A contract, not a Program
/// service call: Core cannot depend on App. One implementation per shell: tray wraps
/// its CoreHost; the service hosts a sing-box instance of its own. Each shell knows
/// when it owns the proxy (<see cref="Eligible"/>) and implements that its way.
/// </summary>
public interface IMaintenanceHost
{
    /// <summary>
    /// While false, TickAsync still records tick times and wake-ups but runs no step.
    /// </summary>
    bool Eligible { get; }
    Task<string> FetchSubscriptionAsync(CancellationToken ct);
    void SaveSubscription(string raw);

    /// <summary>
    /// True when the refresh loop does not manage an upstream subscription. The
    /// desktop shell restores its tracked subscription path in the constructor;
    /// the service records the path it deployed explicitly.
    /// </summary>
    bool SubscriptionUnavailable => false;
    /// <summary>
    /// The loop checks the result for null and then skips the comparison.
    /// </summary>
    string ReadRunningConfig();
    Task<IReadOnlyList<PoolEntry>> MeasurePoolAsync(CancellationToken ct);
    Task<string> CurrentTagAsync(CancellationToken ct);
    /// <summary>
    /// Null means no counters, and the loop then never reads the channel as quiet.
    /// </summary>
    Task<(long Up, long Down)?> TrafficTotalsAsync(CancellationToken ct);

    /// <summary>
    /// Record the subscription under Howl state only after <paramref name="raw"/>
    /// is byte-for-byte equivalent to the config actually running. Desktop callers
    /// call this after Router Protection deployment succeeds; service callers use
    /// the default method, which is equivalent for their path-owning host.
    /// </summary>
    void ConfirmEquivalentSubscription(string raw) => SaveSubscription(raw);

    /// <summary>
    /// False keeps the update pending for a later attempt. The loop also acts on
    /// SubscriptionChangedException, NoActiveSubscriptionException, and a base message starting
    /// with "проверка конфигурации", which it takes as rejection by the core.
    /// </summary>
    Task<bool> ApplySubscriptionAsync(string raw, CancellationToken ct);
    Task<bool> RestartCoreAsync(CancellationToken ct);

    /// <summary>The device's current Wi-Fi network identity, or null when any error.</summary>
    string? NetworkIdentity();

    void Log(string message);
}
