using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// The service's log on disk: one file a day under <c>ConfigDirectory/logs</c>, which
/// <see cref="LogCollector"/> hands to the POS when support asks. Two weeks are kept.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    public static readonly string LogDirectory = Path.Combine(DeviceIdentity.ConfigDirectory, "logs");
    private const string FilePrefix = "service-";
    private static readonly TimeSpan Kept = TimeSpan.FromDays(14);

    // One gate for every category: lines from all loggers go to the same file.
    private static readonly object _gate = new();
    private static DateTime _prunedFor;

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName[(categoryName.LastIndexOf('.') + 1)..]);

    public void Dispose() { }

    private static void Write(string line)
    {
        lock (_gate)
        {
            // A log that can't be written must never take the service down with it.
            try
            {
                Directory.CreateDirectory(LogDirectory);
                var today = DateTime.Today;
                File.AppendAllText(Path.Combine(LogDirectory, $"{FilePrefix}{today:yyyy-MM-dd}.log"), line);
                if (_prunedFor != today) Prune(today);
            }
            catch { }
        }
    }

    private static void Prune(DateTime today)
    {
        _prunedFor = today;
        foreach (var file in Directory.GetFiles(LogDirectory, FilePrefix + "*.log"))
        {
            if (File.GetLastWriteTime(file) < today - Kept) File.Delete(file);
        }
    }

    private sealed class FileLogger(string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var level = logLevel switch
            {
                LogLevel.Trace => "TRC", LogLevel.Debug => "DBG", LogLevel.Information => "INF",
                LogLevel.Warning => "WRN", LogLevel.Error => "ERR", _ => "CRT",
            };
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {category}: {formatter(state, exception)}{Environment.NewLine}";
            if (exception is not null) line += exception + Environment.NewLine;
            Write(line);
        }
    }
}
