using System.Collections.Concurrent;

namespace Howl.Core;

/// <summary>
/// The location latency probe: a location that answers nothing is confirmed once
/// before its silence stands, so one quiet round does not count as not responding.
/// </summary>
public static class LocationProbe
{
    /// <summary>One measured location; <see cref="DelayMs"/> is measured milliseconds,
    /// 0 while it has not answered.</summary>
    public readonly record struct Result(string Name, int DelayMs, bool Final);

    /// <summary>Measures every unique name concurrently; a name that measured 0 is
    /// re-measured once after <paramref name="confirmDelay"/> before the 0 stands.
    /// <paramref name="progress"/> receives each value as it is known, before the
    /// slowest name has answered. The returned map holds every measured name.</summary>
    public static async Task<IReadOnlyDictionary<string, int>> RunAsync(
        IEnumerable<string> names,
        Func<string, CancellationToken, Task<int>> measure,
        Func<string, CancellationToken, Task<int>> confirm,
        TimeSpan confirmDelay,
        IProgress<Result>? progress = null,
        CancellationToken ct = default)
    {
        var result = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
        await Task.WhenAll(names.Distinct().Select(async name =>
        {
            var delay = await SafeAsync(measure, name, ct);
            result[name] = delay;
            // Not final while silent, because a confirmation still follows.
            progress?.Report(new Result(name, delay, Final: delay > 0));
        }));
        // Any value of 0 or below, negative included, counts as silent and gets confirmed.
        var silent = result.Where(p => p.Value <= 0).Select(p => p.Key).ToList();
        if (silent.Count == 0)
            return new Dictionary<string, int>(result, StringComparer.Ordinal);
        // This wait honours ct, so cancelling here throws and returns no map.
        await Task.Delay(confirmDelay, ct);
        await Task.WhenAll(silent.Select(async name =>
        {
            var delay = await SafeAsync(confirm, name, ct);
            // Only a positive confirmation replaces the first value, so a failed confirmation
            // leaves the original 0 or below in the map.
            if (delay > 0) result[name] = delay;
            progress?.Report(new Result(name, Math.Max(delay, 0), Final: true));
        }));
        return new Dictionary<string, int>(result, StringComparer.Ordinal);
    }

    private static async Task<int> SafeAsync(
        Func<string, CancellationToken, Task<int>> measure, string name, CancellationToken ct)
    {
        try { return await measure(name, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return 0; }
    }
}
