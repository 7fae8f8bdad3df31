/*
 * Builds the data directory paths for the service, the machine-wide program data and the per-user
 * data. By default these sit under the common and roaming application data folders. After
 * UseIsolatedPreviewDirectory, all three move under a new folder in the temp directory.
 * CoreLocator looks for howl-core.exe next to the application, then in a "core" subfolder of each
 * ancestor directory.
 */
using System.IO;

namespace Howl.Core;

public static class HowlPaths
{
    private static string? _previewRoot;

    /// <summary>
    /// Each call picks a fresh GUID folder, and the getters recompute their paths on every read, so
    /// paths read before the call keep pointing at the old location.
    /// </summary>
    public static void UseIsolatedPreviewDirectory()
        => _previewRoot = Path.Combine(
            Path.GetTempPath(), "Howl-preview-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Unlike the other two getters, this one does not create its directory.
    /// </summary>
    public static string ServiceDataDir => _previewRoot is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Howl.Service")
        : Path.Combine(_previewRoot, "service");

    public static string ProgramDataDir
    {
        get
        {
            var d = _previewRoot is null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Howl")
                : Path.Combine(_previewRoot, "program");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    public static string UserDataDir
    {
        get
        {
            var d = _previewRoot is null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Howl")
                : Path.Combine(_previewRoot, "user");
            Directory.CreateDirectory(d);
            return d;
        }
    }
}

public static class CoreLocator
{
    public static string? Find()
    {
        var candidate = Path.Combine(AppContext.BaseDirectory, "howl-core.exe");
        if (File.Exists(candidate)) return candidate;
        // Starts at the base directory itself and climbs to the root. Example: from C:\app\bin it
        // tries C:\app\bin\core, then C:\app\core, then C:\core.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var next = Path.Combine(dir.FullName, "core", "howl-core.exe");
            if (File.Exists(next)) return next;
        }
        return null;
    }
}
