using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Security;

/// <summary>
/// Reads and writes a data file sealed to the signed-in account: AES-GCM under the account's
/// vault key for the file's feature (<see cref="VaultKeyService"/>), the feature key bound in as
/// associated data. File layout: "ESF1", nonce (12), tag (16), ciphertext of the value's JSON.
/// With no session, or when a file fails to open (altered, another account's, another
/// feature's), a read comes back locked and never exposes the contents.
/// </summary>
public sealed class ServerSealedFile
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ESF1");
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly VaultKeyService _keys;

    public ServerSealedFile(VaultKeyService keys)
    {
        _keys = keys;
    }

    /// <summary>
    /// Locked when no key is available or the file can't be opened; unlocked with a default
    /// value when the file doesn't exist yet.
    /// </summary>
    public async Task<SealedReadResult<T>> ReadSealedAsync<T>(string path, string featureKey, CancellationToken ct = default)
    {
        var key = _keys?.GetKey(featureKey);
        if (key == null) return SealedReadResult<T>.Locked;
        try
        {
            if (!File.Exists(path)) return new SealedReadResult<T>(SealState.Unlocked, default);
            var blob = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            var plain = Open(blob, key, featureKey);
            if (plain == null) return SealedReadResult<T>.Locked;
            return new SealedReadResult<T>(SealState.Unlocked, JsonSerializer.Deserialize<T>(plain));
        }
        catch (OperationCanceledException) { throw; }
        catch { return SealedReadResult<T>.Locked; }
    }

    /// <summary>False when no key is available, at-rest writes are halted, or the write fails.</summary>
    public async Task<bool> WriteSealedAsync<T>(string path, T value, string featureKey)
    {
        var key = _keys?.GetKey(featureKey);
        if (key == null || EncryptionService.AtRestWritesHalted) return false;
        try
        {
            var blob = Seal(JsonSerializer.SerializeToUtf8Bytes(value), key, featureKey);
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // A .tmp file first, so a failed write leaves the old file in place.
            var tmp = path + ".tmp";
            await File.WriteAllBytesAsync(tmp, blob).ConfigureAwait(false);
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    private static byte[] Seal(byte[] plain, byte[] key, string featureKey)
    {
        var blob = new byte[Magic.Length + NonceSize + TagSize + plain.Length];
        Magic.CopyTo(blob, 0);
        var nonce = blob.AsSpan(Magic.Length, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(key, TagSize);
        gcm.Encrypt(nonce, plain, blob.AsSpan(Magic.Length + NonceSize + TagSize),
            blob.AsSpan(Magic.Length + NonceSize, TagSize), Encoding.UTF8.GetBytes(featureKey ?? ""));
        return blob;
    }

    private static byte[]? Open(byte[] blob, byte[] key, string featureKey)
    {
        if (blob.Length < Magic.Length + NonceSize + TagSize || !blob.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            return null;
        var plain = new byte[blob.Length - Magic.Length - NonceSize - TagSize];
        try
        {
            using var gcm = new AesGcm(key, TagSize);
            gcm.Decrypt(blob.AsSpan(Magic.Length, NonceSize), blob.AsSpan(Magic.Length + NonceSize + TagSize),
                blob.AsSpan(Magic.Length + NonceSize, TagSize), plain, Encoding.UTF8.GetBytes(featureKey ?? ""));
            return plain;
        }
        catch (CryptographicException) { return null; }
    }
}

/// <summary>What a sealed read gave: the state and, when unlocked, the value (default when no file exists).</summary>
public sealed record SealedReadResult<T>(SealState State, T? Value)
{
    public static SealedReadResult<T> Locked => new(SealState.Locked, default);

    public bool IsLocked => State == SealState.Locked;
}
