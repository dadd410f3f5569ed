using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Keeps the tray (<c>BelmeRa.Tray.exe</c>, beside the service) running in every active user
/// session: without it nothing locks the screen. The service runs as SYSTEM in session 0, so the
/// tray is started with the session user's own token, on that user's desktop.
/// </summary>
public sealed class TrayWatchdog : BackgroundService
{
    private const string TrayProcessName = "BelmeRa.Tray";
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Needed because the block from CreateEnvironmentBlock is Unicode.
    /// </summary>
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint NormalPriorityClass = 0x00000020;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Cb;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public nint Reserved2Ptr, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation { public nint Process; public nint Thread; public int ProcessId; public int ThreadId; }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sessionId, out nint token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint environment);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUserW(nint token, string? application, string? commandLine, nint processAttributes,
        nint threadAttributes, bool inheritHandles, uint creationFlags, nint environment, string? currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    private readonly ILogger<TrayWatchdog> _log;

    public TrayWatchdog(ILogger<TrayWatchdog> log) => _log = log;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            _log.LogWarning("tray watchdog needs Windows user sessions; no tray will be started");
            return;
        }
        var trayPath = Path.Combine(AppContext.BaseDirectory, TrayProcessName + ".exe");
        using var timer = new PeriodicTimer(CheckInterval);
        // The first check runs at once, then one every 15 s. Cancelling stoppingToken ends the
        // loop.
        do
        {
            try
            {
                var trays = Process.GetProcessesByName(TrayProcessName);
                // Any process with this name counts, wherever its file is.
                var running = trays.Select(p => p.SessionId).ToHashSet();
                // Only the session ids are kept, so the Process objects are released here.
                foreach (var p in trays) p.Dispose();
                foreach (var session in UserSession.ActiveSessionIds().Where(s => !running.Contains(s)))
                    StartTray(trayPath, session);
            }
            catch (Exception ex)
            {
                // One failed check is only logged; the next tick tries again.
                _log.LogWarning(ex, "tray check failed");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    private void StartTray(string trayPath, int session)
    {
        // Needs the service's SYSTEM rights, and fails for a session with no logged-on user.
        if (!WTSQueryUserToken(session, out var token))
        {
            _log.LogWarning("tray not started in session {Session}: no user token (error {Error})", session, Marshal.GetLastWin32Error());
            return;
        }
        var environment = nint.Zero;
        try
        {
            // The user's own environment, so the tray finds its profile folders and temp path.
            CreateEnvironmentBlock(out environment, token, false);
            // The interactive window station and desktop, where the session user sees the tray.
            var startup = new StartupInfo { Cb = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
            // The quoted path is argv[0], so a path with spaces stays one argument.
            if (CreateProcessAsUserW(token, trayPath, $"\"{trayPath}\"", nint.Zero, nint.Zero, false,
                    CreateUnicodeEnvironment | NormalPriorityClass, environment, AppContext.BaseDirectory, ref startup, out var process))
            {
                // Neither handle is needed. Closing them leaves the tray running.
                CloseHandle(process.Thread);
                CloseHandle(process.Process);
                _log.LogInformation("tray started in session {Session} (pid {Pid})", session, process.ProcessId);
            }
            else
            {
                _log.LogWarning("tray not started in session {Session}: error {Error}", session, Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            if (environment != nint.Zero) DestroyEnvironmentBlock(environment);
            // Reached on every path once a token was obtained, so no token handle is left open.
            CloseHandle(token);
        }
    }
}
