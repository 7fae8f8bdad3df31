using System.Text.Json.Nodes;

namespace Howl.Core;

/// <summary>
/// Compares the nodes of the running config with a fresh subscription. The fresh copy first gets
/// Howl's own node tweaks, so only what the server changed counts; Howl's service outbounds
/// (direct/block/dns) are not nodes. Groups count by the nodes they offer and their default.
/// </summary>
public static class NodeDiff
{
    /// <summary>
    /// Returns tags added, removed and changed, in the fresh subscription's order, plus whether any
    /// group differs. A tag or type that is not a string throws out of here.
    /// </summary>
    public static NodeDiffResult Compare(string runningConfig, string freshSubscription)
    {
        var fresh = ConfigBuilder.Parse(freshSubscription);
        ConfigBuilder.ApplyNodeTweaks(fresh);
        var (oldNodes, oldGroups) = Split(ConfigBuilder.Parse(runningConfig));
        var (newNodes, newGroups) = Split(fresh);
        // Comparing counts catches a group that exists only in the old config, which the per-group
        // check cannot see because it runs over new groups only.
        return new NodeDiffResult(
            [.. newNodes.Keys.Where(t => !oldNodes.ContainsKey(t))],
            [.. oldNodes.Keys.Where(t => !newNodes.ContainsKey(t))],
            [.. newNodes.Where(n => oldNodes.TryGetValue(n.Key, out var old) && !JsonNode.DeepEquals(old, n.Value)).Select(n => n.Key)],
            oldGroups.Count != newGroups.Count || newGroups.Any(g => !oldGroups.TryGetValue(g.Key, out var old) || !JsonNode.DeepEquals(old, g.Value)));
    }

    private static (Dictionary<string, JsonNode> Nodes, Dictionary<string, JsonNode> Groups) Split(JsonObject root)
    {
        var nodes = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        var groups = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        foreach (var entry in ((root["outbounds"] as JsonArray) ?? []).Concat((root["endpoints"] as JsonArray) ?? []).OfType<JsonObject>())
        {
            var tag = entry["tag"]?.GetValue<string>() ?? "";
            switch (entry["type"]?.GetValue<string>())
            {
                case "selector" or "urltest":
                    // Only members and default are kept, so no other group field ever counts as a
                    // change.
                    groups[tag] = new JsonObject { ["outbounds"] = entry["outbounds"]?.DeepClone(), ["default"] = entry["default"]?.DeepClone() };
                    break;
                case "direct" or "block" or "dns": break;
                // A tag repeated across outbounds and endpoints keeps the later entry; a missing
                // tag becomes "".
                default: nodes[tag] = entry; break;
            }
        }
        return (nodes, groups);
    }
}
