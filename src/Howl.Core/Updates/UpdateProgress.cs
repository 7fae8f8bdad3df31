/*
 * Defines update-preparation progress records and typed failures. UpdateProgressReporter forwards
 * each progress record to a callback. UpdateProgressValidation checks each record against the
 * expected version and the record before it. UpdateFailures turns any exception into a failure
 * code and each code into a localized message key.
 */
namespace Howl.Core;

public sealed record UpdatePreparationProgress(
    string Version,
    UpdatePreparationStage Stage,
    long Bytes = 0,
    long Total = 0);

// A stable, localizable preparation failure.
public sealed class UpdatePreparationException : InvalidOperationException {
    public UpdateFailureCode Code { get; }

    public UpdatePreparationException(UpdateFailureCode code) : base(UpdateFailures.Message(code)) => Code = code;
}

public static class UpdateFailures {
    /// <summary>
    /// The arm order matters, because the Win32Exception with native error 1223 must match before
    /// the general Win32Exception arm. Any unlisted exception falls back to ProtectedStorage.
    /// </summary>
    public static UpdateFailureCode Code(Exception error) => error switch {
        UpdatePreparationException typed => typed.Code,
        OperationCanceledException => UpdateFailureCode.Cancelled,
        TimeoutException => UpdateFailureCode.Timeout,
        HttpRequestException => UpdateFailureCode.Network,
        UnauthorizedAccessException or System.Security.SecurityException => UpdateFailureCode.ProtectedStorage,
        System.ComponentModel.Win32Exception { NativeErrorCode: 1223 } => UpdateFailureCode.UacCancelled,
        System.ComponentModel.Win32Exception => UpdateFailureCode.InstallerStart,
        IOException => UpdateFailureCode.Transfer,
        _ => UpdateFailureCode.ProtectedStorage
    };

    /// <summary>
    /// For example, Timeout builds the key "update_error_timeout", while None or an undefined value
    /// falls back to "update_error_protectedstorage".
    /// </summary>
    public static string Message(UpdateFailureCode code)
        => Loc.T("update_error_" + (Enum.IsDefined(code) && code != UpdateFailureCode.None ? code : UpdateFailureCode.ProtectedStorage).ToString().ToLowerInvariant());
}

/// <summary>
/// Calls the callback directly on the reporting thread, whereas Progress&lt;T&gt; posts to a
/// captured context.
/// </summary>
public sealed class UpdateProgressReporter(Action<UpdatePreparationProgress> report) : IProgress<UpdatePreparationProgress> {
    public void Report(UpdatePreparationProgress value) => report(value);
}

public static class UpdateProgressValidation {
    public static string SafeVersion(string? value) => UpdateChecker.ParseVersion(value) is null ? "invalid" : value!;

    public static bool IsValid(UpdatePreparationProgress value, string version, UpdatePreparationProgress? previous = null) {
        // Only the Checking stage may have a Total of 0. Verifying and Ready require Bytes to
        // equal Total. Total is capped at 268,435,456 bytes (256 MiB).
        if (UpdateChecker.ParseVersion(version) is null || value.Version != version || !Enum.IsDefined(value.Stage)
            || value.Bytes < 0 || value.Total < 0 || value.Total > 268_435_456 || value.Bytes > value.Total
            || ((value.Stage == UpdatePreparationStage.Checking) != (value.Total == 0))
            || (value.Stage is UpdatePreparationStage.Verifying or UpdatePreparationStage.Ready && value.Bytes != value.Total)) return false;
        // Stage and Bytes must not go backward. Total may change once, from the zero set during
        // Checking, and is fixed after that, so 0 then 5000 passes but a later 6000 fails.
        return previous is null || (value.Stage >= previous.Stage && value.Bytes >= previous.Bytes
            && (previous.Total == 0 || value.Total == previous.Total));
    }
}
