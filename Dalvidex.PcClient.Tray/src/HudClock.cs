namespace Dalvidex.PcClient.Tray;

/// <summary>
/// The HUD's session clock, kept apart from the window so the tests can run it: what the bar shows
/// (the time a limited session has left, or the time an open one has run) and when a limited
/// session's end warnings fall due. Times are Unix milliseconds, passed in by the caller.
/// </summary>
public sealed class HudClock
{
    /// <summary>Minutes before a limited session's end at which the customer is warned, largest first.</summary>
    private static readonly int[] WarningPoints = [5, 1];

    private long _remainingMs;
    private long _setAtMs;
    private long _elapsedMs;
    private readonly List<int> _pending = [];

    /// <summary>False until the first timer arrives: the bar then shows no time.</summary>
    public bool IsSet { get; private set; }

    public bool Limited { get; private set; }

    /// <summary>
    /// Takes the timer as the service last sent it. The service re-sends the same timer, with its
    /// original set time, to a tray that reconnects, so the clock counts from that time, not from now.
    /// </summary>
    public void Set(long remainingMs, bool limited, long setAtMs, long? sessionElapsedMs, long nowMs)
    {
        _remainingMs = remainingMs;
        _setAtMs = setAtMs;
        _elapsedMs = sessionElapsedMs ?? 0;
        Limited = limited;
        IsSet = true;
        // Only points still ahead are armed: a re-sent timer never repeats a warning already given,
        // and a session extended past a point warns for it again.
        _pending.Clear();
        if (limited) _pending.AddRange(WarningPoints.Where(p => Remaining(nowMs) > p * 60_000L));
    }

    /// <summary>What the bar shows: the time left (never below zero) or the time run so far.</summary>
    public TimeSpan Shown(long nowMs) => TimeSpan.FromMilliseconds(Limited ? Math.Max(0, Remaining(nowMs)) : _elapsedMs + nowMs - _setAtMs);

    /// <summary>
    /// The warning point reached since the last call, or null. When several were passed at once
    /// (the PC slept), only the nearest to the end is reported.
    /// </summary>
    public int? DueWarning(long nowMs)
    {
        int? due = null;
        while (_pending.Count > 0 && Remaining(nowMs) <= _pending[0] * 60_000L)
        {
            due = _pending[0];
            _pending.RemoveAt(0);
        }
        return due;
    }

    /// <summary>"1:05:09" from an hour on, "05:09" below.</summary>
    public static string Format(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t:mm\\:ss}" : t.ToString(@"mm\:ss");

    private long Remaining(long nowMs) => _remainingMs - (nowMs - _setAtMs);
}
