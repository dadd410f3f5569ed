using System.Diagnostics;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Whether a setup the cashier pushed (<c>BelmeRaSetup-{version}.exe</c>, see <see cref="Updater"/>)
/// is running. It outlives the service it replaces, so its process is the one sure sign of an install.
/// </summary>
public static class SetupProcess
{
    private const string NamePrefix = "BelmeRaSetup-";

    public static bool IsRunning()
    {
        // The version is part of the name, so the processes are matched by prefix, not by name.
        var processes = Process.GetProcesses();
        try
        {
            return processes.Any(p =>
            {
                try { return p.ProcessName.StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase); }
                catch (InvalidOperationException) { return false; } // exited while we looked
            });
        }
        finally
        {
            foreach (var p in processes) p.Dispose();
        }
    }
}
