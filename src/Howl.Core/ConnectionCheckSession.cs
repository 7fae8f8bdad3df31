/*
 * Tracks the rows of one connection-check run in memory and counts its progress by state. Begin
 * picks the active names, sets each to Queued and returns a new generation number. Apply accepts
 * an update only for that generation, an active name and a row whose Finished flag is not yet set.
 * Cancel marks unfinished rows Cancelled and bumps the generation so later updates from the old
 * run are refused. Every counter reads only the active names, while rows from earlier runs stay in
 * the dictionary until a reset.
 */
namespace Howl.Core;

/// <summary>
/// A generation-isolated in-memory connection-test run. Every completed
/// attempt can be reconciled to its server row, while returning only the
/// shown server list is a pure in-place repaint with no per-item removal.
/// </summary>
public sealed class ConnectionCheckSession
{
    /// <summary>
    /// Holds the latest update per name; entries outside the active set survive a Begin without
    /// reset, so Items and Unresolved can still include them.
    /// </summary>
    readonly Dictionary<string, ConnectionProbeUpdate> _items =
        new(StringComparer.Ordinal);
    public long Generation { get; private set; }

    public IReadOnlyCollection<ConnectionProbeUpdate> Items => _items.Values;
    HashSet<string> _active = new(StringComparer.Ordinal);
    public int Total => _active.Count;
    public int Completed => _active.Count(n =>
    {
        var item = _items[n];
        return item.Finished &&
               item.State is not (ConnectionProbeState.Cancelled or ConnectionProbeState.NotChecked);
    });
    public int Working => _active.Count(n => _items[n].State == ConnectionProbeState.Working);
    public int Repeating => _active.Count(n =>
        _items[n].State is ConnectionProbeState.RetryWaiting or
        ConnectionProbeState.Retrying);
    public int Running => _active.Count(n =>
        _items[n].State is ConnectionProbeState.Checking or ConnectionProbeState.Retrying);
    public int Queued => _active.Count(n => _items[n].State == ConnectionProbeState.Queued);
    public int WaitingToRetry => _active.Count(n => _items[n].State == ConnectionProbeState.RetryWaiting);
    public int FirstPassCompleted => _active.Count(n =>
        _items[n].State is ConnectionProbeState.RetryWaiting or ConnectionProbeState.Retrying or
        ConnectionProbeState.Working or ConnectionProbeState.NoReply or ConnectionProbeState.Failed);
    /// <summary>
    /// Counts rows that reached a second attempt or are waiting for one; RetryCompleted also
    /// requires Attempt 2, so it never exceeds this count.
    /// </summary>
    public int RetryTotal => _active.Count(n =>
        _items[n].Attempt == 2 || _items[n].State == ConnectionProbeState.RetryWaiting);
    public int RetryCompleted => _active.Count(n =>
    {
        var item = _items[n];
        return item.Attempt == 2 && item.Finished &&
               item.State is not (ConnectionProbeState.Cancelled or ConnectionProbeState.NotChecked);
    });
    /// <summary>
    /// Reads every stored row, not only active ones, and keeps each name whose state is anything
    /// other than Working.
    /// </summary>
    public string[] Unresolved => _items.Values
        .Where(v => v.State is not ConnectionProbeState.Working)
        .Select(v => v.Name).ToArray();

    public long Begin(
        IEnumerable<string> names,
        bool reset = false)
    {
        if (reset) _items.Clear();
        // Duplicate names collapse here, so Total counts each ordinal-distinct name once.
        _active = names.ToHashSet(StringComparer.Ordinal);
        foreach (var name in _active)
            _items[name] = new ConnectionProbeUpdate(
                name, ConnectionProbeState.Queued, 0, 0);
        // Pre-increment: the first Begin returns 1, and a Cancel followed by another Begin moves
        // it from 1 to 3.
        return ++Generation;
    }

    public bool Apply(long generation, ConnectionProbeUpdate update)
    {
        // Late or foreign updates are dropped: with Generation 3, an update stamped 2 returns
        // false, as does any update for a row whose Finished flag is already set.
        if (generation != Generation || !_active.Contains(update.Name) ||
            _items[update.Name].Finished)
            return false;
        _items[update.Name] = update;
        return true;
    }

    public void Cancel()
    {
        foreach (var name in _active)
        {
            if (!_items[name].Finished)
                _items[name] = new ConnectionProbeUpdate(
                    name, ConnectionProbeState.Cancelled, 0, 0);
        }
        // Bumping the generation makes Apply refuse any update still arriving for the cancelled
        // run.
        Generation++;
    }
}
