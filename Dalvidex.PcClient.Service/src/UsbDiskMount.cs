namespace Dalvidex.PcClient.Service;

/// <summary>
/// One mounted USB disk: its drive letter, storage id, name, vendor and serial.
/// </summary>
public sealed record UsbDiskMount(char Letter, string StorageId, string Name, string Vendor, string Serial);
