using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// The active USB policy: loaded from disk at startup, replaced — and persisted — whenever the POS pushes a new
/// one. Changed fires when a push actually changes the policy (not on every push) and when the staff block is set.
/// </summary>
public sealed class UsbPolicyStore
{
    private readonly ILogger<UsbPolicyStore> _log;
    private UsbPolicyDto _current;
    private readonly object _gate = new();

    public UsbPolicyStore(ILogger<UsbPolicyStore> log)
    {
        _log = log;
        // A missing, unreadable or unparsable file falls back to a default policy, so construction
        // never fails because of the policy file.
        _current = Load() ?? new UsbPolicyDto();
        _log.LogInformation("usb policy loaded — storage={Storage} phones={Phones} tethering={Tethering} price={Price}",
            _current.StorageMode, _current.PhoneMode, _current.BlockTethering ? "blocked" : "allowed", _current.PricePerGb);
    }

    public event EventHandler<UsbPolicyDto>? Changed;

    // Staff lockdown flag: the POS asks, the service blocks until told otherwise. Kept as a file so it survives
    // service restarts.
    private static readonly string StaffBlockPath = Path.Combine(DeviceIdentity.ConfigDirectory, "usb-staff-block.flag");
    public bool BlockedByStaff => File.Exists(StaffBlockPath);
    public void SetBlockedByStaff(bool blocked)
    {
        try
        {
            // The file's presence is the flag. Its timestamp content is never read back.
            if (blocked) { Directory.CreateDirectory(DeviceIdentity.ConfigDirectory); File.WriteAllText(StaffBlockPath, DateTimeOffset.UtcNow.ToString("o")); }
            else if (File.Exists(StaffBlockPath)) File.Delete(StaffBlockPath);
            _log.LogInformation("usb {State} by staff from the POS", blocked ? "blocked" : "allowed again");
        }
        catch (Exception ex) { _log.LogWarning(ex, "failed to save the staff usb block"); }
        // Fires regardless of whether the flag file could be written.
        Changed?.Invoke(this, Current);
    }

    /// <summary>
    /// The stored policy is normalized again on every read, and callers get the result of
    /// Normalized() rather than the stored field.
    /// </summary>
    public UsbPolicyDto Current { get { lock (_gate) return _current.Normalized(); } }

    public UsbPolicyDto Set(UsbPolicyDto policy)
    {
        var next = policy.Normalized();
        bool changed;
        lock (_gate)
        {
            // Change detection compares the serialized JSON of both policies, so any field
            // difference, including price, counts as a change. An identical repeat push neither
            // writes the file nor raises Changed.
            changed = System.Text.Json.JsonSerializer.Serialize(next) != System.Text.Json.JsonSerializer.Serialize(_current);
            _current = next;
            if (changed)
                Persist(next);
        }
        if (changed)
        {
            _log.LogInformation("usb policy updated — storage={Storage} phones={Phones} tethering={Tethering} price={Price}",
                next.StorageMode, next.PhoneMode, next.BlockTethering ? "blocked" : "allowed", next.PricePerGb);
            // Changed is raised outside the lock, so a handler that reads Current cannot deadlock.
            Changed?.Invoke(this, next.Normalized());
        }
        return next.Normalized();
    }

    private UsbPolicyDto? Load()
    {
        try
        {
            if (!File.Exists(DeviceIdentity.UsbPolicyPath))
                return null;
            var dto = System.Text.Json.JsonSerializer.Deserialize<UsbPolicyDto>(File.ReadAllText(DeviceIdentity.UsbPolicyPath));
            return dto?.Normalized();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "failed to read usb policy — using defaults");
            return null;
        }
    }

    private void Persist(UsbPolicyDto policy)
    {
        try
        {
            Directory.CreateDirectory(DeviceIdentity.ConfigDirectory);
            var tmp = DeviceIdentity.UsbPolicyPath + ".tmp";
            // The policy is written to a temporary file and then moved over the real one, so a
            // crash mid-write leaves the previous policy file intact rather than a truncated one.
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(policy));
            File.Move(tmp, DeviceIdentity.UsbPolicyPath, overwrite: true);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "failed to persist usb policy");
        }
    }
}
