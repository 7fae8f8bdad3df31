/*
 * Holds fixed brand values, and builds two URLs from them by string interpolation; callers read
 * the constants directly.
 */
namespace Howl.Core;

/// <summary>
/// Brand constants: name, colours, hosts, profile tags and local ports.
/// </summary>
public static class Branding
{
    public const string AppName = "Howl";

    public const string ColorInk = "#0A0E14";
    public const string ColorMint = "#19E3B1";

    public const string SubscriptionHost = "https://subscriptions.example";
    public const string UpdateManifestUrl = "https://downloads.example/win/update.json";
    public const string ExitIpUrl = "https://ip.example/json";

    public const string SelectorTag = "Howl";
    public const string AutoTag = "auto";
    public const int ClashPort = 39280;
    public const int LocalClashPort = 39281;
    public const int LocalSocksPort = 32080;

    /// <summary>
    /// The token is inserted as the t query parameter as given, and the format is always singbox.
    /// </summary>
    public static string SubscriptionUrl(string token)
        => $"{SubscriptionHost}/sub.html?t={token}&format=singbox";

    /// <summary>
    /// lang becomes the first path segment of the cabinet address.
    /// </summary>
    public static string CabinetUrl(string lang) => $"https://cabinet.example/{lang}/user.html";
}
