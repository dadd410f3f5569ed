using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Dalvidex.PcClient.Shared;
using WinForms = System.Windows.Forms;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// What is on this user's desktop right now, as text for support (<c>BelmeRa.Tray.exe
/// --desktop-snapshot FILE</c>): the screens, then every visible window from the top of the
/// z-order down, with its process, whether it keeps itself on top, and where it sits. It shows what
/// may cover the lock screen, and whether the lock screen is up at all.
/// </summary>
public static class DesktopSnapshot
{
    private const int GwlExStyle = -20;
    private const int WsExTopmost = 0x8;

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);

    public static string Capture()
    {
        var text = new StringBuilder();
        text.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} session {Process.GetCurrentProcess().SessionId}, tray {AppVersion.Current}, device {DeviceIdentity.TryLoad()}");
        foreach (var screen in WinForms.Screen.AllScreens)
            text.AppendLine($"screen {screen.DeviceName} {screen.Bounds}{(screen.Primary ? " primary" : "")}");

        EnumWindows((hWnd, _) =>
        {
            if (!IsWindowVisible(hWnd) || !GetWindowRect(hWnd, out var r) || r.Right <= r.Left || r.Bottom <= r.Top)
                return true;
            var title = new StringBuilder(256);
            GetWindowText(hWnd, title, title.Capacity);
            GetWindowThreadProcessId(hWnd, out var pid);
            var topmost = (GetWindowLong(hWnd, GwlExStyle) & WsExTopmost) != 0 ? "topmost " : "";
            text.AppendLine($"window {topmost}{ProcessName(pid)} \"{title}\" {r.Left},{r.Top} {r.Right - r.Left}x{r.Bottom - r.Top}");
            return true;
        }, IntPtr.Zero);
        return text.ToString();
    }

    private static string ProcessName(uint pid)
    {
        // A process can end between the listing and this look-up.
        try { return Process.GetProcessById((int)pid).ProcessName; }
        catch (ArgumentException) { return "pid " + pid; }
    }
}
