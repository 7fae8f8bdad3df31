using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Howl.Core;

/// <summary>Checks a node without starting a proxy.</summary>
/// <remarks>
/// A node that stopped answering is the most common reason a connection is dead, and it is
/// only found out by the proxy's own URL test, which exists only while it is running. That
/// test asks «does the tunnel work», so it can also be explained by a busy server or a
/// heavily loaded connection. This asks a different question: does the machine answer on
/// that address at all.
///
/// TCP only, on purpose. UDP has no connection, so «found no port» cannot be told apart
/// from «the platform does not give us such a socket» and reported would be noise.
///
/// The socket is bound to the machine's physical adapter. Without that the verdict would
/// depend on whether our own tunnel happens to be running, because a tunnel can be told to
/// route the server's own address back into itself (VPNHood does exactly that). The
/// binding needs no administrator on any platform: IP_UNICAST_IF, so it applies even while
/// the tunnel is up.
/// </remarks>
public static class NodeReachability
{
    // <MSTCPIP.h>
    const SocketOptionName UnicastInterface = (SocketOptionName)31;

    // A proxy server that neither answers nor refuses takes its own default of seconds, and
    // a caller checking one node after another cannot wait for each in turn. A server that
    // fails to answer inside this is reported as such.
    const int DefaultTimeoutMs = 3000;

    /// <summary>
    /// Matching ignores case. Null, or any type not in TcpTypes, is not TCP, so CheckAsync answers
    /// Unknown for it.
    /// </summary>
    public static bool IsTcpProtocol(string type) => type is not null && TcpTypes.Contains(type);

    /// <summary>The servers of the given configuration, keyed by outbound tag.</summary>
    public static IReadOnlyDictionary<string, (string Host, int Port, string Protocol)> Endpoints(string configJson)
    {
        // Unparsable or non-object JSON yields an empty map rather than an exception from the
        // parse.
        var result = new Dictionary<string, (string, int, string)>(StringComparer.Ordinal);
        JsonObject? root;
        try { root = JsonNode.Parse(configJson) as JsonObject; } catch { return result; }
        if (root is null) return result;

        foreach (var key in new[] { "outbounds", "endpoints" })
        {
            if (root[key] is not JsonArray array) continue;
            foreach (var o in array.OfType<JsonObject>())
            {
                var tag = o["tag"]?.GetValue<string>();
                var type = o["type"]?.GetValue<string>();
                if (string.IsNullOrEmpty(tag) || string.IsNullOrEmpty(type)) continue;
                // Groups and Howl's service outbounds have no server of their own.
                if (type is "selector" or "urltest" or "direct" or "block" or "dns") continue;

                var host = o["server"]?.GetValue<string>();
                int port = o["server_port"]?.GetValue<int>() ?? 0;
                // The first peer is used only when there is no top-level server; any other peers
                // are ignored.
                if (host is null && o["peers"] is JsonArray { Count: > 0 } peers && peers[0] is JsonObject peer)
                {
                    host = peer["address"]?.GetValue<string>();
                    port = peer["port"]?.GetValue<int>() ?? 0;
                }
                // Entries without a host or a positive port are left out; a repeated tag keeps the
                // last one.
                if (!string.IsNullOrEmpty(host) && port > 0) result[tag] = (host, port, type);
            }
        }
        return result;
    }

    public static async Task<NodeReach> CheckAsync(string host, int port, string type,
        int timeoutMs = DefaultTimeoutMs, CancellationToken ct = default)
    {
        if (!IsTcpProtocol(type)) return NodeReach.Unknown;
        var iface = PhysicalInterfaceIndex();
        if (iface is null) return NodeReach.Unknown;

        // The check is about our route to the server, so it has to be done the same way the
        // tunnel does it: over IPv4. A server that has no IPv4 address of its own (an
        // IPv6-only one) says nothing here, and is reported as unknown rather than silent.
        if (!IPAddress.TryParse(host, out var address))
        {
            // A failed or timed-out lookup says nothing about the server, so it counts as Unknown,
            // not silent.
            try
            {
                // The lookup has its own timeout, so with the default a check can take about 6000
                // ms: 3000 for DNS, then 3000 for the connect.
                address = (await Dns.GetHostAddressesAsync(host, ct)
                        .WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), ct))
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch { return NodeReach.Unknown; }
        }
        if (address is null) return NodeReach.Unknown;

        using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            // For IPv4 this option reads the interface index in network byte order; the shift
            // moves the index's low byte to the top.
            sock.SetSocketOption(SocketOptionLevel.IP, UnicastInterface, iface.Value << 24);
            await sock.ConnectAsync(new IPEndPoint(address, port), ct)
                .AsTask().WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), ct);
            // Only a completed TCP handshake counts as an answer; nothing is sent over the
            // connection.
            return NodeReach.AddressAnswers;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return NodeReach.Unknown; }
        // Nothing came back in time, or the connection was refused.
        catch (TimeoutException) { return NodeReach.AddressSilent; }
        catch (SocketException) { return NodeReach.AddressSilent; }
        catch { return NodeReach.Unknown; }
    }

    static int? PhysicalInterfaceIndex()
    {
        // The fastest physical adapter that has an IPv4 index is taken.
        try
        {
            // OrderByDescending is stable, so adapters of equal speed keep the platform's order.
            // Any failure here gives null, and the check then reports Unknown.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(IsPhysical).OrderByDescending(n => n.Speed))
            {
                var index = nic.GetIPProperties().GetIPv4Properties()?.Index;
                // An adapter with index 0 or no IPv4 properties is skipped.
                if (index is > 0) return index;
            }
        }
        catch { }
        return null;
    }

    internal static bool IsPhysical(NetworkInterface n)
    {
        // An adapter counts only if it is up, is not loopback or tunnel, has no virtual mark in
        // its name or description, and has a gateway.
        if (n.OperationalStatus != OperationalStatus.Up) return false;
        if (n.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) return false;
        if (VirtualMarks.Any(m => n.Description.Contains(m, StringComparison.OrdinalIgnoreCase)
                               || n.Name.Contains(m, StringComparison.OrdinalIgnoreCase))) return false;
        // An adapter with no gateway is not a route to a remote server.
        try { return n.GetIPProperties().GatewayAddresses.Count > 0; }
        catch { return false; }
    }

    static readonly HashSet<string> TcpTypes = new(StringComparer.OrdinalIgnoreCase)
        { "vless", "vmess", "trojan", "shadowsocks", "http", "socks" };
    /// <summary>
    /// Matched as substrings of the adapter's name and description, ignoring case.
    /// </summary>
    static readonly string[] VirtualMarks = ["wintun", "sing-tun", "TAP-", "WFP", "Wi-Fi Direct", "Miniport"];
}
