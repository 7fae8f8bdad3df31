using System;
using System.Collections.Generic;
using System.Linq;

namespace Howl.Core;

/// <summary>Per-protocol health of the installed local exits.</summary>
public static class PoolHealth
{
    /// <summary>Protocol of one local exit: the "· proto" in its tag, else the Clash type.</summary>
    public static string ProtocolOf(string tag, string clashType)
    {
        var i = tag.LastIndexOf(" · ", StringComparison.Ordinal);
        // Only the last " · " counts, so "NL · Amsterdam · vless" yields "vless". A tag ending in
        // the separator with nothing after it falls back to the Clash type.
        if (i >= 0 && i + 3 < tag.Length) return tag[(i + 3)..].Trim();
        return string.IsNullOrWhiteSpace(clashType) ? "?" : clashType;
    }

    /// <summary>Installed now, per protocol first-seen pool order, as (protocol, alive, total).</summary>
    public static IReadOnlyList<(string Protocol, int Alive, int Total)> ByProtocol(IEnumerable<PoolEntry> pool)
    {
        var order = new List<string>();
        var alive = new Dictionary<string, int>(StringComparer.Ordinal);
        var total = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var e in pool)
        {
            // Both counters start together on first sight, so the lookups at the end never miss
            // and output keeps pool order.
            if (!total.ContainsKey(e.Protocol)) { order.Add(e.Protocol); total[e.Protocol] = 0; alive[e.Protocol] = 0; }
            total[e.Protocol]++;
            if (e.Alive) alive[e.Protocol]++;
        }
        return order.Select(p => (p, alive[p], total[p])).ToList();
    }

    /// <summary>"tuic 2/6 · vless 41/42" — a no-data text when there is no pool yet.</summary>
    public static string Summary(IEnumerable<PoolEntry> pool)
    {
        var groups = ByProtocol(pool);
        return groups.Count == 0 ? "локации: нет данных" : string.Join(" · ", groups.Select(g => $"{g.Protocol} {g.Alive}/{g.Total}"));
    }

    /// <summary>Protocols with zero alive exits while at least one protocol is alive. Empty otherwise.</summary>
    public static IReadOnlyList<string> DeadProtocols(IEnumerable<PoolEntry> pool)
    {
        var groups = ByProtocol(pool);
        // When nothing is alive at all, the list stays empty, so a total outage is not reported
        // per protocol.
        return groups.Any(g => g.Alive > 0) ? groups.Where(g => g.Alive == 0).Select(g => g.Protocol).ToList() : Array.Empty<string>();
    }
}
