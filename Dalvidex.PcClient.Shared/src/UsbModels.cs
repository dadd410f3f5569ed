using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvidex.PcClient.Shared;

/// <summary>What the customer can do with an unapproved portable device.</summary>
public static class StorageModes
{
    public const string Allow = "allow";
    public const string ReadOnly = "read_only";
    public const string Block = "block";

    // Metered: moving data costs the cashier's per-gigabyte rate.
    public const string Charge = "charge";

    /// <summary>
    /// Anything unknown, including null or a different letter case, becomes Allow, so a bad value
    /// never blocks or charges.
    /// </summary>
    public static string Normalize(string? mode)
        => mode is ReadOnly or Block or Charge ? mode! : Allow;
}

/// <summary>Which way the file motion is billed in — needed the moment a device can do both.</summary>
public static class ChargeDirections
{
    public const string Out = "out";
    public const string In = "in";
    public const string Both = "both";

    /// <summary>
    /// Unknown or null directions bill only data leaving the PC.
    /// </summary>
    public static string Normalize(string? direction)
        => direction is In or Both ? direction! : Out;

    /// <summary>The file motion a session is billed for, by direction.</summary>
    public static long BillableBytes(string direction, long bytesIn, long bytesOut) => direction switch
    {
        In => bytesIn,
        Both => bytesIn + bytesOut,
        _ => bytesOut,
    };
}

/// <summary>How a connected phone is treated.</summary>
public static class PhoneModes
{
    public const string SameAsStorage = "same";

    public const string Block = "block";

    public const string ChargingOnly = "charging_only";

    public static string Normalize(string? mode)
        => mode is Block or ChargingOnly ? mode! : SameAsStorage;
}

public sealed class UsbPolicyDto
{
    /// <summary>
    /// These defaults apply when a field is absent from the JSON; Normalized also catches fields
    /// that are present but carry bad values.
    /// </summary>
    [JsonPropertyName("storage_mode")] public string StorageMode { get; set; } = StorageModes.Allow;
    [JsonPropertyName("phone_mode")] public string PhoneMode { get; set; } = PhoneModes.SameAsStorage;
    [JsonPropertyName("block_tethering")] public bool BlockTethering { get; set; }
    [JsonPropertyName("charge_direction")] public string ChargeDirection { get; set; } = ChargeDirections.Out;
    /// <summary>
    /// Zero means copying is free; Charges is false unless the price is above zero.
    /// </summary>
    [JsonPropertyName("price_per_gb")] public double PricePerGb { get; set; }
    [JsonPropertyName("currency_en")] public string CurrencyEn { get; set; } = "";
    [JsonPropertyName("currency_ar")] public string CurrencyAr { get; set; } = "";

    /// <summary>Clean what came off the wire: a garbled mode defaults to allow, a negative,
    /// zero or infinite price to 0 (free), so one bad field can never charge a customer.</summary>
    public UsbPolicyDto Normalized() => new()
    {
        StorageMode = StorageModes.Normalize(StorageMode),
        PhoneMode = PhoneModes.Normalize(PhoneMode),
        BlockTethering = BlockTethering,
        ChargeDirection = ChargeDirections.Normalize(ChargeDirection),
        PricePerGb = double.IsFinite(PricePerGb) && PricePerGb > 0 ? PricePerGb : 0,
        CurrencyEn = CurrencyEn ?? "",
        CurrencyAr = CurrencyAr ?? "",
    };

    /// <summary>True when moving data actually costs money.</summary>
    public bool Charges => StorageMode == StorageModes.Charge && PricePerGb > 0;
}

/// <summary>Turns the bytes a session moved into a charge: whole tenths of a gigabyte,
/// rounded DOWN, times the cashier's per-gigabyte rate.</summary>
public static class UsbBilling
{
    /// <summary>The session key reported for the master session.</summary>
    public const string MasterSessionKey = "master";

    /// <summary>Bytes in one gigabyte.</summary>
    public const long BytesPerGb = 1L << 30;

    /// <summary>One billing step: a tenth of a gigabyte.</summary>
    public const long BytesPerStep = 107_374_182;

    /// <summary>Gigabytes billed for this many bytes, in whole steps rounded down, so a
    /// transfer smaller than one step costs nothing.</summary>
    public static double BillableGb(long bytes)
        => Math.Floor(Math.Max(0L, bytes) / (double)BytesPerStep) / 10;

    /// <summary>The charge for this many bytes at this per-gigabyte rate, rounded to two decimals.</summary>
    public static double Cost(long bytes, double pricePerGb)
        => Math.Round(BillableGb(bytes) * pricePerGb, 2);
}

/// <summary>Live state of the portable devices and the bytes moved in the current session.</summary>
public sealed class UsbStatusDto
{
    [JsonPropertyName("devices")] public List<UsbDeviceDto> Devices { get; set; } = [];

    /// <summary>
    /// Both counters cover the current session only; ChargeDirections.BillableBytes chooses which
    /// of them is billed.
    /// </summary>
    [JsonPropertyName("session_bytes_in")] public long SessionBytesIn { get; set; }

    [JsonPropertyName("session_bytes_out")] public long SessionBytesOut { get; set; }

    // Current transfer rate.
    [JsonPropertyName("rate_bps")] public long RateBps { get; set; }

    [JsonPropertyName("transferring")] public bool Transferring { get; set; }

    /// <summary>
    /// Compared against UsbBilling.MasterSessionKey to recognise the master session.
    /// </summary>
    [JsonPropertyName("session_key")] public string SessionKey { get; set; } = "";
}

/// <summary>A storage volume reported by a phone: its name, free and total bytes, and path.</summary>
public sealed class PhoneStorageReport
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("free_bytes")] public long FreeBytes { get; set; }
    [JsonPropertyName("capacity_bytes")] public long CapacityBytes { get; set; }
    [JsonPropertyName("shell_path")] public string ShellPath { get; set; } = "";
}

/// <summary>One portable device present on this PC and what the policy did with it.</summary>
public sealed class UsbDeviceDto
{
    /// <summary>"storage", "phone", "phone_charging" or "tethering".</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("vendor")] public string Vendor { get; set; } = "";
    [JsonPropertyName("drive_letter")] public string? DriveLetter { get; set; }
    /// <summary>"allowed", "read_only", "charged" or "blocked".</summary>
    [JsonPropertyName("action")] public string Action { get; set; } = "";
}
