using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using EvmeRen.Helpers.Social;

namespace EvmeRen.Services.Social;

/// <summary>
/// Photo and voice transfer for direct messages. The sender keeps its own copy, encrypts the bytes
/// under a fresh key, serves them from a small TCP listener on this machine and also leaves them
/// on the server's relay; the offer (addresses, port, token, key, size) goes in the chat message.
/// The recipient tries each address, then the relay, checks and decrypts the bytes and keeps them
/// in the local media store under the token.
/// </summary>
public sealed class P2pImageTransferService : IP2pImageTransferService
{
    /// <summary>How long a sent blob stays served from this machine.</summary>
    public static readonly TimeSpan ServeWindow = TimeSpan.FromHours(6);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(4);
    private const int MaxBlobBytes = 64 * 1024 * 1024;

    private readonly MediaRelayClient? _relay;
    private readonly ConcurrentDictionary<string, (byte[] Blob, DateTime Until)> _served = new(StringComparer.Ordinal);
    private readonly object _listenGate = new();
    private TcpListener? _listener;

    public P2pImageTransferService(MediaRelayClient? relay)
    {
        _relay = relay;
    }

    public async Task<P2pSendResult> BeginSendAsync(byte[] imageBytes, string ext, int width, int height, CancellationToken ct = default)
    {
        ext = P2pImageStore.NormalizeExt(ext);
        var token = NewToken();
        var local = P2pImageStore.Save(token, ext, imageBytes) ?? throw new IOException("The photo could not be stored.");
        var (blob, key, port, ips) = await OfferAsync(token, imageBytes, ct).ConfigureAwait(false);
        return new P2pSendResult
        {
            LocalPath = local,
            Offer = new ImageOffer { Token = token, Ips = ips, Port = port, Key = key, Size = blob.Length, Ext = ext, W = width, H = height },
        };
    }

    public async Task<P2pVoiceSendResult> BeginSendVoiceAsync(byte[] wavBytes, int durationMs, CancellationToken ct = default)
    {
        var token = NewToken();
        var local = P2pVoiceStore.Save(token, "wav", wavBytes) ?? throw new IOException("The voice message could not be stored.");
        var (blob, key, port, ips) = await OfferAsync(token, wavBytes, ct).ConfigureAwait(false);
        return new P2pVoiceSendResult
        {
            LocalPath = local,
            Offer = new VoiceOffer { Token = token, Ips = ips, Port = port, Key = key, Size = blob.Length, DurationMs = durationMs, Ext = "wav" },
        };
    }

    /// <summary>The local copy when there is one; else fetched, checked and stored. Null when it
    /// can't be had.</summary>
    public async Task<string> DownloadAsync(ImageOffer offer, CancellationToken ct = default)
    {
        if (offer is null || string.IsNullOrEmpty(offer.Token)) return null!;
        var local = P2pImageStore.FindLocal(offer.Token);
        if (local != null) return local;
        var plain = await FetchAsync(offer.Token, offer.Ips, offer.Port, offer.Key, offer.Size, ct).ConfigureAwait(false);
        return (plain == null ? null : P2pImageStore.Save(offer.Token, offer.Ext, plain))!;
    }

    public async Task<string> DownloadVoiceAsync(VoiceOffer offer, CancellationToken ct = default)
    {
        if (offer is null || string.IsNullOrEmpty(offer.Token)) return null!;
        var local = P2pVoiceStore.FindLocal(offer.Token);
        if (local != null) return local;
        var plain = await FetchAsync(offer.Token, offer.Ips, offer.Port, offer.Key, offer.Size, ct).ConfigureAwait(false);
        return (plain == null ? null : P2pVoiceStore.Save(offer.Token, offer.Ext, plain))!;
    }

    private async Task<(byte[] Blob, string Key, int Port, string[] Ips)> OfferAsync(string token, byte[] plain, CancellationToken ct)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var blob = Seal(plain, key);
        PruneServed();
        _served[token] = (blob, DateTime.UtcNow + ServeWindow);
        int port = EnsureListening();
        if (_relay != null)
        {
            try { await _relay.UploadAsync(token, blob, ct).ConfigureAwait(false); }
            catch { /* direct transfer may still work */ }
        }
        return (blob, Convert.ToBase64String(key), port, port == 0 ? Array.Empty<string>() : LocalAddresses());
    }

    private async Task<byte[]?> FetchAsync(string token, string[]? ips, int port, string keyB64, long size, CancellationToken ct)
    {
        byte[] key;
        try { key = Convert.FromBase64String(keyB64 ?? ""); }
        catch { return null; }
        if (key.Length != 32) return null;

        foreach (var ip in ips ?? Array.Empty<string>())
        {
            if (port <= 0 || !IPAddress.TryParse(ip, out var address)) continue;
            var blob = await FetchDirectAsync(address, port, token, ct).ConfigureAwait(false);
            var plain = blob is null || (size > 0 && blob.Length != size) ? null : Open(blob, key);
            if (plain != null) return plain;
        }
        if (_relay != null)
        {
            byte[]? blob = null;
            try { blob = await _relay.DownloadAsync(token, ct).ConfigureAwait(false); }
            catch { }
            if (blob != null && (size <= 0 || blob.Length == size)) return Open(blob, key);
        }
        return null;
    }

    /// <summary>Asks one peer for the token: a line with the token, answered by an 8-byte length
    /// and the blob (length 0 when the peer doesn't hold it).</summary>
    private static async Task<byte[]?> FetchDirectAsync(IPAddress address, int port, string token, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient(address.AddressFamily);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ConnectTimeout);
            await client.ConnectAsync(address, port, cts.Token).ConfigureAwait(false);
            using var stream = client.GetStream();
            var ask = System.Text.Encoding.ASCII.GetBytes(token + "\n");
            await stream.WriteAsync(ask, ct).ConfigureAwait(false);
            var head = new byte[8];
            await stream.ReadExactlyAsync(head, ct).ConfigureAwait(false);
            long length = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(head);
            if (length <= 0 || length > MaxBlobBytes) return null;
            var blob = new byte[length];
            await stream.ReadExactlyAsync(blob, ct).ConfigureAwait(false);
            return blob;
        }
        catch { return null; }
    }

    /// <summary>Starts the listener on first use; 0 when this machine can't listen.</summary>
    private int EnsureListening()
    {
        lock (_listenGate)
        {
            if (_listener != null) return ((IPEndPoint)_listener.LocalEndpoint).Port;
            try
            {
                var listener = new TcpListener(IPAddress.Any, 0);
                listener.Start();
                _listener = listener;
                _ = Task.Run(() => AcceptLoop(listener));
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            catch { return 0; }
        }
    }

    private async Task AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                using var stream = client.GetStream();
                var token = await ReadLineAsync(stream, cts.Token).ConfigureAwait(false);
                byte[] blob = token != null && _served.TryGetValue(token, out var entry) && entry.Until > DateTime.UtcNow
                    ? entry.Blob : Array.Empty<byte>();
                var head = new byte[8];
                System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(head, blob.Length);
                await stream.WriteAsync(head, cts.Token).ConfigureAwait(false);
                if (blob.Length > 0) await stream.WriteAsync(blob, cts.Token).ConfigureAwait(false);
            }
            catch { /* peer went away */ }
        }
    }

    /// <summary>Reads a token line of at most 128 ASCII characters.</summary>
    private static async Task<string?> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var buf = new byte[1];
        var sb = new System.Text.StringBuilder();
        while (sb.Length <= 128)
        {
            if (await stream.ReadAsync(buf, ct).ConfigureAwait(false) == 0) return null;
            if (buf[0] == (byte)'\n') return sb.ToString();
            sb.Append((char)buf[0]);
        }
        return null;
    }

    private void PruneServed()
    {
        var now = DateTime.UtcNow;
        foreach (var kv in _served.Where(kv => kv.Value.Until <= now).ToList()) _served.TryRemove(kv.Key, out _);
    }

    /// <summary>AES-GCM: 12-byte nonce, then the ciphertext, then the 16-byte tag.</summary>
    internal static byte[] Seal(byte[] plain, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var blob = new byte[12 + plain.Length + 16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plain, blob.AsSpan(12, plain.Length), blob.AsSpan(12 + plain.Length, 16));
        nonce.CopyTo(blob, 0);
        return blob;
    }

    /// <summary>Null when the blob is short, altered or sealed under another key.</summary>
    internal static byte[]? Open(byte[] blob, byte[] key)
    {
        if (blob.Length < 28) return null;
        try
        {
            var plain = new byte[blob.Length - 28];
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(12, plain.Length), blob.AsSpan(blob.Length - 16), plain);
            return plain;
        }
        catch { return null; }
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>This machine's IPv4 addresses on interfaces that are up, loopback left out.</summary>
    private static string[] LocalAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .Distinct()
                .ToArray();
        }
        catch { return Array.Empty<string>(); }
    }
}
