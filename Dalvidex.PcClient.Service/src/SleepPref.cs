using System.Globalization;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// How long a locked PC waits before <see cref="SleepScheduler"/> puts it to sleep: the POS's
/// auto-sleep setting, kept in a file so it outlives a restart. 0 = never.
/// </summary>
public static class SleepPref
{
    private static readonly string PrefPath = Path.Combine(DeviceIdentity.ConfigDirectory, "sleep-after-minutes.txt");

    /// <summary>Read on every use: the file is tiny, and no cache can go stale when it changes.</summary>
    public static int AfterMinutes
    {
        get
        {
            try
            {
                // A missing, unreadable or damaged file means never: a PC must not sleep on a guess.
                return File.Exists(PrefPath)
                    && int.TryParse(File.ReadAllText(PrefPath).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
                    ? minutes
                    : 0;
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>Throws when the file can't be written, so the POS is told the setting didn't take.</summary>
    public static void Set(int minutes) =>
        DeviceIdentity.WriteConfigFile(PrefPath, minutes.ToString(CultureInfo.InvariantCulture));
}
