/*
 * Turns start-with-Windows on or off by writing or deleting a value named after the app under the
 * current user's Run key. The value is the running executable's path in quotes, so spaces in the
 * path survive, and deleting a missing value does not throw.
 */
using Microsoft.Win32;
using Howl.Core;

namespace HowlApp;

/// <summary>Start with Windows: the current user's Run key names the app's own executable.</summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Any string value counts as enabled, whatever path it names.
        return key?.GetValue(Branding.AppName) is string;
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(Branding.AppName, $"\"{Environment.ProcessPath}\"");
        else key.DeleteValue(Branding.AppName, false);
    }
}
