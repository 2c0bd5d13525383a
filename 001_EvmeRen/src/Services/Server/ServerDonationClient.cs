using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace EvmeRen.Services.Server;

/// <summary>
/// Creates donation payments on the server:
/// - <see cref="CreateBtcPaymentAsync"/> → BTC payment (POST /api/donation/create-btc-payment).
/// - <see cref="CreateCardCheckoutAsync"/> → card checkout URL (POST /api/donation/create-card-payment).
///
/// Every request carries the signed-in user's access token (Authorization: Bearer …).
/// No sign-in → <c>Error = "not_signed_in"</c>; a 401 answer triggers one token refresh and a retry.
/// The caller passes a <see cref="ServerAuthBridge"/> via the constructor; its current access token is used.
/// </summary>
public sealed class ServerDonationClient
{
    /// <summary>
    /// One shared client for all instances; the 15-second timeout covers each attempt, so a retried
    /// call can take about 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly ServerAuthBridge? _auth;

    /// <summary>
    /// Without an auth bridge every call returns not_signed_in and no request is sent.
    /// </summary>
    public ServerDonationClient() : this(null) { }
    public ServerDonationClient(ServerAuthBridge? auth) { _auth = auth; }

    /// <summary>Creates a BTC payment to the receiving address. The amount is always in USD.</summary>
    public async Task<BtcPaymentResult> CreateBtcPaymentAsync(decimal amountUsd, CancellationToken ct = default)
    {
        var token = _auth?.AccessToken;
        if (string.IsNullOrEmpty(token))
            return new BtcPaymentResult(false, null, null, null, amountUsd, "not_signed_in", null);

        // Invariant culture keeps the decimal point a dot, so 12.5 is sent as "12.5" and never as
        // "12,5" on a comma-decimal system.
        var form = new Dictionary<string, string> { ["amountUsd"] = amountUsd.ToString(System.Globalization.CultureInfo.InvariantCulture) };

        var (resp, body) = await SendAsync("/api/donation/create-btc-payment", form, token, ct);
        if (resp is { StatusCode: System.Net.HttpStatusCode.Unauthorized } && _auth != null)
        {
            // A failed or throwing refresh keeps the original 401 response and body, which are
            // then parsed like any other answer.
            try
            {
                if (await _auth.RefreshAsync(ct))
                {
                    var fresh = _auth.AccessToken;
                    if (!string.IsNullOrEmpty(fresh))
                    {
                        // The first response is disposed before the retry overwrites it; the
                        // finally block below only sees the last one.
                        resp?.Dispose();
                        (resp, body) = await SendAsync("/api/donation/create-btc-payment", form, fresh, ct);
                    }
                }
            }
            catch { /* the original answer will do */ }
        }

        try
        {
            // A null response means SendAsync caught a transport failure, timeout or cancellation.
            if (resp == null) return new BtcPaymentResult(false, null, null, null, amountUsd, "network_error", null);
            if (string.IsNullOrWhiteSpace(body)) return new BtcPaymentResult(false, null, null, null, amountUsd, "empty_response", null);

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Only a JSON true counts as success; "ok": "true", 1 or a missing field all fall
            // through to the failure result.
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            var payAddress = GetStr(root, "payAddress");
            var payAmount = GetStr(root, "payAmount");
            var payCurrency = GetStr(root, "payCurrency");
            var error = GetStr(root, "error");
            // minUsd is read only on failure paths and only when it is a JSON number that fits a
            // decimal; a string "5" yields null.
            decimal? minUsd = root.TryGetProperty("minUsd", out var mEl) && mEl.ValueKind == JsonValueKind.Number && mEl.TryGetDecimal(out var m) ? m : null;

            // Success also needs a non-empty address and amount, so an "ok": true answer without
            // them is reported as a failure carrying the server's error or unknown_error.
            if (ok && !string.IsNullOrEmpty(payAddress) && !string.IsNullOrEmpty(payAmount))
                return new BtcPaymentResult(true, payAddress, payAmount, payCurrency, amountUsd, null, null);
            return new BtcPaymentResult(false, null, null, null, amountUsd, error ?? "unknown_error", minUsd);
        }
        catch (Exception ex)
        {
            // Invalid JSON, or a root that is not an object, lands here; the exception type name
            // is appended so callers can tell causes apart.
            return new BtcPaymentResult(false, null, null, null, amountUsd, "parse_error:" + ex.GetType().Name, null);
        }
        finally { resp?.Dispose(); }
    }

    /// <summary>
    /// Starts a card checkout. On success the result carries the checkout URL.
    /// Account sign-in is required.
    /// </summary>
    public async Task<CardCheckoutResult> CreateCardCheckoutAsync(decimal amountUsd, CancellationToken ct = default)
    {
        var token = _auth?.AccessToken;
        if (string.IsNullOrEmpty(token))
            return new CardCheckoutResult(false, null, "not_signed_in");

        var form = new Dictionary<string, string> { ["amountUsd"] = amountUsd.ToString(System.Globalization.CultureInfo.InvariantCulture) };

        var (resp, body) = await SendAsync("/api/donation/create-card-payment", form, token, ct);
        // The retry happens at most once; a second 401 is parsed as the final answer.
        if (resp is { StatusCode: System.Net.HttpStatusCode.Unauthorized } && _auth != null)
        {
            try
            {
                if (await _auth.RefreshAsync(ct))
                {
                    var fresh = _auth.AccessToken;
                    if (!string.IsNullOrEmpty(fresh))
                    {
                        resp?.Dispose();
                        (resp, body) = await SendAsync("/api/donation/create-card-payment", form, fresh, ct);
                    }
                }
            }
            catch { /* the original answer will do */ }
        }

        try
        {
            if (resp == null) return new CardCheckoutResult(false, null, "network_error");
            if (string.IsNullOrWhiteSpace(body)) return new CardCheckoutResult(false, null, "empty_response");

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Same strict rule as the BTC path: only a JSON true is success, and a missing or
            // empty url turns it into a failure.
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            var url = GetStr(root, "url");
            var error = GetStr(root, "error");

            if (ok && !string.IsNullOrEmpty(url))
                return new CardCheckoutResult(true, url, null);
            return new CardCheckoutResult(false, null, error ?? "unknown_error");
        }
        catch (Exception ex)
        {
            return new CardCheckoutResult(false, null, "parse_error:" + ex.GetType().Name);
        }
        finally { resp?.Dispose(); }
    }

    /// <summary>
    /// Returns null for a missing field or a non-string value such as a number or null.
    /// </summary>
    private static string? GetStr(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>One POST to the donations API. <c>(null, "")</c> on transport failure — the caller maps it to network_error.</summary>
    private async Task<(HttpResponseMessage? Resp, string Body)> SendAsync(
        string path, Dictionary<string, string> form, string? token, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://server.example" + path)
            {
                Content = new FormUrlEncodedContent(form)
            };
            // The token is set per request, so the shared client's default headers are never
            // changed and a retry can carry the refreshed token.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var resp = await Http.SendAsync(req, ct);
            // The body is read for every status code, so server error JSON on a 4xx or 5xx is
            // still parsed by the caller.
            var body = await resp.Content.ReadAsStringAsync(ct);
            return (resp, body);
        }
        catch { return (null, ""); }
    }

    /// <summary>
    /// Parsed answer to POST /api/donation/create-btc-payment.
    /// </summary>
    public sealed record BtcPaymentResult(
        bool Ok,
        string? PayAddress,
        string? PayAmount,
        string? PayCurrency,
        decimal AmountUsd,
        string? Error,
        decimal? MinUsd);
    /// <summary>
    /// Parsed answer to POST /api/donation/create-card-payment.
    ///
    /// <c>Url</c> is the checkout URL. <c>Error</c> carries machine codes: <c>not_signed_in</c>,
    /// <c>network_error</c>, <c>empty_response</c>, <c>parse_error:…</c>, <c>unknown_error</c>,
    /// or the server's own error code.
    /// </summary>
    public sealed record CardCheckoutResult(
        bool Ok,
        string? Url,
        string? Error);
}
