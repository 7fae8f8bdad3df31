/*
 * Holds the pipe name, protocol version, command and status strings shared by client and service,
 * plus a check limiting alternate pipe names to the isolated test prefix; ServiceHello is the
 * server's first frame, rejected unless its Protocol matches Version and Authorized is true.
 */
using System;
using System.Linq;

namespace Howl.Core;

public static class ServiceProtocol
{
    public const string PipeName = "howl-service";

    public const int Version = 2;
    public const string CmdCancelStartup = "cancel-startup";
    public const string CmdStart = "start";
    public const string CmdClearLogs = "clearlogs", CmdPrepareUpdate = "prepare-update", CmdStop = "stop", CmdStatus = "status", CmdWatchdog = "watchdog", CmdKillSwitch = "killswitch";
    public const string CmdReliabilitySubmit = "reliability-submit", CmdReliabilityPoll = "reliability-poll", CmdReliabilityCancel = "reliability-cancel";
    /// <summary>
    /// StatusStopped also fills the synthesized reply when a non-streaming request gets no answer.
    /// </summary>
    public const string StatusRunning = "running", StatusStopped = "stopped";
    /// <summary>An isolated test endpoint's name.</summary>
    public static bool IsIsolatedTestPipe(string name) => name.Length <= 100 && name.StartsWith("howl-test-", StringComparison.Ordinal) && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
}

/// <summary>Server proof answered before any control request is honored.</summary>
public sealed record ServiceHello(int Protocol, bool Authorized, bool UpdateProgressSupported = false)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it stays false unless set.
    /// </summary>
    public bool ReliabilitySupported { get; init; }
}
