using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// The cafe's hold on what a customer plugs in: USB disks, phones and phone tethering. Every few
/// seconds it looks at what is present, judges each device by the POS's USB policy and the staff
/// block, enforces that on Windows, meters what the session moves to and from the disks and bills it
/// at the cashier's per-gigabyte rate. The tray is told what is plugged in and what it may do; the
/// cashier learns of devices and charges through the event journal.
/// </summary>
public sealed class UsbGuard : BackgroundService
{
    private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(3);

    private const string Storage = "storage", Phone = "phone", PhoneCharging = "phone_charging", Tethering = "tethering";
    private const string Allowed = "allowed", ReadOnly = "read_only", Charged = "charged", Blocked = "blocked";

    // Phone USB tethering shows up as one of these adapters: Android's RNDIS and NCM, the iPhone's.
    private static readonly string[] TetheringAdapters = ["Remote NDIS", "UsbNcm", "Apple Mobile Device Ethernet"];

    // Windows' own switches, so a hold survives a service restart and covers what is plugged in next:
    // write protection of the USB disks mounted from then on, and the removable-storage policy of the
    // portable-device classes phones use (what Group Policy's "WPD Devices: Deny read/write access" sets).
    private const string WriteProtectKey = @"SYSTEM\CurrentControlSet\Control\StorageDevicePolicies";
    private static readonly string[] WpdPolicyKeys =
    [
        @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\{" + UsbNative.WpdInterface + "}",
        @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\{F33FDC04-D1AC-4E8E-9A30-19BBD4B108AE}",
    ];

    /// <summary>Where a found thing came from: a volume with a drive letter, a portable device (WPD) or a network adapter.</summary>
    internal enum Source { Volume, Portable, Adapter }

    /// <summary>One thing present on this PC as Windows describes it, before it is sorted and judged. A volume
    /// carries its bus, its activity counters and its serials; a portable device its PnP instance id; an adapter
    /// its connection name (the id) and description (the name).</summary>
    internal sealed record Found(Source Source, string Id, string Name, string Vendor = "", char? Letter = null,
        bool OnUsb = false, DiskCounters? Counters = null, string Serial = "", string StorageId = "");

    private readonly UsbPolicyStore _policy;
    private readonly IpcPipeServer _ipc;
    private readonly EventJournal _journal;
    private readonly ILogger<UsbGuard> _log;
    private readonly object _gate = new();

    private List<Found> _found = [];
    private Dictionary<string, UsbDeviceDto> _judged = new();
    private Dictionary<string, DiskCounters> _counters = new();
    private Dictionary<string, long> _phoneFree = new();
    private IReadOnlyList<UsbDiskMount> _mounts = [];
    private readonly HashSet<string> _disabledAdapters = new();
    private (bool WriteProtect, bool DenyRead, bool DenyWrite)? _machineHold;
    private string _sessionKey = "";
    private long _bytesIn, _bytesOut, _rateBps;
    private double _billedGb;
    private DateTimeOffset _meteredAt = DateTimeOffset.UtcNow;
    private string? _lastStatus;
    private bool _scanFailed;

    public UsbGuard(UsbPolicyStore policy, IpcPipeServer ipc, EventJournal journal, ILogger<UsbGuard> log)
    {
        _policy = policy;
        _ipc = ipc;
        _journal = journal;
        _log = log;
        _policy.Changed += (_, _) => Reapply();
        _ipc.PhoneStorageReported += OnPhoneStorage;
    }

    /// <summary>The USB disks mounted and not blocked, for the file watcher.</summary>
    public IReadOnlyList<UsbDiskMount> Mounts { get { lock (_gate) return _mounts; } }

    public UsbStatusDto Snapshot()
    {
        lock (_gate)
        {
            return new UsbStatusDto
            {
                Devices = _judged.Values.ToList(),
                SessionBytesIn = _bytesIn,
                SessionBytesOut = _bytesOut,
                RateBps = _rateBps,
                Transferring = _rateBps > 0,
                SessionKey = _sessionKey,
            };
        }
    }

    /// <summary>
    /// A new customer (a POS key), no key, or the master session: the meter starts from zero and what
    /// is plugged in is judged again, so a master session frees the devices plugged in before it.
    /// </summary>
    public void BeginSession(string? sessionKey)
    {
        lock (_gate)
        {
            _sessionKey = sessionKey ?? "";
            _bytesIn = _bytesOut = _rateBps = 0;
            _billedGb = 0;
            _log.LogInformation("usb session begins ({Key})", _sessionKey.Length > 0 ? _sessionKey : "no key");
            Apply(_found);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Reapply(); // a tray that connects gets a UsbStatus, even with nothing plugged in
        if (!OperatingSystem.IsWindows())
        {
            _log.LogWarning("USB control needs Windows (SetupAPI and the storage ioctls); no devices are reported or held");
            return;
        }
        using var timer = new PeriodicTimer(ScanInterval);
        do
        {
            try
            {
                Apply(Scan());
                _scanFailed = false;
            }
            catch (Exception ex)
            {
                if (!_scanFailed) _log.LogWarning(ex, "usb scan failed");
                _scanFailed = true;
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    private void Reapply()
    {
        lock (_gate) Apply(_found);
    }

    /// <summary>
    /// Sorts and judges what was found, holds it (Windows), meters the disks, bills the session and
    /// tells the tray and the journal what changed. Called with each scan, and with the last scan again
    /// when the policy, the staff block or the session changes.
    /// </summary>
    internal void Apply(List<Found> found)
    {
        lock (_gate)
        {
            _found = found;
            var policy = EffectivePolicy();
            bool staff = _policy.BlockedByStaff;
            if (OperatingSystem.IsWindows()) HoldMachine(policy, staff);

            var judged = new Dictionary<string, UsbDeviceDto>();
            var counters = new Dictionary<string, DiskCounters>();
            var mounts = new List<UsbDiskMount>();
            long moved = 0;
            foreach (var f in found)
            {
                if (KindOf(f) is not { } kind || judged.ContainsKey(f.Id)) continue;
                var (shownKind, action) = Judge(kind, policy, staff);
                var device = new UsbDeviceDto { Kind = shownKind, Name = f.Name, Vendor = f.Vendor, DriveLetter = f.Letter?.ToString(), Action = action };
                judged[f.Id] = device;
                var before = _judged.GetValueOrDefault(f.Id);
                if (before?.Action != action || before.Kind != shownKind) Announce(device, policy);
                if (OperatingSystem.IsWindows()) Hold(f, device, before);

                if (kind != Storage || action == Blocked) continue;
                if (f.Letter is { } letter) mounts.Add(new UsbDiskMount(letter, f.StorageId, f.Name, f.Vendor, f.Serial));
                if (f.Counters is not { } now) continue;
                counters[f.Id] = now;
                // Read from the disk is data coming into this PC; written to it, data going out.
                if (_counters.TryGetValue(f.Id, out var last) && now.BytesRead >= last.BytesRead && now.BytesWritten >= last.BytesWritten)
                {
                    _bytesIn += now.BytesRead - last.BytesRead;
                    _bytesOut += now.BytesWritten - last.BytesWritten;
                    moved += now.BytesRead - last.BytesRead + now.BytesWritten - last.BytesWritten;
                }
            }
            var at = DateTimeOffset.UtcNow;
            var seconds = (at - _meteredAt).TotalSeconds;
            _rateBps = seconds > 0 ? (long)(moved / seconds) : 0;
            _meteredAt = at;
            _judged = judged;
            _counters = counters;
            _mounts = mounts;
            Bill(policy);
            TellTray(policy);
        }
    }

    /// <summary>The policy the session is under: the master session (staff at the PC) is held by none of it;
    /// the staff block, the cashier's own explicit hold, still applies.</summary>
    private UsbPolicyDto EffectivePolicy() =>
        _sessionKey == UsbBilling.MasterSessionKey ? new UsbPolicyDto() : _policy.Current;

    /// <summary>Which kind a found thing is, or null when it is none of the customer's devices.</summary>
    private static string? KindOf(Found f) => f.Source switch
    {
        // Only a disk on the USB bus: the PC's own SATA and NVMe disks are not the customer's.
        Source.Volume => f.OnUsb ? Storage : null,
        // A USB disk's volume is listed as a portable device too (SWD\WPDBUSENUM\...); a phone speaks
        // MTP from its own USB interface.
        Source.Portable => f.Id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) ? Phone : null,
        _ => TetheringAdapters.Any(t => f.Name.Contains(t, StringComparison.OrdinalIgnoreCase)) ? Tethering : null,
    };

    /// <summary>
    /// What the policy and the staff block make of a device: the kind the tray tells apart and the action.
    /// The staff block holds storage and phone files whatever the policy says; tethering is about the
    /// network, not data carried off, so it follows its own switch only.
    /// </summary>
    private static (string Kind, string Action) Judge(string kind, UsbPolicyDto policy, bool blockedByStaff)
    {
        var storage = blockedByStaff ? Blocked : policy.StorageMode switch
        {
            StorageModes.Block => Blocked,
            StorageModes.ReadOnly => ReadOnly,
            StorageModes.Charge when policy.Charges => Charged,
            _ => Allowed,
        };
        return kind switch
        {
            Tethering => (Tethering, policy.BlockTethering ? Blocked : Allowed),
            // A charging-only phone keeps its power and loses its files.
            Phone when policy.PhoneMode == PhoneModes.ChargingOnly => (PhoneCharging, Blocked),
            Phone when policy.PhoneMode == PhoneModes.Block => (Phone, Blocked),
            _ => (kind, storage),
        };
    }

    private void Announce(UsbDeviceDto device, UsbPolicyDto policy)
    {
        _log.LogInformation("usb {Kind} {Name}: {Action}", device.Kind, device.Name, device.Action);
        _ipc.Broadcast(new IpcMessage
        {
            Type = IpcMessageType.UsbNotice,
            Notice = device.Action == Blocked ? "blocked" : "allowed",
            DeviceKind = device.Kind,
            DeviceName = device.Name,
            UsbPolicy = policy,
        });
        var detail = new Dictionary<string, string>
        {
            ["kind"] = device.Kind, ["name"] = device.Name, ["vendor"] = device.Vendor, ["action"] = device.Action, ["session_key"] = _sessionKey,
        };
        if (device.DriveLetter is { } drive) detail["drive"] = drive;
        _journal.Publish("usb_device", detail);
    }

    /// <summary>Journals the session's charge each time it reaches another billed step, with the running totals,
    /// so the cashier's last event of a session key is what that session owes.</summary>
    private void Bill(UsbPolicyDto policy)
    {
        if (!policy.Charges) return;
        var bytes = ChargeDirections.BillableBytes(policy.ChargeDirection, _bytesIn, _bytesOut);
        var gb = UsbBilling.BillableGb(bytes);
        if (gb <= _billedGb) return;
        _billedGb = gb;
        _journal.Publish("usb_charge", new Dictionary<string, string>
        {
            ["session_key"] = _sessionKey,
            ["bytes_in"] = _bytesIn.ToString(CultureInfo.InvariantCulture),
            ["bytes_out"] = _bytesOut.ToString(CultureInfo.InvariantCulture),
            ["direction"] = policy.ChargeDirection,
            ["gb"] = gb.ToString("0.0", CultureInfo.InvariantCulture),
            ["cost"] = UsbBilling.Cost(bytes, policy.PricePerGb).ToString(CultureInfo.InvariantCulture),
            ["currency_en"] = policy.CurrencyEn,
        });
    }

    private void TellTray(UsbPolicyDto policy)
    {
        var status = Snapshot();
        // Every scan lands here; the tray hears only of a change.
        var line = JsonSerializer.Serialize(status) + JsonSerializer.Serialize(policy);
        if (line == _lastStatus) return;
        _lastStatus = line;
        _ipc.Broadcast(new IpcMessage { Type = IpcMessageType.UsbStatus, Usb = status, UsbPolicy = policy });
    }

    /// <summary>The tray reads the phones' free space (the service can't see WPD storage): space that went
    /// missing on a phone is what was copied onto it, data going out of this PC.</summary>
    private void OnPhoneStorage(object? sender, List<PhoneStorageReport> reports)
    {
        lock (_gate)
        {
            bool metered = _judged.Values.Any(d => d.Kind == Phone && d.Action != Blocked);
            var free = new Dictionary<string, long>();
            foreach (var r in reports)
            {
                var key = r.ShellPath + "|" + r.Name;
                free[key] = r.FreeBytes;
                if (metered && _phoneFree.TryGetValue(key, out var before) && r.FreeBytes < before) _bytesOut += before - r.FreeBytes;
            }
            _phoneFree = free;
            var policy = EffectivePolicy();
            Bill(policy);
            TellTray(policy);
        }
    }

    // ---- Windows ------------------------------------------------------------

    [SupportedOSPlatform("windows")]
    private List<Found> Scan()
    {
        var found = new List<Found>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType is not (DriveType.Removable or DriveType.Fixed)) continue;
            var letter = char.ToUpperInvariant(drive.Name[0]);
            using var volume = UsbNative.OpenForQuery($@"\\.\{letter}:");
            if (volume.IsInvalid || UsbNative.QueryStorage(volume) is not { } d) continue;
            var id = $"{letter}:{d.Serial}";
            // Reading a blocked volume's serial would mount it again.
            var storageId = _judged.GetValueOrDefault(id)?.Action == Blocked ? "" : UsbNative.VolumeSerial(letter) ?? "";
            found.Add(new Found(Source.Volume, id, d.Product.Length > 0 ? d.Product : $"{letter}:", d.Vendor, letter,
                d.BusType == UsbNative.BusTypeUsb, UsbNative.Counters(volume), d.Serial, storageId));
        }
        foreach (var p in UsbNative.PresentDevices(UsbNative.WpdInterface))
            found.Add(new Found(Source.Portable, p.InstanceId, p.Name, p.Manufacturer));
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            found.Add(new Found(Source.Adapter, nic.Name, nic.Description));
        return found;
    }

    /// <summary>The machine-wide switches, written when the hold they stand for changes; tethering let
    /// go again brings back the adapters this service turned off.</summary>
    [SupportedOSPlatform("windows")]
    private void HoldMachine(UsbPolicyDto policy, bool staff)
    {
        var phone = Judge(Phone, policy, staff).Action;
        var hold = (WriteProtect: Judge(Storage, policy, staff).Action == ReadOnly, DenyRead: phone == Blocked, DenyWrite: phone is Blocked or ReadOnly);
        if (hold != _machineHold)
        {
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(WriteProtectKey))
                    key.SetValue("WriteProtect", hold.WriteProtect ? 1 : 0, RegistryValueKind.DWord);
                foreach (var path in WpdPolicyKeys)
                {
                    using var key = Registry.LocalMachine.CreateSubKey(path);
                    key.SetValue("Deny_Read", hold.DenyRead ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("Deny_Write", hold.DenyWrite ? 1 : 0, RegistryValueKind.DWord);
                }
                _machineHold = hold;
            }
            catch (Exception ex) { _log.LogWarning(ex, "could not set the USB storage policy switches"); }
        }
        if (policy.BlockTethering) return;
        foreach (var adapter in _disabledAdapters) SetAdapter(adapter, "enabled");
        _disabledAdapters.Clear();
    }

    [SupportedOSPlatform("windows")]
    private void Hold(Found f, UsbDeviceDto device, UsbDeviceDto? before)
    {
        try
        {
            // A blocked disk is taken offline at every scan, as whatever opens it mounts it again. A change
            // to or from read only remounts it under the write protection now set.
            if (f.Letter is { } letter && (device.Action == Blocked || (device.Action == ReadOnly) != (before?.Action == ReadOnly)))
                UsbNative.Dismount(letter);
            else if (f.Source == Source.Adapter && device.Action == Blocked && before?.Action != Blocked && SetAdapter(f.Id, "disabled"))
                _disabledAdapters.Add(f.Id);
        }
        catch (Exception ex) { _log.LogWarning(ex, "could not hold {Kind} {Name}", device.Kind, device.Name); }
    }

    private bool SetAdapter(string name, string state)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh") { UseShellExecute = false, CreateNoWindow = true };
            foreach (var arg in new[] { "interface", "set", "interface", name, state }) psi.ArgumentList.Add(arg);
            using var netsh = Process.Start(psi)!;
            return netsh.WaitForExit(10_000) && netsh.ExitCode == 0;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "netsh could not set adapter {Name} {State}", name, state);
            return false;
        }
    }
}
