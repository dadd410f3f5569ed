using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Whether this PC is locked, and the lock-screen image the POS sent. Kept in a file so a service
/// restart (an update restarts it) keeps a running session instead of locking the customer out.
/// A PC with no stored state starts locked.
/// </summary>
public sealed class LockState
{
    private static readonly string StatePath = Path.Combine(DeviceIdentity.ConfigDirectory, "lock-state.json");
    private static readonly string ImagePath = Path.Combine(DeviceIdentity.ConfigDirectory, "lock-image.img");

    private readonly ILogger<LockState> _log;
    private readonly object _gate = new();
    private Stored _stored;
    private bool _inSetupHold;

    public LockState(ILogger<LockState> log)
    {
        _log = log;
        try { DeviceId = DeviceIdentity.LoadOrMint(); }
        catch (Exception ex)
        {
            // Without a writable config directory the POS can still reach this PC for this run.
            DeviceId = Guid.NewGuid().ToString("N");
            _log.LogError(ex, "could not store the device id — using {Id} until the service restarts", DeviceId);
        }
        _stored = Load() ?? new Stored();
        _log.LogInformation("lock state loaded — {State}", _stored.Locked ? "locked" : "unlocked");
    }

    public string DeviceId { get; }

    public event EventHandler<LockStateSnapshot>? Changed;

    /// <summary>
    /// False while the setup wizard holds the screen, as the tray is told: the wizard closes itself
    /// on a locked PC, and a first install starts locked.
    /// </summary>
    public bool IsLocked { get { lock (_gate) return _stored.Locked && !_inSetupHold; } }

    public bool IsClaimed => File.Exists(DeviceIdentity.ClaimedFlagPath);

    /// <summary>True while the setup wizard runs; the tray is then told "unlocked" so the overlay
    /// never covers the wizard.</summary>
    public bool InSetupHold
    {
        get { lock (_gate) return _inSetupHold; }
        set
        {
            lock (_gate)
            {
                if (_inSetupHold == value) return;
                _inSetupHold = value;
            }
            _log.LogInformation("setup hold {State}", value ? "started" : "ended");
            Changed?.Invoke(this, Snapshot());
        }
    }

    public LockStateSnapshot Snapshot()
    {
        lock (_gate)
            return new LockStateSnapshot(_stored.Locked, _stored.UnlockedByOverride,
                _stored.ImageSha256 is not null && File.Exists(ImagePath) ? ImagePath : null);
    }

    /// <summary>
    /// Changed fires only when the state actually changes: its listeners start a new usage session
    /// on an unlock, so a repeated unlock from the POS must not look like a fresh one.
    /// </summary>
    public void SetLocked(bool locked, bool admin)
    {
        bool overridden = !locked && admin;
        lock (_gate)
        {
            if (_stored.Locked == locked && _stored.UnlockedByOverride == overridden) return;
            _stored.Locked = locked;
            _stored.UnlockedByOverride = overridden;
            Persist();
        }
        _log.LogInformation("PC {State}", locked ? "locked" : overridden ? "unlocked by admin override" : "unlocked");
        Changed?.Invoke(this, Snapshot());
    }

    /// <summary>Marks the PC as claimed by a POS; the flag file is the record.</summary>
    public void MarkClaimed(string reason)
    {
        if (IsClaimed) return;
        try
        {
            DeviceIdentity.WriteConfigFile(DeviceIdentity.ClaimedFlagPath, DateTimeOffset.UtcNow.ToString("o"));
            _log.LogInformation("PC claimed by a POS ({Reason})", reason);
        }
        catch (Exception ex) { _log.LogWarning(ex, "could not store the claimed flag"); }
    }

    /// <summary>The hash is the POS's when it sends one, otherwise computed from the bytes.</summary>
    public void SetImage(byte[] bytes, string? sha256)
    {
        var hash = string.IsNullOrWhiteSpace(sha256)
            ? Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()
            : sha256.Trim().ToLowerInvariant();
        lock (_gate)
        {
            Directory.CreateDirectory(DeviceIdentity.ConfigDirectory);
            File.WriteAllBytes(ImagePath + ".tmp", bytes);
            File.Move(ImagePath + ".tmp", ImagePath, overwrite: true);
            _stored.ImageSha256 = hash;
            Persist();
        }
        _log.LogInformation("lock-screen image set ({Bytes} bytes)", bytes.Length);
        RaiseIfLocked();
    }

    public void ClearImage()
    {
        lock (_gate)
        {
            if (File.Exists(ImagePath)) File.Delete(ImagePath);
            _stored.ImageSha256 = null;
            Persist();
        }
        _log.LogInformation("lock-screen image cleared");
        RaiseIfLocked();
    }

    public string? CurrentImageSha256() { lock (_gate) return _stored.ImageSha256; }

    /// <summary>
    /// The image shows only on the lock screen, and an unlocked PC's tray gets it with its next
    /// lock; raising Changed while unlocked would restart the customer's usage session.
    /// </summary>
    private void RaiseIfLocked()
    {
        var snapshot = Snapshot();
        if (snapshot.Locked) Changed?.Invoke(this, snapshot);
    }

    private Stored? Load()
    {
        try
        {
            return File.Exists(StatePath) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(StatePath)) : null;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "could not read the lock state — starting locked");
            return null;
        }
    }

    /// <summary>Called under the gate. A failed write keeps the state in memory for this run.</summary>
    private void Persist()
    {
        try { DeviceIdentity.WriteConfigFile(StatePath, JsonSerializer.Serialize(_stored)); }
        catch (Exception ex) { _log.LogWarning(ex, "could not persist the lock state"); }
    }

    private sealed class Stored
    {
        [JsonPropertyName("locked")] public bool Locked { get; set; } = true;
        [JsonPropertyName("unlocked_by_override")] public bool UnlockedByOverride { get; set; }
        [JsonPropertyName("image_sha256")] public string? ImageSha256 { get; set; }
    }
}

/// <summary>What the tray and the listeners of <see cref="LockState.Changed"/> see. ImagePath is the
/// lock-screen image file, null when there is none.</summary>
public sealed record LockStateSnapshot(bool Locked, bool UnlockedByOverride, string? ImagePath);
