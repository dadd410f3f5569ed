using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// The service's log on disk: one file a day under <c>ConfigDirectory/logs</c>, which
/// <see cref="LogCollector"/> hands to the POS when support asks.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    public static readonly string LogDirectory = Path.Combine(DeviceIdentity.ConfigDirectory, "logs");
    private const string FilePrefix = "service-";

    // One gate for every category: lines from all loggers go to the same file.
    private static readonly object _gate = new();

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
                File.AppendAllText(Path.Combine(LogDirectory, $"{FilePrefix}{DateTime.Today:yyyy-MM-dd}.log"), line);
            }
            catch { }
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
