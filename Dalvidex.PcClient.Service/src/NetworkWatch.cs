using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Logs this PC's IPv4 addresses at start and at each change: the POS finds the PC by its address,
/// so a PC the POS has lost can be traced to a new DHCP lease in the log.
/// </summary>
public sealed class NetworkWatch : BackgroundService
{
    private readonly ILogger<NetworkWatch> _log;
    private readonly object _gate = new();
    private string _last = "";

    public NetworkWatch(ILogger<NetworkWatch> log) => _log = log;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        NetworkAddressChangedEventHandler onChange = (_, _) => LogIfChanged();
        NetworkChange.NetworkAddressChanged += onChange;
        try
        {
            LogIfChanged();
            await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* shutting down */ }
        finally
        {
            NetworkChange.NetworkAddressChanged -= onChange;
        }
    }

    private void LogIfChanged()
    {
        try
        {
            var addresses = string.Join(", ", NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => $"{a.Address} ({n.Name})")));
            // Windows raises the event several times for one change; log each new set once.
            lock (_gate)
            {
                if (addresses == _last) return;
                _last = addresses;
            }
            _log.LogInformation("IPv4 addresses: {Addresses}", addresses.Length > 0 ? addresses : "none");
        }
        catch (NetworkInformationException ex)
        {
            _log.LogWarning(ex, "could not read the network addresses");
        }
    }
}
