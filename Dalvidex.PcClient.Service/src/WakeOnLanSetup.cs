using System.Diagnostics;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Lets the POS wake this PC: at start it turns Wake-on-LAN on for the physical network adapters
/// (Windows resets it on driver updates, so it is done on every start), and it reports the MAC
/// addresses the POS sends its magic packet to.
/// </summary>
public sealed class WakeOnLanSetup : BackgroundService
{
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromMinutes(1);

    // Power management for the magic packet, the driver's own advanced property, and the
    // "allow this device to wake the computer" switch; an adapter that lacks one skips it.
    private const string Script =
        "Get-NetAdapter -Physical | ForEach-Object { " +
        "Set-NetAdapterPowerManagement -Name $_.Name -WakeOnMagicPacket Enabled -ErrorAction SilentlyContinue; " +
        "Set-NetAdapterAdvancedProperty -Name $_.Name -RegistryKeyword '*WakeOnMagicPacket' -RegistryValue 1 -ErrorAction SilentlyContinue; " +
        "powercfg /deviceenablewake $_.InterfaceDescription | Out-Null }";

    private readonly ILogger<WakeOnLanSetup> _log;

    public WakeOnLanSetup(ILogger<WakeOnLanSetup> log) => _log = log;

    /// <summary>The MAC address of every adapter that has one, as AA:BB:CC:DD:EE:FF.</summary>
    public static List<string> MacAddresses()
    {
        var macs = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var bytes = nic.GetPhysicalAddress().GetAddressBytes();
                if (bytes.Length != 6 || bytes.All(b => b == 0)) continue;
                var mac = string.Join(":", bytes.Select(b => b.ToString("X2")));
                if (!macs.Contains(mac)) macs.Add(mac);
            }
        }
        catch (NetworkInformationException) { }
        return macs;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            _log.LogWarning("Wake-on-LAN setup needs Windows; adapters left as they are");
            return;
        }
        try
        {
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", Script })
                psi.ArgumentList.Add(arg);
            using var ps = Process.Start(psi)!;
            var stderr = ps.StandardError.ReadToEndAsync(stoppingToken);
            _ = ps.StandardOutput.ReadToEndAsync(stoppingToken);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            timeout.CancelAfter(ScriptTimeout);
            await ps.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            var errors = (await stderr.ConfigureAwait(false)).Trim();
            if (ps.ExitCode == 0 && errors.Length == 0)
                _log.LogInformation("Wake-on-LAN enabled on the physical adapters ({Macs})", string.Join(", ", MacAddresses()));
            else
                _log.LogWarning("Wake-on-LAN setup exited {Code}: {Errors}", ps.ExitCode, errors);
        }
        catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
        {
            _log.LogWarning("Wake-on-LAN setup did not finish within {Timeout}", ScriptTimeout);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Wake-on-LAN setup failed");
        }
    }
}
