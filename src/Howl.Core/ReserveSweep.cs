/*
 * Hands out names from an ordered pool in batches of up to six, skipping names already completed.
 * Once every name in the pool is done, a new generation starts so the sweep repeats. A lock guards
 * the shared state.
 */
namespace Howl.Core;

public sealed class ReserveSweep {
    private readonly object _gate = new();
    private readonly HashSet<string> _visited = new(StringComparer.Ordinal);
    private long _generation;
    public void Reset() { lock(_gate) { _visited.Clear(); _generation++; } }
    public Batch Next(IEnumerable<string> ordered, int limit) {
        if(limit is < 1 or > 6) throw new ArgumentOutOfRangeException(nameof(limit));
        lock(_gate) {
            var names = ordered.Distinct(StringComparer.Ordinal).ToArray();
            _visited.IntersectWith(names);
            // With pool a,b,c all visited and limit 2, the sweep restarts and returns a new
            // generation holding a and b.
            if(names.Length > 0 && names.All(_visited.Contains)) { _visited.Clear(); _generation++; }
            return new(_generation, names.Where(x => !_visited.Contains(x)).Take(limit).ToArray(), names.Length);
        }
    }
    /// <summary>
    /// Returns -1 for batches from an earlier generation, otherwise the visited count.
    /// </summary>
    public int Complete(Batch batch) { lock(_gate) { if(batch.Generation != _generation) return -1; _visited.UnionWith(batch.Names); return _visited.Count; } }
    public sealed record Batch(long Generation, string[] Names, int PoolSize);
}
