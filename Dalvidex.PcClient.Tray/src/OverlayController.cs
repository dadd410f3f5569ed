using System.Windows;
using System.Windows.Threading;
using Dalvidex.PcClient.Shared;
using WinForms = System.Windows.Forms;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// The lock screen across every monitor: one <see cref="OverlayWindow"/> per screen while the PC is
/// locked, none while it is unlocked.
/// </summary>
public sealed class OverlayController : IDisposable
{
    // Often enough that a window which pushed itself topmost (a game, a browser in full screen)
    // is covered again within moments, and a monitor plugged in while locked is covered too.
    private static readonly TimeSpan KeepOnTopInterval = TimeSpan.FromSeconds(2);

    private readonly List<OverlayWindow> _windows = [];
    private readonly DispatcherTimer _keepOnTop = new() { Interval = KeepOnTopInterval };
    private string? _imagePath;

    /// <summary>The lock screen was raised above everything: a banner that must stay visible raises itself again.</summary>
    public event EventHandler? KeptOnTop;

    public OverlayController()
    {
        _keepOnTop.Tick += (_, _) => KeepOnTop();
    }

    public void SetLocked(bool locked, string? imagePath)
    {
        _imagePath = imagePath;
        if (!locked)
        {
            CloseAll();
            return;
        }

        // The service re-sends the state on every reconnect, image change and admin password change:
        // windows already up keep what the customer is typing and only take the new picture, unless
        // their admin panel no longer matches whether a password is set.
        var passwordSet = AdminPassword.IsSet();
        foreach (var window in _windows)
        {
            window.SetImage(imagePath);
            if ((window.AdminPanel.Visibility == Visibility.Visible) != passwordSet) window.ResetPasswordPanel();
        }
        KeepOnTop();
        _keepOnTop.Start();
    }

    public void ApplyLanguage()
    {
        foreach (var window in _windows) window.ApplyLanguage();
    }

    public void ApplyBranding()
    {
        foreach (var window in _windows) window.ApplyBranding();
    }

    /// <summary>Each window ignores a verdict it didn't ask for, so all of them hear it.</summary>
    public void ShowLoginResult(string result, string? reason)
    {
        foreach (var window in _windows) window.ShowLoginResult(result, reason);
    }

    public void Dispose() => CloseAll();

    /// <summary>Opens a window on each screen that has none; true when it opened any.</summary>
    private bool CoverNewScreens()
    {
        var opened = false;
        foreach (var screen in WinForms.Screen.AllScreens)
        {
            if (_windows.Any(w => w.DeviceName == screen.DeviceName)) continue;
            var window = new OverlayWindow(screen);
            window.ResetPasswordPanel();
            window.SetImage(_imagePath);
            window.Show();
            _windows.Add(window);
            opened = true;
        }
        return opened;
    }

    private void KeepOnTop()
    {
        var opened = CoverNewScreens();
        foreach (var window in _windows) window.Refresh();
        // Keyboard focus goes to the primary screen's window when windows open (each Show took it
        // in turn) and whenever something else took it; a window the customer is typing in keeps it.
        if (opened || !_windows.Any(w => w.IsActive))
            _windows.FirstOrDefault(w => w.DeviceName == WinForms.Screen.PrimaryScreen?.DeviceName)?.BringToFront();
        KeptOnTop?.Invoke(this, EventArgs.Empty);
    }

    private void CloseAll()
    {
        _keepOnTop.Stop();
        foreach (var window in _windows)
        {
            // The overlay refuses every close it isn't allowed (Alt+F4 included).
            window.AllowClose = true;
            window.Close();
        }
        _windows.Clear();
    }
}
