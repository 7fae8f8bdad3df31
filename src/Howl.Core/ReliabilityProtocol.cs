/*
 * Checks whether a version-2 service request carries a well-formed reliability command: submit,
 * poll or cancel. Validate first applies shared checks on the ids, the operation and the request
 * age. It then splits: poll and cancel need only a token, while the submit rules depend on the
 * operation.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Howl.Core;

public static class ReliabilityProtocol
{
    public const int MaximumTagChars = 256;
    public const long MaximumRequestAgeMs = 30_000;
    public static bool IsCommand(string command) => command is "reliability-submit" or "reliability-poll" or "reliability-cancel";
    /// <summary>
    /// Accepts only the 32-character lowercase form that round-trips through Guid formatting, so
    /// uppercase hex or Guid.Empty fails.
    /// </summary>
    public static bool CanonicalId([NotNullWhen(true)] string? value) => value?.Length == 32 && Guid.TryParseExact(value, "N", out var id) && id != Guid.Empty && id.ToString("N") == value;
    public static bool ValidSelectionFingerprint(string? value) => value is null || value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    public static bool ValidTag(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= MaximumTagChars && !value.Any(char.IsControl);
    public static bool Validate(ServiceRequest request, long nowMs)
    {
        var r = request.Reliability;
        // Age is measured against nowMs: a request created at 1000 passes up to 31000, and fails
        // at 31001 or at any time before 1000.
        if(!IsCommand(request.Cmd) || request.Protocol != 2 || r is null || request.Config is not null || request.Flag.HasValue || request.Lang is not null || request.UpdateVersion is not null || !CanonicalId(r.Session) || !CanonicalId(r.RequestId) || !Enum.IsDefined(r.Operation) || r.CreatedAtMs < 0 || nowMs < r.CreatedAtMs || nowMs - r.CreatedAtMs > MaximumRequestAgeMs)
            return false;
        // Commands other than submit must carry a token and an empty Target, with every
        // submit-only field left unset.
        if(request.Cmd != "reliability-submit")
            return CanonicalId(r.Token) && r.Target == "" && r.Group is null && r.Expected is null && r.ProfileId is null && r.PreferenceRevision == 0 && !r.ExpectedManualRevision.HasValue;
        if(r.Token is not null || !ValidTag(r.Target))
            return false;
        if(r.Operation == ReliabilityOperation.SeedPreference)
            return CanonicalId(r.ProfileId) && r.PreferenceRevision > 0 && r.ExpectedManualRevision >= 0 && r.Group is null && r.Expected is null;
        // Restore and manual-selection operations take no group, while the other operations need a
        // valid Group, with Expected optional.
        return r.ProfileId is null && r.PreferenceRevision == 0 && !r.ExpectedManualRevision.HasValue
            && (r.Operation is ReliabilityOperation.RestorePreference or ReliabilityOperation.RequireManualSelection ? r.Group is null && r.Expected is null : ValidTag(r.Group) && (r.Expected is null || ValidTag(r.Expected)));
    }
}
