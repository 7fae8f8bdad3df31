using System.Text.Json.Nodes;

namespace Howl.Core;

/// <summary>
/// Howl's own routing on top of the profile, from the settings: the listed sites and programs go around
/// the tunnel, or with an "only selected" switch they alone use it (the injected rules are inverted, so
/// everything else goes direct; an empty list sends everything direct). Program rules need TUN, i.e. the
/// service; the local proxy leaves them out. The Russia list, when given, goes direct as well.
/// </summary>
public static class SelectiveRouting
{
    /// <summary>
    /// Russia goes in after the others and outside Inject, so an "only selected" switch never
    /// inverts it.
    /// </summary>
    public static void Apply(JsonObject root, AppSettings settings, bool viaService, RussiaLists? russia)
    {
        var domains = DomainSanitizer.Parse(settings.SplitDomains);
        Inject(root, settings.OnlySelectedDomains, domains.Count, () => ConfigBuilder.InjectSplitTunnel(root, domains));
        if (viaService)
        {
            var programs = ProgramBypass.Parse(settings.SplitPrograms);
            Inject(root, settings.OnlySelectedPrograms, programs.Count, () => ConfigBuilder.InjectProgramBypass(root, programs));
        }
        if (russia is not null) ConfigBuilder.InjectRussiaDirect(root, russia);
    }

    private static void Inject(JsonObject root, bool only, int count, Action inject)
    {
        // New rules are found by reference. Anything in the route or DNS rules that was absent
        // before inject() gets invert.
        var before = Rules(root).ToHashSet();
        inject();
        if (!only) return;
        foreach (var rule in Rules(root).Where(r => !before.Contains(r))) rule!["invert"] = true;
        // An empty list with "only" inverts nothing, so the final outbound becomes direct instead.
        if (count == 0 && root["route"] is JsonObject route)
        {
            route["final"] = "direct";
            ConfigBuilder.EnsureDirectOutbound(root);
        }
    }

    private static IEnumerable<JsonNode?> Rules(JsonObject root) =>
        ((root["route"]?["rules"] as JsonArray) ?? []).Concat((root["dns"]?["rules"] as JsonArray) ?? []);
}
