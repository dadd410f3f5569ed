namespace Dalvidex.PcClient.Service;

/// <summary>The session the POS set: how long it has left, and whether it ends at all.</summary>
public sealed record SessionLimit(long RemainingMs, bool Limited)
{
    /// <summary>
    /// A POS that names no <c>limited</c> sends a countdown, so it is limited. A negative remainder
    /// is a session already over.
    /// </summary>
    public static SessionLimit From(long? remainingMs, bool? limited) =>
        new(Math.Max(0, remainingMs ?? 0), limited ?? true);
}
