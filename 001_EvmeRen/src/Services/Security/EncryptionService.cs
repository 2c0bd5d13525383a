using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvmeRen.Services.Security;

/// <summary>
/// At-rest encryption of the data folder's files (.sysdat settings, library, logs).
/// <para>
/// Files are text: <c>ESL1:</c> followed by Base64 of nonce (12) | tag (16) | ciphertext,
/// AES-256-GCM under the stable local key. The key is derived from this build's root and a
/// purpose name, not from the machine or the Windows user, so a data folder restored from a
/// backup or copied to another PC still decrypts; stores that must stay on one device check a
/// machine id inside the payload themselves. Anything else - a plaintext file, a file of another
/// program, a truncated or altered file - fails authentication and decrypts to <c>null</c>.
/// </para>
/// </summary>
public static class EncryptionService
{
    private const string StableLocalPrefix = "ESL1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string AtRestPurpose = "AtRest";

    // This build's root secret; every purpose key is derived from it with HKDF.
    private static readonly byte[] StableRoot =
        SHA256.HashData(Encoding.UTF8.GetBytes("EvmeRen/stable-local/at-rest/v1"));

    private static readonly Lazy<byte[]> AtRestKey = new(() => DeriveStablePurposeKey(AtRestPurpose));

    /// <summary>Serializer options shared by callers that hand JSON between app parts.</summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// While true, the at-rest writers (SecureFileService, EncryptedSnapshotWriter) skip every
    /// write, so nothing is persisted during an account wipe or sign-out.
    /// </summary>
    public static bool AtRestWritesHalted { get; set; }

    /// <summary>A 32-byte key for one purpose (e.g. "L6DB2", "ActionQueue"), the same on every run.</summary>
    public static byte[] DeriveStablePurposeKey(string purpose)
    {
        if (string.IsNullOrEmpty(purpose)) throw new ArgumentException("A purpose is required.", nameof(purpose));
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, StableRoot, 32,
            salt: Array.Empty<byte>(), info: Encoding.UTF8.GetBytes("purpose:" + purpose));
    }

    public static byte[] ComputeHmacSha256(byte[] data, string purpose)
        => HMACSHA256.HashData(DeriveStablePurposeKey("HMAC:" + purpose), data ?? Array.Empty<byte>());

    /// <summary>False when the data was altered or signed under another purpose or build.</summary>
    public static bool VerifyHmacSha256(byte[] data, byte[] expected, string purpose)
    {
        if (expected == null) return false;
        byte[] actual = ComputeHmacSha256(data, purpose);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    public static string EncryptString(string plainText) => EncryptStableLocal(plainText);

    /// <summary>The plaintext, or null when the text is not this service's ciphertext or fails authentication.</summary>
    public static string? DecryptString(string? cipherText) => DecryptStableLocal(cipherText);

    public static Task<string> EncryptStringAsync(string plainText) => Task.Run(() => EncryptString(plainText));

    public static Task<string?> DecryptStringAsync(string? cipherText) => Task.Run(() => DecryptString(cipherText));

    public static string EncryptStableLocal(string plainText)
        => StableLocalPrefix + Convert.ToBase64String(Seal(Encoding.UTF8.GetBytes(plainText ?? string.Empty)));

    /// <summary>
    /// The bytes of the file for a UTF-8 plaintext: the same ASCII text as <see cref="EncryptStableLocal"/>,
    /// so readers that load the file as text decrypt it with <see cref="DecryptString"/>.
    /// </summary>
    public static byte[] EncryptStableLocalToDiskBytes(byte[] plainUtf8)
        => Encoding.ASCII.GetBytes(StableLocalPrefix + Convert.ToBase64String(Seal(plainUtf8 ?? Array.Empty<byte>())));

    public static string? DecryptStableLocal(string? cipherText)
    {
        if (!IsStableLocalCiphertext(cipherText)) return null;
        try
        {
            byte[] blob = Convert.FromBase64String(cipherText!.Trim().Substring(StableLocalPrefix.Length));
            if (blob.Length < NonceSize + TagSize) return null;
            var plain = new byte[blob.Length - NonceSize - TagSize];
            using (var gcm = new AesGcm(AtRestKey.Value, TagSize))
            {
                gcm.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize + TagSize),
                    blob.AsSpan(NonceSize, TagSize), plain, Encoding.ASCII.GetBytes(StableLocalPrefix));
            }
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception) { return null; }
    }

    /// <summary>True when the text is in the current stable-local format (not necessarily authentic).</summary>
    public static bool IsStableLocalCiphertext(string? text)
        => text != null && text.TrimStart().StartsWith(StableLocalPrefix, StringComparison.Ordinal);

    /// <summary>True for non-empty content not in the current format; such files are rewritten after a successful read.</summary>
    public static bool IsLegacyCiphertext(string? text)
        => !string.IsNullOrWhiteSpace(text) && !IsStableLocalCiphertext(text);

    private static byte[] Seal(byte[] plain)
    {
        var blob = new byte[NonceSize + TagSize + plain.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
        using (var gcm = new AesGcm(AtRestKey.Value, TagSize))
        {
            gcm.Encrypt(blob.AsSpan(0, NonceSize), plain, blob.AsSpan(NonceSize + TagSize),
                blob.AsSpan(NonceSize, TagSize), Encoding.ASCII.GetBytes(StableLocalPrefix));
        }
        return blob;
    }
}
