/*
 * Posts a share card to the server as JSON holding a caption, a base64 image and a kind,
 * authorised with the cached bearer token. It makes a single attempt on a shared client with a
 * 20-second timeout. The result is true only when the server replies 2xx and reports posted; a
 * missing token or blank image returns false before any request, and every exception also becomes
 * false.
 */
using System;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NetHttp = System.Net.Http;

namespace EvmeRen.Services.Server;

/// <summary>
/// Sends a share-card image to the server, which forwards it to the user's
/// connected Discord account.
/// </summary>
public sealed class DiscordShareClient
{
    private static readonly NetHttp.HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    private readonly ServerAuthBridge _auth;

    public DiscordShareClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>Returns true on a 2xx server response with posted=true.</summary>
    public async Task<bool> ShareAsync(
        string caption,
        string imageBase64,
        string kind,
        CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return false;
        // A blank image returns false without contacting the server.
        if (string.IsNullOrWhiteSpace(imageBase64)) return false;

        try
        {
            // A null caption or kind is sent as an empty string rather than JSON null.
            var payload = new { caption = caption ?? string.Empty, image = imageBase64, kind = kind ?? string.Empty };
            var json = JsonSerializer.Serialize(payload);

            var req = new NetHttp.HttpRequestMessage(NetHttp.HttpMethod.Post, "https://server.example/api/share/discord")
            {
                Content = new NetHttp.StringContent(json, Encoding.UTF8, "application/json")
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return false;

            var body = await resp.Content.ReadAsStringAsync(ct);

            using var doc = JsonDocument.Parse(body);
            // Accepts posted as JSON true or a string such as "true"; a body that is not valid
            // JSON throws and falls to the catch, giving false.
            return doc.RootElement.TryGetProperty("posted", out var p) &&
                   (p.ValueKind == JsonValueKind.True ||
                    (p.ValueKind == JsonValueKind.String && bool.TryParse(p.GetString(), out var b) && b));
        }
        catch
        {
            return false;
        }
    }
}
