/*
 * Tests NodeDiff, which compares the servers and groups of a running config with a fresh
 * subscription. Howl's own tweaks and soft switching must not count as changes.
 */
using Howl.Core;

namespace Howl.Core.Tests;

public class NodeDiffTests
{
    [Fact]
    public void Compare_NamesAddedRemovedAndChangedNodes()
    {
        var running = Profiles.Of(("de", "vless", "de.example"), ("nl", "trojan", "nl.example"));
        var fresh = Profiles.Of(("de", "vless", "de2.example"), ("fi", "vless", "fi.example"));

        var d = NodeDiff.Compare(running, fresh);

        // "fi" is new, "nl" is gone, and "de" keeps its tag but moves to another host.
        Assert.Equal("fi|nl|de", $"{string.Join(",", d.Added)}|{string.Join(",", d.Removed)}|{string.Join(",", d.Changed)}");
        // Only removed or changed nodes touch a name, so the added "fi" does not.
        Assert.True(d.Touches("nl") && d.Touches("de") && !d.Touches("fi"));
    }

    [Fact]
    public void Compare_IgnoresHowlsOwnTweaksButSeesAGroupChange()
    {
        // Adds an endpoint to the fresh profile, so the endpoint is also carried through parsing
        // and tweaking before being compared.
        var fresh = Profiles.Good.Replace("\"dns\":", "\"endpoints\":[{\"type\":\"openconnect\",\"tag\":\"oc\",\"server\":\"oc.example\"}],\"dns\":");
        var built = ConfigBuilder.Parse(fresh);
        ConfigBuilder.ApplyNodeTweaks(built);
        ConfigBuilder.ApplySoftSwitching(built);
        var running = ConfigBuilder.ToJson(built);

        Assert.False(NodeDiff.Compare(running, fresh).Any);
        var regrouped = NodeDiff.Compare(running, fresh.Replace("[\"de\",\"nl\"]", "[\"nl\",\"de\"]"));
        // Reordering a group's members is reported as a group change alone, with no node added,
        // removed or changed.
        Assert.True(regrouped is { GroupsChanged: true, Added.Count: 0, Removed.Count: 0, Changed.Count: 0 });
    }
}
