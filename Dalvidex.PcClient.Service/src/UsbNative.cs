using System.Runtime.InteropServices;

namespace Dalvidex.PcClient.Service;

/// <summary>What Windows says about a disk: what bus it is on and who makes it. The bus is the one thing a USB
/// flash drive, a USB phone and an internal SATA drive all have in common, so it is the deciding field.</summary>
public readonly record struct StorageDescriptor(int BusType, bool Removable, string Vendor, string Product, string Serial);

/// <summary>Cumulative disk activity since the machine booted — the input to the meter's per-GB bill.</summary>
public readonly record struct DiskCounters(long BytesRead, long BytesWritten);

/// <summary>One device as PnP knows it right now: its instance id, display name, manufacturer and parent.</summary>
public readonly record struct PresentDevice(string InstanceId, string Name, string Manufacturer, string? ParentInstanceId);

/// <summary>
/// The native surface the USB control needs and the BCL does not expose: the storage-class ioctls, the disk
/// counters, the volume serial that anchors a drive to its ledger reservation, the dismount sequence, and the
/// SetupAPI/CfgMgr reads of the devices present on an interface class.
/// </summary>
internal static class UsbNative
{
    // The device-interface class GUIDs the control needs: portable devices (how phones show up), USB devices and disks.
    public static readonly Guid WpdInterface = new("6AC27878-A6FA-4155-BA85-F98F491D4F33");
    public static readonly Guid UsbDeviceInterface = new("A5DCBF10-6530-11D2-901F-00C04FB951ED");
    public static readonly Guid DiskInterface = new("53F56307-B6BF-11D0-94F2-00A0C91EFB8B");

    public const int BusTypeUsb = 7;

    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const uint IoctlStorageGetDeviceNumber = 0x002D1080;
    private const uint IoctlDiskPerformance = 0x00070020; // IOCTL_DISK_PERFORMANCE
    private const uint IoctlDiskGetLengthInfo = 0x0007405C; // IOCTL_DISK_GET_LENGTH_INFO
    private const uint FsctlLockVolume = 0x00090018;
    private const uint FsctlDismountVolume = 0x00090020;
    private const uint FsctlUnlockVolume = 0x0009001C;
    private const uint GenericRead = 0x8000_0000;
    private const uint GenericWrite = 0x4000_0000;
    private const uint FileShareReadWrite = 0x00000003;
    private const uint OpenExisting = 3;
    private const uint DigcfPresent = 0x2;
    private const uint DigcfDeviceInterface = 0x10;
    private const uint SpdrpDeviceDesc = 0x00000000;
    private const uint SpdrpMfg = 0x0000000B;
    private const uint SpdrpFriendlyName = 0x0000000C;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string fileName, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string rootPath, System.Text.StringBuilder? volumeName, uint volumeNameSize, out uint serialNumber, out uint maxComponentLength, out uint fileSystemFlags, System.Text.StringBuilder? fileSystemName, uint fileSystemNameSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle device, uint code, byte[]? input, uint inputSize, byte[]? output, uint outputSize, out uint returned, nint overlapped);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevsW(ref Guid classGuid, nint enumerator, nint parent, uint flags);

    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevinfoData { public uint CbSize; public Guid ClassGuid; public uint DevInst; public nint Reserved; }

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(nint set, uint index, ref SpDevinfoData info);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceIdW(nint set, ref SpDevinfoData info, char[] buffer, int size, out int required);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(nint set, ref SpDevinfoData info, uint property, out uint type, byte[] buffer, uint size, out uint required);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, char[] buffer, int length, uint flags);

    public static Microsoft.Win32.SafeHandles.SafeFileHandle OpenForQuery(string path) =>
        CreateFileW(path, 0, FileShareReadWrite, nint.Zero, OpenExisting, 0, nint.Zero);

    /// <summary>Bus type, removable bit and the three strings the manufacturing data carries. Null when the ioctl
    /// is rejected — the caller treats that as "not storage at all".</summary>
    public static StorageDescriptor? QueryStorage(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        // The 12 bytes are an all-zero STORAGE_PROPERTY_QUERY: property id, query type and one
        // padding byte, all zero, asking for the standard device descriptor.
        var query = new byte[12]; // PropertyId=0 (StorageDeviceProperty), QueryType=0 (PropertyStandardQuery)
        var buffer = new byte[1024];
        // 36 bytes is the shortest reply that still reaches the bus type at offset 28 and the
        // fields before it. A shorter reply is treated like a rejection, so callers get null
        // rather than a half-read descriptor.
        if (!DeviceIoControl(handle, IoctlStorageQueryProperty, query, (uint)query.Length, buffer, (uint)buffer.Length, out var returned, nint.Zero) || returned < 36)
            return null;

        // Offsets follow STORAGE_DEVICE_DESCRIPTOR. RemovableMedia is at 10, the vendor, product
        // and serial offsets are at 12, 16 and 24, and BusType is at 28.
        var removable = buffer[10] != 0;
        var busType = BitConverter.ToInt32(buffer, 28);
        return new StorageDescriptor(
            busType,
            removable,
            ReadAnsi(buffer, BitConverter.ToInt32(buffer, 12), (int)returned),
            ReadAnsi(buffer, BitConverter.ToInt32(buffer, 16), (int)returned),
            ReadAnsi(buffer, BitConverter.ToInt32(buffer, 24), (int)returned));
    }

    public static int? DeviceNumber(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        var buffer = new byte[12];
        // The reply is STORAGE_DEVICE_NUMBER: DeviceType at 0, DeviceNumber at 4, PartitionNumber
        // at 8. Eight bytes are enough to reach the number.
        if (!DeviceIoControl(handle, IoctlStorageGetDeviceNumber, null, 0, buffer, (uint)buffer.Length, out var returned, nint.Zero) || returned < 8)
            return null;
        return BitConverter.ToInt32(buffer, 4); // DeviceNumber
    }

    public static DiskCounters? Counters(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        var buffer = new byte[128];
        // DISK_PERFORMANCE opens with BytesRead and BytesWritten as two 64-bit values, so 16 bytes
        // is the minimum reply. The 128-byte buffer leaves room for the rest of the struct.
        if (!DeviceIoControl(handle, IoctlDiskPerformance, null, 0, buffer, (uint)buffer.Length, out var returned, nint.Zero) || returned < 16)
            return null;
        return new DiskCounters(BitConverter.ToInt64(buffer, 0), BitConverter.ToInt64(buffer, 8));
    }

    public static long? Length(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        var buffer = new byte[8];
        if (!DeviceIoControl(handle, IoctlDiskGetLengthInfo, null, 0, buffer, (uint)buffer.Length, out var returned, nint.Zero) || returned < 8)
            return null;
        return BitConverter.ToInt64(buffer, 0);
    }

    /// <summary>The serial of the volume on a drive letter, the thing the ledger pre-approvals reserve. Null until
    /// the volume is mounted, which is how the control finds out it must retry.</summary>
    public static string? VolumeSerial(char driveLetter)
    {
        // A serial of zero is treated like a failed call, so a volume without a usable serial is
        // reported as not yet mounted.
        if (!GetVolumeInformationW(driveLetter + ":\\", null, 0, out var serial, out _, out _, null, 0) || serial == 0)
            return null;
        // Eight upper-case hex digits keep the text fixed-width. For example, serial 0x1A2B3C4D
        // becomes "VOL-1A2B3C4D", and serial 0xFF becomes "VOL-000000FF".
        return $"VOL-{serial:X8}";
    }

    /// <summary>Take the volume offline the way the shell ejects it — lock it, dismount the filesystem — so the
    /// storage stack can then let go of the interface by itself. Returns true when the volume was dismounted.</summary>
    public static bool Dismount(char driveLetter)
    {
        // The FSCTL lock and dismount requests need a volume handle opened for read and write. A
        // query-only handle like the one from OpenForQuery would not be enough.
        using var volume = CreateFileW($@"\\.\{driveLetter}:", GenericRead | GenericWrite, FileShareReadWrite, nint.Zero, OpenExisting, 0, nint.Zero);
        if (volume.IsInvalid)
            return false;
        // Lock + dismount, so the filesystem lets go of the device before it is removed.
        var locked = DeviceIoControl(volume, FsctlLockVolume, null, 0, null, 0, out _, nint.Zero);
        // Dismount is attempted even when the lock failed, and only the dismount result decides
        // the return value.
        var dismounted = DeviceIoControl(volume, FsctlDismountVolume, null, 0, null, 0, out _, nint.Zero);
        // Release the lock if it was taken.
        if (locked)
            _ = DeviceIoControl(volume, FsctlUnlockVolume, null, 0, null, 0, out _, nint.Zero);
        return dismounted;
    }

    /// <summary>Every device currently present on an interface class.</summary>
    public static List<PresentDevice> PresentDevices(Guid interfaceClass)
    {
        var result = new List<PresentDevice>();
        var set = SetupDiGetClassDevsW(ref interfaceClass, nint.Zero, nint.Zero, DigcfPresent | DigcfDeviceInterface);
        // SetupDiGetClassDevsW reports failure as INVALID_HANDLE_VALUE (-1). Zero is checked as
        // well. Either way the result is an empty list, never an exception.
        if (set == nint.Zero || set == new nint(-1))
            return result;
        try
        {
            // The loop has no fixed bound; it ends when enumeration reports no more items for the
            // index.
            for (uint i = 0; ; i++)
            {
                // CbSize must match the native struct size, which differs between 32-bit and
                // 64-bit because of the pointer-sized Reserved field. Otherwise the enumeration
                // call rejects the struct.
                var info = new SpDevinfoData { CbSize = (uint)Marshal.SizeOf<SpDevinfoData>() };
                if (!SetupDiEnumDeviceInfo(set, i, ref info))
                    break;

                var instanceId = InstanceId(set, ref info);
                if (instanceId is not null)
                {
                    // The friendly name is preferred, then the device description. A device with
                    // neither still gets listed, with an empty name.
                    var name = RegistryString(set, ref info, SpdrpFriendlyName) ?? RegistryString(set, ref info, SpdrpDeviceDesc) ?? "";
                    var manufacturer = RegistryString(set, ref info, SpdrpMfg) ?? "";
                    result.Add(new PresentDevice(instanceId, name, manufacturer, ParentId(info.DevInst)));
                }
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
        return result;
    }

    private static string? InstanceId(nint set, ref SpDevinfoData info)
    {
        var buffer = new char[512];
        // required counts the terminating null, so one character is dropped. Math.Max keeps a
        // reported length of zero from producing a negative count.
        return SetupDiGetDeviceInstanceIdW(set, ref info, buffer, buffer.Length, out var required) ? new string(buffer, 0, Math.Max(0, required - 1)) : null;
    }

    private static string? RegistryString(nint set, ref SpDevinfoData info, uint property)
    {
        var buffer = new byte[1024];
        return SetupDiGetDeviceRegistryPropertyW(set, ref info, property, out _, buffer, (uint)buffer.Length, out var required)
            ? System.Text.Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(required, buffer.Length)).TrimEnd('\0') is { Length: > 0 } s ? s : null
            : null;
    }

    private static string? ParentId(uint devInst)
    {
        if (CM_Get_Parent(out var parent, devInst, 0) != 0)
            return null;
        var buffer = new char[512];
        // The buffer is allocated zeroed, so trimming trailing nulls leaves just the id text.
        return CM_Get_Device_IDW(parent, buffer, buffer.Length, 0) == 0 ? new string(buffer).TrimEnd('\0') : null;
    }

    // STORAGE_DEVICE_DESCRIPTOR strings: an offset of 0 (or one outside the returned data) means the string is absent.
    private static string ReadAnsi(byte[] buffer, int offset, int limit)
    {
        if (offset <= 0 || offset >= limit)
            return "";
        var end = offset;
        // The scan stops at the first null or at the end of the returned data, so a string missing
        // its terminator cannot run past the reply.
        while (end < limit && buffer[end] != 0)
            end++;
        return System.Text.Encoding.ASCII.GetString(buffer, offset, end - offset).Trim();
    }
}
