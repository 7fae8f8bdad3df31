using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Howl.Core;

/// <summary>Who serves the service pipe and whether the installation beside this program can be trusted.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsPipeIdentity
{
    private const string ServiceExe = "HowlService.exe";

    /// <summary>Where the app and <c>HowlService.exe</c> are installed: this program's own directory.</summary>
    public static string InstallationDirectory => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

    /// <summary>The installation directory and <c>HowlService.exe</c> pass the owner and ACL rules of <see cref="ServiceStorageSecurity"/>.</summary>
    public static bool ValidateInstallation()
    {
        // Only access and IO errors map to false; other exceptions propagate.
        try
        {
            ServiceStorageSecurity.ValidateProtectedPath(InstallationDirectory, true);
            ServiceStorageSecurity.ValidateProtectedPath(Path.Combine(InstallationDirectory, ServiceExe), false);
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException) { return false; }
    }

    /// <summary>The pipe's server must be <c>HowlService.exe</c> from the installation directory, and the pipe must be owned by LocalSystem or the account <see cref="ServiceStorageSecurity.IsTrustedOwner"/> names (only such a process can create it so).</summary>
    public static void VerifyServer(NamedPipeClientStream pipe)
    {
        // The server PID comes from the pipe handle itself. The process is opened for limited
        // query only.
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid)) throw new ServiceAccessException();
        using var process = OpenProcess(QueryLimitedInformation, false, pid);
        var path = new char[1024];
        // length is in and out: the buffer size going in, the characters written coming out. A
        // path over 1024 characters makes the query fail.
        var length = path.Length;
        if (process.IsInvalid || !QueryFullProcessImageName(process, 0, path, ref length)) throw new ServiceAccessException();
        var expected = Path.Combine(InstallationDirectory, ServiceExe);
        // Ordinal, case-insensitive comparison of the full image path.
        if (!string.Equals(new string(path, 0, length), expected, StringComparison.OrdinalIgnoreCase)) throw new ServiceAccessException();
        if (pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner
            || !ServiceStorageSecurity.IsTrustedOwner(owner))
            throw new ServiceAccessException();
    }

    /// <summary>The file's hard-link count.</summary>
    public static int LinkCount(string path)
    {
        // OpenReparsePoint reads the count of a link itself rather than its target, and
        // BackupSemantics lets directories open. Only attribute-read access is requested.
        using var file = CreateFile(path, ReadAttributes, 7, IntPtr.Zero, 3, BackupSemantics | OpenReparsePoint, IntPtr.Zero);
        if (file.IsInvalid || !GetFileInformationByHandle(file, out var info))
            throw new UnauthorizedAccessException(Loc.T("err_update_protected"));
        return (int)info.NumberOfLinks;
    }

    private const uint QueryLimitedInformation = 0x1000, ReadAttributes = 0x80;
    private const uint BackupSemantics = 0x02000000, OpenReparsePoint = 0x00200000;

    [StructLayout(LayoutKind.Sequential)] private struct FileInformation
    {
        public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
        public uint VolumeSerialNumber, SizeHigh, SizeLow, NumberOfLinks, IndexHigh, IndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, char[] name, ref int size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);
}
