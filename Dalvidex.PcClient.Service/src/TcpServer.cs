using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// The command API on TCP <see cref="LocalCommand.Port"/>, every address: one JSON
/// <see cref="PcRequest"/> per line in, one <see cref="PcResponse"/> line back, for as long as the
/// caller keeps the connection. The POS reaches it over the LAN; the lock screen, the tray and the
/// Admin APP over loopback, which is what makes a caller "from localhost".
/// </summary>
public sealed class TcpServer : BackgroundService
{
    private readonly CommandRouter _router;
    private readonly ILogger<TcpServer> _log;

    public TcpServer(CommandRouter router, ILogger<TcpServer> log)
    {
        _router = router;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var listener = new TcpListener(IPAddress.Any, LocalCommand.Port);
        listener.Start();
        _log.LogInformation("command server listening on port {Port}", LocalCommand.Port);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stoppingToken).ConfigureAwait(false);
                _ = ServeAsync(client, stoppingToken);
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
        finally { listener.Stop(); }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken stoppingToken)
    {
        using (client)
        {
            var remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            var fromLocalhost = IPAddress.IsLoopback(remote);
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.UTF8);
                while (await reader.ReadLineAsync(stoppingToken).ConfigureAwait(false) is { } line)
                {
                    var response = await AnswerAsync(line, remote, fromLocalhost).ConfigureAwait(false);
                    var answer = JsonSerializer.Serialize(response, LocalCommand.Json) + "\n";
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(answer), stoppingToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
                // The caller hung up mid-line, or the service is stopping.
            }
        }
    }

    private async Task<PcResponse> AnswerAsync(string line, IPAddress remote, bool fromLocalhost)
    {
        PcRequest? req;
        try { req = JsonSerializer.Deserialize<PcRequest>(line); }
        catch (JsonException) { req = null; }
        if (req is null) return new PcResponse { Ok = false, Error = "bad_request" };

        // A capture waits for the tray's reply, so it is the one command that is not a plain Dispatch.
        return req.Cmd == "get-screen"
            ? await _router.GetScreenAsync(req, remote, fromLocalhost).ConfigureAwait(false)
            : _router.Dispatch(req, fromLocalhost, remote);
    }
}
