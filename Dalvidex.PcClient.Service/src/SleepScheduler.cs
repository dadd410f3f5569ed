using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Auto-sleep: puts a PC that has stayed locked for <see cref="SleepPref.AfterMinutes"/> to sleep,
/// unless it must stay awake for a bill (<see cref="BillKeepAwake"/>) or an update is arriving or
/// installing — a PC asleep mid-transfer or mid-install would be left half updated.
/// </summary>
public sealed class SleepScheduler : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

    private readonly LockState _state;
    private readonly Updater _updater;
    private readonly ILogger<SleepScheduler> _log;

    public SleepScheduler(LockState state, Updater updater, ILogger<SleepScheduler> log)
    {
        _state = state;
        _updater = updater;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A PC found locked at start counts from the start: how long it was locked before is unknown.
        var lockedSince = DateTime.UtcNow;
        var lastCheck = DateTime.UtcNow;
        using var timer = new PeriodicTimer(CheckInterval);
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            var now = DateTime.UtcNow;
            // A long gap between checks is the PC waking from sleep: it counts afresh, or it
            // would go straight back to sleep.
            bool woke = now - lastCheck > CheckInterval * 4;
            lastCheck = now;
            if (!_state.IsLocked || woke)
            {
                lockedSince = now;
                continue;
            }

            int minutes = SleepPref.AfterMinutes;
            if (minutes <= 0 || now - lockedSince < TimeSpan.FromMinutes(minutes)) continue;
            if (BillKeepAwake.Required(_state) || _updater.IsReceiving || _updater.IsInstalling) continue;

            if (!PowerControl.SleepSoon(TimeSpan.Zero, out var error))
            {
                // Sleep is refused only where the system can't do it at all: asking again won't help.
                _log.LogWarning("auto-sleep is off — {Error}", error);
                return;
            }
            _log.LogInformation("locked for {Minutes} min — going to sleep", minutes);
            lockedSince = now;
        }
    }
}
