namespace Howl.Core;

/// <summary>Saturated ownership refusal is a separate bounded result, not an OTA protocol failure.</summary>
public sealed class ProbeAdmissionBusyException() : InvalidOperationException("Probe admission unavailable");

/// <summary>Bounded aggregate facts for console ownership; never expose callers or IP paths.</summary>
public sealed record ProbeAdmissionSnapshot(int Owned, int NonActive, int Waiting);

/// <summary>Owns exactly one bounded probe reservation until disposed.</summary>
public sealed class OwnedProbeLease : IDisposable
{
    private Action? _release;
    internal OwnedProbeLease(Action release) => _release = release;
    /// <summary>
    /// Atomically swapping in null runs the release at most once, even when Dispose is repeated or
    /// called concurrently.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
