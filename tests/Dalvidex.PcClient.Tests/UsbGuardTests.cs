using Dalvidex.PcClient.Service;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tests;

/// <summary>The USB guard's decisions, fed what a Windows scan would find: which devices are the customer's,
/// what the policy and the staff block let them do, and what a session is billed.</summary>
[Collection("Config")]
public sealed class UsbGuardTests
{
    /// <summary>
    /// MB is long, so products such as 2048 * MB (2^31) do not overflow int.
    /// </summary>
    private const long MB = 1 << 20;

    private static UsbGuard.Found Stick(long read, long written) =>
        new(UsbGuard.Source.Volume, "E:4C53", "Cruzer Blade", "SanDisk", 'E', OnUsb: true, Counters: new(read, written), StorageId: "VOL-1A2B3C4D");

    /// <summary>
    /// Not on USB, so never treated as the customer's.
    /// </summary>
    private static readonly UsbGuard.Found SystemDisk = new(UsbGuard.Source.Volume, "C:S3Z9", "Samsung SSD 980", "Samsung", 'C', Counters: new(1, 1));
    // Windows lists a USB disk's volume as a portable device too.
    private static readonly UsbGuard.Found StickAsPortable = new(UsbGuard.Source.Portable, @"SWD\WPDBUSENUM\_??_USBSTOR#DISK", @"E:\");
    private static readonly UsbGuard.Found Phone = new(UsbGuard.Source.Portable, @"USB\VID_04E8&PID_6860&MI_00\6&2B1C", "Galaxy S21", "Samsung");
    /// <summary>
    /// A USB tether; its action follows BlockTethering, not the staff block.
    /// </summary>
    private static readonly UsbGuard.Found Tether = new(UsbGuard.Source.Adapter, "Ethernet 3", "Remote NDIS based Internet Sharing Device");
    /// <summary>
    /// A built-in network adapter, which the guard ignores.
    /// </summary>
    private static readonly UsbGuard.Found Lan = new(UsbGuard.Source.Adapter, "Ethernet", "Intel(R) Ethernet Connection I219-V");

    private static UsbGuard Guard(ServiceHarness h, UsbPolicyDto policy)
    {
        h.Get<UsbPolicyStore>().Set(policy);
        return h.Get<UsbGuard>();
    }

    private static string[] Actions(UsbGuard guard) => guard.Snapshot().Devices.Select(d => d.Action).ToArray();

    /// <summary>
    /// Last throws if no usb_charge entry exists, so a missing charge fails the test.
    /// </summary>
    private static Dictionary<string, string> LastCharge(ServiceHarness h) =>
        h.Get<EventJournal>().After(0).Last(e => e.Kind == "usb_charge").Detail!;

    [Theory]
    [InlineData(StorageModes.Allow, "allowed")]
    [InlineData(StorageModes.ReadOnly, "read_only")]
    [InlineData(StorageModes.Charge, "charged")]
    [InlineData(StorageModes.Block, "blocked")]
    public void StorageModeDecidesWhatAUsbDiskMayDoAndOnlyTheCustomersDevicesCount(string mode, string action)
    {
        using var h = new ServiceHarness();
        var guard = Guard(h, new() { StorageMode = mode, PricePerGb = 10 });

        // Of the four, only the stick counts. The system disk is not on USB, the portable entry is
        // the same volume again, and the LAN adapter is not USB.
        guard.Apply([Stick(0, 0), SystemDisk, StickAsPortable, Lan]);

        var disk = Assert.Single(guard.Snapshot().Devices);
        Assert.Equal(("storage", "E", action), (disk.Kind, disk.DriveLetter, disk.Action));
        // The mount is held under both the drive letter and the volume's StorageId, and dropped
        // only when blocked.
        Assert.Equal(action != "blocked", guard.Mounts.Any(m => m is { Letter: 'E', StorageId: "VOL-1A2B3C4D" }));
        // Each new device is journaled exactly once.
        var journaled = Assert.Single(h.Get<EventJournal>().After(0));
        Assert.Equal(("usb_device", action), (journaled.Kind, journaled.Detail!["action"]));
    }

    [Theory]
    [InlineData(PhoneModes.SameAsStorage, "phone", "read_only")]
    [InlineData(PhoneModes.ChargingOnly, "phone_charging", "blocked")]
    [InlineData(PhoneModes.Block, "phone", "blocked")]
    public void PhoneModeDecidesWhatAPhoneMayDo(string mode, string kind, string action)
    {
        using var h = new ServiceHarness();
        // StorageMode is read-only so that SameAsStorage shows up as read_only.
        var guard = Guard(h, new() { StorageMode = StorageModes.ReadOnly, PhoneMode = mode });

        guard.Apply([Phone]);

        var phone = Assert.Single(guard.Snapshot().Devices);
        Assert.Equal((kind, "Galaxy S21", action), (phone.Kind, phone.Name, phone.Action));
    }

    [Fact]
    public void StaffBlockHoldsDisksAndPhonesAtOnceWhileTetheringFollowsItsOwnSwitch()
    {
        using var h = new ServiceHarness();
        var store = h.Get<UsbPolicyStore>();
        var guard = Guard(h, new() { StorageMode = StorageModes.Allow });
        guard.Apply([Stick(0, 0), Phone, Tether]);
        Assert.Equal(["allowed", "allowed", "allowed"], Actions(guard));

        store.SetBlockedByStaff(true); // re-applied to what is plugged in, without waiting for a scan

        Assert.Equal(["blocked", "blocked", "allowed"], Actions(guard));
        Assert.Empty(guard.Mounts);

        // The staff block outlasts a policy change: the disks stay blocked until the flag is
        // cleared.
        store.Set(new() { BlockTethering = true });
        Assert.Equal(["blocked", "blocked", "blocked"], Actions(guard));

        store.SetBlockedByStaff(false);
        // Tethering stays blocked by the policy alone.
        Assert.Equal(["allowed", "allowed", "blocked"], Actions(guard));
    }

    /// <summary>
    /// GB is bytes / 2^30, cut down to tenths, and cost is gb × PricePerGb. For example, 300 MB ≈
    /// 0.29 gives 0.2 and cost 2. 500 MB ≈ 0.49 gives 0.4. 800 MB ≈ 0.78 gives 0.7.
    /// </summary>
    [Theory]
    [InlineData(ChargeDirections.In, "0.2", "2")]
    [InlineData(ChargeDirections.Out, "0.4", "4")]
    [InlineData(ChargeDirections.Both, "0.7", "7")]
    public void SessionIsBilledForTheDirectionThePolicyCharges(string direction, string gb, string cost)
    {
        using var h = new ServiceHarness();
        var guard = Guard(h, new() { StorageMode = StorageModes.Charge, ChargeDirection = direction, PricePerGb = 10, CurrencyEn = "EGP" });
        guard.BeginSession("pos-1");
        guard.Apply([Stick(0, 0)]); // what the disk did before it was first seen is not the session's

        guard.Apply([Stick(300 * MB, 500 * MB)]); // read from the disk: in; written to it: out

        var usb = guard.Snapshot();
        Assert.Equal((300 * MB, 500 * MB, "pos-1"), (usb.SessionBytesIn, usb.SessionBytesOut, usb.SessionKey));
        var charge = LastCharge(h);
        Assert.Equal(("pos-1", gb, cost, "EGP"), (charge["session_key"], charge["gb"], charge["cost"], charge["currency_en"]));
    }

    [Fact]
    public void NewSessionStartsTheMeterFromZeroAndTheMasterSessionIsNeitherHeldNorBilled()
    {
        using var h = new ServiceHarness();
        var journal = h.Get<EventJournal>();
        var guard = Guard(h, new() { StorageMode = StorageModes.Charge, PricePerGb = 10 });
        guard.BeginSession("pos-1");
        guard.Apply([Stick(0, 0)]);
        // 500 MB written ≈ 0.49 GB, giving 0.4 × 10 = 4.
        guard.Apply([Stick(0, 500 * MB)]);
        Assert.Equal("4", LastCharge(h)["cost"]);

        // The meter restarts, but the counter baseline stays at the last reading of 500 MB.
        guard.BeginSession("pos-2");

        Assert.Equal((0L, 0L, "pos-2"), (guard.Snapshot().SessionBytesOut, guard.Snapshot().SessionBytesIn, guard.Snapshot().SessionKey));
        guard.Apply([Stick(0, 700 * MB)]);
        // 700 − 500 = 200 MB.
        Assert.Equal(200 * MB, guard.Snapshot().SessionBytesOut);
        // 200 MB ≈ 0.195 GB, giving 0.1 × 10 = 1.
        Assert.Equal(("pos-2", "1"), (LastCharge(h)["session_key"], LastCharge(h)["cost"]));

        // 2048 MB would bill 2 GB × 10 = 20 in any other session.
        guard.BeginSession(UsbBilling.MasterSessionKey);
        var charges = journal.After(0).Count(e => e.Kind == "usb_charge");
        guard.Apply([Stick(0, 2048 * MB)]);

        Assert.Equal(["allowed"], Actions(guard));
        Assert.Equal(charges, journal.After(0).Count(e => e.Kind == "usb_charge"));
    }

    [Fact]
    public void UsbCommandsGoThroughTheRouter()
    {
        using var h = new ServiceHarness();
        h.Get<UsbGuard>().Apply([Stick(0, 0)]);

        // An unknown phone mode falls back to SameAsStorage.
        var set = h.FromPos("set-usb-policy", new() { UsbPolicy = new() { StorageMode = StorageModes.ReadOnly, PhoneMode = "sideways" } });
        Assert.Equal((true, StorageModes.ReadOnly, PhoneModes.SameAsStorage), (set.Ok, set.UsbPolicy!.StorageMode, set.UsbPolicy.PhoneMode));
        // The new policy reaches the stick already plugged in, without another scan.
        Assert.Equal("read_only", Assert.Single(h.Local("get-usb").Usb!.Devices).Action);

        // A local caller is refused.
        Assert.False(h.Local("set-usb-block", new() { UsbBlocked = true }).Ok); // the POS's alone
        Assert.True(h.FromPos("set-usb-block", new() { UsbBlocked = true }).UsbBlockedByStaff);

        var usb = h.Local("get-usb");
        Assert.Equal((true, StorageModes.ReadOnly, "blocked"), (usb.UsbBlockedByStaff, usb.UsbPolicy!.StorageMode, Assert.Single(usb.Usb!.Devices).Action));
    }
}
