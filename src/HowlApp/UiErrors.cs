using Howl.Core;

namespace HowlApp;

/// <summary>UI failures that nothing else reports go to the action log: type and code only, never a message that may hold a token.</summary>
internal static class UiErrors
{
    /// <summary>
    /// Message text handling is left to StartupLog.Failure; nothing here adds ex.Message.
    /// </summary>
    public static void Log(string area, Exception ex) => AppEventLog.Log(area, StartupLog.Failure(ex));
}
