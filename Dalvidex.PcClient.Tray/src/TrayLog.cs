using System.IO;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// The tray's log: one file a day under <c>ConfigDirectory/logs</c>, beside the service's, so the
/// POS collects both when support asks.
/// </summary>
public static class TrayLog
{
    private static readonly string LogDirectory = Path.Combine(DeviceIdentity.ConfigDirectory, "logs");

    // The UI thread and the pipe's thread both write.
    private static readonly object _gate = new();

    /// <summary>Never throws: a log that can't be written must not take the lock screen down.</summary>
    public static void Write(string msg)
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(LogDirectory);
                var now = DateTime.Now;
                File.AppendAllText(Path.Combine(LogDirectory, $"tray-{now:yyyy-MM-dd}.log"), $"{now:yyyy-MM-dd HH:mm:ss.fff} {msg}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
