namespace Howl.Core;

/// <summary>What actually changed between a server's previous nodes and its fresh ones.</summary>
/// <param name="Added">In the server now, missing before.</param>
/// <param name="Removed">Gone from the server since the last fetch.</param>
/// <param name="Changed">Same tag, but the node itself differs.</param>
/// <param name="GroupsChanged">The selectors above it changed (which nodes they offer, or which one is picked) without any node's own settings changing.</param>
/// <remarks>
/// A removal is a bigger deal than an addition: if the node you're riding gets removed,
/// the active selection has to be resolved again. So it is worth knowing separately.
/// </remarks>
public sealed record NodeDiffResult(
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Changed,
    bool GroupsChanged)
{
    public bool Any => Added.Count > 0 || Removed.Count > 0 || Changed.Count > 0 || GroupsChanged;

    public IEnumerable<string> Tags => Added.Concat(Removed).Concat(Changed);

    /// <summary>
    /// Additions can't disturb a node already in use, so only changes and removals count; a null or
    /// empty tag never matches.
    /// </summary>
    public bool Touches(string tag) => !string.IsNullOrEmpty(tag) && (Changed.Contains(tag) || Removed.Contains(tag));

    public string Describe(int max = 6)
    {
        var parts = new List<string>();
        Add("изменены", Changed);
        Add("добавлены", Added);
        Add("убраны", Removed);
        // Group changes are mentioned only when no node-level part was written.
        if (parts.Count == 0 && GroupsChanged) parts.Add("изменились настройки групп");
        return string.Join("; ", parts);
        void Add(string label, IReadOnlyList<string> tags)
        {
            if (tags.Count == 0) return;
            var head = string.Join(", ", tags.Take(max));
            // With eight tags and max 6, the first six are listed, then a tail saying two more.
            parts.Add(tags.Count <= max ? $"{label} {head}" : $"{label} {head} и ещё {tags.Count - max}");
        }
    }
}
