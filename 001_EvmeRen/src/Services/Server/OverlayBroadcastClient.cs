/*
 * Posts a message, game name, base64 image, kind and store link for a named channel to the
 * server's broadcast endpoint, using the signed-in user's token. BroadcastAsync serializes the
 * body once and sends it through SendOnceAsync. On a 401 it refreshes the token through
 * ServerAuthBridge and tries exactly once more. SendOnceAsync catches every exception; it flags a
 * 401 separately and otherwise folds the status code and the reply's posted, reason and
 * retryAfterSeconds fields into a BroadcastResult.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace EvmeRen.Services.Server;
public sealed class OverlayBroadcastClient
{
    private readonly ServerAuthBridge _auth;
    public OverlayBroadcastClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }
    /// <summary>
    /// Reason is "signed_out" when there is no token, the refresh fails or yields no token, or the
    /// retry also gets 401; null arguments are sent as empty strings.
    /// </summary>
    public async Task<BroadcastResult> BroadcastAsync(string channel, string message, string gameName, string imageBase64,CancellationToken ct = default, string? kind = null, string? storeUrl = null)
    {
        string? token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return new BroadcastResult(false, "signed_out", 0);
        var body = new { channel = channel ?? string.Empty, message = message ?? string.Empty, gameName = gameName ?? string.Empty, image = imageBase64 ?? string.Empty, kind = kind ?? string.Empty, storeUrl = storeUrl ?? string.Empty };
        string json = JsonSerializer.Serialize(body);
        var first = await SendOnceAsync(json, token, ct);
        if (first.Unauthorized) {
            if (await _auth.RefreshAsync(ct)) {
                string? fresh = _auth.AccessToken;
                if (!string.IsNullOrEmpty(fresh)) {
                    var second = await SendOnceAsync(json, fresh, ct);
                    return second.Unauthorized ? new BroadcastResult(false, "signed_out", 0) : second.Result;
                }
            }
            return new BroadcastResult(false, "signed_out", 0);
        }
        return first.Result;
    }
    private static async Task<SendOutcome> SendOnceAsync(string json, string token, CancellationToken ct)
    {
        try {
            var req = new HttpRequestMessage(HttpMethod.Post, "https://service.example/api/discord/broadcast") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            string body = await resp.Content.ReadAsStringAsync(ct);
            // Checked before the body is parsed, so a 401 is reported as signed_out whatever the
            // body contains.
            if ((int)resp.StatusCode == 401) return new SendOutcome(true, new BroadcastResult(false, "signed_out", 0));
            bool posted = false; string? reason = null; int retry = 0;
            // If parsing fails partway, fields read before the failure are kept; a non-integer
            // retryAfterSeconds makes GetInt32 throw and leaves retry at 0.
            try { using var doc = JsonDocument.Parse(body); var root = doc.RootElement;
                if (root.TryGetProperty("posted", out var p) && (p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False)) posted = p.GetBoolean();
                if (root.TryGetProperty("reason", out var rEl) && rEl.ValueKind == JsonValueKind.String) reason = rEl.GetString();
                if (root.TryGetProperty("retryAfterSeconds", out var rs) && rs.ValueKind == JsonValueKind.Number) retry = rs.GetInt32();
            } catch {}
            // A 429 without a reason becomes "cooldown", so a body with only retryAfterSeconds 30
            // gives (false, "cooldown", 30).
            if ((int)resp.StatusCode == 429 && string.IsNullOrEmpty(reason)) reason = "cooldown";
            // Other non-success statuses without a reason become "error", while a success status
            // keeps a null reason.
            if (!resp.IsSuccessStatusCode && (int)resp.StatusCode != 429 && string.IsNullOrEmpty(reason)) reason = "error";
            return new SendOutcome(false, new BroadcastResult(posted, reason, retry));
        } catch { return new SendOutcome(false, new BroadcastResult(false, "error", 0)); }
    }
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    public sealed record BroadcastResult(bool Posted, string? Reason, int RetryAfterSeconds);
    /// <summary>
    /// Carries the 401 flag apart from the result so BroadcastAsync can decide whether to refresh
    /// and retry.
    /// </summary>
    private readonly record struct SendOutcome(bool Unauthorized, BroadcastResult Result);
}
