using System.Net;
using Microsoft.Extensions.Logging;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// The one place a PC command becomes a change of state. Commands arrive from the POS over the
/// LAN and from the lock screen and Admin APP over localhost — a single dispatch keeps those
/// paths honest.
/// </summary>
public sealed class CommandRouter
{
    private readonly LockState _state;
    private readonly IpcPipeServer _ipc;
    private readonly PolicyStore _policy;
    private readonly UsageMeter _usage;
    private readonly WebMonitor _web;
    private readonly Updater _updater;
    private readonly SessionTimer _session;
    private readonly RequestQueue _requests;
    private readonly UsbGuard _usb;
    private readonly UsbPolicyStore _usbPolicy;
    private readonly EventJournal _journal;
    private readonly MasterUnlockTracker _masterUnlocks;
    private readonly ILogger<CommandRouter> _log;
    private static readonly TimeSpan ScreenshotTimeout = TimeSpan.FromMilliseconds(2500);
    private static readonly string PosAddressPath =
        Path.Combine(DeviceIdentity.ConfigDirectory, "pos-address.txt");
    /// <summary>
    /// How recently the POS must have sent any command for a customer login to be accepted.
    /// </summary>
    private static readonly TimeSpan CashierReachableWindow = TimeSpan.FromSeconds(15);
    private const int SmallScreenWidth = 480;
    private const int LargestScreenWidth = 1920;
    private const int MaxLoginFieldLength = 64;

    /// <summary>The last POS LAN address we accepted commands from. PIN unlocks may
    /// carry no payload, so this lets us recognize those commands as POS-originated.</summary>
    private IPAddress? _posAddress = LoadPosAddress();

    public CommandRouter(LockState state, IpcPipeServer ipc, PolicyStore policy, UsageMeter usage, WebMonitor web, Updater updater, SessionTimer session, RequestQueue requests, UsbGuard usb, UsbPolicyStore usbPolicy, EventJournal journal, MasterUnlockTracker masterUnlocks, ILogger<CommandRouter> log)
    {
        _state = state;
        _ipc = ipc;
        _policy = policy;
        _usage = usage;
        _web = web;
        _updater = updater;
        _session = session;
        _requests = requests;
        _usb = usb;
        _usbPolicy = usbPolicy;
        _journal = journal;
        _masterUnlocks = masterUnlocks;
        _log = log;
    }

    /// <summary>Reads the persisted POS address, if any — an unreadable file is just ignored.</summary>
    internal static IPAddress? LoadPosAddress()
    {
        try
        {
            // Trim drops the trailing whitespace or newline a hand-edited file may carry. A
            // missing, empty or unparsable file gives null.
            return File.Exists(PosAddressPath) && IPAddress.TryParse(File.ReadAllText(PosAddressPath).Trim(), out var a)
                ? a
                : null;
        }
        catch { return null; }
    }

    /// <summary>Remembers which LAN address the POS commands from, so later PIN unlocks —
    /// which carry no payload — can be recognized as POS-originated. Stored normalized (unmapped
    /// IPv4) so the comparison works regardless of how .NET reported it, and persisted so the
    /// state survives a service restart.</summary>
    private void RememberPosAddress(IPAddress address)
    {
        var normalized = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        if (normalized.Equals(_posAddress)) return; // already known — nothing to write
        // The in-memory address changes before the write is attempted, so a failed write still
        // takes effect until the service restarts.
        _posAddress = normalized;
        try { File.WriteAllText(PosAddressPath, normalized.ToString()); }
        catch (Exception ex) { _log.LogWarning(ex, "could not persist POS address"); }
        _log.LogInformation("POS address is now {Address}", normalized);
    }

    /// <summary>Whether this command comes from the address we last accepted POS commands from.</summary>
    private bool IsFromPos(IPAddress? address)
    {
        // Until a POS command has recorded an address, nothing counts as from the POS, so
        // screenshots, updates and POS-only poll results are all refused.
        if (address is null || _posAddress is null) return false;
        var normalized = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        return normalized.Equals(_posAddress);
    }

    /// <summary>
    /// The cashier's on-demand eye on this PC. A pull, never a stream: one command, one capture,
    /// gone. POS only.
    ///
    /// Runs in AGENT CONTEXT — the service sits in session 0 and cannot see the user's desktop,
    /// so the capture is requested from the agent over IPC.
    /// </summary>
    public async Task<PcResponse> GetScreenAsync(PcRequest req, IPAddress? remote, bool fromLocalhost)
    {
        if (fromLocalhost || !IsFromPos(remote)) return Refused("not_pos");
        // The lock screen is itself a window — a capture while locked shows this very app, which
        // the cashier could take for the PC's desktop. Refuse instead of shipping a lie.
        if (_state.IsLocked) return Refused("locked");
        if (IsMeantForAnotherDevice(req)) return Refused("wrong_device");

        // Small and scaled down by default. The width is the POS's to ask for — but clamped,
        // because the POS is a trusted caller, not a sanitized one.
        int maxWidth = Math.Clamp(req.Payload?.MaxWidth ?? SmallScreenWidth, 160, LargestScreenWidth);

        // No agent reachable is not an error. The POS learns it reached the transport and nothing shows.
        var screen = await _ipc.RequestScreenshotAsync(maxWidth, ScreenshotTimeout).ConfigureAwait(false);
        if (screen is null) return Refused("no_screen");

        // The image rides on the usual status response, so the POS also gets lock state and
        // version.
        var o = Ok();
        o.Screen = screen;
        return o;
    }

    /// <summary>
    /// Routes a command and builds its response. Never throws. <paramref name="remote"/> is the
    /// caller's LAN address — needed to recognize PIN unlocks (which carry no payload) as
    /// POS-originated. <paramref name="fromLocalhost"/> is true when the command arrived over the
    /// loopback API (the Admin APP on this PC) — authorization there is the admin password,
    /// carried in the request payload.
    /// </summary>
    public PcResponse Dispatch(PcRequest req, bool fromLocalhost, IPAddress? remote = null)
    {
        try
        {
            // Commands meant for another PC are dropped before any state change.
            if (IsMeantForAnotherDevice(req))
            {
                _log.LogInformation("ignored {Cmd} meant for device {Intended}", req.Cmd, req.IntendedDeviceId);
                return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Version = _updater.InstalledVersion, Error = "wrong_device" };
            }

            // Does this command claim the LAN for the POS? Things only the POS ever sends — a timer to
            // start or end, a screen image, a policy. A lock or PIN unlock is deliberately NOT one of
            // these: it carries no payload, so treating it as a claim would let anyone on the LAN seize it.
            // Those rely on an address the POS has already proven it holds.
            bool posCommand = req.Cmd is "set-timer" or "set-image"
                or "set-policy" or "set-menu" or "set-bill" or "set-customer" or "set-usb-policy";
            // A program on this PC may neither unlock it nor set what only the cashier sets (time,
            // menu, bill, policy): the Admin APP unlocks through admin-unlock and its password.
            if (fromLocalhost && (posCommand || req.Cmd == "unlock"))
                return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = req.Cmd + " is accepted from the POS only" };
            // Any command from the paired POS is proof of contact.
            if (!fromLocalhost) PosContact.Touch();

            // Claim the LAN only with a real address — a loopback dispatch can't prove which POS the
            // user is at.
            if (!fromLocalhost && posCommand)
            {
                _state.MarkClaimed("pos_command:" + req.Cmd);
                // A null remote still claims the PC but leaves the remembered POS address
                // unchanged.
                if (remote is not null) RememberPosAddress(remote);
            }

            return req.Cmd switch
            {
                "ping" => Ping(),
                "lock" => Lock(fromLocalhost),
                "unlock" => Unlock(req.Payload),
                "set-timer" => SetTimer(req.Payload),
                "set-image" => SetImage(req.Payload),
                "identify" => Identify(),
                "set-language" => SetLanguage(req.Payload),
                "set-branding" => SetBranding(req.Payload),
                "admin-unlock" => AdminUnlock(req.Payload, fromLocalhost),
                "set-admin-password" => SetAdminPassword(req.Payload, fromLocalhost),
                "get-usage" => GetUsage(),
                "get-visits" => GetVisits(),
                "set-policy" => SetPolicy(req.Payload),
                "get-policy" => GetPolicy(),
                "update" => Update(),
                "update-begin" or "update-chunk" or "update-commit" => ReceiveUpdate(req, fromLocalhost, remote),
                "set-menu" => SetMenu(req.Payload),
                "set-bill" => SetBill(req.Payload),
                "poll" => Poll(remote),
                "request-result" => RequestResult(req.Payload),
                "submit-order" => SubmitOrder(req.Payload, fromLocalhost),
                "submit-time" => SubmitTime(req.Payload, fromLocalhost),
                "submit-login" => SubmitLogin(req.Payload, fromLocalhost),
                "submit-logout" => SubmitLogout(fromLocalhost),
                "set-customer" => SetCustomer(req.Payload, fromLocalhost),
                "sleep" => Sleep(),
                "shutdown" => Shutdown(fromLocalhost),
                "restart" => Restart(fromLocalhost),
                "set-sleep" => SetSleep(req.Payload),
                "set-usb-policy" => SetUsbPolicy(req.Payload),
                "get-usb" => GetUsb(),
                "get-events" => GetEvents(req.Payload),
                "ack-events" => AckEvents(req.Payload),
                "get-logs" => GetLogs(req.Payload, fromLocalhost),
                "set-usb-block" => SetUsbBlock(req.Payload, fromLocalhost),
                _ => new PcResponse { Ok = false, DeviceId = _state.DeviceId, Version = _updater.InstalledVersion, Error = "unknown_cmd:" + req.Cmd }
            };
        }
        catch (Exception ex)
        {
            // Every exception lands here, including a FormatException from bad base64 in set-image
            // or set-branding. The response then carries the exception message and no Version.
            _log.LogError(ex, "command {Cmd} failed", req.Cmd);
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = ex.Message };
        }
    }

    private bool IsMeantForAnotherDevice(PcRequest req) =>
        !string.IsNullOrEmpty(req.IntendedDeviceId) &&
        !string.Equals(req.IntendedDeviceId, _state.DeviceId, StringComparison.Ordinal);

    private PcResponse Ok() => new()
    {
        Ok = true,
        DeviceId = _state.DeviceId,
        Status = _state.IsLocked ? "locked" : "unlocked",
        Hostname = Environment.MachineName,
        AdminPasswordSet = AdminPassword.IsSet(),
        AdminOverride = _state.Snapshot().UnlockedByOverride,
        UsbBlockedByStaff = _usbPolicy.BlockedByStaff,
        Language = LanguagePref.Current,
        Design = BrandingStore.Design,
        CafeNameEcho = BrandingStore.CafeName,
        LogoSha256 = BrandingStore.LogoSha256,
        ImageSha256 = _state.CurrentImageSha256() ?? "",
        SleepAfterMinutes = SleepPref.AfterMinutes,
        Version = _updater.InstalledVersion,
        NowUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        JournalId = _journal.JournalId,
        EventSeq = _journal.LastSeq
    };

    private PcResponse Ping()
    {
        var o = Ok();
        o.MacAddresses = WakeOnLanSetup.MacAddresses();
        o.Usb = _usb.Snapshot();
        return o;
    }

    // ---- USB guard ----------------------------------------------------------

    private PcResponse SetUsbPolicy(PcRequestPayload? payload)
    {
        if (payload?.UsbPolicy is null)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing usb_policy" };
        var o = Ok();
        o.UsbPolicy = _usbPolicy.Set(payload.UsbPolicy);
        return o;
    }

    private PcResponse GetUsb()
    {
        var o = Ok();
        o.Usb = _usb.Snapshot();
        o.UsbPolicy = _usbPolicy.Current;
        return o;
    }

    private PcResponse GetEvents(PcRequestPayload? payload)
    {
        // After a journal restart the cashier's remembered cursor is meaningless — send
        // the whole (new) journal once rather than nothing.
        bool journalMatches = string.IsNullOrEmpty(payload?.JournalId) || payload!.JournalId == _journal.JournalId;
        // A negative AfterSeq is clamped to 0. A different journal id resets the cursor to 0, so
        // the caller gets the whole current journal: JournalId "A" with AfterSeq 40 against
        // journal "B" returns every event in "B".
        long after = journalMatches ? Math.Max(0, payload?.AfterSeq ?? 0) : 0;
        var o = Ok();
        o.Events = _journal.After(after);
        return o;
    }

    /// <summary>Hold (or release) USB storage by explicit cashier action. POS only.</summary>
    private PcResponse SetUsbBlock(PcRequestPayload? payload, bool fromLocalhost)
    {
        if (fromLocalhost)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "set-usb-block is accepted from the POS only" };
        if (payload?.UsbBlocked is not bool block)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing usb_blocked" };
        _usbPolicy.SetBlockedByStaff(block);
        return Ok();
    }

    /// <summary>
    /// Hand recent log archives to the cashier. POS only — the logs carry operational detail this
    /// PC never volunteers. Asking here is how support learns what happened.
    /// </summary>
    private PcResponse GetLogs(PcRequestPayload? payload, bool fromLocalhost)
    {
        if (fromLocalhost)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "get-logs is accepted from the POS only" };
        _log.LogInformation("logs requested by the POS");
        var o = Ok();
        // Defaults to 3 days when the POS names none.
        o.Logs = LogCollector.Collect(payload?.Days ?? 3, _updater.InstalledVersion);
        return o;
    }

    private PcResponse AckEvents(PcRequestPayload? payload)
    {
        if (payload?.UpToSeq is not long upTo)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing up_to_seq" };
        // Acknowledging a sequence number from another journal would mark the wrong events as
        // seen, so a mismatched id is refused. A missing id is taken as the current journal.
        if (!string.IsNullOrEmpty(payload!.JournalId) && payload.JournalId != _journal.JournalId)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "journal_changed" };
        _journal.Acknowledge(upTo);
        return Ok();
    }

    // ---- Sleep & shutdown ---------------------------------------------------

    /// <summary>True (and handled) when the POS asked for a power action while an update is
    /// running — wedging the machine mid-install is worse than deferring the action.</summary>
    private bool WaitsForUpdate(string action)
    {
        // Defers only when the PC is locked, an install is running and PowerAfterUpdate takes the
        // request. In every other case the action proceeds at once.
        if (!_state.IsLocked || !_updater.IsInstalling || !PowerAfterUpdate.Request(action)) return false;
        _log.LogInformation("{Action} waits until the running update finishes", action);
        return true;
    }

    /// <summary>
    /// Refused while billing is open — sleeping the machine mid-bill would interrupt the
    /// customer's session. Only an idle PC may be put to sleep remotely.
    /// </summary>
    private PcResponse Sleep()
    {
        // An open bill refuses sleep outright, checked before the update deferral, so sleep is
        // never queued behind an update while a bill is open.
        if (BillKeepAwake.Required(_state))
        {
            _log.LogInformation("sleep refused while a bill is open");
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "bill_open" };
        }
        // Sleeping while an update runs would strand its half-finished files — defer instead.
        if (WaitsForUpdate("sleep")) return Ok();
        if (!PowerControl.SleepSoon(TimeSpan.FromSeconds(1.5), out var error))
        {
            _log.LogWarning("manual sleep failed: {Error}", error);
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "sleep failed: " + error };
        }

        _log.LogInformation("sleeping on POS command");
        return Ok();
    }

    /// <summary>
    /// A service isn't in an interactive session, so it can't show the interactive shutdown
    /// dialog — it shuts Windows down directly (see <see cref="PowerControl.ForceShutdownSoon"/>).
    /// From this PC (<paramref name="fromLocalhost"/>, the lock screen) it is allowed only while
    /// locked; the POS path is always admitted.
    /// </summary>
    private PcResponse Shutdown(bool fromLocalhost)
    {
        if (fromLocalhost && !_state.IsLocked)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "shutdown from this PC is allowed only while locked" };

        // Shutting down over a half-finished update is the one dangerous version of this command —
        // hold it until the install completes, then apply what the cashier asked for.
        if (WaitsForUpdate("shutdown")) return Ok();

        string origin = fromLocalhost ? "the lock screen" : "the POS";
        if (!PowerControl.ForceShutdownSoon(TimeSpan.FromSeconds(1.5), out var error))
        {
            _log.LogWarning("shutdown from {Origin} failed: {Error}", origin, error);
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "shutdown failed: " + error };
        }

        _log.LogInformation("shutting down on request from {Origin}", origin);
        return Ok();
    }

    /// <summary>
    /// Reboot — the counterpart of <see cref="Shutdown"/>, deliberately under the same rules.
    /// </summary>
    private PcResponse Restart(bool fromLocalhost)
    {
        if (fromLocalhost && !_state.IsLocked)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "restart from this PC is allowed only while locked" };

        // Restarting over a half-finished update is the one dangerous version of this command —
        // hold it until the install completes, then apply what the cashier asked for.
        if (WaitsForUpdate("restart")) return Ok();

        string origin = fromLocalhost ? "the lock screen" : "the POS";
        if (!PowerControl.ForceRestartSoon(TimeSpan.FromSeconds(1.5), out var error))
        {
            _log.LogWarning("restart from {Origin} failed: {Error}", origin, error);
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "restart failed: " + error };
        }

        _log.LogInformation("restarting on request from {Origin}", origin);
        return Ok();
    }

    /// <summary>The POS pushes its auto-sleep setting here.</summary>
    private PcResponse SetSleep(PcRequestPayload? payload)
    {
        // Zero is accepted. A negative value is refused with the same error as a missing one.
        if (payload?.SleepAfterMinutes is not int minutes || minutes < 0)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing sleep_after_minutes" };
        SleepPref.Set(minutes);
        _log.LogInformation("auto-sleep set to {Minutes} min", minutes);
        return Ok();
    }

    /// <summary>
    /// Refused. Updates arrive as payload from the cashier (update-begin/chunk/commit) instead.
    /// </summary>
    private PcResponse Update()
    {
        _log.LogInformation("ignored a self-update request — updates now arrive from the cashier");
        return new PcResponse
        {
            Ok = false,
            DeviceId = _state.DeviceId,
            Version = _updater.InstalledVersion,
            Error = "update_via_cashier"
        };
    }

    /// <summary>
    /// Receives the new package, a slice at a time. Only the paired POS may send it; the
    /// <see cref="Updater"/> checks the chunks and the assembled file.
    /// </summary>
    private PcResponse ReceiveUpdate(PcRequest req, bool fromLocalhost, IPAddress? remote)
    {
        // The localhost check comes first: a loopback remote address is never accepted, even if it
        // happens to equal the stored POS address.
        if (fromLocalhost || !IsFromPos(remote))
        {
            _log.LogWarning("refused {Cmd} from {Remote} — only the paired cashier may send updates", req.Cmd, remote);
            return new PcResponse
            {
                Ok = false,
                DeviceId = _state.DeviceId,
                Version = _updater.InstalledVersion,
                Error = "not_pos"
            };
        }

        var p = req.Payload;
        var result = req.Cmd switch
        {
            "update-begin" => _updater.Begin(p?.UpdateVersion, p?.UpdateSize ?? 0, p?.Sha256),
            "update-chunk" => _updater.AppendChunk(p?.UpdateVersion, p?.UpdateOffset ?? -1, p?.UpdateChunkBase64),
            _ => _updater.Commit(p?.UpdateVersion, p?.Sha256)
        };

        if (!result.Ok)
        {
            return new PcResponse
            {
                Ok = false,
                DeviceId = _state.DeviceId,
                Version = _updater.InstalledVersion,
                Error = result.Error,
                UpdateReceivedBytes = result.ReceivedBytes
            };
        }

        var o = Ok();
        o.UpdateReceivedBytes = result.ReceivedBytes;
        return o;
    }

    private PcResponse Lock(bool fromLocalhost)
    {
        // Relocking ends a master unlock, recording whether it was locked on the PC or by the POS.
        _masterUnlocks.EndingBecause(fromLocalhost ? "locked_on_pc" : "locked_by_pos");
        _session.Disarm("locked");
        // A command SENT by the POS relocks deliberately and ends any time-up hold; a local lock
        // leaves it in place.
        if (!fromLocalhost) TimeUpHold.End();
        _state.SetLocked(true, admin: false);
        return Ok();
    }

    private PcResponse Unlock(PcRequestPayload? payload)
    {
        // Any POS unlock ends a time-up hold, lifts a master unlock (the POS driving again), and
        // starts a USB session.
        TimeUpHold.End();
        _masterUnlocks.EndingBecause("bill_started");
        // SessionKey may be null when the unlock carries no payload.
        _usb.BeginSession(payload?.SessionKey);
        _session.Disarm("unlocked");
        _state.SetLocked(false, admin: false);
        return Ok();
    }

    private PcResponse SetTimer(PcRequestPayload? payload)
    {
        if (payload?.RemainingMs is null)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing remaining_ms" };

        // The broadcast uses the values from SessionLimit, not the raw payload, so the lock screen
        // sees exactly what the session timer applied.
        var limit = SessionLimit.From(payload.RemainingMs, payload.Limited);
        _session.Apply(limit);
        _ipc.Broadcast(new IpcMessage
        {
            Type = IpcMessageType.TimerState,
            RemainingMs = limit.RemainingMs,
            Limited = limit.Limited,
            TimerSetAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            SessionElapsedMs = payload.ElapsedMs
        });
        return Ok();
    }

    private PcResponse Identify()
    {
        _ipc.Broadcast(new IpcMessage { Type = IpcMessageType.Identify });
        _log.LogInformation("identify requested");
        return Ok();
    }

    // ---- Client language ----------------------------------------------------

    private PcResponse SetLanguage(PcRequestPayload? payload)
    {
        if (string.IsNullOrEmpty(payload?.Language))
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing language" };
        // An unknown language sends no broadcast.
        if (!LanguagePref.Set(payload!.Language!))
            return Ok(); // unknown language — echoed current value makes the POS re-pick
        _log.LogInformation("language set to {Language}", LanguagePref.Current);
        _ipc.Broadcast(new IpcMessage { Type = IpcMessageType.LanguageChanged, Language = LanguagePref.Current });
        return Ok();
    }

    // ---- Branding -----------------------------------------------------------

    private PcResponse SetBranding(PcRequestPayload? payload)
    {
        if (payload is null)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing branding" };

        // Design is always overwritten, even with null. A null CafeName or LogoBase64 leaves that
        // field unchanged, and an empty LogoBase64 clears the logo.
        BrandingStore.SetDesign(payload.Design);
        if (payload.CafeName is not null) BrandingStore.SetCafeName(payload.CafeName);
        if (payload.LogoBase64 is not null)
        {
            if (payload.LogoBase64.Length == 0) BrandingStore.ClearLogo();
            else BrandingStore.SetLogo(Convert.FromBase64String(payload.LogoBase64), payload.Sha256);
        }

        _log.LogInformation("branding set — design={Design} logo={Logo}", BrandingStore.Design,
            (BrandingStore.LogoSha256 ?? "").Length > 0 ? "yes" : "none");
        _ipc.Broadcast(new IpcMessage { Type = IpcMessageType.BrandingChanged });
        return Ok();
    }

    private PcResponse SetImage(PcRequestPayload? payload)
    {
        // The empty-string case must be tested before the IsNullOrEmpty check below: an empty
        // image_base64 means "clear the image", while a missing one is an error.
        if (payload?.ImageBase64 is { Length: 0 })
        {
            _state.ClearImage();
            return Ok();
        }
        if (string.IsNullOrEmpty(payload?.ImageBase64))
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing image_base64" };

        var bytes = Convert.FromBase64String(payload.ImageBase64);
        _state.SetImage(bytes, payload.Sha256);
        return Ok();
    }

    /// <summary>
    /// Localhost only (Admin APP unlock). Verifies the admin password; on success lifts the
    /// lock with the override flag set. A running timed session is ended — the override lifts
    /// the lock, it shouldn't leave a hidden countdown running.
    /// </summary>
    private PcResponse AdminUnlock(PcRequestPayload? payload, bool fromLocalhost)
    {
        if (!fromLocalhost)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "admin commands accept localhost only" };
        // Refused before any password check, so an unconfigured PC cannot be unlocked from here at
        // all.
        if (!AdminPassword.IsSet())
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "admin password not configured" };
        if (string.IsNullOrEmpty(payload?.Password) || !AdminPassword.Verify(payload!.Password!))
        {
            _log.LogWarning("admin-unlock: bad password");
            // An empty password is refused without counting as a rejection. Only a wrong,
            // non-empty password is reported to the master-unlock tracker.
            if (!string.IsNullOrEmpty(payload?.Password)) _masterUnlocks.PasswordRejected();
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "bad password" };
        }

        _log.LogInformation("admin-unlock: override accepted");
        _session.Disarm("admin override");
        _state.SetLocked(false, admin: true);
        // A master unlock is an explicit decision to let someone drive this PC: the USBs plugged
        // in BEFORE it must become usable too — not just those plugged in afterwards.
        _usb.BeginSession("master");
        _masterUnlocks.Started();
        return Ok();
    }

    /// <summary>Sets the admin password on the PC. Accepted from the POS only.</summary>
    private PcResponse SetAdminPassword(PcRequestPayload? payload, bool fromLocalhost)
    {
        if (fromLocalhost)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "set-admin-password is accepted from the POS only" };
        if (string.IsNullOrEmpty(payload?.Password))
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing password" };

        AdminPassword.Set(payload!.Password!);
        // Setting the password also claims the PC. The broadcast pushes the new AdminPasswordSet
        // state to the lock screen.
        _state.MarkClaimed("admin_password_set");
        _ipc.BroadcastCurrentState();
        _log.LogInformation("admin password updated");
        return Ok();
    }

    private PcResponse GetUsage() => new()
    {
        Ok = true,
        DeviceId = _state.DeviceId,
        Usage = _usage.Snapshot()
    };

    private PcResponse GetVisits() => new()
    {
        Ok = true,
        DeviceId = _state.DeviceId,
        Visits = _web.Snapshot()
    };

    private PcResponse GetPolicy() => new()
    {
        Ok = true,
        DeviceId = _state.DeviceId,
        Policy = _policy.Current
    };

    private PcResponse SetPolicy(PcRequestPayload? payload)
    {
        if (payload?.Policy is null)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing policy" };

        var applied = _policy.Set(payload.Policy);
        return new PcResponse { Ok = true, DeviceId = _state.DeviceId, Policy = applied };
    }

    // ---- Cafe (menu / bill / customer orders) -------------------------------

    /// <summary>Cashier station saved a menu — store it and tell the lock screen.</summary>
    private PcResponse SetMenu(PcRequestPayload? payload)
    {
        if (string.IsNullOrEmpty(payload?.MenuJson) || string.IsNullOrEmpty(payload.Sha256))
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing menu_json" };
        CafeStore.SetMenu(payload.MenuJson!, payload.Sha256!);
        // Logs at most the first 12 characters of the hash. Math.Min keeps shorter hashes from
        // throwing.
        _log.LogInformation("cafe menu updated — sha={Sha}", payload.Sha256![..Math.Min(12, payload.Sha256.Length)]);
        _ipc.Broadcast(new IpcMessage { Type = IpcMessageType.CafeMenuChanged });
        return Ok();
    }

    private PcResponse SetBill(PcRequestPayload? payload)
    {
        if (string.IsNullOrEmpty(payload?.BillJson) || string.IsNullOrEmpty(payload.Sha256))
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing bill_json" };
        CafeStore.SetBill(payload.BillJson!, payload.Sha256!);
        _ipc.Broadcast(new IpcMessage { Type = IpcMessageType.CafeBillChanged });
        return Ok();
    }

    /// <summary>
    /// The client's roundtrip: it learns the current menu/bill hashes (to refetch what it
    /// doesn't have) and the pending requests.
    /// </summary>
    private PcResponse Poll(IPAddress? remote)
    {
        var r = Ok();
        // What Pending returns depends on whether the poll comes from the stored POS address.
        r.Requests = _requests.Pending(IsFromPos(remote));
        r.MenuSha256 = CafeStore.MenuSha256;
        r.BillSha256 = CafeStore.BillSha256;
        return r;
    }

    /// <summary>
    /// Staff tapped approve/reject on a request card. The request is taken from the queue and
    /// the result is broadcast to the lock screen.
    /// </summary>
    private PcResponse RequestResult(PcRequestPayload? payload)
    {
        if (string.IsNullOrEmpty(payload?.RequestId) || string.IsNullOrEmpty(payload.Result))
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing request_id or result" };

        var req = _requests.Take(payload.RequestId!);
        // A repeated approve or reject for a request already taken returns Ok, so duplicates are
        // harmless.
        if (req is null)
            return Ok(); // already resolved — nothing to do

        _log.LogInformation("cafe request {Id} resolved — {Result}", req.Id, payload.Result);
        // Minutes ride along so the lock screen can say "approved — enjoy 30 min".
        _ipc.Broadcast(new IpcMessage
        {
            Type = IpcMessageType.CafeRequestResolved,
            RequestType = req.Type,
            Result = payload.Result,
            Reason = payload.Reason,
            Minutes = payload.Minutes ?? req.Minutes
        });
        return Ok();
    }

    /// <summary>
    /// A customer's login at the lock screen. The phone/password ride in an ordinary request
    /// so staff can approve over the same poll channel a time request uses.
    /// </summary>
    private PcResponse SubmitLogin(PcRequestPayload? payload, bool fromLocalhost)
    {
        if (!fromLocalhost)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "submit commands accept localhost only" };
        if (!_state.IsLocked)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "unlocked" };
        // The POS having been silent for a while means the cashier PC is unreachable. Refuse
        // rather than queue a request nobody can answer.
        if (!PosContact.HeardWithin(CashierReachableWindow))
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "cashier_offline" };
        var phone = payload?.Phone?.Trim();
        var password = payload?.Password;
        // The phone is trimmed before the length check. An over-long field gets the same "missing"
        // error as an absent one. The limit is 64 characters each.
        if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(password) || phone.Length > MaxLoginFieldLength || password.Length > MaxLoginFieldLength)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing phone or password" };
        var r = _requests.EnqueueLogin(phone, password);
        var o = Ok();
        o.RequestIdEcho = r.Id;
        return o;
    }

    /// <summary>Customer finished their session — end it like the timer would.</summary>
    private PcResponse SubmitLogout(bool fromLocalhost)
    {
        if (!fromLocalhost)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "submit commands accept localhost only" };
        if (_state.IsLocked)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "locked" };
        // The logout is sent as a resolvable REQUEST (like a login) so the cashier sees who ended
        // their session.
        var logout = _requests.EnqueueLogout();
        // The logout is queued before locking. If the queue is full the PC stays unlocked and the
        // session keeps running.
        if (logout is null)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "too many pending requests" };
        _session.Disarm("customer logout");
        _state.SetLocked(true, admin: false);
        var o = Ok();
        o.RequestIdEcho = logout.Id;
        return o;
    }

    /// <summary>Cashier pushed the open bill's current identity — fan out to the lock screen.</summary>
    private PcResponse SetCustomer(PcRequestPayload? payload, bool fromLocalhost)
    {
        if (fromLocalhost)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "set-customer is accepted from the POS only" };
        if (payload?.Customer is null)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing customer" };
        _ipc.Broadcast(new IpcMessage { Type = IpcMessageType.CustomerChanged, Customer = payload.Customer });
        return Ok();
    }

    /// <summary>
    /// Customer's order. One request per submit. Requires a current menu and an unlocked PC.
    /// </summary>
    private PcResponse SubmitOrder(PcRequestPayload? payload, bool fromLocalhost)
    {
        if (!fromLocalhost)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "submit commands accept localhost only" };
        if (_state.IsLocked)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "locked" };
        var bill = CafeStore.TryGetBill();
        // With no bill stored, orders are allowed. Only a bill that sets AllowOrders false blocks
        // them.
        if (bill is not null && !bill.AllowOrders)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "orders disabled" };
        var items = payload?.OrderItems;
        if (items is null || items.Count == 0 || items.Count > 20)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "missing order_items" };
        var menu = CafeStore.TryGetMenu();
        if (menu is null || menu.Items.Count == 0)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "no menu" };

        // Validate against the CURRENT menu — out-of-range quantities and stale-menu taps (item
        // deleted/renamed since) are refused rather than half-applied.
        var validated = new List<CafeOrderItemDto>();
        // The first bad item refuses the whole order, so nothing is partly queued.
        foreach (var item in items)
        {
            if (item.Qty is < 1 or > 99)
                return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "bad quantity" };
            // A null variation and an empty one are treated as the same.
            if (!menu.Items.Any(m => m.Id == item.Id && (m.VariationId ?? "") == (item.VariationId ?? "")))
                return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "unknown item" };
            // Only Id, VariationId and Qty are copied. Any other fields the client sent are
            // dropped before queueing.
            validated.Add(new CafeOrderItemDto { Id = item.Id, VariationId = item.VariationId, Qty = item.Qty });
        }

        var pending = _requests.EnqueueOrder(validated);
        if (pending is null)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "too many pending requests" };
        var o = Ok();
        o.RequestIdEcho = pending.Id;
        return o;
    }

    /// <summary>Customer's "Request more time". Requires an active session to extend.</summary>
    private PcResponse SubmitTime(PcRequestPayload? payload, bool fromLocalhost)
    {
        if (!fromLocalhost)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "submit commands accept localhost only" };
        if (_state.IsLocked)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "locked" };
        // The cafe decides whether customers may extend themselves at all.
        var bill = CafeStore.TryGetBill();
        // With no bill stored, time requests are allowed. A missing Minutes becomes 0 and is
        // refused below as out of range.
        if (bill is not null && !bill.AllowTime)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "time requests disabled" };
        int minutes = payload?.Minutes ?? 0;
        if (minutes is < 1 or > 180)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "bad minutes" };
        if (!_session.IsArmed)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "no limited session" };

        var req = _requests.EnqueueTime(minutes);
        if (req is null)
            return new PcResponse { Ok = false, DeviceId = _state.DeviceId, Error = "too many pending requests" };
        var o = Ok();
        o.RequestIdEcho = req.Id;
        return o;
    }

    // A refusal carrying the device id and installed version alongside the error.
    private PcResponse Refused(string error) => new()
    {
        Ok = false,
        DeviceId = _state.DeviceId,
        Version = _updater.InstalledVersion,
        Error = error
    };
}
