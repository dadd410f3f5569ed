using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// Entry point of the per-user tray agent.
///
/// Holds one connection to the service and updates the overlay, the HUD and the notices whenever the
/// service pushes a change.
/// </summary>
public partial class App : Application
{
    private Mutex? _singleInstance;
    private IpcClient? _ipc;
    private HudWindow? _hud;
    private OverlayController? _overlay;
    private TrayIcon? _tray;
    private WarningWindow? _warning;
    private CafeWindow? _cafe;
    private CustomerSessionDto? _customer;
    private TimeWindow? _time;
    private LogoutConfirmWindow? _logoutConfirm;
    private PhoneStorageProbe? _phoneProbe;
    private DesktopWatch? _desktopWatch;
    private ScreenCapture? _screenCapture;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log($"tray crashed: {args.ExceptionObject}");
        DispatcherUnhandledException += (_, args) =>
            Log($"tray crashed on the UI thread: {args.Exception}");

        // The uninstall check runs before the single-instance mutex is taken, so it works while a
        // tray is already running, and its result becomes the process exit code.
        if (e.Args.Length >= 1 && e.Args[0] == UninstallVerifier.CliFlag)
        {
            // The prompt is the only window: closing it must not end the app before the exit code is set.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(UninstallVerifier.RunWithExistingApp(this, e.Args));
            return;
        }

        // A snapshot run writes the capture to the path in the second argument and exits; a
        // failure is only logged, so the exit code stays 0 either way.
        if (e.Args.Length >= 2 && e.Args[0] == "--desktop-snapshot")
        {
            try { File.WriteAllText(e.Args[1], DesktopSnapshot.Capture()); }
            catch (Exception ex) { Log("desktop snapshot failed: " + ex.Message); }
            Shutdown();
            return;
        }

        var sessionId = Process.GetCurrentProcess().SessionId;
        // The Local\ prefix keeps the lock to this logon session, so each user who logs on gets a
        // tray of their own; it is released in OnExit.
        _singleInstance = new Mutex(true, "Local\\BelmeRa.Tray", out var isFirstInstance);
        if (!isFirstInstance)
        {
            Log($"tray not started in session {sessionId} — another tray already holds the single-instance lock");
            Shutdown();
            return;
        }

        var deviceId = DeviceIdentity.TryLoad();

        _desktopWatch = new DesktopWatch();
        _overlay = new OverlayController();
        _warning = new WarningWindow();
        // The identify banner is wanted most on a locked PC: it stays above the lock screen.
        _overlay.KeptOnTop += (_, _) => _warning.KeepAbove();

        _hud = new HudWindow();
        _hud.WarningDue += (_, minutesLeft) =>
        {
            Log($"WarningDue minutesLeft={minutesLeft}");
            try { _warning?.ShowWarning(minutesLeft); }
            catch (Exception ex) { Log("  warning banner threw: " + ex.GetType().Name + ": " + ex.Message); }
        };
        _hud.Show();

        _tray = new TrayIcon(deviceId);

        _hud.OrderRequested += (_, _) =>
        {
            // The time popup and the cafe panel hide each other, so only one of them shows near
            // the HUD at a time.
            try { _time?.HideNow(); CafePanel().ShowOrder(); }
            catch (Exception ex) { Log("  cafe order open threw: " + ex.GetType().Name + ": " + ex.Message); }
        };
        _hud.BillRequested += (_, _) =>
        {
            try { _time?.HideNow(); CafePanel().ShowBill(); }
            catch (Exception ex) { Log("  cafe bill open threw: " + ex.GetType().Name + ": " + ex.Message); }
        };
        _hud.LogoutRequested += (_, _) =>
        {
            try
            {
                _logoutConfirm ??= new LogoutConfirmWindow();
                // Removing before adding keeps exactly one handler on the reused window, however
                // many times logout is requested.
                _logoutConfirm.Confirmed -= OnLogoutConfirmed;
                _logoutConfirm.Confirmed += OnLogoutConfirmed;
                _logoutConfirm.Ask();
            }
            catch (Exception ex) { Log("  logout confirm threw: " + ex.GetType().Name + ": " + ex.Message); }
        };

        _hud.TimeRequested += (_, _) =>
        {
            try
            {
                _cafe?.HideNow();
                // The handler is attached only when the window is created, so the reused window
                // never gets it twice.
                if (_time is null) { _time = new TimeWindow(); _time.RequestSent += OnTimeRequestSent; }
                _time.ShowNearHud();
            }
            catch (Exception ex) { Log("  time popup threw: " + ex.GetType().Name + ": " + ex.Message); }
        };

        _ipc = new IpcClient();
        _ipc.StateChanged += (_, state) =>
        {
            Log($"StateChanged locked={state.Locked} override={state.AdminOverride} image={state.ImagePath}");
            // IPC events arrive off the UI thread; Invoke marshals to the dispatcher and blocks
            // the IPC callback until the UI work finishes.
            Dispatcher.Invoke(() =>
            {
                // Each handler is isolated so that one failing never stops the others.
                try { _overlay?.SetLocked(state.Locked ?? false, state.ImagePath); }
                catch (Exception ex) { Log("  overlay handler threw: " + ex.GetType().Name + ": " + ex.Message); }

                try { _hud?.SetLocked(state.Locked ?? false); }
                catch (Exception ex) { Log("  hud handler threw: " + ex.GetType().Name + ": " + ex.Message); }

                try { _hud?.SetAdminOverride(state.AdminOverride); }
                catch (Exception ex) { Log("  hud override handler threw: " + ex.GetType().Name + ": " + ex.Message); }

                // Locking closes every customer-facing popup and forgets the customer, so nothing
                // from the previous session stays on the lock screen.
                if (state.Locked == true)
                {
                    try { _warning?.Hide(); } catch { }
                    try { _cafe?.HideNow(); } catch { }
                    try { _time?.HideNow(); } catch { }
                    try { _logoutConfirm?.HideNow(); } catch { }
                    _customer = null;
                    try { _cafe?.SetCustomer(null); } catch { }
                }
            });
        };
        _ipc.TimerUpdated += (_, evt) =>
        {
            Log($"TimerUpdated remaining={evt.RemainingMs}ms limited={evt.Limited}");
            Dispatcher.Invoke(() =>
            {
                try { _hud?.SetTimer(evt.RemainingMs, evt.Limited, evt.SetAtUnixMs, evt.SessionElapsedMs); }
                catch (Exception ex) { Log("  hud timer handler threw: " + ex.GetType().Name + ": " + ex.Message); }
            });
        };
        _ipc.LanguageChanged += (_, _) =>
        {
            Log("LanguageChanged -> " + LanguagePref.Current);
            Dispatcher.Invoke(() =>
            {
                try { _hud?.ApplyLanguage(); } catch (Exception ex) { Log("  hud language: " + ex.Message); }
                try { _overlay?.ApplyLanguage(); } catch (Exception ex) { Log("  overlay language: " + ex.Message); }
                try { _tray?.ApplyLanguage(); } catch (Exception ex) { Log("  tray language: " + ex.Message); }
            });
        };
        _ipc.BrandingChanged += (_, _) =>
        {
            Log("BrandingChanged");
            Dispatcher.Invoke(() =>
            {
                try { _overlay?.ApplyBranding(); }
                catch (Exception ex) { Log("  branding apply threw: " + ex.GetType().Name + ": " + ex.Message); }
            });
        };
        _ipc.IdentifyRequested += (_, _) =>
        {
            Log("IdentifyRequested");
            Dispatcher.Invoke(() =>
            {
                try { _warning?.ShowIdentify(deviceId, Environment.MachineName); }
                catch (Exception ex) { Log("  identify handler threw: " + ex.GetType().Name + ": " + ex.Message); }
            });
        };
        _ipc.MenuChanged += (_, _) =>
        {
            Log("MenuChanged");
            Dispatcher.Invoke(() =>
            {
                try { _hud?.RefreshCafeUi(); } catch (Exception ex) { Log("  hud menu refresh: " + ex.Message); }
                try { _cafe?.RefreshMenu(); } catch (Exception ex) { Log("  cafe menu refresh: " + ex.Message); }
            });
        };
        _ipc.BillChanged += (_, _) =>
        {
            Log("BillChanged");
            Dispatcher.Invoke(() =>
            {
                try { _hud?.RefreshCafeUi(); } catch (Exception ex) { Log("  hud bill refresh: " + ex.Message); }
                try { _cafe?.RefreshBill(); } catch (Exception ex) { Log("  cafe bill refresh: " + ex.Message); }
            });
        };
        _ipc.CafeResultReceived += (_, result) =>
        {
            Log($"CafeResult type={result.RequestType} result={result.Result} minutes={result.Minutes}");
            Dispatcher.Invoke(() =>
            {
                try { ShowCafeResult(result); }
                catch (Exception ex) { Log("  cafe result toast threw: " + ex.GetType().Name + ": " + ex.Message); }
            });
        };
        _ipc.CustomerChanged += (_, customer) =>
        {
            Log($"CustomerChanged active={customer.Active} welcome={customer.Welcome}");
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // An inactive customer is stored as null, so the cafe panel and later
                    // CafePanel calls see no customer; the HUD still gets the full object.
                    _customer = customer.Active ? customer : null;
                    _hud?.SetCustomer(customer);
                    _cafe?.SetCustomer(_customer);
                    if (customer.Active && customer.Welcome)
                        ShowCustomerWelcome(customer);
                }
                catch (Exception ex) { Log("  customer update threw: " + ex.GetType().Name + ": " + ex.Message); }
            });
        };
        _ipc.UsbChanged += (_, u) =>
        {
            // This runs on the IPC thread before the dispatch, so the probe learns about phones
            // even if the HUD update fails.
            _phoneProbe?.SetPhonesPresent(u.Status.Devices.Any(d => d.Kind == "phone"));
            Dispatcher.Invoke(() =>
            {
                try { _hud?.SetUsb(u.Status, u.Policy); }
                catch (Exception ex) { Log("  hud usb handler threw: " + ex.GetType().Name + ": " + ex.Message); }
            });
        };
        _ipc.UsbNoticeReceived += (_, n) =>
        {
            Log($"UsbNotice {n.Notice} kind={n.DeviceKind} name={n.DeviceName}");
            Dispatcher.Invoke(() =>
            {
                try { ShowUsbNotice(n); }
                catch (Exception ex) { Log("  usb notice threw: " + ex.GetType().Name + ": " + ex.Message); }
            });
        };
        // The probe and capture get the client before Start so they are ready for the first
        // events; Start comes last so no event fires before every handler is attached.
        _phoneProbe = new PhoneStorageProbe(_ipc);
        _screenCapture = new ScreenCapture(_ipc);
        _ipc.Start();
        Log($"tray {AppVersion.Current} started in session {sessionId}");
    }

    private CafeWindow CafePanel()
    {
        _cafe ??= new CafeWindow();
        // The current customer is pushed on every open, since the panel may have been created
        // after the last CustomerChanged.
        _cafe.SetCustomer(_customer);
        return _cafe;
    }

    private void ShowCustomerWelcome(CustomerSessionDto customer)
    {
        var balance = Strings.CustomerMoney(customer.Balance, customer.CurrencyEn, customer.CurrencyAr);
        _warning?.ShowCafeToast(Strings.CustomerWelcome(customer.Name),
            Strings.CustomerWelcomeDetails(balance, customer.RemainingMinutes), true);
    }

    private void OnTimeRequestSent(object? sender, EventArgs e)
    {
        try { _warning?.ShowCafeToast(Strings.TimeRequestSent, "", true); }
        catch (Exception ex) { Log("  time sent toast threw: " + ex.Message); }
    }

    private void ShowUsbNotice(IpcUsbNoticeEvent n)
    {
        if (_warning is null) return;
        var blocked = n.Notice == "blocked";

        // Tethering only raises a toast when blocked; an allowed tether is silent.
        if (n.DeviceKind == "tethering")
        {
            if (blocked) _warning.ShowCafeToast(Strings.TetheringConnected, Strings.TetheringBlocked, false);
            return;
        }

        var isPhone = n.DeviceKind is "phone" or "phone_charging";
        var title = isPhone ? Strings.PhoneConnected : Strings.UsbConnected;

        if (blocked)
        {
            // Pattern precedence makes this isPhone && (PhoneMode is "block" or "charging_only").
            var isStorageBlocked = isPhone && n.Policy.PhoneMode is "block" or "charging_only";
            _warning.ShowCafeToast(title, isStorageBlocked ? Strings.PhoneFilesBlocked : Strings.UsbBlocked, false);
            return;
        }

        if (n.DeviceKind == "phone_charging")
            return; // a charging-only phone exposes no storage to describe.
        // An allowed device gets a toast only for read-only storage or a charge; otherwise nothing
        // is shown.
        if (n.Policy.StorageMode == "read_only")
            _warning.ShowCafeToast(title, Strings.UsbReadOnly, false);
        else if (n.Policy.Charges)
            _warning.ShowCafeToast(title, Strings.UsbPrice(n.Policy), true);
    }

    private void ShowCafeResult(IpcCafeResultEvent r)
    {
        if (r.RequestType == "login")
        {
            _overlay?.ShowLoginResult(r.Result, r.Reason);
            return;
        }

        // A logout result shows no toast.
        if (r.RequestType == "logout")
        {
            return;
        }

        if (_warning is null) return;

        if (r.RequestType == "time")
        {
            // A time result counts as added only when it is "applied" and carries minutes;
            // anything else shows the failure toast.
            if (r.Result == "applied" && r.Minutes is { } m)
            {
                _warning.ShowCafeToast(Strings.TimeAdded(m), "", true);
            }
            else
            {
                _warning.ShowCafeToast(Strings.Failed, Strings.TimeAddFailed, false);
            }
            return;
        }

        // Every other request type is treated as an order, and any result but "accepted" shows as
        // rejected.
        if (r.Result == "accepted")
        {
            _warning.ShowCafeToast(Strings.OrderAccepted, Strings.OrderAcceptedSub, true);
        }
        else
        {
            _warning.ShowCafeToast(Strings.OrderRejected, Strings.OrderRejectedSub, false);
        }
    }

    /// <summary>Writes a diagnostic line to the tray log.</summary>
    private static void Log(string msg) => TrayLog.Write(msg);

    /// <summary>The customer confirmed logout: submit it for an active customer, otherwise just lock.</summary>
    private async void OnLogoutConfirmed(object? sender, EventArgs e)
    {
        try
        {
            _cafe?.HideNow();
            _time?.HideNow();
            // With no HUD the customer is taken as absent, so the fallback is a plain lock.
            var hasCustomer = _hud?.HasCustomer ?? false;
            await LocalCommand.SendAsync(new PcRequest { Cmd = hasCustomer ? "submit-logout" : "lock" });
        }
        catch (Exception ex) { Log("  logout lock threw: " + ex.GetType().Name + ": " + ex.Message); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The exit is only logged for a full tray run, not for the verify, snapshot or
        // second-instance exits that never create the IPC client.
        if (_ipc != null) Log($"tray exiting — code {e.ApplicationExitCode}");
        // Background parts stop first so no further events reach windows that are being closed.
        _phoneProbe?.Dispose();
        _desktopWatch?.Dispose();
        _ipc?.Dispose();
        _overlay?.Dispose();
        _tray?.Dispose();
        try { _warning?.Close(); } catch { }
        try { _cafe?.Close(); } catch { }
        try { _time?.Close(); } catch { }
        try { _logoutConfirm?.Close(); } catch { }
        // The mutex is released last, so a new tray cannot take the lock until this one has
        // finished shutting down.
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}

public static class AppVersion
{
    // Major.minor.build of the entry assembly, or of this assembly when there is none.
    private static string Read()
    {
        var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version
            ?? typeof(AppVersion).Assembly.GetName().Version;
        return v is null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    public static readonly string Current = Read();
}
