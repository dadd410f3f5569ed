using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.SetupWizard;

/// <summary>What the PC client service on this machine says, asked over its loopback command port.</summary>
public static class LocalService
{
    /// <summary>
    /// True when the service answers <c>ping</c> with this PC locked. A service that does not
    /// answer counts as not locked, so the wizard stays open on a PC where it is not running.
    /// </summary>
    public static async Task<bool> IsLockedAsync() =>
        (await LocalCommand.SendAsync(new PcRequest { Cmd = "ping" }))?.Status == "locked";
}
