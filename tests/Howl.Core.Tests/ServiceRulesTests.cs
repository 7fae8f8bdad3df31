/*
 * Checks the service-side rules without a pipe. It covers PrivilegedConfigPolicy admitting a
 * config built the way the app builds it and refusing changes, the reliability protocol check,
 * StartupAttempts windows and capacity, and ProbeCoordinator admission by priority.
 */
using System.Text.Json.Nodes;
using Howl.Core;

namespace Howl.Core.Tests;

/// <summary>The rules the service side of a connection rests on; they run here without the pipe.</summary>
public class ServiceRulesTests
{
    static string Id() => Guid.NewGuid().ToString("N");

    [Fact]
    public void ServiceConfig_AsHowlBuildsItIsAdmittedWithItsPlacesPinned_AndAnythingElseRefused()
    {
        var (trusted, profile) = (Path.Combine(Path.GetTempPath(), "howl-service"), Id());
        // Build runs the app's config steps in order on the Good profile, with a tun inbound and
        // an added remote DNS server, then applies one optional change last.
        string Build(Action<JsonObject>? change = null)
        {
            var root = ConfigBuilder.Parse(Profiles.Good.Replace("\"local\"}", "\"local\"},{\"tag\":\"dns-remote\",\"type\":\"udp\",\"server\":\"1.1.1.1\"}"));
            root["inbounds"] = new JsonArray(new JsonObject { ["type"] = "tun", ["tag"] = "tun-in", ["address"] = new JsonArray("172.19.0.1/30") });
            ConfigBuilder.InjectClashApi(root, 39280, Id());
            ConfigBuilder.InjectCoreLog(root, "howl-core.log");
            ConfigBuilder.InjectSelectionCache(root, $"cache-{profile}.db");
            ConfigBuilder.InjectLanBypass(root);
            ConfigBuilder.ApplyDns(root, "adguard");
            ConfigBuilder.ApplyIpv6Policy(root);
            SelectiveRouting.Apply(root, new AppSettings { SplitDomains = "bank.example", SplitPrograms = "bank.exe" }, true, null);
            ConfigBuilder.ApplyNodeTweaks(root);
            ConfigBuilder.ApplySoftSwitching(root);
            change?.Invoke(root);
            return ConfigBuilder.ToJson(root);
        }

        // Prepare moves the log and the cache file into the trusted directory, and keeps the LAN
        // bypass, the IPv6 reject rule and the chosen DNS address as built.
        var admitted = JsonNode.Parse(PrivilegedConfigPolicy.Prepare(Build(), trusted))!;
        Assert.Equal(Path.Combine(trusted, "howl-core.log"), admitted["log"]!["output"]!.GetValue<string>());
        Assert.Equal(Path.Combine(trusted, $"cache-{profile}.db"), admitted["experimental"]!["cache_file"]!["path"]!.GetValue<string>());
        Assert.Equal("""["10.0.0.0/8","192.168.0.0/16","169.254.0.0/16"]""", admitted["inbounds"]![0]!["route_exclude_address"]!.ToJsonString());
        Assert.Equal("""{"ip_version":6,"action":"reject"}""", admitted["route"]!["rules"]![1]!.ToJsonString());
        Assert.Equal("94.140.14.14", admitted["dns"]!["servers"]![1]!["server"]!.GetValue<string>());
        // Each change on its own (a SOCKS inbound, a short Clash API secret, a route rule_set or a
        // system flag on an outbound) makes Prepare throw with the localized rejection message.
        foreach (var refused in new Action<JsonObject>[] {
            r => ConfigBuilder.UseSocksInbound(r, 32080),
            r => ConfigBuilder.InjectClashApi(r, 39280, "short"),
            r => r["route"]!["rule_set"] = new JsonArray(),
            r => r["outbounds"]![1]!["system"] = true })
            Assert.Equal(Loc.T("service_config_rejected"),
                Assert.Throws<InvalidOperationException>(() => PrivilegedConfigPolicy.Prepare(Build(refused), trusted)).Message);
    }

    [Fact]
    public async Task Reliability_TheClientsRequestsPassTheProtocolCheck_AndMalformedOnesAreRefused()
    {
        var session = Id();
        var client = new ServiceReliabilityClient(new ServiceClient(), new ReliabilityResponse { Session = session });
        // Past the protocol check a request goes to the pipe, which is refused off Windows.
        await Assert.ThrowsAsync<ServiceAccessException>(() => client.ProbeAsync("de", 1, default));
        await Assert.ThrowsAsync<ServiceAccessException>(() => client.SeedPreferenceAsync("de", 1, Id(), default));
        // This call fails the client's own check and throws ServiceReliabilityException instead of
        // reaching the pipe.
        await Assert.ThrowsAsync<ServiceReliabilityException>(() => client.SelectAsync("Howl", "de", true, "", default));

        // Every request is stamped with the session, a fresh id and a creation time of 1000 ms, so
        // the second argument to Validate sets its age.
        ServiceRequest Sent(ReliabilityRequest r, string cmd = "reliability-submit") =>
            new(cmd, Protocol: 2) { Reliability = r with { Session = session, RequestId = Id(), CreatedAtMs = 1000 } };
        var probe = new ReliabilityRequest { Target = "de", Group = "Howl" };
        Assert.True(ReliabilityProtocol.Validate(Sent(probe), 1000));
        // At 31,001 the request is 30,001 ms old and is refused.
        Assert.False(ReliabilityProtocol.Validate(Sent(probe), 31_001));
        Assert.False(ReliabilityProtocol.Validate(Sent(probe) with { Protocol = 1 }, 1000));
        // A submit may not carry the token, while a poll carrying only the token passes and one
        // that also names a target and group is refused.
        Assert.False(ReliabilityProtocol.Validate(Sent(probe with { Token = session }), 1000));
        Assert.True(ReliabilityProtocol.Validate(Sent(new() { Token = session }, "reliability-poll"), 1000));
        Assert.False(ReliabilityProtocol.Validate(Sent(probe with { Token = session }, "reliability-poll"), 1000));
    }

    [Fact]
    public void StartupAttempts_ACancelledOrOutOfWindowAttemptMayNotStart_AndOverflowBlocksUntilItsDeadline()
    {
        var attempts = new StartupAttempts();
        var id = Id();
        // The first start of an id inside its window is allowed, the same id later or in uppercase
        // is refused, and once cancelled it may not start.
        Assert.True(attempts.MayStart(id, 106_000, 1000));
        Assert.False(attempts.MayStart(id, 130_000, 1000));
        Assert.False(attempts.MayStart(id.ToUpperInvariant(), 106_000, 1000));
        Assert.True(attempts.Cancel(id, 106_000, 1000));
        Assert.False(attempts.MayStart(id, 106_000, 2000));

        // Together with the first, 127 more cancellations fill 128 entries. The 129th is refused,
        // and its 50,000 deadline blocks new starts until the clock reaches it.
        for (var i = 1; i < 128; i++) Assert.True(attempts.Cancel(Id(), 3000, 1000));
        Assert.False(attempts.Cancel(Id(), 50_000, 1000));
        Assert.False(attempts.MayStart(Id(), 60_000, 4000));
        Assert.True(attempts.MayStart(Id(), 150_000, 50_000));
    }

    [Fact]
    public async Task ProbeAdmission_KeepsRoomForActiveProbesAndServesWaitersByPriority()
    {
        var probes = new ProbeCoordinator();
        var held = new List<OwnedProbeLease>();
        // Six background leases fill the background room, so further background and recovery
        // requests wait while an active request is still admitted.
        for (var i = 0; i < 6; i++) held.Add(await probes.AcquireAsync(ProbePriority.Background));
        using var stop = new CancellationTokenSource();
        var background = probes.AcquireAsync(ProbePriority.Background, stop.Token);
        var recovery = probes.AcquireAsync(ProbePriority.Recovery);
        held.Add(await probes.AcquireAsync(ProbePriority.Active));
        Assert.False(background.IsCompleted || recovery.IsCompleted);

        // Releasing one lease serves the waiting recovery request ahead of the earlier background
        // one.
        held[0].Dispose();
        held.Add(await recovery);
        Assert.False(background.IsCompleted);
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => background);
        // The 7 matches the leases still held: five background, one active and one recovery.
        Assert.Equal(new ProbeAdmissionSnapshot(7, 6, 0), probes.Snapshot);
    }
}
