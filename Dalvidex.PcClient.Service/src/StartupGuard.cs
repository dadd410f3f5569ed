using System.Globalization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// A PC that has just booted starts locked: whoever sat at it before the reboot has no claim on it.
/// A plain service restart (an update, a crash) keeps the stored state, so a running session goes on.
/// The two are told apart by the time Windows started, which a restart shares with the last start.
/// </summary>
public sealed class StartupGuard : IHostedService
{
    private static readonly string BootPath = Path.Combine(DeviceIdentity.ConfigDirectory, "last-boot.txt");

    /// <summary>The boot time is worked out from the clock, which a time sync may nudge.</summary>
    private static readonly TimeSpan SameBootTolerance = TimeSpan.FromMinutes(2);

    private readonly LockState _state;
    private readonly ILogger<StartupGuard> _log;

    public StartupGuard(LockState state, ILogger<StartupGuard> log)
    {
        _state = state;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // TickCount64 counts from the start of Windows, so the boot time is now less it.
            var bootTicks = DateTime.UtcNow.Ticks - TimeSpan.FromMilliseconds(Environment.TickCount64).Ticks;
            // No record counts as a boot: a first start has no session to keep.
            bool sameBoot = File.Exists(BootPath)
                && long.TryParse(File.ReadAllText(BootPath).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var lastBoot)
                && Math.Abs(bootTicks - lastBoot) < SameBootTolerance.Ticks;
            if (!sameBoot && !_state.IsLocked)
            {
                _log.LogInformation("PC booted while unlocked — starting locked");
                _state.SetLocked(true, admin: false);
            }
            // Written after the lock: a record that can't be written only means locking again next start.
            DeviceIdentity.WriteConfigFile(BootPath, bootTicks.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "boot check failed");
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
