using Microsoft.Win32;

namespace Dalvidex.PcClient.Shared;

/// <summary>
/// Tells the display agent a first-time install's setup wizard is still
/// running, so the agent must not take over the screen. The start time is
/// stamped in the registry and cleared when setup ends.
/// </summary>
public static class SetupHold
{
    /// <summary>
    /// Registry key under HKLM that holds the setup stamp.
    /// </summary>
    public const string RegistryKeyPath = @"SOFTWARE\Dalvidex\PcClient";
    public const string WizardProcessName = "BelmeRa.SetupWizard";
    private const string StartedAtValue = "FirstSetupStartedAtUtcTicks";

    /// <summary>
    /// How long the setup hold may stay in effect while waiting for the
    /// wizard to launch.
    /// </summary>
    public static readonly TimeSpan WizardLaunchGrace = TimeSpan.FromSeconds(60);

    public static void Begin()
    {
        // Unlike End and StartedAtUtc, this has no catch, so missing HKLM write rights throw to
        // the caller.
        using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
        // Stored as QWord so StartedAtUtc's `is long` check matches. A value of any other kind
        // would read back as no stamp.
        key.SetValue(StartedAtValue, DateTime.UtcNow.Ticks, RegistryValueKind.QWord);
    }

    /// <summary>
    /// Clears the stamp. Never throws: a setup cleanup step must not crash
    /// the installer.
    /// </summary>
    public static void End()
    {
        // The whole open-and-delete runs inside the catch, so even a denied open is swallowed.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, writable: true);
            // A missing key or value is tolerated, so calling End twice, or without Begin, is
            // harmless.
            key?.DeleteValue(StartedAtValue, throwOnMissingValue: false);
        }
        catch (Exception)
        {
            // Best effort — see summary.
        }
    }

    /// <summary>
    /// Null when no hold has been stamped.
    /// </summary>
    public static DateTime? StartedAtUtc()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            // A value of the wrong type fails the pattern and is treated the same as a missing
            // one.
            if (key?.GetValue(StartedAtValue) is long ticks)
                return new DateTime(ticks, DateTimeKind.Utc);
        }
        catch (Exception)
        {
            // Treated exactly like "no stamp" — fall through to null.
        }
        // Returned for a missing key, a missing value, a wrong type or any registry error.
        return null;
    }
}
