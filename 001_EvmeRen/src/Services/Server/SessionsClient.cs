using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Server;

/// <summary>
/// HTTP wrapper around the multi-device session-management endpoints:
///
///   GET  /api/me/sessions                    — list this user's sessions
///   POST /api/me/sessions/{id}/revoke        — revoke a specific session
///   POST /api/me/sessions/revoke-all         — revoke every session except current
///
/// All three send the signed-in user's Bearer token.
/// </summary>
public sealed class SessionsClient
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    private readonly ServerAuthBridge _auth;
    public SessionsClient(ServerAuthBridge auth) => _auth = auth;

    public sealed record Session(
        long Id,
        DateTime IssuedUtc,
        DateTime ExpiresUtc,
        string IssuedToIp,
        string? UserAgent);

    /// <summary>
    /// Fetch every session for the signed-in user. Returns empty list
    /// on network failure (caller should show "couldn't load" rather than
    /// an empty list, but the empty-list case is also valid when the user
    /// has just signed out).
    /// </summary>
    public async Task<IReadOnlyList<Session>> ListAsync(CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        // An empty token gives the same empty list as a failed request, so callers cannot tell the
        // two apart.
        if (string.IsNullOrEmpty(token)) return Array.Empty<Session>();

        try
        {
            using var resp = await SendWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Get, EndpointUrls.MeSessions),
                ct);
            if (resp is null || !resp.IsSuccessStatusCode)
                return Array.Empty<Session>();

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!root.TryGetProperty("sessions", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<Session>();

            var list = new List<Session>();
            foreach (var s in arr.EnumerateArray())
            {
                // A missing id becomes 0; a non-number id throws, and the catch below then drops
                // the whole list.
                long id = s.TryGetProperty("id", out var idEl) ? idEl.GetInt64() : 0;
                DateTime issued = s.TryGetProperty("issuedUtc", out var iEl) &&
                                  iEl.ValueKind == JsonValueKind.String &&
                                  DateTime.TryParse(iEl.GetString(), out var dtI)
                    ? dtI.ToUniversalTime() : DateTime.MinValue;
                DateTime expires = s.TryGetProperty("expiresUtc", out var eEl) &&
                                   eEl.ValueKind == JsonValueKind.String &&
                                   DateTime.TryParse(eEl.GetString(), out var dtE)
                    ? dtE.ToUniversalTime() : DateTime.MinValue;
                string ip = s.TryGetProperty("issuedToIp", out var ipEl) &&
                             ipEl.ValueKind == JsonValueKind.String
                    ? ipEl.GetString() ?? "" : "";
                string? ua = s.TryGetProperty("userAgent", out var uaEl) &&
                              uaEl.ValueKind == JsonValueKind.String
                    ? uaEl.GetString() : null;
                list.Add(new Session(id, issued, expires, ip, ua));
            }
            return list;
        }
        catch
        {
            return Array.Empty<Session>();
        }
    }

    /// <summary>
    /// Revoke a specific session by id. Returns false on any non-success
    /// path so the UI can show a "couldn't revoke" toast.
    /// </summary>
    public async Task<bool> RevokeAsync(long sessionId, CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return false;

        try
        {
            using var resp = await SendWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Post,
                    $"https://api.example/api/me/sessions/{sessionId}/revoke"),
                ct);
            return resp is not null && resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Nuclear option — revoke every session except the current one.
    /// Returns the number of revoked sessions reported by the server.
    /// </summary>
    public async Task<int> RevokeAllAsync(CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return 0;

        try
        {
            using var resp = await SendWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Post,
                    EndpointUrls.MeSessionsRevokeAll),
                ct);
            if (resp is null || !resp.IsSuccessStatusCode) return 0;

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            // A missing or non-number count gives 0, the same value as a failure, even when the
            // HTTP call succeeded.
            return doc.RootElement.TryGetProperty("count", out var cEl) &&
                   cEl.ValueKind == JsonValueKind.Number
                ? cEl.GetInt32() : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Wraps the request send with the access-token from the auth bridge.
    /// On a first 401 the token is refreshed and the request replayed once;
    /// if the refresh fails null is returned so the caller can render
    /// the right empty/error state.
    /// </summary>
    private async Task<HttpResponseMessage?> SendWithAuthAsync(
        Func<HttpRequestMessage> build,
        CancellationToken ct)
    {
        // Retry once on a 401: RefreshAsync swaps the tokens, then we
        // replay the request.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var tok = _auth.AccessToken;
            if (string.IsNullOrEmpty(tok)) return null;
            var req = build();
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tok);
            var resp = await Http.SendAsync(req, ct);
            // Only the first 401 triggers a refresh; a 401 on the replay is returned to the caller
            // as a normal non-success response.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                // The 401 response is disposed before the retry so its connection goes back to the
                // pool.
                resp.Dispose();
                if (await _auth.RefreshAsync(ct)) continue;
                return null;
            }
            return resp;
        }
        return null;
    }
}
