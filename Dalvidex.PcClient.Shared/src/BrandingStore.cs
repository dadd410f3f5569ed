using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvidex.PcClient.Shared;

/// <summary>
/// The cafe's look on the lock screen: the design name, the cafe's name and its logo. The service
/// writes what the POS sends; the tray reads the same files, so every read goes to disk.
/// </summary>
public static class BrandingStore
{
    /// <summary>The design the lock screen shows when the POS names none.</summary>
    public const string DefaultDesign = "default";

    private static readonly string StorePath = Path.Combine(DeviceIdentity.ConfigDirectory, "branding.json");
    private static readonly string LogoPath = Path.Combine(DeviceIdentity.ConfigDirectory, "logo.img");
    private static readonly object Gate = new();

    public static string Design => Read().Design ?? DefaultDesign;
    public static string? CafeName => Read().CafeName;
    public static string? LogoSha256 => Read().LogoSha256;

    /// <summary>The logo's file, or null when the cafe has no logo.</summary>
    public static string? LogoFilePath => Read().LogoSha256 is { Length: > 0 } && File.Exists(LogoPath) ? LogoPath : null;

    /// <summary>Null or blank means the default design.</summary>
    public static void SetDesign(string? design) =>
        Update(b => b.Design = string.IsNullOrWhiteSpace(design) ? DefaultDesign : design.Trim());

    public static void SetCafeName(string cafeName) => Update(b => b.CafeName = cafeName.Trim());

    /// <summary>The hash is the POS's when it sends one, otherwise computed from the bytes.</summary>
    public static void SetLogo(byte[] bytes, string? sha256)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(DeviceIdentity.ConfigDirectory);
            File.WriteAllBytes(LogoPath + ".tmp", bytes);
            File.Move(LogoPath + ".tmp", LogoPath, overwrite: true);
            var hash = string.IsNullOrWhiteSpace(sha256)
                ? Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()
                : sha256.Trim().ToLowerInvariant();
            Update(b => b.LogoSha256 = hash);
        }
    }

    public static void ClearLogo()
    {
        lock (Gate)
        {
            Update(b => b.LogoSha256 = null);
            try { File.Delete(LogoPath); } catch { }
        }
    }

    private static void Update(Action<Branding> change)
    {
        lock (Gate)
        {
            var branding = Read();
            change(branding);
            DeviceIdentity.WriteConfigFile(StorePath, JsonSerializer.Serialize(branding));
        }
    }

    /// <summary>A missing or damaged file reads as no branding.</summary>
    private static Branding Read()
    {
        try
        {
            if (File.Exists(StorePath))
                return JsonSerializer.Deserialize<Branding>(File.ReadAllText(StorePath)) ?? new Branding();
        }
        catch
        {
        }
        return new Branding();
    }

    private sealed class Branding
    {
        [JsonPropertyName("design")] public string? Design { get; set; }
        [JsonPropertyName("cafe_name")] public string? CafeName { get; set; }
        [JsonPropertyName("logo_sha256")] public string? LogoSha256 { get; set; }
    }
}
