using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvidex.PcClient.Shared;

/// <summary>
/// The loopback client of the service's command API, used by the lock screen, the tray and the
/// wizard: one JSON line out, one JSON line back.
/// </summary>
public static class LocalCommand
{
    /// <summary>The service's command port, on every address.</summary>
    public const int Port = 47470;

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>The options both ends of the API write with: null members are left out.</summary>
    public static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>The service's answer, or null when it doesn't answer (not running, timed out, garbled).</summary>
    public static async Task<PcResponse?> SendAsync(PcRequest request)
    {
        try
        {
            using var cts = new CancellationTokenSource(Timeout);
            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", Port, cts.Token).ConfigureAwait(false);
            using var stream = client.GetStream();
            var line = JsonSerializer.Serialize(request, Json) + "\n";
            await stream.WriteAsync(Encoding.UTF8.GetBytes(line), cts.Token).ConfigureAwait(false);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var answer = await reader.ReadLineAsync(cts.Token).ConfigureAwait(false);
            return answer is null ? null : JsonSerializer.Deserialize<PcResponse>(answer);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
