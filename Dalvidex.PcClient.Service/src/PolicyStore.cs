using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// The bandwidth policy the POS pushed: loaded at startup, replaced and persisted on each push.
/// Changed fires only when a push changes it, because each change re-applies the traffic shaping.
/// </summary>
public sealed class PolicyStore
{
    private static readonly string PolicyPath = Path.Combine(DeviceIdentity.ConfigDirectory, "bandwidth-policy.json");

    private readonly ILogger<PolicyStore> _log;
    private readonly object _gate = new();
    private BandwidthPolicyDto _current;

    public PolicyStore(ILogger<PolicyStore> log)
    {
        _log = log;
        // A missing file or one that fails to read or parse leaves the default policy.
        _current = Load() ?? new BandwidthPolicyDto();
    }

    public event EventHandler<BandwidthPolicyDto>? Changed;

    public BandwidthPolicyDto Current { get { lock (_gate) return _current; } }

    public BandwidthPolicyDto Set(BandwidthPolicyDto policy)
    {
        // Serialized outside the lock. Equal JSON means an equal policy, so a repeated push
        // returns the stored instance and raises no Changed.
        var json = JsonSerializer.Serialize(policy);
        lock (_gate)
        {
            if (json == JsonSerializer.Serialize(_current)) return _current;
            _current = policy;
            // A failed write is only logged: the new policy is still in effect, but a restart
            // loads whatever the file last held.
            try { DeviceIdentity.WriteConfigFile(PolicyPath, json); }
            catch (Exception ex) { _log.LogWarning(ex, "could not persist the bandwidth policy"); }
        }
        _log.LogInformation("bandwidth policy updated — enabled={Enabled} down={Down} up={Up} quota={Quota} MB",
            policy.Enabled, policy.DownKbps, policy.UpKbps, policy.DailyQuotaMb);
        // Raised after the lock is released, so a slow handler does not hold up readers of
        // Current.
        Changed?.Invoke(this, policy);
        return policy;
    }

    private BandwidthPolicyDto? Load()
    {
        try
        {
            return File.Exists(PolicyPath) ? JsonSerializer.Deserialize<BandwidthPolicyDto>(File.ReadAllText(PolicyPath)) : null;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "could not read the bandwidth policy — using defaults");
            return null;
        }
    }
}
