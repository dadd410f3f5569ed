using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Dalvidex.PcClient.SetupWizard;

/// <summary>A connected network adapter and how it is addressed right now.</summary>
/// <param name="Index">The IPv4 interface index, which is what <c>netsh</c> takes as the name.</param>
/// <param name="Name">The connection name Windows shows, e.g. "Ethernet".</param>
public sealed record NetworkAdapter(int Index, string Name, AdapterAddressing Addressing);

/// <summary>Reads the adapters with <see cref="NetworkInterface"/>, fresh on every call.</summary>
public static class NetworkAdapters
{
    /// <summary>
    /// What the network page offers: the wired and Wi-Fi adapters (the ones a fixed address can go
    /// on), those that reach a router first, since the first one is the page's default.
    /// </summary>
    public static IReadOnlyList<NetworkAdapter> Usable() => Read(type =>
            type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.Wireless80211)
        .OrderBy(a => a.Addressing.Gateway is null)
        .ToList();

    /// <summary>Every adapter that is up and holds a usable IPv4 address, whatever its kind.</summary>
    public static IReadOnlyList<NetworkAdapter> Connected() => Read(_ => true).ToList();

    private static IEnumerable<NetworkAdapter> Read(Func<NetworkInterfaceType, bool> kind)
    {
        foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            NetworkAdapter? adapter;
            try
            {
                adapter = networkInterface.OperationalStatus == OperationalStatus.Up
                          && networkInterface.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                          && kind(networkInterface.NetworkInterfaceType)
                          && networkInterface.Supports(NetworkInterfaceComponent.IPv4)
                    ? ReadAdapter(networkInterface)
                    : null;
            }
            catch (NetworkInformationException)
            {
                // An adapter that goes away while it is being read is simply not listed.
                continue;
            }
            if (adapter is not null) yield return adapter;
        }
    }

    /// <summary>Null when the adapter has no usable IPv4 address (no cable, or no DHCP answer yet).</summary>
    private static NetworkAdapter? ReadAdapter(NetworkInterface networkInterface)
    {
        var properties = networkInterface.GetIPProperties();
        var ipv4 = properties.GetIPv4Properties();
        var unicast = properties.UnicastAddresses.FirstOrDefault(u => Ipv4.IsUsable(u.Address));
        if (unicast is null) return null;

        // The current values even on DHCP: the page shows them and the free-address search counts
        // from them. Name servers only when set by hand, so a DHCP adapter never looks "fixed".
        var gateway = properties.GatewayAddresses.Select(g => g.Address).FirstOrDefault(Ipv4.IsUsable);
        var dnsServers = ipv4.IsDhcpEnabled
            ? []
            : properties.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
        var addressing = new AdapterAddressing(ipv4.IsDhcpEnabled, unicast.Address, unicast.IPv4Mask, gateway, dnsServers);
        return new NetworkAdapter(ipv4.Index, networkInterface.Name, addressing);
    }
}
