using System.Runtime.InteropServices;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// The Windows logon sessions with a user at the desktop right now. The service itself sits in
/// session 0, where nothing is seen, so this is where the tray has to run.
/// </summary>
public static class UserSession
{
    private const int WtsActive = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct WtsSessionInfo { public int SessionId; public nint WinStationName; public int State; }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(nint server, int reserved, int version, out nint sessions, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    /// <summary>The ids of the active sessions; empty where there are none or no WTS (never throws).</summary>
    public static IEnumerable<int> ActiveSessionIds()
    {
        if (!OperatingSystem.IsWindows()) return [];
        try
        {
            // nint.Zero is WTS_CURRENT_SERVER_HANDLE: this machine.
            if (!WTSEnumerateSessionsW(nint.Zero, 0, 1, out var sessions, out var count)) return [];
            try
            {
                var ids = new List<int>();
                var size = Marshal.SizeOf<WtsSessionInfo>();
                for (var i = 0; i < count; i++)
                {
                    var info = Marshal.PtrToStructure<WtsSessionInfo>(sessions + i * size);
                    if (info.State == WtsActive) ids.Add(info.SessionId);
                }
                return ids;
            }
            finally
            {
                WTSFreeMemory(sessions);
            }
        }
        catch (Exception)
        {
            return [];
        }
    }
}
