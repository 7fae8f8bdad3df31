using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Howl.Core;

/// <summary>The core's own verdict on a config file: <c>&lt;core&gt; check -c &lt;config&gt;</c>.</summary>
public static class CoreCheck
{
    /// <summary>Throws with the core's output when it rejects the config; the message prefix marks a rejection by the core.</summary>
    public static void Run(string corePath, string configPath)
    {
        // Only the exit code decides. Standard output and error come back joined and trimmed.
        var (exit, output) = CoreProcess.Run(corePath, "check", "-c", configPath);
        // This message prefix is what marks a rejection by the core, so changing the text changes
        // that marker.
        if (exit != 0) throw new InvalidOperationException($"проверка конфигурации не пройдена: {output}");
    }
}

/// <summary>Version of the installed core, e.g. <c>1.11.0-lx.1</c>, from <c>&lt;core&gt; version</c>.</summary>
public static class CoreVersion
{
    public static string? Detect()
    {
        if (CoreLocator.Find() is not { } core) return null;
        // A missing core, a failed start or output without a match all give null rather than an
        // exception. The version is the non-space run after "sing-box version ".
        try { return Regex.Match(CoreProcess.Run(core, "version").Output, @"sing-box version (\S+)") is { Success: true } m ? m.Groups[1].Value : null; }
        catch { return null; }
    }
}

static class CoreProcess
{
    public static (int Exit, string Output) Run(string corePath, params string[] args)
    {
        var start = new ProcessStartInfo(corePath)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(corePath),
        };
        // ArgumentList quotes each argument on its own, so config paths with spaces arrive intact.
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Both streams are drained concurrently before waiting. Waiting first could block forever
        // once the unread pipe fills.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, (output.Result + errors.Result).Trim());
    }
}
