using System.Net.NetworkInformation;

namespace Dalvidex.PcClient.SetupWizard;

/// <summary>
/// What went wrong with a proposed address, in a form the wizard can show to a
/// person.  None means the plan is usable.
/// </summary>
public enum AddressProblem
{
    /// <summary>
    /// Members are listed in the order TryCreate checks for them, so each one is reported only when
    /// every earlier check has passed.
    /// </summary>
    None,
    InvalidAddress,
    InvalidMask,
    InvalidGateway,
    InvalidDns,
    /// <summary>
    /// Raised only for a gateway outside the address's network. The address itself is never tested
    /// against its own network.
    /// </summary>
    OutsideNetwork,
    ReservedAddress,
    SameAsGateway,
}

/// <summary>
/// The result of trying to put a proposed static address on a network adapter.
/// </summary>
public enum ApplyOutcome
{
    /// <summary>The address is in place exactly as requested.</summary>
    Applied,
    AddressInUse,
    /// <summary>Setting the address failed and the previous settings were put back.</summary>
    RestoredPrevious,
    /// <summary>Setting the address failed and the settings could not be put back; the adapter needs attention.</summary>
    RestoreFailed,
}
