using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// What happened on this PC for the cashier to collect: master unlocks, time-ups, USB devices and
/// charges. The POS reads after its last sequence number and acknowledges what it stored, which
/// drops those events here. Kept in a file; a new file is a new journal id, which tells the POS its
/// remembered sequence number no longer means anything.
/// </summary>
public sealed class EventJournal
{
    private static readonly string JournalPath = Path.Combine(DeviceIdentity.ConfigDirectory, "events.json");

    /// <summary>A POS that never acknowledges must not grow the file without end; the oldest go first.</summary>
    private const int MaxEvents = 2000;

    private readonly ILogger<EventJournal> _log;
    private readonly object _gate = new();
    private readonly Stored _stored;

    public EventJournal(ILogger<EventJournal> log)
    {
        _log = log;
        if (Load() is { } stored)
        {
            _stored = stored;
            return;
        }
        // Written at once, so the id the POS is told stays the same over a restart with no events.
        _stored = new Stored { JournalId = Guid.NewGuid().ToString("N") };
        Persist();
    }

    public string JournalId => _stored.JournalId;

    /// <summary>The last sequence number published, null when nothing was ever published.</summary>
    public long? LastSeq { get { lock (_gate) return _stored.LastSeq; } }

    public void Publish(string kind, Dictionary<string, string>? detail = null)
    {
        lock (_gate)
        {
            long seq = (_stored.LastSeq ?? 0) + 1;
            _stored.LastSeq = seq;
            _stored.Events.Add(new PcEventDto { Seq = seq, At = DateTimeOffset.UtcNow.ToString("o"), Kind = kind, Detail = detail });
            if (_stored.Events.Count > MaxEvents) _stored.Events.RemoveRange(0, _stored.Events.Count - MaxEvents);
            Persist();
        }
        _log.LogInformation("journaled {Kind}", kind);
    }

    public List<PcEventDto> After(long seq)
    {
        lock (_gate) return _stored.Events.Where(e => e.Seq > seq).ToList();
    }

    /// <summary>The POS has stored everything up to <paramref name="upTo"/>.</summary>
    public void Acknowledge(long upTo)
    {
        lock (_gate)
        {
            if (_stored.Events.RemoveAll(e => e.Seq <= upTo) > 0) Persist();
        }
    }

    private Stored? Load()
    {
        try
        {
            var stored = File.Exists(JournalPath) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(JournalPath)) : null;
            return stored is { JournalId.Length: > 0 } ? stored : null;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "could not read the event journal — starting a new one");
            return null;
        }
    }

    /// <summary>Called under the gate. A failed write keeps the events in memory for this run.</summary>
    private void Persist()
    {
        try { DeviceIdentity.WriteConfigFile(JournalPath, JsonSerializer.Serialize(_stored)); }
        catch (Exception ex) { _log.LogWarning(ex, "could not persist the event journal"); }
    }

    private sealed class Stored
    {
        [JsonPropertyName("journal_id")] public string JournalId { get; set; } = "";
        [JsonPropertyName("last_seq")] public long? LastSeq { get; set; }
        [JsonPropertyName("events")] public List<PcEventDto> Events { get; set; } = [];
    }
}
