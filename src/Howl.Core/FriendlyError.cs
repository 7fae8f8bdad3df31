using System.Net.Sockets;

namespace Howl.Core;

/// <summary>A failure as the user reads it: one localized sentence, and the technical line for the details box.
/// Howl's own failures already carry their localized sentence; the platform's get one by type.</summary>
public static class FriendlyError
{
    /// <summary>
    /// Arm order matters. The status-code case must precede the general HttpRequestException, and a
    /// TaskCanceledException counts as a timeout only with a TimeoutException inside; a plain
    /// cancellation shows its message.
    /// </summary>
    public static string Describe(Exception error) => error switch
    {
        ServiceAccessException => Loc.T("health_detail_service_access"),
        StartupTimeoutException => error.Message,
        TimeoutException or TaskCanceledException { InnerException: TimeoutException } => Loc.T("err_friendly_timeout"),
        HttpRequestException { StatusCode: { } status } => Loc.T("err_friendly_http", (int)status),
        HttpRequestException or SocketException => Loc.T("err_friendly_network"),
        _ => error.Message,
    };

    /// <summary>
    /// Recurses through inner exceptions, one line each, outermost first.
    /// </summary>
    public static string Technical(Exception error)
        => $"{error.GetType().FullName}: {error.Message}" + (error.InnerException is { } inner ? Environment.NewLine + Technical(inner) : "");
}
