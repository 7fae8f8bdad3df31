using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using Howl.Core;

namespace HowlApp;

/// <summary>Lets the current Windows account control the Howl service. Adding an operator needs administrator
/// rights, so the app starts its own executable elevated in a mode that does only that.</summary>
internal static class ServiceAuthorization
{
    /// <summary>Command-line mode of the elevated copy: <c>--authorize-service &lt;sid&gt;</c>.</summary>
    internal const string Mode = "--authorize-service";

    public static async Task AuthorizeCurrentUserAsync()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // The SID travels on the command line: an administrator's consent may run the copy under another account.
        using var elevated = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
        {
            Arguments = $"{Mode} {identity.User!.Value}",
            UseShellExecute = true,
            Verb = "runas",
        }) ?? throw new Win32Exception();
        // If the user declines the elevation prompt, Process.Start throws.
        await elevated.WaitForExitAsync();
        // A non-zero exit comes from RunElevated's failure path, which has already logged the
        // cause.
        if (elevated.ExitCode != 0) throw new UnauthorizedAccessException(Loc.T("service_access_failed"));
    }

    /// <summary>The elevated mode's whole work; returns the process exit code.</summary>
    internal static int RunElevated(string[] args)
    {
        try
        {
            // args[1] is the SID that follows Mode; a missing argument throws and is reported as
            // exit code 1.
            ServiceStorageSecurity.AuthorizeUser(args[1]);
            return 0;
        }
        catch (Exception ex)
        {
            // Logged through StartupLog.Failure rather than ex.Message.
            AppEventLog.Log("служба", "доступ к службе не выдан: " + StartupLog.Failure(ex));
            return 1;
        }
    }
}
