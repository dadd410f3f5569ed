namespace Dalvidex.PcClient.Service;

/// <summary>
/// The answer to one step of an update transfer. <see cref="ReceivedBytes"/> is what this PC holds,
/// so the POS resumes from there — a refusal carries it too.
/// </summary>
public sealed record UpdateTransferResult(bool Ok, string? Error, long ReceivedBytes)
{
    public static UpdateTransferResult Accepted(long receivedBytes) => new(true, null, receivedBytes);

    public static UpdateTransferResult Refused(string error, long receivedBytes) => new(false, error, receivedBytes);
}
