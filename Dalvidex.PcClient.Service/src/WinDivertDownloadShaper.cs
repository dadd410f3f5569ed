using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Holds this PC's downloads to the policy's cap. Windows can throttle what a PC sends (the QoS
/// policy the limiter sets for uploads) but not what it receives, so inbound packets are taken off
/// the stack through WinDivert (<c>WinDivert.dll</c> and its driver, beside the service) and handed
/// back no faster than the cap: a token bucket, with the driver's queue absorbing the wait and, once
/// full, dropping packets so that TCP itself slows down.
/// </summary>
public sealed class WinDivertDownloadShaper : IDisposable
{
    // Everything coming in except loopback and the POS's own commands and update transfers.
    private static readonly string Filter = $"inbound and !loopback and (!tcp or tcp.DstPort != {LocalCommand.Port})";
    private const int LayerNetwork = 0;
    private const int ShutdownRecv = 1;
    private const int AddressSize = 80; // sizeof(WINDIVERT_ADDRESS) in WinDivert 2.x
    private const uint MaxPacket = 0xFFFF;

    [DllImport("WinDivert.dll", SetLastError = true)]
    private static extern nint WinDivertOpen(string filter, int layer, short priority, ulong flags);

    [DllImport("WinDivert.dll", SetLastError = true)]
    private static extern bool WinDivertRecv(nint handle, byte[] packet, uint packetLength, out uint receivedLength, byte[] address);

    [DllImport("WinDivert.dll", SetLastError = true)]
    private static extern bool WinDivertSend(nint handle, byte[] packet, uint packetLength, out uint sentLength, byte[] address);

    [DllImport("WinDivert.dll", SetLastError = true)]
    private static extern bool WinDivertShutdown(nint handle, int how);

    [DllImport("WinDivert.dll", SetLastError = true)]
    private static extern bool WinDivertClose(nint handle);

    private readonly ILogger _log;
    private readonly object _gate = new();
    private nint _handle;
    private long _bytesPerSecond;
    private bool _warned;

    public WinDivertDownloadShaper(ILogger log) => _log = log;

    /// <summary>Caps downloads at <paramref name="kbps"/> kilobits a second; null lets them run free.</summary>
    public void SetRate(int? kbps)
    {
        lock (_gate)
        {
            if (kbps is not { } cap || cap <= 0)
            {
                Stop();
                return;
            }
            Interlocked.Exchange(ref _bytesPerSecond, cap * 1000L / 8);
            if (_handle != 0) return;
            if (!OperatingSystem.IsWindows())
            {
                Warn("the download cap needs WinDivert on Windows; downloads are not capped");
                return;
            }
            try
            {
                var handle = WinDivertOpen(Filter, LayerNetwork, 0, 0);
                if (handle == -1)
                {
                    Warn($"WinDivert did not open (error {Marshal.GetLastPInvokeError()}); downloads are not capped");
                    return;
                }
                _handle = handle;
                new Thread(() => Pump(handle)) { IsBackground = true, Name = "download-shaper" }.Start();
                _log.LogInformation("download cap applied: {Kbps} kbps", cap);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                Warn($"WinDivert.dll could not be loaded ({ex.Message}); downloads are not capped");
            }
        }
    }

    public void Dispose()
    {
        lock (_gate) Stop();
    }

    private void Stop()
    {
        // A rate of zero lets the pump hand back what is still queued at once.
        Interlocked.Exchange(ref _bytesPerSecond, 0);
        if (_handle == 0) return;
        // Only the receive side: the pump drains the queue, then closes the handle itself.
        WinDivertShutdown(_handle, ShutdownRecv);
        _handle = 0;
        _log.LogInformation("download cap removed");
    }

    private void Pump(nint handle)
    {
        var packet = new byte[MaxPacket];
        var address = new byte[AddressSize];
        var clock = Stopwatch.StartNew();
        double tokens = 0, last = 0;
        while (WinDivertRecv(handle, packet, MaxPacket, out var length, address))
        {
            var rate = Interlocked.Read(ref _bytesPerSecond);
            if (rate > 0)
            {
                var now = clock.Elapsed.TotalSeconds;
                // At most a second's worth saved up, so an idle minute is not a burst past the cap.
                tokens = Math.Min(rate, tokens + (now - last) * rate) - length;
                last = now;
                if (tokens < 0) Thread.Sleep(TimeSpan.FromSeconds(-tokens / rate));
            }
            WinDivertSend(handle, packet, length, out _, address);
        }
        WinDivertClose(handle);
        // A pump that ended on an error lets the next SetRate open the driver again.
        lock (_gate)
        {
            if (_handle == handle) _handle = 0;
        }
    }

    private void Warn(string message)
    {
        if (_warned) return;
        _warned = true;
        _log.LogWarning("{Message}", message);
    }
}
