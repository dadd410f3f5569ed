using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// The bar in the corner of the work area while the PC is in use: the session's time, the USB
/// meter, and the buttons that open the cafe panel, the time request and the logout question.
/// It never takes focus when shown, so it doesn't pull a game out of full screen.
/// </summary>
public partial class HudWindow : Window
{
    private HudClock _clock = new();
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _locked;
    private bool _adminOverride;

    public HudWindow()
    {
        InitializeComponent();
        _tick.Tick += (_, _) => UpdateTime();
        _tick.Start();
        // The width follows the buttons shown (SizeToContent), so every resize re-anchors it.
        SizeChanged += (_, _) => AnchorInCorner();
        ApplyLanguage();
        RefreshCafeUi();
    }

    public event EventHandler<int>? WarningDue;
    public event EventHandler? OrderRequested;
    public event EventHandler? BillRequested;
    public event EventHandler? TimeRequested;
    public event EventHandler? LogoutRequested;

    /// <summary>An active customer is logged in: logout is then a request to the cashier, not a plain lock.</summary>
    public bool HasCustomer { get; private set; }

    public void SetLocked(bool locked)
    {
        // Locking ends the session (the service disarms its timer): a stale clock would offer more
        // time the service refuses and warn during a later master unlock; the customer is gone too.
        if (locked && !_locked) { _clock = new(); HasCustomer = false; }
        _locked = locked;
        UpdateTime();
        RefreshCafeUi();
    }

    /// <summary>Unlocked with the master password: there is no session clock to show.</summary>
    public void SetAdminOverride(bool? adminOverride)
    {
        _adminOverride = adminOverride == true;
        UpdateTime();
    }

    public void SetTimer(long remainingMs, bool limited, long setAtUnixMs, long? sessionElapsedMs)
    {
        _clock.Set(remainingMs, limited, setAtUnixMs, sessionElapsedMs, Now());
        UpdateTime();
        // More time is offered for a limited session only (the service refuses it otherwise).
        RefreshCafeUi();
    }

    public void SetCustomer(CustomerSessionDto customer)
    {
        HasCustomer = customer.Active;
        RefreshCafeUi();
    }

    /// <summary>The USB meter: what the session's billed transfers cost so far, shown while copying is charged.</summary>
    public void SetUsb(UsbStatusDto status, UsbPolicyDto policy)
    {
        var bytes = ChargeDirections.BillableBytes(policy.ChargeDirection, status.SessionBytesIn, status.SessionBytesOut);
        UsbLabel.Text = Strings.UsbMeter(UsbBilling.BillableGb(bytes), UsbBilling.Cost(bytes, policy.PricePerGb), policy);
        UsbLabel.Visibility = policy.Charges && (bytes > 0 || status.Devices.Count > 0)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public void ApplyLanguage()
    {
        FlowDirection = Strings.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        OrderLabel.Text = Strings.HudOrder;
        BillLabel.Text = Strings.HudBill;
        MoreTimeLabel.Text = Strings.HudMoreTime;
        LogoutLabel.Text = Strings.HudLogout;
        UpdateTime();
    }

    /// <summary>
    /// Shows the buttons the cafe allows now, by the same rules the service applies to the
    /// requests: orders need a menu and a bill that allows them, time a limited session and a bill
    /// that allows it. The bill tab is worth opening with an open bill or a logged-in customer.
    /// </summary>
    public void RefreshCafeUi()
    {
        var bill = CafeStore.TryGetBill();
        var menu = CafeStore.TryGetMenu();
        SetShown(OrderBtn, menu is { Items.Count: > 0 } && (bill is null || bill.AllowOrders));
        SetShown(BillBtn, bill is { Open: true } || HasCustomer);
        SetShown(TimeBtn, _clock.Limited && (bill is null || bill.AllowTime));
        SetShown(LogoutBtn, true);
    }

    private void SetShown(UIElement button, bool allowed) =>
        button.Visibility = allowed && !_locked ? Visibility.Visible : Visibility.Collapsed;

    private void UpdateTime()
    {
        var now = Now();
        TimeLabel.Text = _locked ? Strings.Locked
            : _adminOverride ? Strings.AdminOverrideTitle
            : _clock.IsSet ? HudClock.Format(_clock.Shown(now))
            : "";
        // The service disarmed the session timer for a master unlock: its end is no longer due.
        if (!_locked && !_adminOverride && _clock.DueWarning(now) is { } minutesLeft)
            WarningDue?.Invoke(this, minutesLeft);
    }

    /// <summary>Bottom right of the work area; the cafe panel and the popups open just above it.</summary>
    private void AnchorInCorner()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - 16;
        Top = area.Bottom - ActualHeight - 16;
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private void OnOrderClicked(object sender, MouseButtonEventArgs e) => OrderRequested?.Invoke(this, EventArgs.Empty);

    private void OnBillClicked(object sender, MouseButtonEventArgs e) => BillRequested?.Invoke(this, EventArgs.Empty);

    private void OnTimeClicked(object sender, MouseButtonEventArgs e) => TimeRequested?.Invoke(this, EventArgs.Empty);

    private void OnLogoutClicked(object sender, MouseButtonEventArgs e) => LogoutRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Where the HUD's popups open, as the cafe panel does: right-aligned, just above the HUD.</summary>
    internal static void PlaceAbove(Window popup)
    {
        var area = SystemParameters.WorkArea;
        popup.Left = area.Right - popup.ActualWidth - 16;
        popup.Top = area.Bottom - popup.ActualHeight - 72;
    }
}
