using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// The web-visit summary the cashier pulls with get-visits: the domains this PC looked up, from the
/// Windows DNS client cache, while the bandwidth policy's monitor_web is on. A name counts a hit each
/// time it comes back into the cache, which is a fresh lookup; no traffic is inspected.
/// </summary>
public sealed class WebMonitor : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);
    private const int DnsFreeFlat = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct DnsCacheEntry { public nint Next; public nint Name; public ushort Type; public ushort DataLength; public uint Flags; }

    // Undocumented but stable: the list ipconfig /displaydns shows.
    [DllImport("dnsapi.dll")]
    private static extern bool DnsGetCacheDataTable(out nint entry);

    [DllImport("dnsapi.dll")]
    private static extern void DnsFree(nint data, int freeType);

    private sealed record Visit(DateTimeOffset First, DateTimeOffset Last, long Hits);

    private readonly PolicyStore _policy;
    private readonly ILogger<WebMonitor> _log;
    private readonly object _gate = new();
    private readonly Dictionary<string, Visit> _visits = new();
    private HashSet<string> _cached = new();

    public WebMonitor(PolicyStore policy, ILogger<WebMonitor> log)
    {
        _policy = policy;
        _log = log;
    }

    public List<WebVisitDto> Snapshot()
    {
        lock (_gate)
        {
            return _visits.Select(v => new WebVisitDto
            {
                Domain = v.Key,
                Hits = v.Value.Hits,
                FirstSeenAt = v.Value.First.ToString("o"),
                LastSeenAt = v.Value.Last.ToString("o"),
            }).ToList();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            _log.LogWarning("web monitor needs the Windows DNS client cache; no visits are collected");
            return;
        }
        using var timer = new PeriodicTimer(Interval);
        do
        {
            if (!_policy.Current.MonitorWeb) continue;
            try
            {
                Record(ReadDnsCache());
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "the DNS client cache can't be read; no visits are collected");
                return;
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    private void Record(HashSet<string> names)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            foreach (var name in names)
            {
                // Still cached since the last look is the same lookup, not another visit.
                long hit = _cached.Contains(name) ? 0 : 1;
                _visits[name] = _visits.TryGetValue(name, out var v) ? v with { Last = now, Hits = v.Hits + hit } : new Visit(now, now, 1);
            }
            _cached = names;
        }
    }

    private static HashSet<string> ReadDnsCache()
    {
        var names = new HashSet<string>();
        if (!DnsGetCacheDataTable(out var entry)) return names;
        while (entry != 0)
        {
            var e = Marshal.PtrToStructure<DnsCacheEntry>(entry);
            // Reverse lookups and single-label names are the network's, not a visit.
            if (Marshal.PtrToStringUni(e.Name)?.ToLowerInvariant() is { } name && name.Contains('.') && !name.EndsWith(".arpa"))
                names.Add(name);
            DnsFree(e.Name, DnsFreeFlat);
            DnsFree(entry, DnsFreeFlat);
            entry = e.Next;
        }
        return names;
    }
}
