using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Journals each master unlock (the admin password's override) from its start to its end, and each
/// rejected password, so the cashier sees who drove this PC outside a bill. Hosted so that a lock
/// by any other route (a logout, the daily quota, a boot) also ends the master unlock in the journal.
/// </summary>
public sealed class MasterUnlockTracker : IHostedService
{
    private readonly LockState _state;
    private readonly EventJournal _journal;
    private readonly ILogger<MasterUnlockTracker> _log;
    private readonly object _gate = new();
    private bool _running;

    public MasterUnlockTracker(LockState state, EventJournal journal, ILogger<MasterUnlockTracker> log)
    {
        _state = state;
        _journal = journal;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The lock state survives a service restart, and so does a master unlock in progress: its
        // end is still journaled.
        lock (_gate) _running |= _state.Snapshot().UnlockedByOverride;
        _state.Changed += OnLockChanged;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _state.Changed -= OnLockChanged;
        return Task.CompletedTask;
    }

    public void Started()
    {
        lock (_gate) _running = true;
        _journal.Publish("master_unlock_started");
    }

    /// <summary>Ends a running master unlock; nothing when none runs.</summary>
    public void EndingBecause(string reason)
    {
        lock (_gate)
        {
            if (!_running) return;
            _running = false;
        }
        _log.LogInformation("master unlock ended ({Reason})", reason);
        _journal.Publish("master_unlock_ended", new Dictionary<string, string> { ["reason"] = reason });
    }

    public void PasswordRejected() => _journal.Publish("master_password_rejected");

    private void OnLockChanged(object? sender, LockStateSnapshot snapshot)
    {
        if (snapshot.Locked) EndingBecause("locked");
    }
}
