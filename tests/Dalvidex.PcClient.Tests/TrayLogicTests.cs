using Dalvidex.PcClient.Tray;

namespace Dalvidex.PcClient.Tests;

/// <summary>The HUD's session clock (compiled in from the tray, whose WPF assembly can't load here).</summary>
[Collection("Config")]
public sealed class TrayLogicTests
{
    private const long Min = 60_000;

    [Fact]
    public void LimitedSessionCountsDownFromItsSetTimeAndWarnsOncePerPoint()
    {
        var clock = new HudClock();
        clock.Set(10 * Min, limited: true, setAtMs: 0, sessionElapsedMs: null, nowMs: 0);

        Assert.Equal("09:59", HudClock.Format(clock.Shown(1_000)));
        Assert.Null(clock.DueWarning(4 * Min));
        Assert.Equal(5, clock.DueWarning(5 * Min));
        Assert.Null(clock.DueWarning(5 * Min + 1_000));
        Assert.Equal(1, clock.DueWarning(9 * Min));
        Assert.Equal(TimeSpan.Zero, clock.Shown(12 * Min));
        Assert.Equal("1:05:09", HudClock.Format(TimeSpan.FromSeconds(3909)));
    }

    [Fact]
    public void ResentTimerRepeatsNoWarningAndAnExtensionArmsThemAgain()
    {
        var clock = new HudClock();
        clock.Set(10 * Min, limited: true, setAtMs: 0, sessionElapsedMs: null, nowMs: 0);
        // Both points passed while the PC slept: only the nearest to the end is shown.
        Assert.Equal(1, clock.DueWarning(9 * Min + 30_000));

        // A reconnecting tray is sent the same timer again.
        clock.Set(10 * Min, limited: true, setAtMs: 0, sessionElapsedMs: null, nowMs: 9 * Min + 40_000);
        Assert.Null(clock.DueWarning(9 * Min + 50_000));

        clock.Set(20 * Min, limited: true, setAtMs: 10 * Min, sessionElapsedMs: null, nowMs: 10 * Min);
        Assert.Equal(5, clock.DueWarning(25 * Min));
    }

    [Fact]
    public void OpenSessionCountsUpFromTheElapsedTimeAndNeverWarns()
    {
        var clock = new HudClock();
        clock.Set(0, limited: false, setAtMs: 1_000, sessionElapsedMs: 60 * Min, nowMs: 1_000);

        Assert.Equal("1:00:30", HudClock.Format(clock.Shown(31_000)));
        Assert.Null(clock.DueWarning(600 * Min));
    }
}
