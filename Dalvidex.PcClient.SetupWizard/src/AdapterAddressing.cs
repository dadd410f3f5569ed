using System.Net;

namespace Dalvidex.PcClient.SetupWizard;

/// <summary>
/// How an adapter's addressing is currently managed.
/// </summary>
/// <param name="IsAutomatic">True when the address comes from a DHCP server rather than being set by hand.</param>
/// <param name="Address">The current address, the one DHCP gave too.</param>
/// <param name="Mask">The current subnet mask, the one DHCP gave too.</param>
/// <param name="Gateway">The static gateway, or null if none is set.</param>
/// <param name="DnsServers">The static name servers.  Empty while the adapter answers to DHCP.</param>
public sealed record AdapterAddressing(
    bool IsAutomatic, IPAddress Address, IPAddress Mask, IPAddress? Gateway, IReadOnlyList<IPAddress> DnsServers);
