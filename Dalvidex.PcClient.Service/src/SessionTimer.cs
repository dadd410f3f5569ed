using Microsoft.Extensions.Logging;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// The countdown of a limited session. When it runs out the PC locks, stays awake in the time-up
/// hold until the POS acts, and the time-up is journaled for the cashier.
/// </summary>
public sealed class SessionTimer
{
    private readonly LockState _state;
    private readonly EventJournal _journal;
    private readonly ILogger<SessionTimer> _log;
    private readonly object _gate = new();
    private Timer? _timer;

    /// <summary>Bumped on every arm and disarm, so a countdown that fires as it is replaced does nothing.</summary>
    private long _generation;

    public SessionTimer(LockState state, EventJournal journal, ILogger<SessionTimer> log)
    {
        _state = state;
        _journal = journal;
        _log = log;
    }

    public bool IsArmed { get { lock (_gate) return _timer is not null; } }

    /// <summary>A limited session (re)starts the countdown; an unlimited one arms none.</summary>
    public void Apply(SessionLimit limit)
    {
        if (!limit.Limited)
        {
            Disarm("unlimited session");
            return;
        }
        lock (_gate)
        {
            _timer?.Dispose();
            long generation = ++_generation;
            _timer = new Timer(_ => TimeUp(generation), null, TimeSpan.FromMilliseconds(limit.RemainingMs), Timeout.InfiniteTimeSpan);
        }
        _log.LogInformation("session timer armed — {Seconds:F0} s left", limit.RemainingMs / 1000.0);
    }

    public void Disarm(string reason)
    {
        lock (_gate)
        {
            if (_timer is null) return;
            _timer.Dispose();
            _timer = null;
            _generation++;
        }
        _log.LogInformation("session timer disarmed ({Reason})", reason);
    }

    private void TimeUp(long generation)
    {
        lock (_gate)
        {
            if (generation != _generation) return;
            _timer?.Dispose();
            _timer = null;
        }
        _log.LogInformation("session time is up — locking");
        // A timer callback that throws ends the process; a failing listener must not take the
        // service with it.
        try
        {
            TimeUpHold.Start();
            _state.SetLocked(true, admin: false);
            _journal.Publish("time_up");
        }
        catch (Exception ex) { _log.LogError(ex, "locking at the end of the session failed"); }
    }
}
