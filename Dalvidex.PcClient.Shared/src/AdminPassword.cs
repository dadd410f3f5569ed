using System.Security.Cryptography;
using System.Text;

namespace Dalvidex.PcClient.Shared;

/// <summary>
/// The cafe's master password for this PC, set by the POS. Stored only as a salted PBKDF2 hash,
/// so the file never gives the password away.
/// </summary>
public static class AdminPassword
{
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const int Iterations = 100_000;
    private static readonly string StorePath = Path.Combine(DeviceIdentity.ConfigDirectory, "admin-password.txt");

    public static bool IsSet() => Read() is not null;

    /// <summary>False when no password is set, so an unconfigured PC accepts nothing.</summary>
    public static bool Verify(string password)
    {
        if (Read() is not var (salt, hash)) return false;
        var actual = Hash(password, salt);
        return CryptographicOperations.FixedTimeEquals(actual, hash);
    }

    public static void Set(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        DeviceIdentity.WriteConfigFile(StorePath,
            Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Hash(password, salt)));
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, HashBytes);

    /// <summary>The stored salt and hash; null for a missing or damaged file.</summary>
    private static (byte[] Salt, byte[] Hash)? Read()
    {
        try
        {
            if (!File.Exists(StorePath)) return null;
            var parts = File.ReadAllText(StorePath).Trim().Split(':');
            if (parts.Length != 2) return null;
            var salt = Convert.FromBase64String(parts[0]);
            var hash = Convert.FromBase64String(parts[1]);
            return hash.Length == HashBytes ? (salt, hash) : null;
        }
        catch
        {
            return null;
        }
    }
}
