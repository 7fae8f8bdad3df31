using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Howl.Core;

namespace HowlApp;

/// <summary>Watches the Windows clipboard (a clipboard-format listener on a message-only window) and reports a
/// subscription token copied there: once per token, never one that was muted.</summary>
internal sealed class ClipboardWatcher(Action<string> onToken)
{
    private const int WmClipboardUpdate = 0x031D;
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private HwndSource? _window;

    public void Start()
    {
        // Start is idempotent; a second call keeps the existing listener.
        if (_window is not null) return;
        _window = new HwndSource(new HwndSourceParameters("Howl clipboard") { ParentWindow = new IntPtr(-3) }); // HWND_MESSAGE
        _window.AddHook(OnMessage);
        AddClipboardFormatListener(_window.Handle);
        Read(); // a token copied before the start counts too
    }

    public void Stop()
    {
        if (_window is null) return;
        // The listener is removed while the window handle still exists.
        RemoveClipboardFormatListener(_window.Handle);
        _window.Dispose();
        _window = null;
    }

    /// <summary>
    /// Muting adds to the same set as reported tokens, so a muted token is never reported. The set
    /// is never cleared.
    /// </summary>
    public void Mute(string token) => _seen.Add(token);

    /// <summary>The token in <paramref name="text"/>, if it was neither reported nor muted before.</summary>
    internal string? Take(string text) =>
        SubscriptionLink.ParseToken(text) is { } token && _seen.Add(token) ? token : null;

    private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmClipboardUpdate) Read();
        // handled is left false, so other hooks still see the message.
        return IntPtr.Zero;
    }

    private void Read()
    {
        string text;
        // A clipboard without text is read as an empty string.
        try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
        catch (ExternalException) { return; } // another program holds the clipboard; the next change is read
        if (Take(text) is { } token) onToken(token);
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool AddClipboardFormatListener(IntPtr hwnd);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
}
