/*
 * Meters network traffic as a hosted background loop. ExecuteAsync baselines the counters of every
 * interface that is up, then every 5 seconds SampleOnce adds the positive per-interface deltas to
 * day and session totals under _gate. Each sample rolls the day when the local date changes,
 * re-checks the daily quota from PolicyStore, writes a copy of the totals to disk at most every 30
 * seconds, and on a quota change raises QuotaStateChanged and may lock the PC. Unlock events from
 * LockState zero the session totals, and Snapshot returns the current totals as a UsageDto.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Tracks how much data this PC moves per local day and per session, from
/// deltas of the OS's own per-interface counters. Loopback and tunnel
/// interfaces are excluded.
///
/// The day resets at local midnight; the running total is persisted every 30 s
/// so a restart does not lose the day's usage. Crossing the daily quota can
/// lock the PC.
/// </summary>
public sealed class UsageMeter : BackgroundService
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PersistInterval = TimeSpan.FromSeconds(30);

    private readonly LockState _lockState;
    private readonly PolicyStore _policy;
    private readonly ILogger<UsageMeter> _log;
    private readonly object _gate = new();

    /// <summary>
    /// Last raw counters per interface id. An interface first seen after priming is only stored on
    /// that sample, so it adds nothing until the following one.
    /// </summary>
    private readonly Dictionary<string, (long Rx, long Tx)> _prev = new();
    private UsageState _state = new();
    /// <summary>
    /// The quota state last reported. SampleOnce compares each new evaluation with it so the event
    /// and the lock fire only on a change.
    /// </summary>
    private bool _quotaExceeded;
    /// <summary>
    /// MinValue makes the first sample persist right away.
    /// </summary>
    private DateTimeOffset _lastPersist = DateTimeOffset.MinValue;

    /// <summary>Raised when crossing the daily quota in either direction.</summary>
    public event EventHandler<bool>? QuotaStateChanged;

    public UsageMeter(LockState lockState, PolicyStore policy, ILogger<UsageMeter> log)
    {
        _lockState = lockState;
        _policy = policy;
        _log = log;
        // Load already zeroes a total saved on another day, so _state holds either today's totals
        // or a fresh day.
        _state = Load() ?? new UsageState { Day = Today() };
        _lockState.Changed += OnLockChanged;
    }

    public bool QuotaExceeded { get { lock (_gate) return _quotaExceeded; } }

    public UsageDto Snapshot()
    {
        lock (_gate)
        {
            return new UsageDto
            {
                Day = _state.Day,
                BytesDown = _state.BytesDownDay,
                BytesUp = _state.BytesUpDay,
                SessionBytesDown = _state.SessionBytesDown,
                SessionBytesUp = _state.SessionBytesUp,
                LastSampleAt = _state.LastSampleAt,
                QuotaExceeded = _quotaExceeded,
            };
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Because counters are primed before the first tick, the first sample counts only bytes
        // moved in the 5 seconds after start.
        PrimeCounters();
        _log.LogInformation("usage meter started (day={Day})", _state.Day);
        using var timer = new PeriodicTimer(SampleInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                // A failed sample is logged at debug level and the loop continues; the finally
                // block persists once more on shutdown so usage since the last 30-second write is
                // kept.
                try { SampleOnce(); } catch (Exception e) { _log.LogDebug(e, "usage sample failed"); }
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
        finally { Persist(); }
    }

    /// <summary>
    /// Baselines counters without crediting them: bytes that flowed while this
    /// service was not running are not usage.
    /// </summary>
    private void PrimeCounters()
    {
        foreach (var (id, rx, tx) in ReadInterfaceCounters())
        {
            _prev[id] = (rx, tx);
        }
    }

    private void SampleOnce()
    {
        long deltaRx = 0, deltaTx = 0;
        foreach (var (id, rx, tx) in ReadInterfaceCounters())
        {
            // Only interfaces seen on an earlier read add to the totals.
            if (_prev.TryGetValue(id, out var prev))
            {
                // Counters reset on reboot/reconnect; never credit a negative delta.
                if (rx >= prev.Rx) deltaRx += rx - prev.Rx;
                if (tx >= prev.Tx) deltaTx += tx - prev.Tx;
            }
            _prev[id] = (rx, tx);
        }

        bool newlyExceeded;
        lock (_gate)
        {
            // The rollover runs before adding, so a sample that spans midnight credits its whole
            // delta to the new day.
            RollDayIfNeeded();
            _state.BytesDownDay += deltaRx;
            _state.BytesUpDay += deltaTx;
            _state.SessionBytesDown += deltaRx;
            _state.SessionBytesUp += deltaTx;
            _state.LastSampleAt = DateTimeOffset.UtcNow.ToString("o");
            newlyExceeded = EvaluateQuota();
        }

        var now = DateTimeOffset.UtcNow;
        if (now - _lastPersist >= PersistInterval)
        {
            Persist();
            _lastPersist = now;
        }

        if (newlyExceeded != _quotaExceeded)
        {
            _quotaExceeded = newlyExceeded;
            _log.LogInformation("daily quota {State}", newlyExceeded ? "exceeded" : "cleared");
            QuotaStateChanged?.Invoke(this, newlyExceeded);
            // Only the move into exceeded locks, and only when the policy action is exactly
            // "lock"; clearing the quota never unlocks.
            if (newlyExceeded && _policy.Current.QuotaAction == "lock")
            {
                _lockState.SetLocked(true, false);
            }
        }
    }

    private bool EvaluateQuota()
    {
        var policy = _policy.Current;
        // A null, zero or negative quota means no quota, and the result is always false.
        if (policy.DailyQuotaMb is not > 0) return false;
        var used = _state.BytesDownDay + _state.BytesUpDay;
        // Up and down bytes count together against megabytes of 1024 × 1024 bytes. Example: a
        // quota of 100 is 104,857,600 bytes, so 60 MB down plus 45 MB up crosses it.
        return used >= policy.DailyQuotaMb.Value * 1024 * 1024;
    }

    private void RollDayIfNeeded()
    {
        var today = Today();
        // Days are yyyy-MM-dd strings from Today, so a plain string compare detects a new date.
        if (_state.Day == today) return;
        _log.LogInformation("usage day rollover {Old} -> {New}", _state.Day, today);
        // Session totals carry across midnight; only the day totals reset.
        _state.Day = today;
        _state.BytesDownDay = 0;
        _state.BytesUpDay = 0;
    }

    private void OnLockChanged(object? sender, LockStateSnapshot snap)
    {
        // A fresh session starts at zero.
        if (!snap.Locked)
        {
            // Only an unlock starts a new session; locking leaves the session totals as they are.
            lock (_gate)
            {
                _state.SessionBytesDown = 0;
                _state.SessionBytesUp = 0;
            }
            _log.LogDebug("session usage reset on unlock");
        }
    }

    /// <summary>Counters of interfaces that are up, loopback and tunnels excluded.</summary>
    private static IEnumerable<(string Id, long Rx, long Tx)> ReadInterfaceCounters()
    {
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback
                or NetworkInterfaceType.Tunnel) continue;
            IPInterfaceStatistics stats;
            try { stats = ni.GetIPStatistics(); }
            catch { continue; /* interface vanished mid-sample */ }
            yield return (ni.Id, stats.BytesReceived, stats.BytesSent);
        }
    }

    /// <summary>
    /// Uses local time with the invariant culture, so the day string has the same format on every
    /// system locale.
    /// </summary>
    private static string Today() => DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    private UsageState? Load()
    {
        try
        {
            if (!File.Exists(DeviceIdentity.UsagePath)) return null;
            var json = File.ReadAllText(DeviceIdentity.UsagePath);
            var state = JsonSerializer.Deserialize<UsageState>(json);
            // Trust a persisted total only for its own day; today starts at zero.
            if (state is not null && state.Day != Today())
            {
                state.Day = Today();
                state.BytesDownDay = 0;
                state.BytesUpDay = 0;
            }
            return state;
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "failed to load usage state — starting fresh");
            return null;
        }
    }

    private void Persist()
    {
        UsageState snapshot;
        // Copying under the lock and writing outside it keeps samples from waiting on disk I/O.
        lock (_gate) snapshot = _state.Clone();
        try
        {
            Directory.CreateDirectory(DeviceIdentity.ConfigDirectory);
            // Writing to a .tmp file and then moving it over the target means a failed write
            // leaves the previous file in place.
            var tmp = DeviceIdentity.UsagePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot));
            File.Move(tmp, DeviceIdentity.UsagePath, overwrite: true);
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "failed to persist usage state");
        }
    }

    public override void Dispose()
    {
        // Unsubscribing stops LockState from calling into a disposed meter.
        _lockState.Changed -= OnLockChanged;
        base.Dispose();
    }

    private sealed class UsageState
    {
        public string Day { get; set; } = "";
        public long BytesDownDay { get; set; }
        public long BytesUpDay { get; set; }
        public long SessionBytesDown { get; set; }
        public long SessionBytesUp { get; set; }
        public string? LastSampleAt { get; set; }

        public UsageState Clone() => new()
        {
            Day = Day,
            BytesDownDay = BytesDownDay,
            BytesUpDay = BytesUpDay,
            SessionBytesDown = SessionBytesDown,
            SessionBytesUp = SessionBytesUp,
            LastSampleAt = LastSampleAt,
        };
    }
}
