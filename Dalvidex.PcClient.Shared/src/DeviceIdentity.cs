namespace Dalvidex.PcClient.Shared;

/// <summary>
/// Where this PC keeps its identity and small state files, and the device id the POS pairs with.
/// The service mints the id on its first start; the tray and the wizard only read it.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>Machine-wide, so the service (SYSTEM) writes and every user's tray reads the same files.</summary>
    public static readonly string ConfigDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvidex", "PcClient");

    public static readonly string DeviceIdPath = Path.Combine(ConfigDirectory, "device-id.txt");
    public static readonly string UsagePath = Path.Combine(ConfigDirectory, "usage.json");
    public static readonly string UsbPolicyPath = Path.Combine(ConfigDirectory, "usb-policy.json");

    /// <summary>Exists once a POS has claimed this PC.</summary>
    public static readonly string ClaimedFlagPath = Path.Combine(ConfigDirectory, "claimed.flag");

    /// <summary>The stored device id, or null when none has been minted yet or it can't be read.</summary>
    public static string? TryLoad()
    {
        try
        {
            if (!File.Exists(DeviceIdPath)) return null;
            var id = File.ReadAllText(DeviceIdPath).Trim();
            return id.Length > 0 ? id : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The stored id, or a fresh one written now. Only the service calls this, so a PC whose id was
    /// cleared with --reset-pair pairs again under a new id on the service's next start.
    /// </summary>
    public static string LoadOrMint()
    {
        if (TryLoad() is { } existing) return existing;
        var id = Guid.NewGuid().ToString("N");
        WriteConfigFile(DeviceIdPath, id);
        return id;
    }

    /// <summary>
    /// Writes one config file through a .tmp file and a move, so a crash mid-write leaves the old
    /// file whole rather than a half-written one.
    /// </summary>
    public static void WriteConfigFile(string path, string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, contents);
        File.Move(tmp, path, overwrite: true);
    }
}
