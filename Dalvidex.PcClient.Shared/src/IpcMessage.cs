using System.Text.Json.Serialization;

namespace Dalvidex.PcClient.Shared;

/// <summary>What one line on the service ↔ tray pipe is about.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<IpcMessageType>))]
public enum IpcMessageType
{
    State,
    TimerState,
    Identify,
    LanguageChanged,
    BrandingChanged,
    CafeMenuChanged,
    CafeBillChanged,
    CafeRequestResolved,
    CustomerChanged,
    UsbStatus,
    UsbNotice,
    PhoneStorageReport,
    ScreenRequest,
    ScreenReply,
}

/// <summary>
/// One JSON line on the pipe between the service and the tray. Each type fills only its own
/// fields; the rest stay null and are left out of the line.
/// </summary>
public sealed class IpcMessage
{
    [JsonPropertyName("type")] public IpcMessageType Type { get; set; }

    // State
    [JsonPropertyName("locked")] public bool? Locked { get; set; }
    [JsonPropertyName("admin_override")] public bool? AdminOverride { get; set; }
    [JsonPropertyName("image_path")] public string? ImagePath { get; set; }

    // TimerState
    [JsonPropertyName("remaining_ms")] public long? RemainingMs { get; set; }
    [JsonPropertyName("limited")] public bool? Limited { get; set; }
    [JsonPropertyName("timer_set_at_unix_ms")] public long? TimerSetAtUnixMs { get; set; }
    [JsonPropertyName("session_elapsed_ms")] public long? SessionElapsedMs { get; set; }

    // LanguageChanged
    [JsonPropertyName("language")] public string? Language { get; set; }

    // CafeRequestResolved
    [JsonPropertyName("request_type")] public string? RequestType { get; set; }
    [JsonPropertyName("result")] public string? Result { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("minutes")] public int? Minutes { get; set; }

    // CustomerChanged
    [JsonPropertyName("customer")] public CustomerSessionDto? Customer { get; set; }

    // UsbStatus and UsbNotice
    [JsonPropertyName("usb")] public UsbStatusDto? Usb { get; set; }
    [JsonPropertyName("usb_policy")] public UsbPolicyDto? UsbPolicy { get; set; }
    [JsonPropertyName("notice")] public string? Notice { get; set; }
    [JsonPropertyName("device_kind")] public string? DeviceKind { get; set; }
    [JsonPropertyName("device_name")] public string? DeviceName { get; set; }

    // PhoneStorageReport (tray → service)
    [JsonPropertyName("phone_storage")] public List<PhoneStorageReport>? PhoneStorage { get; set; }

    // ScreenRequest (service → tray) and ScreenReply (tray → service), matched by RequestId
    [JsonPropertyName("request_id")] public string? RequestId { get; set; }
    [JsonPropertyName("max_width")] public int? MaxWidth { get; set; }
    [JsonPropertyName("screen")] public ScreenDto? Screen { get; set; }
}

/// <summary>The cashier's answer to one of this PC's requests, as the tray shows it.</summary>
public sealed record IpcCafeResultEvent(string RequestType, string Result, string? Reason, int? Minutes);

/// <summary>A device was plugged in: whether it was blocked or allowed, what it is, and the policy.</summary>
public sealed record IpcUsbNoticeEvent(string Notice, string DeviceKind, string DeviceName, UsbPolicyDto Policy);

/// <summary>The session timer as the POS last set it, for the HUD's countdown.</summary>
public sealed record IpcTimerEvent(long RemainingMs, bool Limited, long SetAtUnixMs, long? SessionElapsedMs);

/// <summary>The USB devices present and the policy they are under, for the HUD's USB meter.</summary>
public sealed record IpcUsbEvent(UsbStatusDto Status, UsbPolicyDto Policy);

/// <summary>The cashier asked for this PC's screen: capture it no wider than MaxWidth and reply with RequestId.</summary>
public sealed record IpcScreenRequest(string RequestId, int MaxWidth);
