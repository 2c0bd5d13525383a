using System.Net.Http;
using System.Text.Json;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Social;

/// <summary>
/// The server's relay for chat media: holds an already-encrypted photo or voice blob under its
/// offer token, so a recipient whose direct connection to the sender fails can still fetch it. The
/// server never sees the key, which travels only in the chat message.
/// </summary>
public sealed class MediaRelayClient
{
    private readonly SocialApiClient _api;

    public MediaRelayClient(ServerAuthBridge auth)
    {
        _api = new SocialApiClient(auth);
    }

    /// <summary>False when signed out, offline or refused.</summary>
    public async Task<bool> UploadAsync(string token, byte[] blob, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(token) || blob is null || blob.Length == 0) return false;
        var r = await _api.PostActionAsync("/api/media/relay",
            new { token, data = Convert.ToBase64String(blob) }, ct).ConfigureAwait(false);
        return r.Ok;
    }

    /// <summary>The blob held under the token, or null.</summary>
    public async Task<byte[]?> DownloadAsync(string token, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(token)) return null;
        using var doc = await _api.SendAsync(HttpMethod.Get, "/api/media/relay/" + Uri.EscapeDataString(token), null, ct)
            .ConfigureAwait(false);
        if (doc is null || !doc.RootElement.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.String) return null;
        try { return Convert.FromBase64String(d.GetString()!); }
        catch { return null; }
    }
}
