/*
 * Changes the signed-in user's password with a bearer-authenticated form POST and maps the JSON
 * reply into a Result. ChangeAsync checks sign-in and a minimum length locally, then hands a
 * request factory to SendWithAuthAsync, which refreshes the token once through the shared
 * ServerAuthBridge on a 401. Errors come back as codes in Result instead of exceptions.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace EvmeRen.Services.Server;

/// <summary>
/// B-5.25 — Client-side helper для `POST /api/me/change-password` (B-5.22
/// endpoint). Day-2 user-driven password rotation. Wraps the bearer-protected
/// form POST с validation and reports how many sessions the server revoked.
/// </summary>
public sealed class ChangePasswordClient
{
    /// <summary>
    /// Shared by every instance; a request that exceeds the 15-second timeout throws and ends up as
    /// a "network:" error.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public sealed record Result(bool Ok, string? Error, int RevokedSessionCount);

    private readonly ServerAuthBridge _auth;

    public ChangePasswordClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>Sends change-password request. Auto-refreshes the access
    /// JWT once on 401 via <see cref="ServerAuthBridge.RefreshAsync"/>.</summary>
    public async Task<Result> ChangeAsync(string currentPassword, string newPassword,
        CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return new Result(false, "not_signed_in", 0);
        // Length counts UTF-16 chars, so an 11-character password is rejected without any request
        // being sent.
        if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 12)
            return new Result(false, "password_too_short", 0);

        var form = new Dictionary<string, string>
        {
            ["currentPassword"] = currentPassword,
            ["newPassword"] = newPassword
        };
        try
        {
            // The factory builds a new message for each attempt because an HttpRequestMessage
            // cannot be sent twice.
            using var resp = await SendWithAuthAsync(() =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post,
                    "https://cloud.example/api/me/change-password")
                {
                    Content = new FormUrlEncodedContent(form)
                };
                return req;
            }, ct);
            // Null means there was no token on an attempt, or the refresh after the first 401
            // failed.
            if (resp is null) return new Result(false, "unauthorized", 0);

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == System.Text.Json.JsonValueKind.True;
            var err = root.TryGetProperty("error", out var eEl) && eEl.ValueKind == System.Text.Json.JsonValueKind.String
                ? eEl.GetString() : null;
            // Defaults to 0 when the field is absent or not a number; a fractional or out-of-range
            // number makes GetInt32 throw, and the catch below reports it.
            var revoked = root.TryGetProperty("revokedSessionCount", out var rcEl) && rcEl.ValueKind == System.Text.Json.JsonValueKind.Number
                ? rcEl.GetInt32() : 0;
            return new Result(ok, err, revoked);
        }
        catch (Exception ex)
        {
            return new Result(false, "network:" + ex.GetType().Name, 0);
        }
    }

    private async Task<HttpResponseMessage?> SendWithAuthAsync(
        Func<HttpRequestMessage> build, CancellationToken ct)
    {
        // At most two passes. A 401 on the second pass is returned as is, so ChangeAsync parses
        // that reply's body.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return null;

            var req = build();
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
            {
                resp.Dispose();
                if (await _auth.RefreshAsync(ct)) continue;
                return null;
            }
            return resp;
        }
        return null;
    }
}
