using System;
using System.IO;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.SetupWizard;

/// <summary>
/// Appends the wizard's trace to <c>setup.log</c> in the device's config folder.
///
/// When a machine comes up without an address, this is the record of what
/// setup did.
/// </summary>
public static class SetupLog
{
    /// <summary>
    /// Resolved once, the first time the class is used.
    /// </summary>
    private static readonly string LogPath = Path.Combine(DeviceIdentity.ConfigDirectory, "setup.log");

    public static void Write(string message)
    {
        try
        {
            // The folder may not exist yet on a first run, so it is created before every append.
            Directory.CreateDirectory(DeviceIdentity.ConfigDirectory);
            // Local time in round-trip format keeps the UTC offset, so lines can be matched
            // against other logs.
            File.AppendAllText(LogPath, $"{DateTime.Now:o} wizard: {message}{Environment.NewLine}");
        }
        catch { /* losing a line must not take setup down with it */ }
    }
}
