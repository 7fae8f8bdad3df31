/*
 * Drives SubscriptionMaintenance minute by minute through an injected clock and a fake host. The
 * test checks that a changed subscription touching the silent current server is applied soon after
 * connecting. It also checks that text the core rejected once is not applied again, while a later,
 * different subscription is applied and saved.
 */
using Howl.Core;

namespace Howl.Core.Tests;

public class MaintenanceTests
{
    /// <summary>A connected shell whose current server "de" is silent while vless still answers on "fi".</summary>
    sealed class Host : IMaintenanceHost
    {
        /// <summary>
        /// Differs from the running Profiles.Good config by the address of "de", so "de" counts as
        /// changed.
        /// </summary>
        public string Fresh = Profiles.Of(("de", "vless", "de2.example"), ("nl", "trojan", "nl.example"));
        public Exception? ApplyError;
        public readonly List<string> Applied = [], Saved = [], Logs = [];
        public bool Eligible => true;
        public Task<string> FetchSubscriptionAsync(CancellationToken ct) => Task.FromResult(Fresh);
        public void SaveSubscription(string raw) => Saved.Add(raw);
        public string ReadRunningConfig() => Profiles.Good;
        public Task<IReadOnlyList<PoolEntry>> MeasurePoolAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<PoolEntry>>([new("de", "vless", 0), new("fi", "vless", 50), new("nl", "trojan", 80)]);
        public Task<string> CurrentTagAsync(CancellationToken ct) => Task.FromResult("de");
        public Task<(long Up, long Down)?> TrafficTotalsAsync(CancellationToken ct) => Task.FromResult<(long, long)?>(null);
        public Task<bool> ApplySubscriptionAsync(string raw, CancellationToken ct)
        {
            Applied.Add(raw);
            return ApplyError is null ? Task.FromResult(true) : Task.FromException<bool>(ApplyError);
        }
        public Task<bool> RestartCoreAsync(CancellationToken ct) => Task.FromResult(true);
        public string? NetworkIdentity() => "home";
        public void Log(string message) => Logs.Add(message);
    }

    [Fact]
    public async Task Maintenance_AppliesAChangeToASilentCurrentServerAtOnce_NeverRetriesWhatTheCoreRejected()
    {
        // The message starts with the same prefix CoreCheck uses when the core refuses a config.
        var host = new Host { ApplyError = new InvalidOperationException("проверка конфигурации: rejected") };
        var now = DateTime.UtcNow;
        var maintenance = new SubscriptionMaintenance(host, () => now);
        // Each step moves the injected clock one minute forward and then ticks once.
        async Task Minutes(int count) { for (var i = 0; i < count; i++) { now += TimeSpan.FromMinutes(1); await maintenance.TickAsync(); } }

        maintenance.OnConnected(freshSubscription: false);
        await Minutes(1);
        // One minute after connecting, nothing is pending yet.
        Assert.False(maintenance.HasPending);
        await Minutes(2);
        // By minute three the fresh subscription has been applied once.
        Assert.Equal([host.Fresh], host.Applied);
        await Minutes(61);
        // Another 61 minutes with identical text bring no second apply, and the log notes that the
        // core already refused it.
        Assert.Single(host.Applied);
        Assert.Contains(host.Logs, l => l.Contains("ядро уже отвергло"));

        host.ApplyError = null;
        host.Fresh = Profiles.Of(("de", "vless", "de3.example"), ("nl", "trojan", "nl.example"));
        await Minutes(61);
        // After a successful apply of different text, that text is saved. Saved holds only it, so
        // the rejected one was never saved.
        Assert.Equal([host.Fresh], host.Saved);
    }
}
