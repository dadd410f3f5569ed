using System.Net;
using Dalvidex.PcClient.SetupWizard;

namespace Dalvidex.PcClient.Tests;

/// <summary>The wizard's network page rules: what the cashier typed, turned into an address plan.</summary>
[Collection("Config")]
public sealed class WizardNetworkTests
{
    private static readonly IPAddress Host = IPAddress.Parse("192.168.1.60");
    private static readonly IPAddress Mask24 = IPAddress.Parse("255.255.255.0");
    private static readonly IPAddress Router = IPAddress.Parse("192.168.1.1");

    [Fact]
    public void AGoodAddressBecomesAPlanWithTheRouterAsNameServer()
    {
        // Fields are trimmed. An empty or blank name server counts as not given, so the router is
        // used.
        var problem = StaticAddressPlan.TryCreate(" 192.168.1.60 ", "255.255.255.0", "192.168.1.1", "", " ", out var plan);

        Assert.Equal(AddressProblem.None, problem);
        Assert.NotNull(plan);
        Assert.Equal(Host, plan.Address);
        Assert.Equal(Mask24, plan.Mask);
        Assert.Equal(Router, plan.Gateway);
        Assert.Equal([Router], plan.DnsServers);
    }

    [Theory]
    [InlineData("8.8.8.8", "8.8.8.8", new[] { "8.8.8.8" })]          // a repeated server is kept once
    [InlineData("", "1.1.1.1", new[] { "1.1.1.1" })]                 // one given: the router does not stand in
    [InlineData("8.8.4.4", "8.8.8.8", new[] { "8.8.4.4", "8.8.8.8" })] // the order given is kept
    public void NameServersAreKeptInOrderWithoutRepeats(string primary, string secondary, string[] expected)
    {
        Assert.Equal(AddressProblem.None, StaticAddressPlan.TryCreate("192.168.1.60", "255.255.255.0", "192.168.1.1", primary, secondary, out var plan));
        Assert.Equal(expected.Select(IPAddress.Parse), plan!.DnsServers);
    }

    [Fact]
    public void WithoutARouterTheNameServersStayEmpty()
    {
        // With no gateway there is no router to stand in as name server.
        Assert.Equal(AddressProblem.None, StaticAddressPlan.TryCreate("10.0.0.5", "255.0.0.0", "", "", "", out var plan));
        Assert.Null(plan!.Gateway);
        Assert.Empty(plan.DnsServers);
    }

    /// <summary>
    /// Each row breaks one rule. The result names the first check that fails.
    /// </summary>
    [Theory]
    [InlineData("192.168.1", "255.255.255.0", "", "", AddressProblem.InvalidAddress)]          // IPAddress.Parse would take it
    [InlineData("192.168.1.300", "255.255.255.0", "", "", AddressProblem.InvalidAddress)]
    [InlineData("192.168.1.60", "255.0.255.0", "", "", AddressProblem.InvalidMask)]            // ones not contiguous
    [InlineData("192.168.1.60", "255.255.255.255", "", "", AddressProblem.InvalidMask)]        // no room for a host
    [InlineData("192.168.1.0", "255.255.255.0", "", "", AddressProblem.ReservedAddress)]       // the network's own address
    [InlineData("192.168.1.255", "255.255.255.0", "", "", AddressProblem.ReservedAddress)]     // broadcast
    [InlineData("169.254.3.4", "255.255.0.0", "", "", AddressProblem.ReservedAddress)]         // link-local
    [InlineData("192.168.1.60", "255.255.255.0", "192.168.1.255", "", AddressProblem.InvalidGateway)]
    [InlineData("192.168.1.1", "255.255.255.0", "192.168.1.1", "", AddressProblem.SameAsGateway)]
    [InlineData("192.168.1.60", "255.255.255.0", "192.168.2.1", "", AddressProblem.OutsideNetwork)]
    [InlineData("192.168.1.60", "255.255.255.0", "192.168.1.1", "dns.google", AddressProblem.InvalidDns)]
    public void AnUnusableAddressNamesItsFirstProblem(string address, string mask, string gateway, string dns, AddressProblem expected)
    {
        // Any problem leaves plan null.
        Assert.Equal(expected, StaticAddressPlan.TryCreate(address, mask, gateway, dns, "", out var plan));
        Assert.Null(plan);
    }

    [Fact]
    public void APlanMatchesOnlyAnAdapterFixedExactlyToIt()
    {
        StaticAddressPlan.TryCreate("192.168.1.60", "255.255.255.0", "192.168.1.1", "8.8.8.8", "1.1.1.1", out var plan);
        IPAddress[] dns = [IPAddress.Parse("8.8.8.8"), IPAddress.Parse("1.1.1.1")];

        Assert.True(plan!.Matches(new AdapterAddressing(false, Host, Mask24, Router, dns)));
        // The same numbers handed out by DHCP are not fixed yet.
        Assert.False(plan.Matches(new AdapterAddressing(true, Host, Mask24, Router, dns)));
        // The order of the name servers is the order Windows tries them in.
        Assert.False(plan.Matches(new AdapterAddressing(false, Host, Mask24, Router, dns.Reverse().ToList())));
        // A plan with a gateway does not match an adapter without one.
        Assert.False(plan.Matches(new AdapterAddressing(false, Host, Mask24, null, dns)));
    }

    [Fact]
    public void FreeAddressesAreCountedFromTheEndOfTheNetwork()
    {
        // In a /24, the network's own address (.0) and broadcast (.255) are excluded, leaving 256
        // − 2 = 254. The host's own .77 is still counted.
        var hosts = Ipv4.HostsFromEnd(IPAddress.Parse("192.168.1.77"), Mask24).ToList();

        Assert.Equal(IPAddress.Parse("192.168.1.254"), hosts[0]);
        Assert.Equal(IPAddress.Parse("192.168.1.1"), hosts[^1]);
        Assert.Equal(254, hosts.Distinct().Count());
        Assert.DoesNotContain(IPAddress.Parse("192.168.1.255"), hosts);
        Assert.DoesNotContain(IPAddress.Parse("192.168.1.0"), hosts);
    }
}
