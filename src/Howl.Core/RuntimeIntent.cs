/*
 * Holds the current runtime intent as an immutable record under a lock, so a caller can keep an
 * older record and later use IsCurrent to test whether it still holds. Each change replaces the
 * whole record, and record equality compares all four fields.
 */
namespace Howl.Core;

public sealed record RuntimeIntent(string Session, long Config, long Network, long Manual);

public sealed class RuntimeIntentGuard
{
    private readonly object _gate = new();
    private RuntimeIntent _current = new("", 0, 0, 0);
    private bool _running;
    public RuntimeIntent Current { get { lock (_gate) return _current; } }
    public RuntimeIntent Start(bool continuation = false)
    {
        lock (_gate)
        {
            // A continuation while running keeps the session and only bumps Config. Otherwise a
            // fresh session id is made and Manual is also bumped, so records from any earlier
            // start never compare equal.
            _current = continuation && _running ? _current with { Config = _current.Config + 1 }
                : new RuntimeIntent(Guid.NewGuid().ToString("N"), _current.Config + 1, _current.Network, _current.Manual + 1);
            _running = true;
            return _current;
        }
    }
    public RuntimeIntent Manual() { lock (_gate) return _current = _current with { Manual = _current.Manual + 1 }; }
    public void NetworkChanged() { lock (_gate) _current = _current with { Network = _current.Network + 1 }; }
    public void Stop() { lock (_gate) { _running = false; _current = _current with { Manual = _current.Manual + 1 }; } }
    /// <summary>
    /// This is false after Stop even for the latest record, because _running is checked first.
    /// </summary>
    public bool IsCurrent(RuntimeIntent intent) { lock (_gate) return _running && _current == intent; }
}
