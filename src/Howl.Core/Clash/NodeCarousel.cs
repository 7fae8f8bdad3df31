/*
 * Moves the Howl group off its current server. It reads /proxies, follows the selection down to a
 * server, and lists the checkable candidates, with servers on the current site's host placed last.
 * It then takes batches of four from the rotation, probes each batch in parallel, and selects the
 * first one that answers. The rotation state lasts across calls until Reset.
 */
using System.Text.Json.Nodes;

namespace Howl.Core;

/// <summary>
/// "Switch server": leaves the current server of the Howl group for the next one that responds, preferring
/// another site, and rotates through the candidates across calls (<see cref="ReserveSweep"/>).
/// </summary>
public sealed class NodeCarousel(ClashApiClient clash, Func<IReadOnlyDictionary<string, NodeSites.Site>> sites)
{
    private const int BatchSize = 4;
    private readonly ReserveSweep _sweep = new();

    /// <summary>True when another responding server is now selected.</summary>
    public async Task<bool> SwitchAwayAsync(CancellationToken ct)
    {
        // The guard is captured before anything is read, so a newer session or network cancels the
        // final selection.
        var guard = clash.Reliability?.CaptureGuard();
        var proxies = await clash.GetProxiesAsync(ct);
        var map = proxies?["proxies"] as JsonObject;
        if (map?["Howl"] is not JsonObject group || group["all"] is not JsonArray all) return false;
        var selected = group["now"]?.GetValue<string>() ?? "";
        var current = RuntimeSelection.ResolveLeaf(proxies, selected) ?? selected;
        var known = sites();
        var here = known.TryGetValue(current, out var site) ? site.Host : null;
        var candidates = ConnectionCheckList.FromProxies(proxies!).Targets
            .Where(t => t.Checkable && t.Name != current)
            .Select(t => t.Name)
            .OrderBy(name => here is not null && known.TryGetValue(name, out var s) && s.Host == here)
            .ToList();
        var tried = new HashSet<string>(StringComparer.Ordinal);
        while (true)
        {
            var batch = _sweep.Next(candidates, BatchSize);
            // Only names not yet probed in this call pass. Once a batch holds nothing new, the
            // search ends with false.
            var fresh = batch.Names.Where(tried.Add).ToArray();
            if (fresh.Length == 0) return false;
            var delays = await Task.WhenAll(fresh.Select(async name => (Name: name, Delay: await MeasureAsync(name, ct))));
            _sweep.Complete(batch);
            // When no server answers, the default tuple's Name is null and the next batch is
            // tried.
            if (delays.FirstOrDefault(d => d.Delay > 0).Name is { } next)
            {
                // The raw group value read earlier is the expected one, so the PUT is skipped if
                // the group moved meanwhile.
                await clash.SelectIfCurrentAsync("Howl", next, selected, ct, guard);
                return true;
            }
        }
    }

    /// <summary>Forgets the rotation (the network changed).</summary>
    public void Reset() => _sweep.Reset();

    private async Task<int> MeasureAsync(string name, CancellationToken ct)
    {
        // Any failure other than the caller's own cancellation counts as no answer, 0.
        try { return await clash.MeasureConnectionAsync(name, 0, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return 0; }
    }
}
