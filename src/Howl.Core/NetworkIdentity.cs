using System.Linq;
using System.Net.NetworkInformation;

namespace Howl.Core;

/// <summary>
/// A string that uniquely describes the current network identity:
/// the active (physical, connected) interface plus its default gateway.
/// Changing networks alters the string. Same network => same string,
/// including across a suspend/resume. Empty string on error.
/// </summary>
public static class NetworkIdentity
{
    public static string Current()
    {
        try
        {
            // Fastest physical, up interface wins; OrderByDescending is stable, so equal speeds
            // keep the enumeration order.
            var iface = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ConnectivityWatchdog.IsPhysicalUp)
                .OrderByDescending(i => i.Speed)
                .FirstOrDefault();
            if (iface is null) return "";
            var gw = iface.GetIPProperties().GatewayAddresses
                         .Select(g => g.Address.ToString()).FirstOrDefault() ?? "";
            // Without a gateway the result still ends in "|", e.g. "eth0|", so it stays distinct
            // from the empty error value.
            return iface.Name + "|" + gw;
        }
        catch { return ""; }
    }
}
