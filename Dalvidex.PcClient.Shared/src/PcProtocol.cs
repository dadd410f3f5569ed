using System.Text.Json.Serialization;

namespace Dalvidex.PcClient.Shared;

/// <summary>
/// One command to a PC: the command name, the PC it is meant for (empty = any PC) and its data.
/// </summary>
public sealed class PcRequest
{
    [JsonPropertyName("cmd")] public string Cmd { get; set; } = "";
    [JsonPropertyName("device_id")] public string? IntendedDeviceId { get; set; }
    [JsonPropertyName("payload")] public PcRequestPayload? Payload { get; set; }
}

/// <summary>
/// The wire format between the POS server and the PC agents. The request
/// carries the commands and data the server sends to a PC; the agent
/// answers with a <see cref="PcResponse"/>. This file is the single source
/// of truth for the contract.
/// </summary>
public sealed class PcRequestPayload
{
    /// <summary>
    /// Every field is nullable because each command fills only the ones it needs; the rest stay
    /// null.
    /// </summary>
    [JsonPropertyName("remaining_ms")] public long? RemainingMs { get; set; }
    [JsonPropertyName("limited")] public bool? Limited { get; set; }
    [JsonPropertyName("elapsed_ms")] public long? ElapsedMs { get; set; }
    [JsonPropertyName("language")] public string? Language { get; set; }
    [JsonPropertyName("design")] public string? Design { get; set; }
    [JsonPropertyName("cafe_name")] public string? CafeName { get; set; }
    [JsonPropertyName("logo_base64")] public string? LogoBase64 { get; set; }
    [JsonPropertyName("image_base64")] public string? ImageBase64 { get; set; }
    [JsonPropertyName("mime")] public string? Mime { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
    [JsonPropertyName("policy")] public BandwidthPolicyDto? Policy { get; set; }
    [JsonPropertyName("since")] public string? Since { get; set; }
    [JsonPropertyName("menu_json")] public string? MenuJson { get; set; }
    [JsonPropertyName("bill_json")] public string? BillJson { get; set; }
    /// <summary>
    /// Set by the server and echoed back by the agent in PcResponse.RequestIdEcho under the same
    /// "request_id" key.
    /// </summary>
    [JsonPropertyName("request_id")] public string? RequestId { get; set; }
    [JsonPropertyName("result")] public string? Result { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("phone")] public string? Phone { get; set; }
    [JsonPropertyName("customer")] public CustomerSessionDto? Customer { get; set; }
    [JsonPropertyName("minutes")] public int? Minutes { get; set; }
    [JsonPropertyName("order_items")] public List<CafeOrderItemDto>? OrderItems { get; set; }
    /// <summary>
    /// Also echoed in PcResponse.SleepAfterMinutes under the same key.
    /// </summary>
    [JsonPropertyName("sleep_after_minutes")] public int? SleepAfterMinutes { get; set; }
    /// <summary>Opaque POS match key, echoed back on cafe_charge results.</summary>
    [JsonPropertyName("session_key")] public string? SessionKey { get; set; }
    [JsonPropertyName("usb_policy")] public UsbPolicyDto? UsbPolicy { get; set; }

    /// <summary>
    /// Server→pc: ship the journal strictly after this seq. null = tail.
    /// </summary>
    [JsonPropertyName("after_seq")] public long? AfterSeq { get; set; }

    /// <summary>
    /// Server→pc: journal seq the server has stored through.
    /// </summary>
    [JsonPropertyName("up_to_seq")] public long? UpToSeq { get; set; }
    /// <summary>
    /// Sent alongside after_seq and up_to_seq and matched against PcResponse.JournalId.
    /// </summary>
    [JsonPropertyName("journal_id")] public string? JournalId { get; set; }
    /// <summary>Number of local calendar days to return for staff usage history.</summary>
    [JsonPropertyName("days")] public int? Days { get; set; }
    // ── USB ──
    [JsonPropertyName("usb_blocked")] public bool? UsbBlocked { get; set; }

    // ── Remote screen ──
    /// <summary>
    /// Server→pc: widest screen capture the server accepts, in px.
    /// </summary>
    [JsonPropertyName("max_width")] public int? MaxWidth { get; set; }

    // ── Online update (request command = send_update) ──
    /// <summary>
    /// Server→pc push: the version the artifact in this request carries
    /// ("26.7.30.1").
    /// </summary>
    [JsonPropertyName("update_version")] public string? UpdateVersion { get; set; }
    /// <summary>Total artifact size in bytes.</summary>
    [JsonPropertyName("update_size")] public long? UpdateSize { get; set; }
    /// <summary>Byte offset of this chunk within the artifact.</summary>
    [JsonPropertyName("update_offset")] public long? UpdateOffset { get; set; }
    /// <summary>Base64 chunk of the raw installer exe itself.</summary>
    [JsonPropertyName("update_chunk_base64")] public string? UpdateChunkBase64 { get; set; }
}

/// <summary>
/// The customer's live balance. The two `currency_*` fields are the cafe's
/// own currency-name overrides (blank = use the locale default).
/// </summary>
public sealed class CustomerSessionDto
{
    /// <summary>
    /// The string members default to "", so a missing key deserializes to an empty string rather
    /// than null. Any property added here must also be copied in WithoutWelcome; otherwise the copy
    /// silently drops it.
    /// </summary>
    [JsonPropertyName("active")] public bool Active { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("balance")] public double Balance { get; set; }
    [JsonPropertyName("remaining_amount")] public double RemainingAmount { get; set; }
    [JsonPropertyName("remaining_minutes")] public int RemainingMinutes { get; set; }
    [JsonPropertyName("session_spent")] public double SessionSpent { get; set; }
    [JsonPropertyName("phone")] public string Phone { get; set; } = "";
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("visits")] public int Visits { get; set; }
    [JsonPropertyName("total_spent")] public double TotalSpent { get; set; }
    [JsonPropertyName("currency_en")] public string CurrencyEn { get; set; } = "";
    [JsonPropertyName("currency_ar")] public string CurrencyAr { get; set; } = "";
    /// <summary>
    /// Unlike the other strings, the membership fields stay nullable, so an absent membership reads
    /// as null rather than "".
    /// </summary>
    [JsonPropertyName("membership_name")] public string? MembershipName { get; set; }
    [JsonPropertyName("membership_ends")] public string? MembershipEnds { get; set; }
    [JsonPropertyName("free_hours_used")] public double FreeHoursUsed { get; set; }
    /// <summary>
    /// Free hours are doubles, so fractional hours such as 1.5 used of 3 are kept.
    /// </summary>
    [JsonPropertyName("free_hours_total")] public double FreeHoursTotal { get; set; }
    /// <summary>
    /// True on the one response right after sign-in — the agent greets
    /// once and then shows the normal balance view.
    /// </summary>
    [JsonPropertyName("welcome")] public bool Welcome { get; set; }

    /// <summary>
    /// Copy without the one-shot greeting flag.
    /// </summary>
    public CustomerSessionDto WithoutWelcome() => new()
    {
        Active = Active, Name = Name, Balance = Balance,
        RemainingAmount = RemainingAmount, RemainingMinutes = RemainingMinutes,
        SessionSpent = SessionSpent, Phone = Phone, Email = Email,
        Visits = Visits, TotalSpent = TotalSpent,
        MembershipName = MembershipName, MembershipEnds = MembershipEnds,
        FreeHoursUsed = FreeHoursUsed, FreeHoursTotal = FreeHoursTotal,
        CurrencyEn = CurrencyEn, CurrencyAr = CurrencyAr,
    };
}

/// <summary>
/// Per-PC bandwidth policy, mirrored from the POS. `monitor_web` asks the
/// agent to collect web-visit summaries.
/// </summary>
public sealed class BandwidthPolicyDto
{
    /// <summary>
    /// Deserializing an object with no keys gives Enabled false, QuotaAction "none" and MonitorWeb
    /// true. Omitting monitor_web therefore leaves monitoring on.
    /// </summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("down_kbps")] public int? DownKbps { get; set; }
    [JsonPropertyName("up_kbps")] public int? UpKbps { get; set; }
    [JsonPropertyName("daily_quota_mb")] public long? DailyQuotaMb { get; set; }
    /// <summary>
    /// Defaults to "none" rather than null, so readers never see a null action.
    /// </summary>
    [JsonPropertyName("quota_action")] public string QuotaAction { get; set; } = "none";
    [JsonPropertyName("monitor_web")] public bool MonitorWeb { get; set; } = true;
}

/// <summary>
/// pc→server: a sampled usage counter. `day` is the PC-local date ("2026-05-22")
/// that the rest covers.
/// </summary>
public sealed class UsageDto
{
    /// <summary>
    /// Defaults to "", so a counter without a day has an empty date, not null.
    /// </summary>
    [JsonPropertyName("day")] public string Day { get; set; } = "";
    [JsonPropertyName("bytes_down")] public long BytesDown { get; set; }
    [JsonPropertyName("bytes_up")] public long BytesUp { get; set; }
    // The active session, since its last sign-in.
    [JsonPropertyName("session_bytes_down")] public long SessionBytesDown { get; set; }
    /// <summary>
    /// Pairs with session_bytes_down. The day totals and the session totals are separate counters.
    /// </summary>
    [JsonPropertyName("session_bytes_up")] public long SessionBytesUp { get; set; }
    [JsonPropertyName("last_sample_at")] public string? LastSampleAt { get; set; }
    [JsonPropertyName("quota_exceeded")] public bool QuotaExceeded { get; set; }
}

/// <summary>
/// pc→server: a web visit summary per domain.
/// </summary>
public sealed class WebVisitDto
{
    [JsonPropertyName("domain")] public string Domain { get; set; } = "";
    [JsonPropertyName("hits")] public long Hits { get; set; }
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    [JsonPropertyName("first_seen_at")] public string FirstSeenAt { get; set; } = "";
    [JsonPropertyName("last_seen_at")] public string LastSeenAt { get; set; } = "";
}

/// <summary>
/// Only Ok is non-nullable. Every other member is null unless the command that produced this
/// response fills it.
/// </summary>
public sealed class PcResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("hostname")] public string? Hostname { get; set; }
    [JsonPropertyName("admin_password_set")] public bool? AdminPasswordSet { get; set; }
    /// <summary>
    /// True while a staff admin override is active for this PC.
    /// </summary>
    [JsonPropertyName("admin_override")] public bool? AdminOverride { get; set; }
    /// <summary>
    /// Whether staff has blocked USB on this PC.
    /// </summary>
    [JsonPropertyName("usb_blocked_by_staff")] public bool? UsbBlockedByStaff { get; set; }
    /// <summary>
    /// MAC addresses of this PC's network adapters.
    /// </summary>
    [JsonPropertyName("mac_addresses")] public List<string>? MacAddresses { get; set; }
    [JsonPropertyName("language")] public string? Language { get; set; }
    [JsonPropertyName("design")] public string? Design { get; set; }
    /// <summary>
    /// Uses the same "cafe_name" key as the request. The Echo suffix exists only on the C# side.
    /// </summary>
    [JsonPropertyName("cafe_name")] public string? CafeNameEcho { get; set; }
    [JsonPropertyName("logo_sha256")] public string? LogoSha256 { get; set; }
    [JsonPropertyName("image_sha256")] public string? ImageSha256 { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    /// <summary>The agent's own version ("26.7.30.1").</summary>
    [JsonPropertyName("version")] public string? Version { get; set; }

    // ── Bandwidth monitor ──
    [JsonPropertyName("usage")] public UsageDto? Usage { get; set; }
    [JsonPropertyName("policy")] public BandwidthPolicyDto? Policy { get; set; }
    /// <summary>
    /// Web-visit summaries captured on this PC.
    /// </summary>
    [JsonPropertyName("visits")] public List<WebVisitDto>? Visits { get; set; }

    // ── Pending requests ──
    [JsonPropertyName("requests")] public List<PendingRequestDto>? Requests { get; set; }

    // ── Display resync ──
    [JsonPropertyName("menu_sha256")] public string? MenuSha256 { get; set; }
    [JsonPropertyName("bill_sha256")] public string? BillSha256 { get; set; }
    /// <summary>
    /// Carries the same "request_id" key as PcRequestPayload.RequestId.
    /// </summary>
    [JsonPropertyName("request_id")] public string? RequestIdEcho { get; set; }
    [JsonPropertyName("sleep_after_minutes")] public int? SleepAfterMinutes { get; set; }

    /// <summary>Agent wall clock, Unix ms.</summary>
    [JsonPropertyName("now_unix_ms")] public long? NowUnixMs { get; set; }
    // ── Recorder / live log ──
    /// <summary>This PC's journal lineage.</summary>
    [JsonPropertyName("journal_id")] public string? JournalId { get; set; }
    /// <summary>Seq of the newest journal event (null when none published).</summary>
    [JsonPropertyName("event_seq")] public long? EventSeq { get; set; }
    /// <summary>Journal events with seq greater than the request's
    /// after_seq, oldest first.</summary>
    [JsonPropertyName("events")] public List<PcEventDto>? Events { get; set; }

    // ── USB ──
    [JsonPropertyName("usb")] public UsbStatusDto? Usb { get; set; }
    /// <summary>
    /// Shares the "usb_policy" key and type with the request field of the same name.
    /// </summary>
    [JsonPropertyName("usb_policy")] public UsbPolicyDto? UsbPolicy { get; set; }
    /// <summary>Log files reported by the agent.</summary>
    [JsonPropertyName("logs")] public List<LogFileDto>? Logs { get; set; }

    // ── Remote screen ──
    /// <summary>The agent's live desktop (null = not supported / capture off).</summary>
    [JsonPropertyName("screen")] public ScreenDto? Screen { get; set; }

    // ── Online update ──
    /// <summary>
    /// Running total of bytes the agent has written to its staging file for
    /// the update being pushed.
    /// </summary>
    [JsonPropertyName("update_received_bytes")] public long? UpdateReceivedBytes { get; set; }
}


/// <summary>One item of a customer's order: the menu item, its variation and how many.</summary>
public sealed class CafeOrderItemDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("variation_id")] public string? VariationId { get; set; }
    [JsonPropertyName("qty")] public int Qty { get; set; }
}

/// <summary>
/// A customer request waiting for the cashier: an order, more time, a login or a logout. Only the
/// fields of its type are filled; the login password goes to the paired POS alone.
/// </summary>
public sealed class PendingRequestDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
    [JsonPropertyName("items")] public List<CafeOrderItemDto>? Items { get; set; }
    [JsonPropertyName("minutes")] public int? Minutes { get; set; }
    [JsonPropertyName("phone")] public string? Phone { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
}

/// <summary>One journal event: its sequence number, when it happened, its kind and its detail.</summary>
public sealed class PcEventDto
{
    [JsonPropertyName("seq")] public long Seq { get; set; }
    [JsonPropertyName("at")] public string At { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("detail")] public Dictionary<string, string>? Detail { get; set; }
}

/// <summary>One log file handed to the cashier: its name, last write time, size and text.</summary>
public sealed class LogFileDto
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("modified_at")] public string ModifiedAt { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("content")] public string Content { get; set; } = "";
}

/// <summary>One capture of the PC's desktop, as an encoded image.</summary>
public sealed class ScreenDto
{
    [JsonPropertyName("mime")] public string Mime { get; set; } = "";
    [JsonPropertyName("width")] public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
    [JsonPropertyName("image_base64")] public string ImageBase64 { get; set; } = "";
}
