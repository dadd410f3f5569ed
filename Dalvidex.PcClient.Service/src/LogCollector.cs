using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// The logs the POS collects for support: the service's and the tray's files under
/// <c>ConfigDirectory/logs</c> written in the last days asked for, and the setup wizard's
/// <c>setup.log</c>, which records how this PC was set up however long ago that was.
/// </summary>
public static class LogCollector
{
    private static readonly string SetupLogPath = Path.Combine(DeviceIdentity.ConfigDirectory, "setup.log");

    /// <summary>The first entry names the version, so logs saved off the PC still say what wrote them.</summary>
    public static List<LogFileDto> Collect(int days, string version)
    {
        var since = DateTime.Now.AddDays(-Math.Max(1, days));
        var paths = Directory.Exists(FileLoggerProvider.LogDirectory)
            ? Directory.GetFiles(FileLoggerProvider.LogDirectory).Where(f => File.GetLastWriteTime(f) >= since).Order().ToList()
            : [];
        if (File.Exists(SetupLogPath)) paths.Add(SetupLogPath);

        var logs = new List<LogFileDto>
        {
            new() { Name = "version.txt", ModifiedAt = DateTimeOffset.Now.ToString("o"), Size = version.Length, Content = version },
        };
        foreach (var path in paths)
        {
            try
            {
                // Shared for writing: the service's own logger and the tray may be appending right now.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                var info = new FileInfo(path);
                logs.Add(new LogFileDto
                {
                    Name = info.Name,
                    ModifiedAt = new DateTimeOffset(info.LastWriteTime).ToString("o"),
                    Size = info.Length,
                    Content = reader.ReadToEnd(),
                });
            }
            catch (IOException) { } // gone or locked since it was listed: the others still go
        }
        return logs;
    }
}
