using System.Net.Http;
using System.Net.Http.Json;

namespace EvmeRen.Services.Server;

/// <summary>
/// B-5.27 — Client-side helper для `POST /api/me/change-email` (B-5.26 endpoint).
/// Sends change-email request под card «✉️ Сменить e-mail» в Account →
/// Підключений до Cloud section.
/// </summary>
public sealed class ChangeEmailClient
{
    /// <summary>
    /// One static client is shared by every instance, so connections are reused. The 15-second
    /// timeout surfaces as an exception and is reported through the catch below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public sealed record Result(bool Ok, string? Error, string? OldEmail);

    private readonly ServerAuthBridge _auth;

    public ChangeEmailClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>Request email change to <paramref name="newEmail"/>. Auto-refreshes
    /// the access token on 401 and retries.</summary>
    public Task<Result> RequestAsync(string newEmail, CancellationToken ct = default)
        => RequestAsync(newEmail, ct, allowRefresh: true);

    private async Task<Result> RequestAsync(string newEmail, CancellationToken ct, bool allowRefresh)
    {
        var token = _auth.AccessToken;
        // Without a token, the call returns before any network use. The server never sees a
        // sign-in attempt.
        if (string.IsNullOrEmpty(token)) return new Result(false, "not_signed_in", null);
        // Blank or whitespace-only input is rejected locally. Anything else is trimmed and left
        // for the server to validate.
        if (string.IsNullOrWhiteSpace(newEmail)) return new Result(false, "invalid_email", null);

        var form = new Dictionary<string, string>
        {
            ["newEmail"] = newEmail.Trim()
        };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post,
                "https://cloud.example/api/me/change-email")
            {
                Content = new FormUrlEncodedContent(form)
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // After a successful refresh, the whole call runs once more with the new token. A
                // failed refresh reports the user as signed out.
                if (allowRefresh && await _auth.RefreshAsync(ct)) return await RequestAsync(newEmail, ct, allowRefresh: false);
                return new Result(false, "not_signed_in", null);
            }
            var body = await resp.Content.ReadAsStringAsync(ct);
            // A body that is not JSON throws here and ends up in the catch. It is then reported as
            // "network:" plus the exception type name, such as "network:JsonException".
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Only a literal JSON true counts as success. A missing "ok" or any other value means
            // failure.
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == System.Text.Json.JsonValueKind.True;
            var err = root.TryGetProperty("error", out var eEl) && eEl.ValueKind == System.Text.Json.JsonValueKind.String
                ? eEl.GetString() : null;
            var old = root.TryGetProperty("oldEmail", out var oEl) && oEl.ValueKind == System.Text.Json.JsonValueKind.String
                ? oEl.GetString() : null;
            return new Result(ok, err, old);
        }
        catch (Exception ex)
        {
            // Every failure is reported with the exception's type name rather than thrown. Callers
            // always get a Result back.
            return new Result(false, "network:" + ex.GetType().Name, null);
        }
    }
}
