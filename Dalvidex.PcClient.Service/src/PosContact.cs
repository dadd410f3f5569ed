using System.Globalization;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// When the POS was last heard from. Kept in a file so a service restart doesn't take a cashier who
/// spoke a moment ago for a silent one.
/// </summary>
public static class PosContact
{
    private static readonly string ContactPath = Path.Combine(DeviceIdentity.ConfigDirectory, "pos-contact.txt");

    public static void Touch()
    {
        // A contact that can't be stored only makes the cashier look silent sooner; the command
        // that carried it still runs.
        try { DeviceIdentity.WriteConfigFile(ContactPath, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture)); }
        catch { }
    }

    public static bool HeardWithin(TimeSpan window)
    {
        try
        {
            return File.Exists(ContactPath)
                && long.TryParse(File.ReadAllText(ContactPath), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
                && DateTime.UtcNow.Ticks - ticks <= window.Ticks;
        }
        catch
        {
            return false;
        }
    }
}
