namespace Dalvidex.PcClient.Service;

/// <summary>
/// A session ran out of time: the PC stays awake (<see cref="BillKeepAwake"/>) until the POS locks
/// or unlocks it, so the cashier can settle the bill or extend it on a PC that still answers.
/// </summary>
public static class TimeUpHold
{
    private static volatile bool _active;

    public static void Start() => _active = true;

    public static bool IsActive() => _active;

    public static void End() => _active = false;
}
