using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvidex.PcClient.SetupWizard;

/// <summary>
/// Fixes this PC's address so the cashier app can always find it.
///
/// The address of a Windows PC usually comes from DHCP, and the router hands
/// out a new one from time to time, so the address the cashier saved stops
/// pointing at this PC. A DHCP reservation would also work, but it is made on
/// the router. Here the numbers are pinned on the PC itself with <c>netsh</c>.
/// </summary>
public sealed class NetworkConfigurator
{
    private const int GatewayProbeAttempts = 3;
    /// <summary>
    /// Only this many candidates from the end of the range are probed, and all of them at once, so
    /// a suggestion costs about one ping timeout rather than twelve.
    /// </summary>
    private const int SuggestionCandidates = 12;
    private const int PingTimeoutMs = 1500;

    /// <summary>
    /// Full path under the system folder, so the netsh that runs is the one in Windows and not one
    /// found first on the search path.
    /// </summary>
    private static readonly string Netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
    private static readonly TimeSpan AddressSettleTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan AutomaticLeaseTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    private readonly Action<string> _log;

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(uint destinationAddress, uint sourceAddress, byte[] hardwareAddress, ref uint hardwareAddressLength);

    /// <summary>
    /// Asked before changing anything: "is this address really free?"
    ///
    /// <c>netsh</c> validates the range and the subnet mask, but it happily
    /// accepts an address that another device already answers to — this PC
    /// and that one would then share one address, which is worse than the
    /// problem this is meant to fix. ARP and ICMP are asked at the same time
    /// and either one answering counts:
    ///
    /// <para>
    /// ARP goes only as far as the directly attached network, but on that
    /// segment a device that filters ICMP must still answer ARP. ICMP also
    /// covers what ARP cannot reach.
    /// </para>
    /// </summary>
    public async Task<bool> IsAddressInUseAsync(IPAddress candidate)
    {
        // SendARP blocks, so it runs on the thread pool while the ping goes out, and the check
        // lasts as long as the slower of the two.
        var arp = Task.Run(() => AnswersArp(candidate));
        var ping = AnswersPingAsync(candidate);
        await Task.WhenAll(arp, ping);
        // Both tasks have finished after WhenAll, so Result does not block here.
        return arp.Result || ping.Result;
    }

    /// whether the address answers an ICMP echo; any error counts as no answer
    private static async Task<bool> AnswersPingAsync(IPAddress address)
    {
        try
        {
            using var ping = new Ping();
            var outcome   = await ping.SendPingAsync(address, PingTimeoutMs);
            return outcome.Status == IPStatus.Success;
        }
        catch (Exception)
        {
            // An address that cannot be pinged at all is treated as silent; ARP still gets its say
            // in the caller.
            return false;
        }
    }

    /// <param name="log">trace for <c>setup.log</c></param>
    public NetworkConfigurator(Action<string> log) => _log = log;

    /// A free address counted from the end of the range, skipping the one this
    /// PC has right now and the gateway.
    public async Task<IPAddress?> SuggestFreeAddressAsync(AdapterAddressing addressing)
    {
        // Both the current address and the gateway are left out before Take, so they never use up
        // one of the twelve slots.
        var candidates = Ipv4
            .HostsFromEnd(addressing.Address, addressing.Mask)
            .Where(candidate => !candidate.Equals(addressing.Address)
                             && !candidate.Equals(addressing.Gateway))
            .Take(SuggestionCandidates)
            .ToList();

        // Results come back in the same order as the candidates, which is what lets the index line
        // them up below.
        var inUse = await Task.WhenAll(candidates.Select(IsAddressInUseAsync));
        var free  = candidates
            .Where((_, index) => !inUse[index])
            .FirstOrDefault();
        _log($"network: free address at the end of the range: {free?.ToString() ?? "none found"}");
        return free;
    }

    /// <summary>
    /// Applies the plan, then waits until the PC is actually reachable on it
    /// before reporting success.
    ///
    /// <c>netsh</c> returns as soon as it has asked, and the new address takes
    /// a few more seconds to finish duplicate-address detection — reporting
    /// "done" at that point would send the cashier looking at an address the
    /// PC does not have yet. If the address does not hold, the previous
    /// settings are put back.
    /// </summary>
    public async Task<ApplyOutcome> UseStaticAsync(NetworkAdapter adapter, StaticAddressPlan plan, Action onAboutToWrite)
    {
        // asked before anything is written: once the new numbers are in, this
        // PC would answer for the address itself
        if (!plan.Address.Equals(adapter.Addressing.Address) &&
            await IsAddressInUseAsync(plan.Address))
        {
            _log($"network: {plan.Address} already answers on this network — nothing was changed");
            return ApplyOutcome.AddressInUse;
        }

        // Called only once the check has passed, so the caller hears about the coming network drop
        // only when a write will actually follow.
        onAboutToWrite();
        _log($"network: fixing interface {adapter.Index} ({adapter.Name}) at {plan.Address} mask {plan.Mask} gateway {plan.Gateway}");

        // Short-circuits in order: a failed write skips the wait, and a failed wait skips the
        // gateway probe; any one of the three leads to a restore.
        if (!await WriteStaticAsync(adapter.Index, plan.Address, plan.Mask, plan.Gateway, plan.DnsServers) ||
            !await HoldsAddressAsync(adapter.Index, plan.Address) ||
            !await ReachesGatewayAsync(plan.Gateway))
        {
            _log("network: fixed address did not hold — restoring the previous settings");
            // A restore runs even when only part of the write went in, since the DNS servers may
            // already have changed before the address command failed.
            return await RestoreAsync(adapter);
        }

        _log("network: fixed address is live");
        return ApplyOutcome.Applied;
    }

    /// <summary>
    /// Puts the PC back the way the adapter was read before the change. Only
    /// called when the new address was set but never came up — leaving the PC
    /// on an address the user was never shown is worse than going back.
    /// </summary>
    private async Task<ApplyOutcome> RestoreAsync(NetworkAdapter adapter)
    {
        // These are the settings read before the change; the adapter object itself is not reread
        // here.
        var previous = adapter.Addressing;
        bool restored;
        if (previous.IsAutomatic)
        {
            await WriteAutomaticAsync(adapter.Index);
            // For DHCP, success means a new lease within 30 seconds, not that the old address came
            // back.
            restored = await ObtainsLeaseAsync(adapter.Index);
        }
        else
        {
            // An empty list leaves DNS as it is: clear what the plan wrote when there were none before.
            if (previous.DnsServers.Count == 0)
                await RunNetshAsync($"interface ipv4 set dnsservers name={adapter.Index} source=static address=none");
            await WriteStaticAsync(adapter.Index, previous.Address, previous.Mask,
                                   previous.Gateway, previous.DnsServers);
            // The address check comes first, so the adapter is read back only once the address is
            // Preferred. The read-back compares mode, mask, gateway and DNS, but not the address
            // itself.
            restored = await HoldsAddressAsync(adapter.Index, previous.Address) &&
                       IsConfiguredAs(adapter.Index, previous);
        }
        _log(restored ? "network: previous settings restored"
                      : "network: previous settings could NOT be restored");
        return restored ? ApplyOutcome.RestoredPrevious : ApplyOutcome.RestoreFailed;
    }

    /// DNS servers first, then the address, mask and gateway
    private async Task<bool> WriteStaticAsync(int index, IPAddress address, IPAddress mask, IPAddress? gateway, IReadOnlyList<IPAddress> dnsServers)
    {
        // With an empty list the DNS servers are left as they are, not cleared.
        if (dnsServers.Count > 0)
        {
            // set replaces the whole list with the first server; each later one is then added at
            // position i + 1, so the order given is the order Windows tries them.
            if (!await RunNetshAsync($"interface ipv4 set dnsservers name={index} source=static address={dnsServers[0]} register=primary validate=no"))
                return false;

            for (var i = 1; i < dnsServers.Count; i++)
            {
                if (!await RunNetshAsync($"interface ipv4 add dnsservers name={index} address={dnsServers[i]} index={i + 1} validate=no"))
                    return false;
            }
        }

        // gateway=none makes netsh clear any existing default gateway instead of keeping it.
        var gatewayArgument = gateway is null ? "gateway=none" : $"gateway={gateway}";
        return await RunNetshAsync($"interface ipv4 set address name={index} source=static address={address} mask={mask} {gatewayArgument}");
    }

    /// both commands always run, even if the first one fails
    private async Task<bool> WriteAutomaticAsync(int index)
    {
        var addressSet = await RunNetshAsync($"interface ipv4 set address name={index} source=dhcp");
        var dnsSet     = await RunNetshAsync($"interface ipv4 set dnsservers name={index} source=dhcp");
        // The non-short-circuit & lets the DNS command run even when the address command failed.
        return addressSet & dnsSet;
    }

    /// waits until the address has passed duplicate-address detection
    private async Task<bool> HoldsAddressAsync(int index, IPAddress expected)
    {
        var deadline = DateTime.UtcNow + AddressSettleTimeout;
        // Polls every 500 ms for up to 20 seconds. An address still missing or in Tentative state
        // just waits for the next poll.
        while (DateTime.UtcNow < deadline)
        {
            var state = UnicastAddresses(index)
                .FirstOrDefault(u => u.Address.Equals(expected))?
                .DuplicateAddressDetectionState;

            if (state == DuplicateAddressDetectionState.Preferred)
                return true;

            // Duplicate means another device won the detection, so waiting longer cannot help.
            if (state == DuplicateAddressDetectionState.Duplicate)
            {
                _log($"network: {expected} is a duplicate on this network");
                return false;
            }

            await Task.Delay(PollInterval);
        }

        _log($"network: {expected} never became active on interface {index}");
        return false;
    }

    /// waits until DHCP has handed out a usable address
    private async Task<bool> ObtainsLeaseAsync(int index)
    {
        var deadline = DateTime.UtcNow + AutomaticLeaseTimeout;
        while (DateTime.UtcNow < deadline)
        {
            // Only a DHCP-sourced address in Preferred state counts; an APIPA or leftover static
            // address does not.
            if (UnicastAddresses(index).Any(u => u.PrefixOrigin == PrefixOrigin.Dhcp &&
                                                 u.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred))
                return true;

            await Task.Delay(PollInterval);
        }

        _log($"network: interface {index} received no automatic address");
        return false;
    }

    /// no gateway counts as reached
    private async Task<bool> ReachesGatewayAsync(IPAddress? gateway)
    {
        if (gateway is null)
            return true;

        // Three ARP tries 500 ms apart give a gateway that has just seen the address change time
        // to answer.
        for (var attempt = 1; attempt <= GatewayProbeAttempts; attempt++)
        {
            // ARP rather than ping, because a router may drop ICMP but must answer ARP on its own
            // segment.
            if (await Task.Run(() => AnswersArp(gateway)))
                return true;

            await Task.Delay(PollInterval);
        }

        _log($"network: gateway {gateway} did not answer");
        return false;
    }

    /// reads the interface back the way any other software sees it, rather than
    /// trusting that the first attempt took
    private static bool IsConfiguredAs(int index, AdapterAddressing expected)
    {
        // The adapter list is read again here; null when the interface is no longer connected or
        // its index has changed.
        var current = NetworkAdapters.Connected().FirstOrDefault(a => a.Index == index)?.Addressing;
        return current is not null
            && current.IsAutomatic == expected.IsAutomatic
            && current.Mask.Equals(expected.Mask)
            && Equals(current.Gateway, expected.Gateway)
            && current.DnsServers.SequenceEqual(expected.DnsServers);
    }

    /// the usable IPv4 addresses of the interface that is up and has this index
    private static IReadOnlyList<UnicastIPAddressInformation> UnicastAddresses(int index)
    {
        foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                // An adapter that is down, or has no IPv4, yields an empty list, which the pollers
                // treat as "not yet".
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (!networkInterface.Supports(NetworkInterfaceComponent.IPv4))
                    continue;

                var properties = networkInterface.GetIPProperties();
                if (properties.GetIPv4Properties().Index != index)
                    continue;

                return properties.UnicastAddresses
                    .Where(u => Ipv4.IsUsable(u.Address))
                    .ToList();
            }
            catch (NetworkInformationException)
            {
                continue;
            }
        }

        // An empty list and a missing interface look the same to the callers.
        return Array.Empty<UnicastIPAddressInformation>();
    }

    /// runs netsh without a window and logs its output and exit code
    private async Task<bool> RunNetshAsync(string arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo(Netsh, arguments)
            {
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true
            };

            using var process = Process.Start(startInfo)!;
            // Both streams are read while netsh runs; waiting for exit first could deadlock once a
            // pipe buffer fills.
            var standardOutput = process.StandardOutput.ReadToEndAsync();
            var standardError  = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync(CancellationToken.None);

            var output = await standardOutput;
            var error  = await standardError;
            var text   = (output + " " + error).Trim();
            _log($"$ netsh {arguments} -> {process.ExitCode} {text}");
            // Only exit code 0 counts as success; the text is logged but not examined.
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            // A process that cannot start is logged and reported as failure, never thrown.
            _log("$ netsh " + arguments + " -> EXCEPTION " + ex.Message);
            return false;
        }
    }

    /// whether the address answers an ARP request on the attached network
    private static bool AnswersArp(IPAddress address)
    {
        var hardwareAddress = new byte[6];
        var length = (uint)hardwareAddress.Length;
        // GetAddressBytes is in network order, and ToUInt32 reads it in host byte order, which
        // gives the in-memory layout SendARP expects for an IPv4 address. Source 0 lets Windows
        // pick the interface. A return value of 0 means a reply came back.
        return SendARP(BitConverter.ToUInt32(address.GetAddressBytes(), 0), 0, hardwareAddress, ref length) == 0;
    }
}
