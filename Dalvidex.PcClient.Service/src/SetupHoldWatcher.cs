using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Keeps <see cref="LockState.InSetupHold"/> in step with the first-time setup: held while the
/// stamp is set and the wizard runs, or for <see cref="SetupHold.WizardLaunchGrace"/> after the
/// stamp while the wizard is still starting. A wizard that died without clearing its stamp holds
/// nothing once the grace is over, so the lock screen can't be kept away for good.
/// </summary>
public sealed class SetupHoldWatcher : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(2);

    private readonly LockState _state;
    private readonly ILogger<SetupHoldWatcher> _log;

    public SetupHoldWatcher(LockState state, ILogger<SetupHoldWatcher> log)
    {
        _state = state;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            _log.LogWarning("setup hold is stamped in the Windows registry; no setup hold here");
            return;
        }
        using var timer = new PeriodicTimer(CheckInterval);
        do
        {
            _state.InSetupHold = SetupHold.StartedAtUtc() is { } startedAt
                && (DateTime.UtcNow - startedAt < SetupHold.WizardLaunchGrace || WizardRunning());
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    private static bool WizardRunning()
    {
        var wizards = Process.GetProcessesByName(SetupHold.WizardProcessName);
        foreach (var p in wizards) p.Dispose();
        return wizards.Length > 0;
    }
}
