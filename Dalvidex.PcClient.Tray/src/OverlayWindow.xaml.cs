using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dalvidex.PcClient.Shared;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// Lock-screen overlay. One instance is shown per monitor so a customer
/// can't escape by clicking on a second display.
///
/// Same window doubles as the admin password panel: typing the admin
/// password and pressing Enter sends admin-unlock to the agent.
/// </summary>
public partial class OverlayWindow : Window
{
    private static class NativeMethods
    {
        public const uint SWP_NOACTIVATE = 0x0010;
        public const uint SWP_SHOWWINDOW = 0x0040;

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(
            IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        public static readonly IntPtr HWND_TOPMOST = new(-1);
    }

    private static readonly TimeSpan ShutdownConfirmWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PowerButtonsCooldown = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan LoginReplyTimeout = TimeSpan.FromSeconds(20);

    // The logo shipped with the agent, shown when the cafe has none of its own.
    private static readonly Uri DefaultLogoUri = new("pack://application:,,,/Assets/dalvidex-logo.png");

    private readonly string _deviceName;
    private Drawing.Rectangle _lastBounds;
    private readonly DispatcherTimer _shutdownConfirmTimer;
    private readonly DispatcherTimer _loginTimeout;
    private string? _armedPowerCommand;

    public OverlayWindow(WinForms.Screen screen)
    {
        InitializeComponent();
        _deviceName = screen.DeviceName;
        // Kept as a fallback for when the monitor drops out of Screen.AllScreens, so the window
        // keeps its last known position instead of failing.
        _lastBounds = screen.Bounds;

        WindowStartupLocation = WindowStartupLocation.Manual;
        var b = _lastBounds;
        Left = b.Left;
        Top = b.Top;
        Width = b.Width;
        Height = b.Height;

        // WPF's Left/Top/Width/Height are device-independent units, while screen.Bounds are
        // physical pixels; repositioning in pixels through SetWindowPos once the handle exists
        // makes the window cover the monitor exactly on scaled displays.
        SourceInitialized += (_, _) => PositionOverScreen();
        Loaded += (_, _) => PositionOverScreen();

        // A “confirmed shutdown” pending with the customer never answering
        // must not stay armed forever — the next press of the button should
        // be a fresh, deliberate decision.
        _shutdownConfirmTimer = new DispatcherTimer { Interval = ShutdownConfirmWindow };
        _shutdownConfirmTimer.Tick += (_, _) => DisarmShutdown();

        // The cashier app's reply normally lands within a second; this is
        // the wait for a cashier app that has gone away entirely.
        _loginTimeout = new DispatcherTimer { Interval = LoginReplyTimeout };
        _loginTimeout.Tick += (_, _) => EndLoginAttempt(Strings.CustomerLoginNoCashier);
    }

    // AllowClose is normally false (so customers can't dismiss us with
    // ESC / Alt+F4). The tray sets it true before calling Close() to
    // honour an actual unlock command.
    public bool AllowClose { get; set; }

    public string DeviceName => _deviceName;

    /// <summary>Load the picture for display. Pass null/missing path to clear it.
    /// The image is decoded once at load time and frozen.</summary>
    public void SetImage(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            LockImage.Source = null;
            return;
        }

        // A bitmap that is missing, unreadable or not an image leaves the picture cleared rather
        // than letting the exception reach the caller.
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open and can be
            // replaced on disk while it is still being shown; past the image cache, so the new one is.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // DecodePixelWidth/Height intentionally NOT set: the native-
            // resolution image plus WPF's Fant downscale is what keeps a
            // screenshot crisp on a display WPF also had to upscale.
            bi.UriSource = new Uri(path);
            bi.EndInit();
            // A frozen bitmap can no longer change, which lets WPF share it without tracking
            // changes.
            bi.Freeze();
            LockImage.Source = bi;
        }
        catch
        {
            LockImage.Source = null;
        }
    }

    public void BringToFront()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no native handle yet; the SourceInitialized and Loaded
        // handlers position the window once it exists.
        if (hwnd == IntPtr.Zero) return;

        var b = CurrentBounds();
        // No SWP_NOACTIVATE here, unlike PositionOverScreen, because this call is meant to take
        // activation and focus as well as re-assert topmost.
        NativeMethods.SetWindowPos(
            hwnd, NativeMethods.HWND_TOPMOST,
            b.Left, b.Top, b.Width, b.Height,
            NativeMethods.SWP_SHOWWINDOW);
        NativeMethods.SetForegroundWindow(hwnd);
    }

    public void Refresh()
    {
        // A hidden overlay is skipped, so SetWindowPos with SWP_SHOWWINDOW does not make it
        // visible as a side effect.
        if (!IsVisible) return;
        PositionOverScreen();

        if (Content is UIElement content)
        {
            content.InvalidateVisual();
            content.UpdateLayout();
        }
        InvalidateVisual();
    }

    /// <summary>Right-to-left languages flip the layout. Text is re-applied
    /// every time the panels are reset.</summary>
    public void ApplyLanguage()
    {
        FlowDirection = Strings.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        StartHintLabel.Text = Strings.AskCashierToStart;
        // The only on-screen clue of which build a PC runs.
        VersionLabel.Text = Strings.ClientVersion(AppVersion.Current);

        AdminTitleLabel.Text = Strings.AdminOverrideTitle;
        AdminPromptLabel.Text = Strings.AdminOverridePrompt;
        UnlockButton.Content = Strings.Unlock;

        CustomerTitleLabel.Text = Strings.CustomerLoginTitle;
        CustomerPromptLabel.Text = Strings.CustomerLoginPrompt;
        CustomerPhoneLabel.Text = Strings.CustomerPhone;
        CustomerPasswordLabel.Text = Strings.CustomerPassword;
        CustomerLoginButton.Content = Strings.CustomerLogin;

        SleepCaption.Text = Strings.SleepPc;
        ShutdownCaption.Text = Strings.ShutDownPc;
        RestartCaption.Text = Strings.RestartPc;
        RestartButton.ToolTip = Strings.RestartPc;
        SleepButton.ToolTip = Strings.SleepPc;
        ShutdownButton.ToolTip = Strings.ShutDownPc;
    }

    /// <summary>Apply the cashier's server-saved look — cafe name and startup
    /// design — to the wall.</summary>
    public void ApplyBranding()
    {
        var (background, accent, pill) = DesignPalette(BrandingStore.Design);
        DefaultLayer.Background = background;
        BrandWordmark.Foreground = accent;
        CafeNameLabel.Foreground = accent;
        StartHintLabel.Foreground = accent;
        StartHintPill.Background = pill;

        var logo = LoadLogo();
        BrandLogo.Source = logo;
        BrandLogo.Visibility = logo == null ? Visibility.Collapsed : Visibility.Visible;

        var cafeName = BrandingStore.CafeName;
        var hasName = !string.IsNullOrWhiteSpace(cafeName);
        // A blank or whitespace-only name counts as no name and keeps the default wordmark.
        BrandWordmark.Text = hasName ? cafeName! : "W A Q T A K";
        // The default wordmark reads 112px; when the cafe's own name takes
        // the spot it is set leaner, and a long name smaller still.
        BrandWordmark.FontSize = !hasName ? 112 : cafeName!.Length > 18 ? 64 : 96;
        // Only the cafe's own logo replaces the wordmark; the bundled mark sits above it.
        var ownLogo = logo != null && logo.UriSource != DefaultLogoUri;
        // With the cafe's own logo, the owner's name carries the branding instead.
        BrandWordmark.Visibility = ownLogo ? Visibility.Collapsed : Visibility.Visible;
        CafeNameLabel.Text = cafeName;
        // The separate name label appears only under the cafe's own logo. Without one, the name
        // already sits in the wordmark slot.
        CafeNameLabel.Visibility = ownLogo && hasName ? Visibility.Visible : Visibility.Collapsed;
    }

    private static (Brush Background, Brush Accent, Brush Pill) DesignPalette(string? design)
    {
        // Any unknown or null design name gets the default dark gradient.
        switch (design)
        {
            case "amber":
                return (
                    new LinearGradientBrush(Color.FromRgb(0xF5, 0xA6, 0x23), Color.FromRgb(0xC7, 0x78, 0x00),
                        new Point(0, 0), new Point(1, 1)),
                    new SolidColorBrush(Color.FromRgb(0x1A, 0x12, 0x00)),
                    new SolidColorBrush(Color.FromArgb(0x2E, 0x00, 0x00, 0x00)));
            case "charcoal":
                return (
                    new SolidColorBrush(Color.FromRgb(0x11, 0x13, 0x15)),
                    new SolidColorBrush(Color.FromRgb(0xF5, 0xA6, 0x23)),
                    new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)));
            case "spotlight":
                return (
                    new RadialGradientBrush(Color.FromRgb(0x24, 0x31, 0x47), Color.FromRgb(0x05, 0x07, 0x0C)),
                    new SolidColorBrush(Colors.White),
                    new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)));
            default:
                return (
                    new LinearGradientBrush(Color.FromRgb(0x0A, 0x0E, 0x1A), Color.FromRgb(0x1E, 0x2D, 0x42),
                        new Point(0, 0), new Point(1, 1)),
                    new SolidColorBrush(Colors.White),
                    new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)));
        }
    }

    /// <summary>The cafe's own logo when the cashier uploaded one, otherwise
    /// the DALVIDEX mark that ships inside the agent.</summary>
    private static BitmapImage? LoadLogo()
        => LoadCafeLogo() ?? LoadDefaultLogo();

    private static BitmapImage? LoadDefaultLogo()
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = DefaultLogoUri;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch
        {
            return null;
        }
    }

    private static BitmapImage? LoadCafeLogo()
    {
        var path = BrandingStore.LogoFilePath;
        // A null path falls through to the bundled logo; a file that exists but will not load also
        // returns null and falls back the same way.
        if (path == null) return null;

        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            // The service replaces the logo file in place: read the file, not the cached bitmap.
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bi.UriSource = new Uri(path);
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Hide the admin panel when no admin password is set so the
    /// paying customer can't stumble onto it.
    /// </summary>
    public void ResetPasswordPanel()
    {
        // The text and branding are applied first, so every reset also picks up changes to the
        // language, design or logo.
        ApplyLanguage();
        ApplyBranding();
        // The password panel is shown only when an admin password is set, and this is checked
        // again on every reset, so setting or clearing the password takes effect the next time the
        // panel is reset.
        AdminPanel.Visibility = AdminPassword.IsSet()
            ? Visibility.Visible
            : Visibility.Collapsed;
        OverlayPassword.Clear();
        OverlayError.Visibility = Visibility.Collapsed;
        OverlaySuccess.Visibility = Visibility.Collapsed;
        UnlockButton.IsEnabled = true;

        ResetCustomerPanel();
        ResetPowerPanel();
    }

    // ---- Customer login --------------------------------------------------

    private void ResetCustomerPanel()
    {
        _loginTimeout.Stop();
        CustomerPhone.Clear();
        CustomerPassword.Clear();
        CustomerMessage.Visibility = Visibility.Collapsed;
        CustomerLoginButton.IsEnabled = true;
    }

    private void ShowCustomerMessage(string text, bool isError)
    {
        CustomerMessage.Text = text;
        CustomerMessage.Foreground = new SolidColorBrush(isError
            ? Color.FromRgb(0xFF, 0x70, 0x70)
            : Color.FromRgb(0x7F, 0xE5, 0xA1));
        CustomerMessage.Visibility = Visibility.Visible;
    }

    private void EndLoginAttempt(string error)
    {
        _loginTimeout.Stop();
        CustomerLoginButton.IsEnabled = true;
        // Keep the phone number so the customer just retypes the password.
        ShowCustomerMessage(error, isError: true);
    }

    /// <summary>The cashier's verdict, relayed by the agent over submit-login.</summary>
    public void ShowLoginResult(string result, string? reason)
    {
        // A lock released while the request was waiting resets this screen —
        // a late verdict must not paint that reset screen back up.
        if (!_loginTimeout.IsEnabled) return;

        if (result == "accepted")
        {
            // The shift is taking it from here.
            _loginTimeout.Stop();
            return;
        }

        // Every refusal clears the password but keeps the phone number, ready for a retry.
        CustomerPassword.Clear();
        var text = reason switch
        {
            "wrong_credentials" => Strings.CustomerLoginWrong,
            "locked_out" => Strings.CustomerLoginLockedOut,
            "no_shift" => Strings.CustomerLoginNoShift,
            "busy" => Strings.CustomerLoginBusy,
            "no_balance" or "below_minimum" => Strings.CustomerLoginNoBalance,
            "no_price" => Strings.CustomerLoginNoPrice,
            _ => Strings.CustomerLoginNoCashier,
        };
        EndLoginAttempt(text);
    }

    private void OnCustomerKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        OnCustomerLoginClick(sender, e);
        e.Handled = true;
    }

    private async void OnCustomerLoginClick(object sender, RoutedEventArgs e)
    {
        // Enter and click both call this method, so a disabled button doubles as the "request in
        // flight" flag that stops a second submit.
        if (!CustomerLoginButton.IsEnabled) return; // double-Enter / double-click

        var phone = CustomerPhone.Text.Trim();
        var password = CustomerPassword.Password;

        // The phone number is trimmed but the password is not, so spaces that belong to the
        // password are kept.
        if (phone.Length == 0 || password.Length == 0)
        {
            ShowCustomerMessage(Strings.CustomerLoginMissing, isError: true);
            return;
        }

        CustomerLoginButton.IsEnabled = false;
        ShowCustomerMessage(Strings.CustomerLoginChecking, isError: false);

        try
        {
            // Accepted only means the agent relayed to the cashier's queue;
            // the verdict comes back separately via ShowLoginResult.
            var resp = await LocalCommand.SendAsync(new PcRequest
            {
                Cmd = "submit-login",
                Payload = new PcRequestPayload { Phone = phone, Password = password },
            });

            if (resp?.Ok == true)
            {
                // The timeout only starts once the agent has relayed the request; its running
                // state is what ShowLoginResult checks before it accepts a verdict.
                _loginTimeout.Start();
            }
            else
            {
                EndLoginAttempt(Strings.CustomerLoginNoCashier);
            }
        }
        catch
        {
            EndLoginAttempt(Strings.CustomerLoginNoCashier);
        }
    }

    // ---- Power commands (sleep / restart / shut down) --------------------

    private void ResetPowerPanel()
    {
        DisarmShutdown();
        SetPowerButtonsEnabled(true);
    }

    private void SetPowerButtonsEnabled(bool enabled)
    {
        SleepButton.IsEnabled = enabled;
        RestartButton.IsEnabled = enabled;
        ShutdownButton.IsEnabled = enabled;
    }

    private void ShowPowerHint(string text)
    {
        PowerHint.Text = text;
        PowerHint.Visibility = Visibility.Visible;
    }

    private void DisarmShutdown()
    {
        _shutdownConfirmTimer.Stop();
        _armedPowerCommand = null;
        PowerHint.Visibility = Visibility.Collapsed;
    }

    private void OnSleepClick(object sender, RoutedEventArgs e)
    {
        // A half-confirmed shutdown must not auto-fire while the customer is
        // asleep — switching commands disarms it.
        DisarmShutdown();
        _ = SendPowerCommandAsync("sleep", Strings.GoingToSleep);
    }

    private void OnRestartClick(object sender, RoutedEventArgs e)
    {
        // Both need a fresh armed press within ShutdownConfirmWindow: a
        // reboot cuts the shift just like a shutdown does.
        ConfirmThenSend("restart", Strings.ClickAgainToRestart, Strings.Restarting);
    }

    private void OnShutdownClick(object sender, RoutedEventArgs e)
    {
        ConfirmThenSend("shutdown", Strings.ClickAgainToShutDown, Strings.ShuttingDown);
    }

    private void ConfirmThenSend(string command, string confirmText, string progressText)
    {
        // The first press, or a press on the other confirm button, only arms the command. The same
        // button must be pressed again before the timer fires. Example: Restart then Shutdown arms
        // Shutdown and leaves Restart disarmed.
        if (_armedPowerCommand != command)
        {
            _armedPowerCommand = command;
            ShowPowerHint(confirmText);
            // Stop before Start restarts the full confirmation interval; without the Stop, a
            // running timer would keep its earlier deadline.
            _shutdownConfirmTimer.Stop();
            _shutdownConfirmTimer.Start();
            return;
        }

        DisarmShutdown();
        _ = SendPowerCommandAsync(command, progressText);
    }

    private async Task SendPowerCommandAsync(string command, string progressText)
    {
        // All three buttons stay disabled while a command is in flight. After success they stay
        // disabled for the cooldown too, so repeated presses do not queue several power commands.
        SetPowerButtonsEnabled(false);
        ShowPowerHint(progressText);

        try
        {
            var resp = await LocalCommand.SendAsync(new PcRequest { Cmd = command });
            if (resp?.Ok != true)
            {
                // The server refused — almost always because the customer has
                // an open (unpaid) bill, which sleeping would silently end.
                var text = resp?.Error == "bill_open"
                    ? Strings.SleepBlockedByBill
                    : Strings.Failed + ": " + (string.IsNullOrEmpty(resp?.Error) ? Strings.NoResponse : resp!.Error);
                ShowPowerHint(text);
                SetPowerButtonsEnabled(true);
                return;
            }

            // On success the PC is expected to sleep or power off. The cooldown only matters if it
            // does not, and then the buttons come back after PowerButtonsCooldown.
            await Task.Delay(PowerButtonsCooldown);
            PowerHint.Visibility = Visibility.Collapsed;
            SetPowerButtonsEnabled(true);
        }
        catch (Exception ex)
        {
            ShowPowerHint(Strings.Failed + ": " + ex.Message);
            SetPowerButtonsEnabled(true);
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling here also blocks Alt+F4 and any other close request unless the tray has set
        // AllowClose first.
        if (!AllowClose)
        {
            e.Cancel = true;
        }
        base.OnClosing(e);
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // A DPI change can resize the window in WPF units; snapping back to the screen's pixel
        // bounds keeps the monitor fully covered.
        PositionOverScreen();
    }

    private Drawing.Rectangle CurrentBounds()
    {
        // Monitors are matched by device name rather than index, because the order of AllScreens
        // can change when displays are plugged or unplugged.
        var s = WinForms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == _deviceName);
        if (s != null)
        {
            _lastBounds = s.Bounds;
        }
        return _lastBounds;
    }

    private void PositionOverScreen()
    {
        var b = CurrentBounds();

        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero)
        {
            NativeMethods.SetWindowPos(
                hwnd, NativeMethods.HWND_TOPMOST,
                b.Left, b.Top, b.Width, b.Height,
                NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
        }
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            OnAdminUnlockClick(sender, e);
            e.Handled = true;
        }
    }

    private async void OnAdminUnlockClick(object sender, RoutedEventArgs e)
    {
        // Enter in the password box comes here even while a request is in flight.
        if (!UnlockButton.IsEnabled) return;
        // Only an empty password is rejected here; whether it is correct is decided by the agent.
        var pw = OverlayPassword.Password;
        if (string.IsNullOrEmpty(pw))
        {
            ShowError(Strings.EnterPassword);
            return;
        }

        UnlockButton.IsEnabled = false;
        OverlayError.Visibility = Visibility.Collapsed;
        OverlaySuccess.Visibility = Visibility.Collapsed;

        try
        {
            var resp = await LocalCommand.SendAsync(new PcRequest
            {
                Cmd = "admin-unlock",
                Payload = new PcRequestPayload { Password = pw },
            });

            if (resp?.Ok == true)
            {
                OverlaySuccess.Text = Strings.Unlocked;
                OverlaySuccess.Visibility = Visibility.Visible;
                // The password is cleared only on success; a wrong password stays in the box so it
                // can be corrected.
                OverlayPassword.Clear();
            }
            else
            {
                // Known agent error strings get translated messages; any other non-empty error is
                // shown as is; no error at all is shown as no response.
                var err = resp?.Error switch
                {
                    "bad password" => Strings.WrongPassword,
                    "admin password not configured" => Strings.NoPasswordSet,
                    _ when !string.IsNullOrEmpty(resp?.Error) => Strings.Failed + ": " + resp!.Error,
                    _ => Strings.Failed + ": " + Strings.NoResponse,
                };
                ShowError(err);
            }
        }
        catch (Exception ex)
        {
            ShowError(Strings.Failed + ": " + ex.Message);
        }
        finally
        {
            // Re-enabled on every outcome, including exceptions, so a failed attempt never leaves
            // the unlock button stuck.
            UnlockButton.IsEnabled = true;
        }
    }

    private void ShowError(string msg)
    {
        OverlayError.Text = msg;
        OverlayError.Visibility = Visibility.Visible;
    }
}
