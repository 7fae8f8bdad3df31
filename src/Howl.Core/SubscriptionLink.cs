namespace Howl.Core;

/// <summary>How the user designates their subscription: a full link like <c>https://host/path/<b>t=TOKEN</b></c>, or token directly (the old way).</summary>
public static class SubscriptionLink
{
    /// <summary>A value or link → subscription token, or null if it's clearly not one.</summary>
    public static string? ParseToken(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var s = input.Trim();
        if (s.Contains("://") || s.Contains("sub.html"))           // treat it as a link: take the t= parameter
        {
            int i = s.IndexOf("t=", StringComparison.OrdinalIgnoreCase);
            while (i > 0 && (char.IsAsciiLetterOrDigit(s[i - 1]) || s[i - 1] is '_' or '-')) i = s.IndexOf("t=", i + 1, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            s = s[(i + 2)..];
            int end = s.IndexOfAny(['&', '#', ' ']);
            if (end >= 0) s = s[..end];
        }
        // A token is 16 to 128 characters of ASCII letters, digits, '-' and '_'.
        if (s.Length < 16 || s.Length > 128) return null;
        if (!s.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')) return null;
        return s;
    }
}
