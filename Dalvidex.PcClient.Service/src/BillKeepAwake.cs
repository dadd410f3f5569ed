using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Whether the PC must be refused sleep or turnoff.
///
/// An open bill keeps the PC awake only while the cashier has been heard
/// from within the last 15 minutes.
/// </summary>
public static class BillKeepAwake
{
    public static bool Required(LockState state)
    {
        var snap = state.Snapshot();

        // A PC that is neither locked nor unlocked by override is always kept awake.
        if (!snap.Locked && !snap.UnlockedByOverride) return true;

        if (TimeUpHold.IsActive()) return true;

        // No bill at all counts as not open.
        bool billOpen = CafeStore.TryGetBill()?.Open ?? false;

        // An open bill counts only if the cashier was heard from within the last 15 minutes.
        return billOpen && PosContact.HeardWithin(CashierSilenceLimit);
    }

    private static readonly TimeSpan CashierSilenceLimit = TimeSpan.FromMinutes(15);
}
