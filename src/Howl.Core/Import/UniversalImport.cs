using System.Text.Json;
using System.Text.Json.Nodes;

namespace Howl.Core;

/// <summary>Whatever the user pastes, scans or opens: a Howl link or token, a server share link,
/// a sing-box profile, or the address of another provider's profile. Anything else is null.</summary>
public static class UniversalImport
{
    public static async Task<ImportOutcome?> TryImportAsync(string text, CancellationToken ct = default,
        HttpClient? http = null)
    {
        // Null input is treated as empty and ends in null.
        var s = text?.Trim() ?? "";
        // Anything starting with '{' is decided here. If it is not a JSON object, the result is
        // null, with no fallback to the other formats.
        if (s.StartsWith('{'))
        {
            try { if (JsonNode.Parse(s) is not JsonObject) return null; }
            catch (JsonException) { return null; }
            return new ImportOutcome(ImportKind.EditableProfile, null, s, Servers(s));
        }
        if (ShareLink.ToProfile(s) is { } share)
            return new ImportOutcome(ImportKind.EditableProfile, null, share.Json, share.Name);
        // Token parsing runs before the generic fetch, so any address it accepts is never fetched
        // as a foreign profile.
        if (DeepLink.ParseToken(s) is { } token)
            return new ImportOutcome(ImportKind.Howl, token, null, Loc.T("sub_source_own"));
        if (!Uri.TryCreate(s, UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
            return null;
        var raw = await new SubscriptionClient(http).FetchAsync(url.AbsoluteUri, null, ct);
        // SourceUrl keeps the trimmed text as entered, not the normalised AbsoluteUri.
        return new ImportOutcome(ImportKind.ForeignConfig, null, raw, Servers(raw)) { SourceUrl = s };
    }

    private static string Servers(string raw) => Loc.T("import_servers", SubscriptionCache.CountLocations(raw));
}

/// <summary>The app's own links (<c>howl://import-remote-profile?url=…</c>, whose URL-encoded address
/// carries <c>t=</c>), a subscription link or a bare token → the subscription token, else null.</summary>
public static class DeepLink
{
    public static string? ParseToken(string link)
    {
        var s = link?.Trim() ?? "";
        return SubscriptionLink.ParseToken(
            s.StartsWith("howl://", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(s) : s);
    }
}
