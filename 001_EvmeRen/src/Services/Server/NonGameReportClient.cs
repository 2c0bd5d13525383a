/*
 * Sends a signed-in user's report about a non-game program to the server and turns the reply into
 * a ReportResult. SubmitAsync builds a JSON body from the title, platform, app id and executable
 * identity fields, then posts it with the bearer token from ServerAuthBridge. On a 401 it
 * refreshes the token once and resends the same body. ParseAsync reads the reply's ok, error,
 * retryAfterHours and dailyLimit fields and combines them with the status code into the result.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Platform;
namespace EvmeRen.Services.Server;
public sealed class NonGameReportClient
{
    /// <summary>
    /// One static client for every instance, with a 30-second timeout that surfaces as an exception
    /// caught in SubmitAsync.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly ServerAuthBridge _auth;
    public NonGameReportClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }
    /// <summary>
    /// Error is "not_signed_in" when there is no token or the refresh yields none, and "network:"
    /// plus the exception type name when sending throws, including on timeout or cancellation.
    /// </summary>
    public async Task<ReportResult> SubmitAsync(string title, string platform, string appId, ExeIdentity identity, CancellationToken ct = default)
    {
        string? token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return new ReportResult(false, "not_signed_in");
        // A null identity becomes a default ExeIdentity and each null string becomes empty, so the
        // payload always carries all eight fields.
        if (identity is null) identity = new ExeIdentity();
        var payload = new
        {
            title = title ?? string.Empty,
            platform = platform ?? string.Empty,
            appId = appId ?? string.Empty,
            product = identity.ProductName ?? string.Empty,
            company = identity.CompanyName ?? string.Empty,
            copyright = identity.LegalCopyright ?? string.Empty,
            normProduct = identity.NormalizedProduct ?? string.Empty,
            normCompany = identity.NormalizedCompany ?? string.Empty
        };
        // Serialized once, so a retry after refresh sends exactly the same body.
        string json = JsonSerializer.Serialize(payload);
        try
        {
            using HttpResponseMessage resp = await SendOnceAsync(token, json, ct).ConfigureAwait(false);
            // Only one retry is made: a second 401 is passed to ParseAsync, which derives the
            // result from its body or falls back to server_error.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (await _auth.RefreshAsync(ct).ConfigureAwait(false))
                {
                    string? fresh = _auth.AccessToken;
                    if (!string.IsNullOrEmpty(fresh))
                    {
                        using HttpResponseMessage retry = await SendOnceAsync(fresh, json, ct).ConfigureAwait(false);
                        return await ParseAsync(retry, ct).ConfigureAwait(false);
                    }
                }
                return new ReportResult(false, "not_signed_in");
            }
            return await ParseAsync(resp, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return new ReportResult(false, "network:" + ex.GetType().Name);
        }
    }
    private static async Task<HttpResponseMessage> SendOnceAsync(string token, string json, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "https://service.example/api/nongame/report")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await Http.SendAsync(req, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Parsing is lenient: invalid JSON or a wrong-typed field leaves the defaults, and TryGetInt32
    /// leaves 0 for numbers outside the int range.
    /// </summary>
    private static async Task<ReportResult> ParseAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        bool ok = false;
        string? error = null;
        int retryHours = 0;
        int dailyLimit = 0;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            ok = r.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            if (r.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) error = e.GetString();
            if (r.TryGetProperty("retryAfterHours", out var h) && h.ValueKind == JsonValueKind.Number) h.TryGetInt32(out retryHours);
            if (r.TryGetProperty("dailyLimit", out var d) && d.ValueKind == JsonValueKind.Number) d.TryGetInt32(out dailyLimit);
        }
        catch { }
        // A true ok succeeds whatever the status code is.
        if (ok) return new ReportResult(true, null);
        // A 429 always reports rate_limited and ignores the body's error text but keeps its
        // numbers; retryAfterHours 6 and dailyLimit 3 give (false, "rate_limited", 6, 3).
        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            return new ReportResult(false, "rate_limited", retryHours, dailyLimit);
        return new ReportResult(false, error ?? "server_error", retryHours, dailyLimit);
    }
    public sealed record ReportResult(bool Ok, string? Error, int RetryAfterHours = 0, int DailyLimit = 0);
}
