using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Dalvidex.PcClient.Service;
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tests;

/// <summary>The POS's and the lock screen's commands through the real CommandRouter and the state it changes.</summary>
[Collection("Config")]
public sealed class CommandRouterTests
{
    /// <summary>
    /// One item, id "7", variation "large". Order always asks for "large", so the id alone decides
    /// whether the menu serves it.
    /// </summary>
    private const string Menu = """{"items":[{"id":"7","variation_id":"large","name":"Latte","price":12.5}]}""";

    private static PcRequestPayload Order(string id, int qty) =>
        new() { OrderItems = [new CafeOrderItemDto { Id = id, VariationId = "large", Qty = qty }] };

    [Fact]
    public void PosUnlockAndLockSurviveARestartAndOnlyThePosUnlocks()
    {
        using var h = new ServiceHarness();
        var state = h.Get<LockState>();
        Assert.True(state.IsLocked); // a PC with no stored state starts locked
        // Local sends from localhost. Unlock from this PC is refused and the PC stays locked.
        Assert.Equal("unlock is accepted from the POS only", h.Local("unlock").Error);
        Assert.True(state.IsLocked);

        var r = h.FromPos("unlock");

        Assert.Equal((true, "unlocked"), (r.Ok, r.Status));
        // A new LockState reads the persisted state, as a restarted service would.
        Assert.False(new LockState(NullLogger<LockState>.Instance).IsLocked); // a restarted service keeps the session
        Assert.Equal("locked", h.FromPos("lock").Status);
        Assert.True(new LockState(NullLogger<LockState>.Instance).IsLocked);
        // A payload-less lock or unlock is anyone's on the LAN: it neither claims the PC nor pairs its sender.
        Assert.False(state.IsClaimed);
        // The plain unlock did not pair this sender, so POS-only update commands still refuse it.
        Assert.Equal("not_pos", h.FromPos("update-begin").Error);
        // An empty image stores nothing, yet the command claims the PC and pairs its sender.
        h.FromPos("set-image", new() { ImageBase64 = "" });
        Assert.True(state.IsClaimed);
    }

    [Fact]
    public void LimitedSessionThatRunsOutLocksAndHoldsThePcAwakeUntilThePosLocks()
    {
        using var h = new ServiceHarness();
        var state = h.Get<LockState>();
        h.FromPos("unlock");

        // A 50 ms limited countdown, so the time-up comes within the wait below.
        Assert.True(h.FromPos("set-timer", new() { RemainingMs = 50, Limited = true }).Ok);

        var journal = h.Get<EventJournal>();
        Assert.True(SpinWait.SpinUntil(() => journal.LastSeq is not null, 3000)); // the time-up's last step
        Assert.Equal("time_up", Assert.Single(journal.After(0)).Kind);
        Assert.True(state.IsLocked);
        Assert.False(h.Get<SessionTimer>().IsArmed);
        Assert.True(BillKeepAwake.Required(state));

        h.Local("lock"); // a lock on this PC leaves the hold to the cashier
        Assert.True(BillKeepAwake.Required(state));
        h.FromPos("lock");
        Assert.False(BillKeepAwake.Required(state));
    }

    [Fact]
    public void UnlimitedSessionArmsNoCountdown()
    {
        using var h = new ServiceHarness();
        h.FromPos("unlock");
        h.FromPos("set-timer", new() { RemainingMs = 60_000, Limited = true });
        Assert.True(h.Get<SessionTimer>().IsArmed);

        // A countdown cannot be cancelled from this PC.
        Assert.Equal("set-timer is accepted from the POS only", h.Local("set-timer", new() { RemainingMs = 1, Limited = false }).Error);
        Assert.True(h.Get<SessionTimer>().IsArmed);
        // Limited = false disarms the countdown whatever RemainingMs says.
        h.FromPos("set-timer", new() { RemainingMs = 1, Limited = false });

        Assert.False(h.Get<SessionTimer>().IsArmed);
        // Waits past the 1 ms, so an armed countdown would have locked by now.
        Thread.Sleep(100);
        Assert.False(h.Get<LockState>().IsLocked);
        Assert.Equal("missing remaining_ms", h.FromPos("set-timer", new()).Error);
    }

    [Fact]
    public void SetImageStoresTheLockScreenImageAndAnEmptyOneClearsIt()
    {
        using var h = new ServiceHarness();
        var state = h.Get<LockState>();
        var bytes = Encoding.ASCII.GetBytes("png bytes");

        var r = h.FromPos("set-image", new() { ImageBase64 = Convert.ToBase64String(bytes), Sha256 = "ABC123" });

        // The hash the POS sent is stored and echoed lowercased.
        Assert.Equal("abc123", r.ImageSha256);
        Assert.Equal(bytes, File.ReadAllBytes(state.Snapshot().ImagePath!));
        Assert.Equal("abc123", new LockState(NullLogger<LockState>.Instance).CurrentImageSha256());

        r = h.FromPos("set-image", new() { ImageBase64 = "" });

        // An empty image deletes the file and answers an empty hash.
        Assert.Equal((true, ""), (r.Ok, r.ImageSha256));
        Assert.Null(state.Snapshot().ImagePath);
        Assert.Equal("missing image_base64", h.FromPos("set-image", new()).Error);
    }

    [Fact]
    public void SetLanguageAnswersAnUnknownLanguageWithTheCurrentOne()
    {
        using var h = new ServiceHarness();

        Assert.Equal("ar", h.FromPos("set-language", new() { Language = "ar" }).Language);

        // An unknown language is not an error: the answer carries the language kept.
        var r = h.FromPos("set-language", new() { Language = "fr" });
        Assert.Equal((true, "ar"), (r.Ok, r.Language));
    }

    [Fact]
    public void SetBrandingStoresDesignNameAndLogo()
    {
        using var h = new ServiceHarness();
        var logo = Convert.ToBase64String([1, 2, 3]);

        // The cafe name is trimmed and the logo hash lowercased.
        var r = h.FromPos("set-branding", new() { Design = "neon", CafeName = " Nile Cafe ", LogoBase64 = logo, Sha256 = "LOGO" });

        Assert.Equal(("neon", "Nile Cafe", "logo"), (r.Design, r.CafeNameEcho, r.LogoSha256));
        Assert.NotNull(BrandingStore.LogoFilePath);

        // Only the logo is cleared. An absent design falls back to the default; an absent name
        // keeps the stored one.
        r = h.FromPos("set-branding", new() { LogoBase64 = "" });
        Assert.Equal((BrandingStore.DefaultDesign, "Nile Cafe"), (r.Design, r.CafeNameEcho));
        Assert.Null(BrandingStore.LogoFilePath);
    }

    [Fact]
    public async Task AdminUnlockTakesThePosSetPasswordOnThisPcOnlyAndIsJournaled()
    {
        using var h = new ServiceHarness();
        var journal = h.Get<EventJournal>();
        // Started so it sees the lock and journals the end of the master unlock.
        await h.Get<MasterUnlockTracker>().StartAsync(default);
        Assert.Equal("admin password not configured", h.Local("admin-unlock", new() { Password = "pw" }).Error);
        Assert.False(h.Local("set-admin-password", new() { Password = "pw" }).Ok); // only the POS sets it

        Assert.True(h.FromPos("set-admin-password", new() { Password = "open sesame" }).AdminPasswordSet);
        Assert.True(h.Get<LockState>().IsClaimed);

        Assert.Equal("bad password", h.Local("admin-unlock", new() { Password = "wrong" }).Error);
        Assert.Equal("bad password", h.Local("admin-unlock", new() { Password = "" }).Error);
        // The admin password works on this PC only, even when the POS sends the right one.
        Assert.Equal("admin commands accept localhost only", h.FromPos("admin-unlock", new() { Password = "open sesame" }).Error);
        Assert.True(h.Get<LockState>().IsLocked);

        var r = h.Local("admin-unlock", new() { Password = "open sesame" });
        Assert.Equal((true, "unlocked", (bool?)true), (r.Ok, r.Status, r.AdminOverride));

        // A logout locks without the router ending the master unlock: the tracker sees the lock.
        Assert.False(h.Local("submit-logout").AdminOverride);
        // Only the non-empty wrong password counts as a rejection.
        Assert.Equal(["master_password_rejected", "master_unlock_started", "master_unlock_ended"],
            journal.After(0).Select(e => e.Kind));
        // The end is journaled with the reason "locked", from the logout.
        Assert.Equal("locked", journal.After(0)[^1].Detail!["reason"]);
    }

    [Fact]
    public void PolicyIsStoredAndReadBack()
    {
        using var h = new ServiceHarness();
        BandwidthPolicyDto? changed = null;
        h.Get<PolicyStore>().Changed += (_, p) => changed = p;
        var policy = new BandwidthPolicyDto { Enabled = true, DownKbps = 512, DailyQuotaMb = 900, QuotaAction = "lock" };

        Assert.Equal(512, h.FromPos("set-policy", new() { Policy = policy }).Policy!.DownKbps);

        Assert.NotNull(changed);
        Assert.Equal(900, h.Local("get-policy").Policy!.DailyQuotaMb);
        Assert.Equal("lock", new PolicyStore(NullLogger<PolicyStore>.Instance).Current.QuotaAction);
        changed = null;
        h.FromPos("set-policy", new() { Policy = policy });
        Assert.Null(changed); // the same policy again re-applies nothing
        Assert.Equal("missing policy", h.FromPos("set-policy", new()).Error);
    }

    [Fact]
    public void GetUsageReportsTodaysCounters()
    {
        using var h = new ServiceHarness();

        var r = h.FromPos("get-usage");

        Assert.True(r.Ok);
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), r.Usage!.Day);
    }

    [Fact]
    public void MenuBillPollAndRequestResultCarryAnOrderToTheCashierOnce()
    {
        using var h = new ServiceHarness();
        h.FromPos("unlock");
        Assert.True(h.FromPos("set-menu", new() { MenuJson = Menu, Sha256 = "m1" }).Ok);
        Assert.True(h.FromPos("set-bill", new() { BillJson = """{"open":true}""", Sha256 = "b1" }).Ok);
        // A menu without its Sha256 is refused with this same error.
        Assert.Equal("missing menu_json", h.FromPos("set-menu", new() { MenuJson = Menu }).Error);

        var id = h.Local("submit-order", Order("7", 2)).RequestIdEcho;

        var poll = h.FromPos("poll");
        Assert.Equal(("m1", "b1"), (poll.MenuSha256, poll.BillSha256));
        var pending = Assert.Single(poll.Requests!);
        Assert.Equal((id, "order", 2), (pending.Id, pending.Type, pending.Items![0].Qty));

        Assert.True(h.FromPos("request-result", new() { RequestId = id, Result = "approved" }).Ok);
        // A second result for a resolved request still answers Ok.
        Assert.True(h.FromPos("request-result", new() { RequestId = id, Result = "approved" }).Ok); // already resolved
        Assert.Empty(h.FromPos("poll").Requests!);
        Assert.Equal("missing request_id or result", h.FromPos("request-result", new() { RequestId = id }).Error);
    }

    [Fact]
    public void SubmitOrderRefusesWhatTheMenuCannotServe()
    {
        using var h = new ServiceHarness();
        h.FromPos("set-menu", new() { MenuJson = Menu, Sha256 = "m1" });
        // While locked, orders are refused before the menu is consulted.
        Assert.Equal("locked", h.Local("submit-order", Order("7", 1)).Error);
        h.FromPos("unlock");

        Assert.Equal("unknown item", h.Local("submit-order", Order("8", 1)).Error);
        Assert.Equal("bad quantity", h.Local("submit-order", Order("7", 0)).Error);
        Assert.Equal("submit commands accept localhost only", h.FromPos("submit-order", Order("7", 1)).Error);
        // allow_orders false in the bill disables ordering.
        h.FromPos("set-bill", new() { BillJson = """{"open":true,"allow_orders":false}""", Sha256 = "b" });
        Assert.Equal("orders disabled", h.Local("submit-order", Order("7", 1)).Error);
        // No refused order reached the queue.
        Assert.Empty(h.FromPos("poll").Requests!);
    }

    [Fact]
    public void SubmitTimeNeedsALimitedSessionAndQueuesUpToTheLimit()
    {
        using var h = new ServiceHarness();
        h.FromPos("unlock");
        Assert.Equal("no limited session", h.Local("submit-time", new() { Minutes = 30 }).Error);
        h.FromPos("set-timer", new() { RemainingMs = 600_000, Limited = true });
        Assert.Equal("bad minutes", h.Local("submit-time", new() { Minutes = 0 }).Error);

        var id = h.Local("submit-time", new() { Minutes = 30 }).RequestIdEcho;

        Assert.Equal((id, "time", (int?)30), h.FromPos("poll").Requests!.Select(r => (r.Id, r.Type, r.Minutes)).Single());
        // Submits until refused, so the test does not fix the pending limit.
        while (h.Local("submit-time", new() { Minutes = 30 }).Ok) { }
        Assert.Equal("too many pending requests", h.Local("submit-time", new() { Minutes = 30 }).Error);
    }

    [Fact]
    public void SubmitLoginNeedsAHeardCashierAndShowsThePasswordToThePairedPosOnly()
    {
        using var h = new ServiceHarness();
        var login = new PcRequestPayload { Phone = " 0100 ", Password = "pw" };
        // Refused until the POS has been heard from.
        Assert.Equal("cashier_offline", h.Local("submit-login", login).Error);

        h.FromPos("set-image", new() { ImageBase64 = "" }); // heard, and now the paired POS
        Assert.Equal("missing phone or password", h.Local("submit-login", new() { Phone = "0100" }).Error);
        h.Local("submit-login", login);
        var id = h.Local("submit-login", login).RequestIdEcho; // a retry replaces the first

        var local = Assert.Single(h.Local("poll").Requests!);
        // The phone is trimmed, and the password is withheld from this PC's own poll.
        Assert.Equal((id, "login", "0100", null), (local.Id, local.Type, local.Phone, local.Password));
        // Any LAN address other than the paired POS also gets the request without its password.
        var lanOther = h.Router.Dispatch(new PcRequest { Cmd = "poll" }, false, IPAddress.Parse("192.168.1.77"));
        Assert.Null(Assert.Single(lanOther.Requests!).Password);
        Assert.Equal("pw", Assert.Single(h.FromPos("poll").Requests!).Password);
        Assert.Equal("submit commands accept localhost only", h.FromPos("submit-login", login).Error);
    }

    [Fact]
    public void SubmitLogoutLocksEndsTheCountdownAndTellsTheCashier()
    {
        using var h = new ServiceHarness();
        // Logout is refused while locked.
        Assert.Equal("locked", h.Local("submit-logout").Error);
        h.FromPos("unlock");
        h.FromPos("set-timer", new() { RemainingMs = 600_000, Limited = true });

        var r = h.Local("submit-logout");

        Assert.Equal((true, "locked"), (r.Ok, r.Status));
        Assert.False(h.Get<SessionTimer>().IsArmed);
        Assert.Equal((r.RequestIdEcho, "logout"), h.FromPos("poll").Requests!.Select(q => (q.Id, q.Type)).Single());
    }

    [Fact]
    public void SetCustomerIsTheCashiersOnly()
    {
        using var h = new ServiceHarness();
        var customer = new CustomerSessionDto { Active = true, Name = "Mona" };

        Assert.True(h.FromPos("set-customer", new() { Customer = customer }).Ok);
        Assert.Equal("set-customer is accepted from the POS only", h.Local("set-customer", new() { Customer = customer }).Error);
        Assert.Equal("missing customer", h.FromPos("set-customer", new()).Error);
    }

    [Fact]
    public void EventsAreReadAfterACursorAcknowledgedAndResentWholeToAStaleJournal()
    {
        using var h = new ServiceHarness();
        var journal = h.Get<EventJournal>();
        Assert.Null(h.FromPos("ping").EventSeq);
        journal.Publish("a");
        journal.Publish("b", new() { ["k"] = "v" });
        var id = journal.JournalId;

        var r = h.FromPos("get-events", new() { JournalId = id, AfterSeq = 1 });
        Assert.Equal((id, (long?)2), (r.JournalId, r.EventSeq));
        Assert.Equal("v", Assert.Single(r.Events!).Detail!["k"]);
        // An unknown journal id gets the whole journal, both events, whatever AfterSeq says.
        Assert.Equal(2, h.FromPos("get-events", new() { JournalId = "old", AfterSeq = 1 }).Events!.Count);

        // An ack for a stale journal is refused and drops nothing.
        Assert.Equal("journal_changed", h.FromPos("ack-events", new() { JournalId = "old", UpToSeq = 2 }).Error);
        Assert.Equal(2, journal.After(0).Count);
        // Acknowledging up to 1 drops event 1 and keeps event 2.
        Assert.True(h.FromPos("ack-events", new() { JournalId = id, UpToSeq = 1 }).Ok);

        var reloaded = new EventJournal(NullLogger<EventJournal>.Instance);
        // The reloaded journal keeps its id and last sequence, and holds only the unacknowledged
        // event.
        Assert.Equal((id, (long?)2, 2L), (reloaded.JournalId, reloaded.LastSeq, reloaded.After(0).Single().Seq));
        File.Delete(Path.Combine(DeviceIdentity.ConfigDirectory, "events.json"));
        Assert.NotEqual(id, new EventJournal(NullLogger<EventJournal>.Instance).JournalId); // a new file, a new journal
    }

    [Fact]
    public void ACommandForAnotherDeviceChangesNothing()
    {
        using var h = new ServiceHarness();

        // IntendedDeviceId names another device, so the command is refused before it acts.
        var r = h.Router.Dispatch(new PcRequest { Cmd = "unlock", IntendedDeviceId = "someone-else" }, false, ServiceHarness.Pos);

        Assert.Equal((false, "wrong_device"), (r.Ok, r.Error));
        Assert.True(h.Get<LockState>().IsLocked);
        Assert.False(h.Get<LockState>().IsClaimed);
        // The refusal carries this PC's DeviceId; a command addressed to it is accepted.
        Assert.True(h.Router.Dispatch(new PcRequest { Cmd = "unlock", IntendedDeviceId = r.DeviceId }, false, ServiceHarness.Pos).Ok);
    }
}
