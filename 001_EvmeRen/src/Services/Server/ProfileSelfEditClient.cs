/*
 * Sends the signed-in user's profile edits and language choice as form posts to the server's
 * profile endpoint, and turns the JSON reply into a Result. Both public methods check for an
 * access token, build a form, and hand a request factory to SendWithAuthAsync. That method
 * attaches the bearer token and, on a first 401, refreshes through the shared ServerAuthBridge
 * before sending a freshly built request. Failures come back as Result values carrying an error
 * code, not as exceptions.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace EvmeRen.Services.Server;

/// <summary>Self-edit of profile fields. Drives
/// <c>POST /api/me/profile</c>. The user can edit their own profile only.</summary>
public sealed class ProfileSelfEditClient
{
    /// <summary>
    /// One HttpClient is shared by every instance. Its 15-second timeout ends as an exception,
    /// which the public methods turn into a "network:" error result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly ServerAuthBridge _auth;

    public ProfileSelfEditClient(ServerAuthBridge auth) => _auth = auth;

    /// <summary>POST authenticated. First call sends the bearer JWT in the
    /// <c>Authorization</c> header; if the server replies 401 we transparently
    /// call <see cref="ServerAuthBridge.RefreshAsync"/> and retry once.</summary>
    public async Task<Result> SaveAsync(string? displayName, string? bio, string? countryCode, CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        // Exits before any network call. SendWithAuthAsync rechecks the token on each attempt,
        // because a refresh may replace it.
        if (string.IsNullOrEmpty(token)) return new Result(false, "not_signed_in", null, null, null, 0);

        // Only non-null arguments become form fields, so null leaves a field out while an empty
        // string is still sent. For example, SaveAsync(null, "", "DE") posts bio and countryCode
        // only.
        var form = new Dictionary<string, string>();
        if (displayName is not null) form["displayName"] = displayName;
        if (bio is not null)         form["bio"]         = bio;
        if (countryCode is not null) form["countryCode"] = countryCode;

        // Any exception inside the try yields Ok false with "network:" plus the exception type
        // name, for example "network:JsonException" when the body is not JSON. This includes a
        // timeout or cancellation.
        try
        {
            // The lambda builds a new message for each attempt, because an HttpRequestMessage
            // cannot be sent twice. The same form dictionary is reused each time.
            using var resp = await SendWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Post, "https://server.example/api/me/profile")
                    { Content = new FormUrlEncodedContent(form) }, ct);
            // Null means no token was left or the refresh failed.
            if (resp is null) return new Result(false, "unauthorized", null, null, null, 0);
            // The status code is not checked here, so whatever body arrives is parsed. Ok is true
            // only when the reply carries ok set to JSON true.
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            bool ok = root.TryGetProperty("ok", out var okEl)          && okEl.ValueKind == JsonValueKind.True;
            string? err = root.TryGetProperty("error", out var eEl)      && eEl.ValueKind == JsonValueKind.String ? eEl.GetString() : null;
            string? dn  = root.TryGetProperty("displayName", out var dEl) && dEl.ValueKind == JsonValueKind.String ? dEl.GetString() : null;
            string? bo  = root.TryGetProperty("bio", out var bEl)         && bEl.ValueKind == JsonValueKind.String ? bEl.GetString() : null;
            string? cc  = root.TryGetProperty("countryCode", out var cEl) && cEl.ValueKind == JsonValueKind.String ? cEl.GetString() : null;
            // A missing or non-numeric serverVersion reads as 0.
            long sv     = root.TryGetProperty("serverVersion", out var svEl) && svEl.ValueKind == JsonValueKind.Number ? svEl.GetInt64() : 0;
            return new Result(ok, err, dn, bo, cc, sv);
        }
        catch (Exception ex) { return new Result(false, "network:" + ex.GetType().Name, null, null, null, 0); }
    }

    /// <summary>POST that only updates the app language pref. Drives
    /// <c>POST /api/me/profile</c> with a single <c>language</c> field,
    /// so displayName/bio are not sent.</summary>
    public async Task<Result> SaveLanguageAsync(string languageCode, CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return new Result(false, "not_signed_in", null, null, null, 0);
        // Blank or whitespace-only codes are rejected locally and never sent.
        if (string.IsNullOrWhiteSpace(languageCode)) return new Result(false, "no_language", null, null, null, 0);

        var form = new Dictionary<string, string> { ["language"] = languageCode };

        try
        {
            using var resp = await SendWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Post, "https://server.example/api/me/profile")
                    { Content = new FormUrlEncodedContent(form) }, ct);
            if (resp is null) return new Result(false, "unauthorized", null, null, null, 0);
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            bool ok             = root.TryGetProperty("ok", out var okEl)         && okEl.ValueKind == JsonValueKind.True;
            string? err         = root.TryGetProperty("error", out var eEl)       && eEl.ValueKind == JsonValueKind.String ? eEl.GetString() : null;
            string? lang        = root.TryGetProperty("language", out var lEl)    && lEl.ValueKind == JsonValueKind.String ? lEl.GetString() : null;
            long sv             = root.TryGetProperty("serverVersion", out var svEl) && svEl.ValueKind == JsonValueKind.Number ? svEl.GetInt64() : 0;
            // The language from the reply is returned in the CountryCode position of Result, and
            // DisplayName and Bio stay null.
            return new Result(ok, err, null, null, lang, sv);
        }
        catch (Exception ex) { return new Result(false, "network:" + ex.GetType().Name, null, null, null, 0); }
    }

    /// <summary>Send + on 401 try one refresh round-trip and retry the same
    /// request. Pairs with the <see cref="ServerAuthBridge.RefreshAsync"/>
    /// contract above.</summary>
    private async Task<HttpResponseMessage?> SendWithAuthAsync(Func<HttpRequestMessage> build, CancellationToken ct)
    {
        // At most two sends happen: attempt 0, then attempt 1 only after a successful refresh.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The token is read again on each pass, so the retry carries the token that
            // RefreshAsync produced.
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return null;
            var req = build();
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var resp = await Http.SendAsync(req, ct);
            // Only a first 401 triggers a refresh. A 401 on the retry is returned to the caller
            // like any other response.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
            {
                // The rejected response is disposed before retrying. If the refresh fails, the
                // caller gets null.
                resp.Dispose();
                if (!await _auth.RefreshAsync(ct)) return null;
                continue;
            }
            return resp;
        }
        return null;
    }

    /// <summary>
    /// On failure, Ok is false and Error is set. Fields the reply did not supply are null or 0.
    /// </summary>
    public sealed record Result(
        bool    Ok,
        string? Error,
        string? DisplayName,
        string? Bio,
        string? CountryCode,
        long    ServerVersion);
}
