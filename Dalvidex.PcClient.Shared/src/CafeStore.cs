using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvidex.PcClient.Shared;

/// <summary>
/// The cafe's menu and this PC's open bill, as the POS last sent them with their hashes. The
/// service writes; the tray reads the same files, so every read goes to disk.
/// </summary>
public static class CafeStore
{
    private static readonly string MenuPath = Path.Combine(DeviceIdentity.ConfigDirectory, "cafe-menu.json");
    private static readonly string BillPath = Path.Combine(DeviceIdentity.ConfigDirectory, "cafe-bill.json");

    public static string? MenuSha256 => Read(MenuPath)?.Sha256;
    public static string? BillSha256 => Read(BillPath)?.Sha256;

    public static void SetMenu(string json, string sha256) => Write(MenuPath, json, sha256);
    public static void SetBill(string json, string sha256) => Write(BillPath, json, sha256);

    /// <summary>Null when no menu is stored or the stored one can't be read.</summary>
    public static CafeMenu? TryGetMenu() => Parse<CafeMenu>(MenuPath);

    /// <summary>Null when no bill is stored or the stored one can't be read.</summary>
    public static CafeBill? TryGetBill() => Parse<CafeBill>(BillPath);

    private static void Write(string path, string json, string sha256) =>
        DeviceIdentity.WriteConfigFile(path, JsonSerializer.Serialize(new Stored { Sha256 = sha256, Json = json }));

    private static T? Parse<T>(string path) where T : class
    {
        try
        {
            return Read(path)?.Json is { } json ? JsonSerializer.Deserialize<T>(json) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Stored? Read(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The POS's JSON kept as sent, beside the hash the POS compares on its next poll.</summary>
    private sealed class Stored
    {
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("json")] public string? Json { get; set; }
    }
}

/// <summary>The POS's menu_json: what a customer can order, and the cafe's currency names.</summary>
public sealed class CafeMenu
{
    [JsonPropertyName("items")] public List<CafeMenuItem> Items { get; set; } = [];
    [JsonPropertyName("currency_en")] public string CurrencyEn { get; set; } = "";
    [JsonPropertyName("currency_ar")] public string CurrencyAr { get; set; } = "";
}

public sealed class CafeMenuItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("variation_id")] public string? VariationId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("category")] public string Category { get; set; } = "";
    [JsonPropertyName("price")] public double Price { get; set; }
}

/// <summary>
/// The POS's bill_json: this PC's open bill and what the customer may ask for. Orders and time
/// requests stay allowed unless the bill says otherwise.
/// </summary>
public sealed class CafeBill
{
    [JsonPropertyName("open")] public bool Open { get; set; }
    [JsonPropertyName("allow_orders")] public bool AllowOrders { get; set; } = true;
    [JsonPropertyName("allow_time")] public bool AllowTime { get; set; } = true;
    [JsonPropertyName("limited")] public bool Limited { get; set; }
    [JsonPropertyName("time_cost")] public double TimeCost { get; set; }
    [JsonPropertyName("lines")] public List<CafeBillLine> Lines { get; set; } = [];
    [JsonPropertyName("discount")] public double Discount { get; set; }
    [JsonPropertyName("total")] public double Total { get; set; }
    [JsonPropertyName("currency_en")] public string CurrencyEn { get; set; } = "";
    [JsonPropertyName("currency_ar")] public string CurrencyAr { get; set; } = "";
}

public sealed class CafeBillLine
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("name_ar")] public string? NameAr { get; set; }
    [JsonPropertyName("qty")] public double Qty { get; set; }
    [JsonPropertyName("total")] public double Total { get; set; }
}
