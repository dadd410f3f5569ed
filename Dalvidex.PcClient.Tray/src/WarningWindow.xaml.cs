using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// The banner at the top of the screen: the session's end is near, the cashier asked which PC
/// this is, or the cashier answered a request. One window shows one of them at a time, the
/// newest; it never takes focus, so a game keeps the keyboard.
/// </summary>
public partial class WarningWindow : Window
{
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(0xF5, 0xA6, 0x23));
    private static readonly Brush Positive = new SolidColorBrush(Color.FromRgb(0x4A, 0xC4, 0x7A));
    private static readonly Brush Negative = new SolidColorBrush(Color.FromRgb(0xE5, 0x53, 0x4B));

    private readonly DispatcherTimer _hideTimer = new();
    private string? _deviceId;

    public WarningWindow()
    {
        InitializeComponent();
        // One tick per banner: a DispatcherTimer repeats until stopped.
        _hideTimer.Tick += (_, _) => { _hideTimer.Stop(); Hide(); };
        SizeChanged += (_, _) => AnchorTop();
    }

    public void ShowWarning(int minutesLeft)
    {
        WarningTitle.Text = Strings.MinutesLeft(minutesLeft);
        WarningSub.Text = Strings.AskCashierToExtend;
        ShowPanel(WarningPanel, Amber, TimeSpan.FromSeconds(15));
    }

    /// <summary>The cashier is looking for this PC: its name and the device id the POS pairs with.</summary>
    public void ShowIdentify(string? deviceId, string machineName)
    {
        _deviceId = deviceId;
        IdentifyHeader.Text = Strings.DeviceIdentification;
        IdentifyTitle.Text = Strings.ThisIsTheDevice;
        MachineLabel.Text = machineName;
        DeviceIdLabel.Text = deviceId ?? Strings.NoDeviceId;
        CopyHint.Text = Strings.ClickToCopy;
        CopyHint.Visibility = deviceId is null ? Visibility.Collapsed : Visibility.Visible;
        CloseLabel.Text = Strings.Close;
        ShowPanel(IdentifyPanel, Amber, TimeSpan.FromMinutes(1));
    }

    public void ShowCafeToast(string title, string sub, bool positive)
    {
        var accent = positive ? Positive : Negative;
        ToastTitle.Text = title;
        ToastTitle.Foreground = accent;
        ToastSub.Text = sub;
        ToastSub.Visibility = sub.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ShowPanel(ToastPanel, accent, TimeSpan.FromSeconds(6));
    }

    private void ShowPanel(UIElement panel, Brush accent, TimeSpan shownFor)
    {
        FlowDirection = Strings.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        WarningPanel.Visibility = panel == WarningPanel ? Visibility.Visible : Visibility.Collapsed;
        IdentifyPanel.Visibility = panel == IdentifyPanel ? Visibility.Visible : Visibility.Collapsed;
        ToastPanel.Visibility = panel == ToastPanel ? Visibility.Visible : Visibility.Collapsed;
        Root.BorderBrush = accent;
        // A newer banner replaces the one up and gets its own full time on screen.
        _hideTimer.Stop();
        _hideTimer.Interval = shownFor;
        _hideTimer.Start();
        Show();
        KeepAbove();
        AnchorTop();
    }

    /// <summary>Raises a banner that is up above the topmost windows raised after it (the lock screen).</summary>
    public void KeepAbove()
    {
        if (!IsVisible) return;
        // Topmost is applied only when it changes: off and on again puts the banner back on top.
        Topmost = false;
        Topmost = true;
    }

    /// <summary>Top centre of the primary screen's work area, clear of the HUD in the corner.</summary>
    private void AnchorTop()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Top + 24;
    }

    /// <summary>A click dismisses a warning or a toast; the identify banner has its own close button.</summary>
    private void OnBannerClicked(object sender, MouseButtonEventArgs e)
    {
        if (IdentifyPanel.Visibility != Visibility.Visible) Hide();
    }

    private void OnDeviceIdClicked(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_deviceId is null) return;
        // The clipboard can be held by another program for a moment; the id stays readable on screen.
        try
        {
            Clipboard.SetText(_deviceId);
            CopyHint.Text = Strings.Copied;
        }
        catch (Exception ex) { TrayLog.Write("copy device id failed: " + ex.Message); }
    }

    private void OnCloseClicked(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Hide();
    }
}
