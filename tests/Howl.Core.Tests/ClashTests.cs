/*
 * Exercises the Clash API client, the node carousel and runtime topology helpers against
 * FakeClash, an in-memory handler whose servers answer with a set delay or stay silent when the
 * delay is 0. Each test builds its own FakeClash, which starts both the "auto" and "Howl" groups
 * on the first server. The test then reads group selections, PUT requests and proxy maps back from
 * that fake after the client has acted.
 */
using Howl.Core;

namespace Howl.Core.Tests;

public class ClashTests
{
    [Fact]
    public async Task Client_SelectsOnlyARespondingServerAndVerifiesTheSelection()
    {
        // Berlin answers in 80 ms and Oslo is silent, so only Berlin can pass the checked
        // selection.
        var clash = new FakeClash(("Berlin", 80), ("Oslo", 0));
        var client = clash.Client();

        await client.SelectCheckedAsync("Howl", "Berlin", default, () => true);
        Assert.Equal("Berlin", clash.Now);
        var silent = await Assert.ThrowsAsync<IOException>(() => client.SelectCheckedAsync("Howl", "Oslo", default, () => true));
        Assert.Equal(Loc.T("switch_no_response"), silent.Message);
        // The final delegate returns false here, and the call ends in cancellation instead of a
        // selection.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.SelectCheckedAsync("Howl", "auto", default, () => false));
        // Only Berlin was ever PUT, so the silent Oslo attempt and the cancelled attempt both
        // stopped before any selection request.
        Assert.Equal(["Berlin"], clash.Puts);
    }

    [Fact]
    public async Task Client_SendsTheSecretAndReadsDelaysAndTraffic()
    {
        var clash = new FakeClash(("Berlin", 80), ("Oslo", 0));
        var client = clash.Client();
        Assert.True(await client.IsReadyAsync(default));
        Assert.Equal(80, await client.MeasureAsync("Berlin", 1000, default));
        // A silent server's 504 timeout comes back as a delay of 0 rather than an exception.
        Assert.Equal(0, await client.GetDelayAsync("Oslo", ClashApiClient.ProbeUrls[0], 1000, default));
        Assert.Equal((10L, 20L), await client.GetTrafficTotalsAsync(default));

        // The client sent the bearer value captured when it was created, so changing the fake's
        // secret afterwards turns every request into a 401.
        clash.Secret = "other";
        Assert.False(await client.IsReadyAsync(default));
        Assert.Null(await client.GetTrafficTotalsAsync(default));
    }

    [Fact]
    public async Task Client_SelectIfCurrentLeavesAChangedSelectionAlone()
    {
        var clash = new FakeClash(("Berlin", 80), ("Oslo", 60));
        // Howl still shows Berlin, so a call that names "auto" as the current selection puts
        // nothing.
        await clash.Client().SelectIfCurrentAsync("Howl", "Oslo", "auto", default, null);
        Assert.Empty(clash.Puts);
        await clash.Client().SelectIfCurrentAsync("Howl", "Oslo", "Berlin", default, null);
        Assert.Equal("Oslo", clash.Now);
    }

    [Fact]
    public async Task Carousel_LeavesASilentServerForARespondingOneOnAnotherSite()
    {
        var clash = new FakeClash(("A1", 0), ("A2", 50), ("B1", 70));
        var sites = new Dictionary<string, NodeSites.Site>
        {
            ["A1"] = new("10.0.0.1", "vless"), ["A2"] = new("10.0.0.1", "vless"), ["B1"] = new("10.0.0.2", "vless"),
        };
        var carousel = new NodeCarousel(clash.Client(), () => sites);

        // Starting on silent A1, the carousel picks B1 at 70 ms over the faster A2 at 50 ms
        // because B1 is on another site.
        Assert.True(await carousel.SwitchAwayAsync(default));
        Assert.Equal("B1", clash.Now);
        // From B1 the other site holds A1, which is silent, and A2, so A2 is chosen.
        Assert.True(await carousel.SwitchAwayAsync(default));
        Assert.Equal("A2", clash.Now);

        // After Reset with A2 silenced, B1 is the only answering server. Once B1 is silenced as
        // well, nothing answers and the call returns false.
        carousel.Reset();
        clash.Delays["A2"] = 0;
        Assert.True(await carousel.SwitchAwayAsync(default));
        Assert.Equal("B1", clash.Now);
        clash.Delays["B1"] = 0;
        Assert.False(await carousel.SwitchAwayAsync(default));
    }

    [Fact]
    public async Task Topology_ResolvesTheLeafAndFingerprintsOnlyTheStructure()
    {
        var clash = new FakeClash(("Berlin", 80), ("Oslo", 60));
        var before = await clash.Client().GetProxiesAsync(default);
        Assert.Equal("Berlin", RuntimeSelection.ResolveLeaf(before, "Howl"));
        // Howl now points at auto and auto at Oslo, so resolving the leaf walks two group levels.
        clash.Groups["Howl"] = clash.Groups["Howl"] with { Now = "auto" };
        clash.Groups["auto"] = clash.Groups["auto"] with { Now = "Oslo" };
        var switched = await clash.Client().GetProxiesAsync(default);
        Assert.Equal("Oslo", RuntimeSelection.ResolveLeaf(switched, "Howl"));
        Assert.Null(RuntimeSelection.ResolveLeaf(switched, "missing"));

        var fingerprint = RuntimeSelection.Fingerprint(before!);
        Assert.True(ReliabilityProtocol.ValidSelectionFingerprint(fingerprint) && fingerprint is not null);
        // Changing only which members are selected leaves the fingerprint unchanged.
        Assert.Equal(fingerprint, RuntimeSelection.Fingerprint(switched!));
        // Adding Rome to the delays adds a new proxy entry to /proxies, which changes the
        // structure and so changes the fingerprint.
        clash.Delays["Rome"] = 40;
        Assert.NotEqual(fingerprint, RuntimeSelection.Fingerprint((await clash.Client().GetProxiesAsync(default))!));
    }
}
