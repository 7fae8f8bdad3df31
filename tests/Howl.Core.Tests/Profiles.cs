namespace Howl.Core.Tests;

/// <summary>Small sing-box profiles that pass SubscriptionProfile.Inspect: the Howl selector over the given nodes.</summary>
static class Profiles
{
    /// <summary>
    /// Each node ends with a comma, which the final direct outbound closes. Tags and servers are
    /// inserted unescaped, so they must not contain quotes.
    /// </summary>
    public static string Of(params (string Tag, string Type, string Server)[] nodes) =>
        $$$"""
        {"outbounds":[{"type":"selector","tag":"Howl","outbounds":[{{{string.Join(",", nodes.Select(n => $"\"{n.Tag}\""))}}}]},
        {{{string.Concat(nodes.Select(n => $$"""{"type":"{{n.Type}}","tag":"{{n.Tag}}","server":"{{n.Server}}","server_port":443},"""))}}}
        {"type":"direct","tag":"direct"}],
        "dns":{"servers":[{"tag":"dns-local","type":"local"}],"rules":[]},
        "route":{"rules":[{"action":"sniff"}],"final":"Howl"}}
        """;

    public static readonly string Good = Of(("de", "vless", "de.example"), ("nl", "trojan", "nl.example"));

    /// <summary>A confirmed empty subscription: only the Howl selector over direct.</summary>
    public const string Empty = """
        {"inbounds":[{"type":"mixed","tag":"in"}],"dns":{"servers":[{"tag":"dns-local","type":"local"}]},
        "outbounds":[{"type":"selector","tag":"Howl","outbounds":["direct"],"default":"direct"},{"type":"direct","tag":"direct"}],
        "route":{"final":"Howl"}}
        """;
}
