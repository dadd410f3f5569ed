using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Logs when the POS falls silent and when it is heard again, so a support log shows when this
/// PC lost its cashier (a network fault, the cashier PC off) and for how long.
/// </summary>
public sealed class PosLinkWatchdog : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

    /// <summary>The POS talks to every PC far more often than this while it runs.</summary>
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromMinutes(2);

    private readonly ILogger<PosLinkWatchdog> _log;

    public PosLinkWatchdog(ILogger<PosLinkWatchdog> log) => _log = log;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Silent until heard: the first contact after start is logged as the link coming up.
        var heard = false;
        using var timer = new PeriodicTimer(CheckInterval);
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            var now = PosContact.HeardWithin(SilenceLimit);
            if (now == heard) continue;
            heard = now;
            if (heard) _log.LogInformation("POS heard again");
            else _log.LogWarning("POS silent for over {Limit}", SilenceLimit);
        }
    }
}
