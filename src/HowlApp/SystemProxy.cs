using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace HowlApp;

/// <summary>The user's proxy settings as they were before Howl pointed them at itself.</summary>
internal sealed record SavedProxy(bool Enabled, string Server, string Override);

/// <summary>The Windows (WinINet) per-user proxy: pointed at the local tunnel's mixed inbound and put back afterwards.</summary>
internal static class SystemProxy
{
    private const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int SettingsChanged = 39, Refresh = 37; // INTERNET_OPTION_SETTINGS_CHANGED, INTERNET_OPTION_REFRESH

    private static string Address(int port) => $"127.0.0.1:{port}";

    /// <summary>Points the system proxy at 127.0.0.1:<paramref name="port"/>; returns what was set before.</summary>
    public static SavedProxy? Enable(int port)
    {
        // CreateSubKey opens the key writable, creating it if absent.
        using var key = Registry.CurrentUser.CreateSubKey(SettingsKey);
        // Absent values are saved as disabled and empty strings, read before anything is
        // overwritten so Restore can put them back.
        var saved = new SavedProxy(key.GetValue("ProxyEnable") is int enabled && enabled != 0,
            key.GetValue("ProxyServer") as string ?? "", key.GetValue("ProxyOverride") as string ?? "");
        // "<local>" keeps local names off the proxy.
        Write(key, new SavedProxy(true, Address(port), "<local>"));
        return saved;
    }

    public static void Restore(SavedProxy saved)
    {
        using var key = Registry.CurrentUser.CreateSubKey(SettingsKey);
        Write(key, saved);
    }

    public static bool PointsToUs(int port)
    {
        using var key = Registry.CurrentUser.OpenSubKey(SettingsKey);
        return key?.GetValue("ProxyEnable") is int enabled && enabled != 0
            && key.GetValue("ProxyServer") as string == Address(port);
    }

    private static void Write(RegistryKey key, SavedProxy proxy)
    {
        key.SetValue("ProxyEnable", proxy.Enabled ? 1 : 0, RegistryValueKind.DWord);
        // An empty string deletes the value instead of storing "", so a value that was absent
        // before is absent again after Restore. A missing value is not an error.
        foreach (var (name, value) in new[] { ("ProxyServer", proxy.Server), ("ProxyOverride", proxy.Override) })
            if (value.Length > 0) key.SetValue(name, value);
            else key.DeleteValue(name, false);
        // Running programs re-read the settings only when told.
        InternetSetOption(IntPtr.Zero, SettingsChanged, IntPtr.Zero, 0);
        // The return values are ignored, so a failed notification does not undo the registry
        // write.
        InternetSetOption(IntPtr.Zero, Refresh, IntPtr.Zero, 0);
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr handle, int option, IntPtr buffer, int length);
}
