/*
 * Builds the Good profile, applies SelectiveRouting with given settings, and checks the route and
 * DNS rules it adds for sites, programs, the only-selected mode and the Russia list.
 */
using System.Text.Json.Nodes;
using Howl.Core;

namespace Howl.Core.Tests;

public class SelectiveRoutingTests
{
    static JsonObject Route(AppSettings settings, bool viaService = true, RussiaLists? russia = null)
    {
        var root = ConfigBuilder.Parse(Profiles.Good);
        SelectiveRouting.Apply(root, settings, viaService, russia);
        return root;
    }

    /// <summary>
    /// Single fails the test unless exactly one route rule carries the key.
    /// </summary>
    static JsonObject Rule(JsonObject root, string key) =>
        root["route"]!["rules"]!.AsArray().OfType<JsonObject>().Single(r => r.ContainsKey(key));

    [Fact]
    public void Sites_BypassTheTunnelWithTheirDnsAndTheRussiaListFollows()
    {
        // The link is cut to its lowercase host, and the repeat and the non-domain entry are
        // dropped, leaving one domain plus its dot suffix.
        var root = Route(new AppSettings { SplitDomains = "https://Bank.example/login\nbank.example, not a domain" },
            russia: new RussiaLists([".ru"], []));

        var rules = root["route"]!["rules"]!.AsArray();
        Assert.Equal("""{"domain":["bank.example"],"domain_suffix":[".bank.example"],"outbound":"direct"}""", rules[1]!.ToJsonString());
        Assert.Equal("[\".ru\"]", rules[2]!["domain_suffix"]!.ToJsonString());
        Assert.Equal("dns-local", root["dns"]!["rules"]![0]!["server"]!.GetValue<string>());
    }

    [Fact]
    public void Programs_GoDirectOnlyThroughTheService()
    {
        var settings = new AppSettings { SplitPrograms = "bank.exe" };
        Assert.Equal("direct", Rule(Route(settings), "process_path_regex")["outbound"]!.GetValue<string>());
        // Without the service, no process rule appears anywhere in the config.
        Assert.DoesNotContain("process_path_regex", Route(settings, viaService: false).ToJsonString());
    }

    [Fact]
    public async Task OnlySelected_SendsEverythingElseDirect()
    {
        var root = Route(new AppSettings { SplitDomains = "vpn.example", OnlySelectedDomains = true, OnlySelectedPrograms = true });

        // The domain rule and its DNS rule are inverted and the route's final outbound becomes
        // direct, so traffic not matching the listed site leaves the tunnel.
        Assert.True(Rule(root, "domain")["invert"]!.GetValue<bool>());
        Assert.True(root["dns"]!["rules"]![0]!["invert"]!.GetValue<bool>());
        Assert.Equal("direct", root["route"]!["final"]!.GetValue<string>());
        await SubscriptionCoreValidator.CheckAsync(ConfigBuilder.ToJson(root));
    }

    [Fact]
    public void RussiaList_KeepsThePublishedEntriesAndFallsBackToTheSeedPerMissingKey()
    {
        // The blank and numeric entries are dropped, and the empty domains array is filled from
        // the built-in seed.
        var lists = RussiaList.Parse("""{"zone_suffixes":[".ru"," ",5],"domains":[]}""")!;
        Assert.Equal([".ru"], lists.ZoneSuffixes);
        Assert.Contains("gosuslugi.ru", lists.Domains);
        Assert.Null(RussiaList.Parse("""{"other":[".ru"]}"""));
        Assert.Null(RussiaList.Parse("not json"));
    }
}
