using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Enforces the bandwidth policy on this PC.
///
/// Upload is shaped by a machine-wide QoS policy (PolicyStore = ActiveStore in
/// New-NetQosPolicy) that throttles all traffic to the cap. An uncapped policy
/// or a clean shutdown both remove it.
///
/// Download is shaped by WinDivertDownloadShaper.
/// </summary>
public sealed class BandwidthLimiter : BackgroundService
{
    private readonly PolicyStore _policy;
    private readonly UsageMeter _usage;
    private readonly ILogger<BandwidthLimiter> _log;
    private readonly WinDivertDownloadShaper _shaper;

    private const string QosPolicyName = "DalvidexUploadCap";

    /// A quota hit with action "throttle" contributes its own tighter ceiling.
    private const int QuotaThrottleKbps = 256;

    /// Serialises ApplyCurrent: a policy push and a quota change can arrive
    /// at the same time.
    private readonly object _applyGate = new();

    private bool _toldNoQos;

    public BandwidthLimiter(PolicyStore policy, UsageMeter usage,
        ILogger<BandwidthLimiter> log)
    {
        _policy = policy;
        _usage = usage;
        _log = log;
        // The limiter owns the shaper and disposes it in Dispose.
        _shaper = new WinDivertDownloadShaper(log);
        _policy.Changed += OnPolicyChanged;
        _usage.QuotaStateChanged += OnQuotaChanged;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Reconcile the machine-wide QoS state with the stored policy.
        // ApplyCurrent removes the QoS policy itself when there's no upload cap.
        ApplyCurrent();

        // The task completes quietly on shutdown instead of faulting with a cancellation. Event
        // handlers do all the work after the first apply.
        return Task.Delay(Timeout.Infinite, stoppingToken)
            .ContinueWith(_ => { }, TaskScheduler.Default);
    }

    private void OnPolicyChanged(object? sender, BandwidthPolicyDto _) => ApplyCurrent();
    private void OnQuotaChanged(object? sender, bool _) => ApplyCurrent();

    private void ApplyCurrent()
    {
        lock (_applyGate)
        {
            // Any failure is logged and swallowed, so one bad push doesn't stop later changes from
            // being applied.
            try
            {
                var policy = _policy.Current;
                if (!policy.Enabled)
                {
                    ClearUpload();
                    _shaper.SetRate(null);
                    return;
                }

                int? up = policy.UpKbps;
                int? down = policy.DownKbps;

                // The quota ceiling applies only when the policy's quota action is exactly
                // "throttle"; any other action leaves the policy caps as they are.
                if (_usage.QuotaExceeded && policy.QuotaAction == "throttle")
                {
                    up = MinCap(up, QuotaThrottleKbps);
                    down = MinCap(down, QuotaThrottleKbps);
                }

                ApplyUpload(up);
                _shaper.SetRate(down);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "failed to apply bandwidth policy");
            }
        }
    }

    /// <summary>
    /// A missing or non-positive cap counts as uncapped, so the ceiling itself is used: null
    /// becomes 256, 1000 becomes 256, and 100 stays 100.
    /// </summary>
    private static int? MinCap(int? current, int ceiling)
        => current is { } c and > 0 ? Math.Min(c, ceiling) : ceiling;

    // Remove-then-add rebuilds the throttle from scratch.
    private void ApplyUpload(int? kbps)
    {
        RunPowerShell("Remove-NetQosPolicy -Name 'DalvidexUploadCap' -PolicyStore ActiveStore -Confirm:$false -ErrorAction SilentlyContinue");
        // Null, zero or a negative cap leaves no policy in place, because the removal above has
        // already run.
        if (kbps is not { } cap || cap <= 0) return;

        // -Default matches all traffic on the machine.
        long bps = cap * 1000L;
        if (RunPowerShell(
            $"New-NetQosPolicy -Name '{QosPolicyName}' -Default " +
            $"-ThrottleRateActionBitsPerSecond {bps} -PolicyStore ActiveStore -ErrorAction Stop"))
            _log.LogInformation("upload cap applied: {Kbps} kbps", cap);
    }


    private void ClearUpload()
    {
        RunPowerShell("Remove-NetQosPolicy -Name 'DalvidexUploadCap' -PolicyStore ActiveStore -Confirm:$false -ErrorAction SilentlyContinue");
    }

    /// <summary>Whether the command ran and exited 0.</summary>
    private bool RunPowerShell(string command)
    {
        // QoS policies exist on Windows alone: elsewhere say so once and leave the network be.
        if (!OperatingSystem.IsWindows())
        {
            if (!_toldNoQos) _log.LogWarning("upload caps need Windows QoS policies; none applied here");
            _toldNoQos = true;
            return false;
        }
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"{command}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return false;
            // Waits at most 15 seconds for the command to finish.
            if (!p.WaitForExit(15000))
            {
                // Kill a hung powershell rather than leave it running.
                try { p.Kill(entireProcessTree: true); } catch { }
                _log.LogWarning("QoS command timed out");
                return false;
            }
            // A non-zero exit is logged and reported, never thrown into ApplyCurrent.
            if (p.ExitCode != 0)
            {
                var err = p.StandardError.ReadToEnd();
                _log.LogWarning("QoS command exit {Code}: {Err}", p.ExitCode, err.Trim());
            }
            return p.ExitCode == 0;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "failed to run QoS command");
            return false;
        }
    }


    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Remove the QoS policy on a clean stop; a crash or kill skips this.
        try { ClearUpload(); } catch { }
        _shaper.SetRate(null);
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    public override void Dispose()
    {
        _policy.Changed -= OnPolicyChanged;
        _usage.QuotaStateChanged -= OnQuotaChanged;
        _shaper.Dispose();
        base.Dispose();
    }
}
