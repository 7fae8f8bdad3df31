namespace Howl.Core;

/// <summary>One node's status as the proxy last measured it.</summary>
public sealed record PoolEntry(string Tag, string Protocol, int DelayMs)
{
    /// <summary>
    /// A delay of zero or below counts as dead, not as instant.
    /// </summary>
    public bool Alive => DelayMs > 0;
}
