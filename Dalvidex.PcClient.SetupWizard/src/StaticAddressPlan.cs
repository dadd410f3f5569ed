using System.Net;

namespace Dalvidex.PcClient.SetupWizard;

/// <summary>
/// A proposed static address: what the wizard offers on the network page and
/// compares against the adapter's current settings.
/// </summary>
/// <param name="Address">The host address the cafe network should use.</param>
/// <param name="Mask">The subnet mask the address sits in.</param>
/// <param name="Gateway">The cafe router, or null when there is none on the network.</param>
/// <param name="DnsServers">Name servers, in the order they were offered.</param>
public sealed record StaticAddressPlan(IPAddress Address, IPAddress Mask, IPAddress? Gateway, IReadOnlyList<IPAddress> DnsServers)
{
    /// <summary>True when the adapter is already set up as this plan describes it.</summary>
    public bool Matches(AdapterAddressing current) =>
        !current.IsAutomatic
        && Address.Equals(current.Address)
        && Mask.Equals(current.Mask)
        && Equals(Gateway, current.Gateway)
        && DnsServers.SequenceEqual(current.DnsServers);

    /// <summary>
    /// Validates a proposed address into a plan, or names the first thing that made
    /// it unusable so the wizard can say so in plain words.
    /// </summary>
    public static AddressProblem TryCreate(string address, string mask, string gateway, string primaryDns, string secondaryDns, out StaticAddressPlan? plan)
    {
        // Cleared first so every early return leaves plan null.
        plan = null;
        if (!Ipv4.TryParse(address, out var host)) return AddressProblem.InvalidAddress;
        // The mask is checked before the host test because that test depends on it.
        if (!Ipv4.TryParse(mask, out var subnet) || !Ipv4.IsSubnetMask(subnet)) return AddressProblem.InvalidMask;
        if (!Ipv4.IsHostAddress(host, subnet)) return AddressProblem.ReservedAddress;

        // The gateway is optional; a network without one is still accepted.
        IPAddress? router = null;
        if (!string.IsNullOrWhiteSpace(gateway))
        {
            // The gateway must itself be a valid host under the proposed mask before it is
            // compared with the address.
            if (!Ipv4.TryParse(gateway, out var parsed) || !Ipv4.IsHostAddress(parsed, subnet)) return AddressProblem.InvalidGateway;
            // This is checked before the network test, so an address equal to the gateway reports
            // SameAsGateway rather than OutsideNetwork.
            if (parsed.Equals(host)) return AddressProblem.SameAsGateway;
            if (!Ipv4.SameNetwork(host, parsed, subnet)) return AddressProblem.OutsideNetwork;
            router = parsed;
        }

        // Name servers may be left blank.  When they are, the cafe router is
        // used as the name server.
        var servers = new List<IPAddress>();
        foreach (var text in new[] { primaryDns, secondaryDns })
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            if (!Ipv4.TryParse(text, out var server)) return AddressProblem.InvalidDns;
            // A repeated server is kept once, at its first position. Matches compares the list in
            // order, so this order counts.
            if (!servers.Contains(server)) servers.Add(server);
        }
        // The router stands in only when both name servers are blank. With no gateway either, the
        // list stays empty.
        if (servers.Count == 0 && router is not null) servers.Add(router);

        plan = new StaticAddressPlan(host, subnet, router, servers);
        return AddressProblem.None;
    }
}
