/*
 * Reads the system-message inbox and marks messages read over the server's /api/messages/system
 * endpoints. GetAsync returns the messages plus the server's unread count, and MarkReadAsync marks
 * one message or all of them and returns the new unread count. Both go through SendAsync, which
 * attaches the bearer token, retries once after a successful token refresh on a 401, and hands
 * back a parsed JsonDocument or null. Callers own and dispose that document. The small field
 * readers fall back to defaults, so a missing field doesn't drop the whole message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Messaging;

namespace EvmeRen.Services.Server;

/// <summary>
/// Fetches and marks-read the personal-message inbox (GET/POST /api/messages/system).
/// Sends the per-account JWT (auto-refreshed on a 401). Silent on every error — it returns null and never throws.
/// </summary>
public sealed class SystemMessageClient : ISystemMessageClient
{
    /// <summary>
    /// A shared static client with a 15-second timeout; a timeout ends up in the cancellation catch
    /// and returns null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly ServerAuthBridge _auth;

    public SystemMessageClient(ServerAuthBridge auth) { _auth = auth; }

    /// <summary>
    /// Sends an authenticated request and returns the parsed JSON response, or null on
    /// any error (Unauthenticated, server unreachable, etc.). Retries once after a token refresh on 401.
    /// </summary>
    private async Task<JsonDocument?> SendAsync(HttpMethod method, string path, object? jsonBody, CancellationToken ct)
    {
        // A second attempt happens only through the continue after a successful refresh on a 401.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The token is re-read on each attempt so the retry uses the refreshed token.
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return null;
            try
            {
                // Path is appended directly, so callers pass a leading slash and any query string.
                using var req = new HttpRequestMessage(method, "https://server.example" + path);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (jsonBody != null)
                    req.Content = new StringContent(JsonSerializer.Serialize(jsonBody), Encoding.UTF8, "application/json");
                using var resp = await Http.SendAsync(req, ct);
                // On the second attempt a 401 is not special-cased; its body is parsed like any
                // other and the caller's "ok" check rejects it.
                if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    // If the refresh fails, null is returned without a second request.
                    if (await _auth.RefreshAsync(ct)) continue;
                    return null;
                }
                // Other error statuses are not checked here; their body is parsed and callers rely
                // on the "ok" flag, while an empty body gives null.
                var body = await resp.Content.ReadAsStringAsync(ct);
                if (string.IsNullOrWhiteSpace(body)) return null;
                // Invalid JSON throws inside the try and becomes null; the returned document must
                // be disposed by the caller.
                return JsonDocument.Parse(body);
            }
            catch (OperationCanceledException) { return null; }
            catch { return null; }
        }
        return null;
    }

    private static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
    private static long Long(JsonElement e, string name) => e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt64() : 0;
    private static int Int(JsonElement e, string name) => e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt32() : 0;
    /// <summary>
    /// Only the JSON literal true yields true; false, a string or a missing property all give
    /// false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.True ? true : false;
    private static DateTime Date(JsonElement e, string name)
    {
        var s = Str(e, name);
        // A timestamp without an offset is taken as UTC and one with an offset is converted to
        // UTC; a missing or unparseable value falls back to the current UTC time.
        return DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : DateTime.UtcNow;
    }

    public async Task<(IReadOnlyList<SystemMessage> messages, int unread)?> GetAsync(CancellationToken ct = default)
    {
        // With no localization instance or a blank language, the request is sent without a lang
        // parameter.
        var lang = EvmeRen.Helpers.Localization.LocalizationManager.Instance?.CurrentLanguage;
        var path = string.IsNullOrWhiteSpace(lang) ? "/api/messages/system" : "/api/messages/system" + "?lang=" + System.Uri.EscapeDataString(lang);
        using var doc = await SendAsync(HttpMethod.Get, path, null, ct);
        if (doc == null) return null;
        var root = doc.RootElement;
        // Anything but a literal "ok": true, including a JSON error body from a failed status,
        // gives null.
        if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
        // Unread is the server's count, not counted from the returned list.
        var unread = Int(root, "unread");
        var list = new List<SystemMessage>();
        // A missing or non-array "messages" still yields success with an empty list; absent fields
        // default to category "system", sender "EvmeRen" and kind "user".
        if (root.TryGetProperty("messages", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var m in arr.EnumerateArray())
                list.Add(new SystemMessage
                {
                    Id = Long(m, "id"), Category = Str(m, "category") ?? "system", Sender = Str(m, "sender") ?? "EvmeRen",
                    Subject = Str(m, "subject") ?? "", Body = Str(m, "body") ?? "",
                    CreatedUtc = Date(m, "createdUtc"), Read = Bool(m, "read"), ImageUrl = Str(m, "imageUrl"),
                    Kind = Str(m, "kind") ?? "user",
                });
        return (list, unread);
    }

    public async Task<int?> MarkReadAsync(long? id, string kind = "user", CancellationToken ct = default)
    {
        // A null id sends {"all":true} to mark everything; otherwise it sends id and kind, with a
        // blank kind replaced by "user".
        object body = id == null ? new { all = true } : new { id = id.Value, kind = string.IsNullOrWhiteSpace(kind) ? "user" : kind };
        using var doc = await SendAsync(HttpMethod.Post, "/api/messages/system/read", body, ct);
        if (doc == null) return null;
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
        // Returns the server's new unread count, or 0 when that field is missing.
        return Int(root, "unread");
    }
}
