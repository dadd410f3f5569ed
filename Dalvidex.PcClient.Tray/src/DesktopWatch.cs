using Microsoft.Win32;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// Logs when this user's desktop goes away or comes back: Windows locked or unlocked, the user
/// switched, a remote session took the console. The overlay can't cover a desktop that isn't
/// showing, so the tray log marks those stretches for whoever reads it later.
/// </summary>
public sealed class DesktopWatch : IDisposable
{
    public DesktopWatch()
    {
        SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    private static void OnSessionSwitch(object? sender, SessionSwitchEventArgs e) =>
        TrayLog.Write("desktop: " + e.Reason);

    // SystemEvents holds its handlers for the life of the process; this one goes with the tray's exit.
    public void Dispose() => SystemEvents.SessionSwitch -= OnSessionSwitch;
}
