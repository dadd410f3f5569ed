using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Sleep, shutdown and restart of this PC. Each acts after a short delay, so the answer to the
/// command that asked reaches its caller before the PC goes; false with the reason when this
/// system can't do it. Nothing here acts on a machine that isn't Windows.
/// </summary>
public static class PowerControl
{
    private const string NotWindows = "power control needs Windows";

    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SetSuspendState([MarshalAs(UnmanagedType.U1)] bool hibernate,
        [MarshalAs(UnmanagedType.U1)] bool forceCritical, [MarshalAs(UnmanagedType.U1)] bool disableWakeEvent);

    [DllImport("powrprof.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool IsPwrSuspendAllowed();

    /// <summary>TOKEN_PRIVILEGES with one entry; its LUID sits at offset 4, hence the packing.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivilege { public int Count; public long Luid; public int Attributes; }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, int access, out nint token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValueW(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TokenPrivilege state, int length, nint previous, nint returnLength);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    public static bool SleepSoon(TimeSpan delay, out string error)
    {
        if (!OperatingSystem.IsWindows()) { error = NotWindows; return false; }
        if (!IsPwrSuspendAllowed()) { error = "this PC does not support sleep"; return false; }
        // SetSuspendState needs the shutdown privilege, which even SYSTEM holds disabled.
        if (!EnableShutdownPrivilege()) { error = $"shutdown privilege unavailable (error {Marshal.GetLastWin32Error()})"; return false; }
        After(delay, () => SetSuspendState(false, false, false));
        error = "";
        return true;
    }

    /// <summary>Forced: the service has no desktop to show "apps are still open" on, so nothing may wait on one.</summary>
    public static bool ForceShutdownSoon(TimeSpan delay, out string error) => ShutdownExe("/s", delay, out error);

    public static bool ForceRestartSoon(TimeSpan delay, out string error) => ShutdownExe("/r", delay, out error);

    private static bool ShutdownExe(string mode, TimeSpan delay, out string error)
    {
        if (!OperatingSystem.IsWindows()) { error = NotWindows; return false; }
        var exe = Path.Combine(Environment.SystemDirectory, "shutdown.exe");
        if (!File.Exists(exe)) { error = exe + " not found"; return false; }
        After(delay, () => Process.Start(new ProcessStartInfo(exe, $"{mode} /f /t 0") { UseShellExecute = false, CreateNoWindow = true })?.Dispose());
        error = "";
        return true;
    }

    private static void After(TimeSpan delay, Action act) => _ = Task.Run(async () =>
    {
        await Task.Delay(delay).ConfigureAwait(false);
        // The caller has its answer by now; there is no one left to tell of a failure.
        try { act(); } catch { }
    });

    private static bool EnableShutdownPrivilege()
    {
        const int adjustPrivileges = 0x20, query = 0x8, enabled = 0x2;
        const nint currentProcess = -1;
        if (!OpenProcessToken(currentProcess, adjustPrivileges | query, out var token)) return false;
        try
        {
            if (!LookupPrivilegeValueW(null, "SeShutdownPrivilege", out var luid)) return false;
            var state = new TokenPrivilege { Count = 1, Luid = luid, Attributes = enabled };
            // Succeeds even when the privilege isn't held; the last error tells that apart.
            return AdjustTokenPrivileges(token, false, ref state, 0, 0, 0) && Marshal.GetLastWin32Error() == 0;
        }
        finally
        {
            CloseHandle(token);
        }
    }
}
