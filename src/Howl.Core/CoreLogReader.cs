namespace Howl.Core;

/// <summary>The sing-box core's log, howl-core.log, kept as <see cref="AppEventLog"/> keeps its own: one previous generation past 512 KB, records stamped the same way, so <see cref="AppEventLog.Merged"/> reads both.</summary>
public static class CoreLogReader
{
    const string FileName = "howl-core.log";
    const long MaxBytes = 512 * 1024;

    public static string PathIn(string directory) => Path.Combine(directory, FileName);
    static string PrevPathIn(string directory) => PathIn(directory) + ".1";

    /// <summary>Called before the core starts writing: past 512 KB the log becomes the previous generation.</summary>
    public static void RotateIfNeeded(string directory)
    {
        try
        {
            var path = PathIn(directory);
            // Rotates only above 512 KB (524288 bytes). A missing log or one of exactly that size
            // is left alone.
            if (!File.Exists(path) || new FileInfo(path).Length <= MaxBytes) return;
            // Overwriting drops the older previous generation, so at most two files exist.
            File.Move(path, PrevPathIn(directory), overwrite: true);
        }
        catch { /* the core starts with a longer log rather than not at all */ }
    }

    /// <summary>The newest <paramref name="maxLines"/> lines of both generations, oldest first.</summary>
    public static string ReadTailAllGenerations(string directory, int maxLines)
    {
        // The joining newline keeps the old file's last line apart from the new file's first.
        // Carriage returns and empty lines are removed.
        var lines = (AppEventLog.ReadShared(PrevPathIn(directory)) + "\n" + AppEventLog.ReadShared(PathIn(directory)))
            .Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0);
        // A maxLines of zero or less gives an empty string.
        return string.Join('\n', lines.TakeLast(maxLines));
    }
}
