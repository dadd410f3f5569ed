using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// The customer's requests waiting for the cashier: orders, more time, logins and logouts. The POS
/// collects them with its poll and answers each with request-result. Held in memory only, so a
/// login's password never reaches the disk.
/// </summary>
public sealed class RequestQueue
{
    /// <summary>Enough for any real wait at the counter; more means nobody is answering.</summary>
    private const int MaxPending = 10;

    private readonly object _gate = new();
    private readonly List<PendingRequestDto> _pending = new();

    /// <summary>
    /// Never null: a newer login replaces a pending one, as the customer at the lock screen is
    /// retrying, so logins can't fill the queue.
    /// </summary>
    public PendingRequestDto EnqueueLogin(string phone, string password)
    {
        lock (_gate)
        {
            _pending.RemoveAll(r => r.Type == "login");
            return Add(new PendingRequestDto { Type = "login", Phone = phone, Password = password });
        }
    }

    public PendingRequestDto? EnqueueLogout() => TryAdd(new PendingRequestDto { Type = "logout" });

    public PendingRequestDto? EnqueueOrder(List<CafeOrderItemDto> items) =>
        TryAdd(new PendingRequestDto { Type = "order", Items = items });

    public PendingRequestDto? EnqueueTime(int minutes) => TryAdd(new PendingRequestDto { Type = "time", Minutes = minutes });

    /// <summary>A login's password goes only to the paired POS, never to the lock screen's poll.</summary>
    public List<PendingRequestDto> Pending(bool fromPos)
    {
        lock (_gate)
        {
            return _pending.Select(r => new PendingRequestDto
            {
                Id = r.Id,
                Type = r.Type,
                CreatedAt = r.CreatedAt,
                Items = r.Items,
                Minutes = r.Minutes,
                Phone = r.Phone,
                Password = fromPos ? r.Password : null
            }).ToList();
        }
    }

    /// <summary>Removes and returns the request; null when it was already resolved.</summary>
    public PendingRequestDto? Take(string id)
    {
        lock (_gate)
        {
            var request = _pending.Find(r => r.Id == id);
            if (request is not null) _pending.Remove(request);
            return request;
        }
    }

    /// <summary>Null when too many requests are pending.</summary>
    private PendingRequestDto? TryAdd(PendingRequestDto request)
    {
        lock (_gate) return _pending.Count >= MaxPending ? null : Add(request);
    }

    private PendingRequestDto Add(PendingRequestDto request)
    {
        request.Id = Guid.NewGuid().ToString("N");
        request.CreatedAt = DateTimeOffset.UtcNow.ToString("o");
        _pending.Add(request);
        return request;
    }
}
