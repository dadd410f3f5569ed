using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Answers the POS's "Find PCs on the network" probe on UDP <see cref="Port"/>: any datagram gets
/// one JSON line back, to its sender only, saying which PC this is and where its command port is.
/// It never broadcasts by itself; the POS is the one that broadcasts.
/// </summary>
public sealed class DiscoveryBeacon : BackgroundService
{
    public const int Port = 47471;

    private readonly LockState _state;
    private readonly Updater _updater;
    private readonly ILogger<DiscoveryBeacon> _log;

    public DiscoveryBeacon(LockState state, Updater updater, ILogger<DiscoveryBeacon> log)
    {
        _state = state;
        _updater = updater;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var udp = new UdpClient(Port);
        _log.LogInformation("discovery beacon answering on UDP port {Port}", Port);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var probe = await udp.ReceiveAsync(stoppingToken).ConfigureAwait(false);
                var reply = new DiscoveryReply(_state.DeviceId, Environment.MachineName, _updater.InstalledVersion, LocalCommand.Port);
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply) + "\n");
                await udp.SendAsync(bytes, probe.RemoteEndPoint, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (SocketException)
            {
                // Windows reports an earlier reply's "port unreachable" on the next receive; not fatal.
            }
        }
    }

    private sealed record DiscoveryReply(
        [property: JsonPropertyName("device_id")] string DeviceId,
        [property: JsonPropertyName("hostname")] string Hostname,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("port")] int Port);
}
