/*
 * Wraps the server's billing endpoints as methods that never surface transport or JSON exceptions:
 * each failure becomes a result with Ok=false and a short error code. Each public method takes the
 * bearer token from the optional ServerAuthBridge, sends through SendAsync (form POST) or
 * SendGetAsync (GET), and on an HTTP 401 asks the bridge to refresh once and resends with the new
 * token. PostFormAsync parses the {ok,url,error} session shape itself. PostFormRawAsync hands the
 * raw body to the change-plan methods, which parse their own fields. GetMembershipHistoryAsync
 * parses a list of history rows, and all parsing goes through the static Get* helpers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Calls the server's billing endpoints from the app.
    ///
    /// Endpoints:
    ///   POST /api/billing/create-checkout-session    { plan }
    ///   POST /api/billing/customer-portal-link
    ///   GET  /api/billing/history
    ///   POST /api/billing/change-plan/preview        { plan }
    ///   POST /api/billing/change-plan                { plan }
    /// all take a bearer token (ServerAuthBridge.AccessToken). On 401 we try
    /// one RefreshAsync and retry once.
    /// </summary>
    public sealed class ServerBillingClient
    {
        /// <summary>
        /// Every request URL is this base concatenated with a path that starts with "/".
        /// </summary>
        private const string ApiBase = "https://billing.example";

        /// <summary>
        /// One static client is shared by every instance, so the 15-second timeout applies to each
        /// request; a timeout surfaces as an exception that SendAsync/SendGetAsync turn into a null
        /// response.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(15),
        };

        /// <summary>Result of a session endpoint. `Ok=true` means the
        /// caller should open Url, `Ok=false` means show Error as a status
        /// message.</summary>
        public sealed record BillingSessionResult(bool Ok, string? Url, string? Error);

        /// <summary>One row from /api/billing/history. `planCode` is the
        /// membership code the server sends; the display label is the
        /// caller's concern.</summary>
        public sealed record ProHistoryEntry(
            string? PlanCode,
            string? Kind,
            bool IsLifetime,
            decimal? AmountUsd,
            string? Status,
            bool CancelAtPeriodEnd,
            DateTime? PurchasedUtc,
            DateTime? EndedUtc);

        /// <summary>Result of /api/billing/history. `Ok=false` carries a short
        /// error code the caller maps to a friendly message (mirror of
        /// BillingSessionResult.Error).</summary>
        public sealed record MembershipHistoryResult(bool Ok, List<ProHistoryEntry> Items, string? Error);

        /// <summary>
        /// When null, AccessToken reads as null, so every public call returns "not_signed_in"
        /// without touching the network, and the 401 retry is skipped.
        /// </summary>
        private readonly ServerAuthBridge? _auth;

        public ServerBillingClient() : this(null) { }
        public ServerBillingClient(ServerAuthBridge? auth) { _auth = auth; }

        public Task<BillingSessionResult> CreateCheckoutSessionAsync(string plan, CancellationToken ct = default)
            => PostFormAsync("/api/billing/create-checkout-session", new Dictionary<string, string> { ["plan"] = plan ?? "" }, ct);

        public Task<BillingSessionResult> GetCustomerPortalLinkAsync(CancellationToken ct = default)
            => PostFormAsync("/api/billing/customer-portal-link", new Dictionary<string, string>(), ct);

        /// <summary>GET /api/billing/history — the user's membership
        /// history. 401 → one RefreshAsync + retry before giving up (mirror of
        /// PostFormAsync). Any failure (network/401 after retry/empty/unparsable)
        /// returns Ok=false with an empty list. Never throws.</summary>
        public async Task<MembershipHistoryResult> GetMembershipHistoryAsync(CancellationToken ct = default)
        {
            // The same empty list instance is reused for every early failure return in this call.
            var empty = new List<ProHistoryEntry>();
            var token = _auth?.AccessToken;
            if (string.IsNullOrEmpty(token)) return new MembershipHistoryResult(false, empty, "not_signed_in");

            // Only a 401 triggers the retry; a null response (transport failure) or any other
            // status goes straight to parsing below.
            var (resp, body) = await SendGetAsync("/api/billing/history", token, ct);
            if (resp is { StatusCode: HttpStatusCode.Unauthorized } && _auth is not null)
            {
                try
                {
                    // If the refresh returns false, throws, or yields an empty token, the original
                    // 401 response and body are kept and parsed below.
                    if (await _auth.RefreshAsync(ct))
                    {
                        var fresh = _auth.AccessToken;
                        if (!string.IsNullOrEmpty(fresh))
                        {
                            // The first response is disposed here because the variable is about to
                            // be overwritten and the finally block only disposes whichever
                            // response is current.
                            resp?.Dispose();
                            (resp, body) = await SendGetAsync("/api/billing/history", fresh, ct);
                        }
                    }
                }
                catch { }
            }

            try
            {
                if (resp is null) return new MembershipHistoryResult(false, empty, "network_error");
                if (string.IsNullOrWhiteSpace(body)) return new MembershipHistoryResult(false, empty, "empty_response");
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Only a JSON literal true counts; "ok": "true" or "ok": 1 both read as false.
                bool ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                var items = new List<ProHistoryEntry>();
                // With ok true but "items" missing or not an array, the result is Ok=true with an
                // empty list; with ok false, any items the server sent are ignored.
                if (ok && root.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var it in itemsEl.EnumerateArray())
                    {
                        // Missing or wrongly typed fields become null (strings, amount, dates) or
                        // false (the two flags) instead of failing the row, so one odd field does
                        // not drop the entry.
                        items.Add(new ProHistoryEntry(
                            PlanCode: GetStr(it, "planCode"),
                            Kind: GetStr(it, "kind"),
                            IsLifetime: it.TryGetProperty("isLifetime", out var ilEl) && ilEl.ValueKind == JsonValueKind.True,
                            AmountUsd: GetDecimal(it, "amountUsd"),
                            Status: GetStr(it, "status"),
                            CancelAtPeriodEnd: it.TryGetProperty("cancelAtPeriodEnd", out var caEl) && caEl.ValueKind == JsonValueKind.True,
                            PurchasedUtc: GetDate(it, "purchasedUtc"),
                            EndedUtc: GetDate(it, "endedUtc")));
                    }
                }
                // On failure the error is the server's "error" string, which can be null if the
                // body has none, unlike PostFormAsync which falls back to "unknown_error".
                return new MembershipHistoryResult(ok, items, ok ? null : GetStr(root, "error"));
            }
            catch (Exception ex) { return new MembershipHistoryResult(false, empty, "parse_error:" + ex.GetType().Name); }
            finally { resp?.Dispose(); }
        }

        // ── mid-term upgrade / downgrade ─────────────────────────────────────

        /// <summary>
        /// POST /api/billing/change-plan/preview. Returns the server's
        /// changeType, current/target plan, immediate charge, display price,
        /// currency and effective date. Never throws — transport/parse/HTTP
        /// errors fold to Ok=false with Error set.
        /// </summary>
        public async Task<PlanPreviewResult> ChangePlanPreviewAsync(string plan, CancellationToken ct = default)
        {
            // The plan goes out as a form field; a null plan is sent as an empty string.
            var (body, preError) = await PostFormRawAsync("/api/billing/change-plan/preview", new Dictionary<string, string> { ["plan"] = plan ?? "" }, ct);
            // A null body means PostFormRawAsync already classified the failure (not signed in,
            // network, empty); that code is passed through as Error.
            if (body is null) return new PlanPreviewResult(false, null, null, null, 0L, 0L, null, null, preError ?? "unknown_error");
            try
            {
                using var doc = JsonDocument.Parse(body);
                var r = doc.RootElement;
                bool ok = r.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                // Every field is read regardless of ok, so a failed preview can still carry plan
                // names or amounts, and Error is read even when ok is true; the two cent amounts
                // read 0 when absent.
                return new PlanPreviewResult(ok, GetStr(r, "changeType"), GetStr(r, "currentPlan"), GetStr(r, "targetPlan"),
                    GetLong(r, "immediateChargeCents"), GetLong(r, "priceDisplayCents"), GetStr(r, "currency"),
                    GetDate(r, "effectiveAtUtc"), GetStr(r, "error"));
            }
            catch (Exception ex) { return new PlanPreviewResult(false, null, null, null, 0L, 0L, null, null, "parse_error:" + ex.GetType().Name); }
        }

        /// <summary>
        /// POST /api/billing/change-plan. Returns the server's result, plan,
        /// url (to open in the browser for a checkout) and effectiveAtUtc when
        /// present. Transport/parse errors: Ok=false, Error set.
        /// </summary>
        public async Task<ChangePlanResult> ChangePlanAsync(string plan, CancellationToken ct = default)
        {
            var (body, preError) = await PostFormRawAsync("/api/billing/change-plan", new Dictionary<string, string> { ["plan"] = plan ?? "" }, ct);
            // Same failure path as the preview: no body means the pre-parse error code becomes
            // Error.
            if (body is null) return new ChangePlanResult(false, null, null, null, null, preError ?? "unknown_error");
            try
            {
                using var doc = JsonDocument.Parse(body);
                var r = doc.RootElement;
                bool ok = r.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                // A non-null url is the checkout link to open; result, plan and effectiveAtUtc are
                // passed through as the server sent them.
                return new ChangePlanResult(ok, GetStr(r, "result"), GetStr(r, "plan"), GetStr(r, "url"),
                    GetDate(r, "effectiveAtUtc"), GetStr(r, "error"));
            }
            catch (Exception ex) { return new ChangePlanResult(false, null, null, null, null, "parse_error:" + ex.GetType().Name); }
        }

        /// <summary>
        /// Returns null for a missing property or any non-string value, including JSON null.
        /// </summary>
        private static string? GetStr(JsonElement r, string name) =>
            r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>
        /// Missing, non-numeric or non-integer values (for example 12.5) all read as 0, so 0 cannot
        /// be told apart from an absent field.
        /// </summary>
        private static long GetLong(JsonElement r, string name) =>
            r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0L;
        private static DateTime? GetDate(JsonElement r, string name)
        {
            if (!r.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
            // RoundtripKind keeps the zone from the text: a value ending in "Z" comes back with
            // Kind Utc, one with no zone stays Unspecified; unparsable text gives null.
            return DateTime.TryParse(v.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;
        }
        /// <summary>
        /// Unlike GetLong, a missing or non-numeric amount reads as null, so "no amount" stays
        /// distinct from zero.
        /// </summary>
        private static decimal? GetDecimal(JsonElement r, string name) =>
            r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d) ? d : null;

        /// <summary>
        /// Shared by checkout and portal-link: both expect a JSON body with ok and url and return
        /// only the url to open.
        /// </summary>
        private async Task<BillingSessionResult> PostFormAsync(string path, Dictionary<string, string> form, CancellationToken ct)
        {
            var token = _auth?.AccessToken;
            // Checking the token first avoids sending a request with an empty bearer.
            if (string.IsNullOrEmpty(token)) return new BillingSessionResult(false, null, "not_signed_in");

            // Try the current bearer once, then refresh-and-retry only on
            // HTTP 401 (not on transport failure — that's a different signal).
            var (resp, body) = await SendAsync(path, form, token, ct);
            if (resp is { StatusCode: HttpStatusCode.Unauthorized } && _auth is not null)
            {
                try
                {
                    if (await _auth.RefreshAsync(ct))
                    {
                        var fresh = _auth.AccessToken;
                        if (!string.IsNullOrEmpty(fresh))
                        {
                            // Disposed before the resend for the same reason as in the history
                            // call: only the final response reaches the finally block.
                            resp?.Dispose();
                            (resp, body) = await SendAsync(path, form, fresh, ct);
                        }
                    }
                }
                catch { }
            }

            try
            {
                // A null response is the marker SendAsync returns when the send or read threw.
                if (resp is null) return new BillingSessionResult(false, null, "network_error");
                // The HTTP status is not checked beyond 401; any other status with a JSON body is
                // judged solely by its "ok" field.
                if (string.IsNullOrWhiteSpace(body)) return new BillingSessionResult(false, null, "empty_response");
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                bool ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                string? url = root.TryGetProperty("url", out var urlEl) && urlEl.ValueKind == JsonValueKind.String
                    ? urlEl.GetString() : null;
                string? error = root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String
                    ? errEl.GetString() : null;
                // Success needs both ok true and a non-empty url; for example {"ok":true} with no
                // url yields Ok=false with "unknown_error", and {"ok":false,"error":"x"} yields
                // Error "x".
                if (ok && !string.IsNullOrEmpty(url)) return new BillingSessionResult(true, url, null);
                return new BillingSessionResult(false, null, error ?? "unknown_error");
            }
            catch (Exception ex) { return new BillingSessionResult(false, null, "parse_error:" + ex.GetType().Name); }
            finally { resp?.Dispose(); }
        }

        /// <summary>Same bearer + 401-refresh scaffold as PostFormAsync, but
        /// returns the raw JSON body instead of the {ok,url,error} session
        /// shape, together with the failure reason when there is no body.</summary>
        private async Task<(string? Body, string? PreError)> PostFormRawAsync(string path, Dictionary<string, string> form, CancellationToken ct)
        {
            // Same not-signed-in short circuit as PostFormAsync, reported as a pre-error with no
            // body.
            var token = _auth?.AccessToken;
            if (string.IsNullOrEmpty(token)) return (null, "not_signed_in");

            var (resp, body) = await SendAsync(path, form, token, ct);
            // The refresh-and-retry sequence matches PostFormAsync, including keeping the original
            // 401 when the refresh fails.
            if (resp is { StatusCode: HttpStatusCode.Unauthorized } && _auth is not null)
            {
                try
                {
                    if (await _auth.RefreshAsync(ct))
                    {
                        var fresh = _auth.AccessToken;
                        if (!string.IsNullOrEmpty(fresh))
                        {
                            resp?.Dispose();
                            (resp, body) = await SendAsync(path, form, fresh, ct);
                        }
                    }
                }
                catch { }
            }

            try
            {
                // A non-empty body is returned whatever the HTTP status, including a 401 that
                // could not be refreshed; the caller's JSON parse decides success.
                if (resp is null) return (null, "network_error");
                if (string.IsNullOrWhiteSpace(body)) return (null, "empty_response");
                return (body, null);
            }
            finally { resp?.Dispose(); }
        }

        /// <summary>
        /// On success the caller owns the returned response and must dispose it; the body has
        /// already been read fully into a string.
        /// </summary>
        private async Task<(HttpResponseMessage? Resp, string Body)> SendAsync(string path, Dictionary<string, string> form, string token, CancellationToken ct)
        {
            try
            {
                // The using disposes the request and its form content once the response has been
                // received.
                using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + path);
                // Form values are URL-encoded as application/x-www-form-urlencoded, so an empty
                // dictionary still sends an empty form body.
                req.Content = new FormUrlEncodedContent(form);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // A timeout, a cancellation or a network failure throws here and is caught below,
                // so callers report it as "network_error".
                var resp = await Http.SendAsync(req, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                return (resp, body);
            }
            catch { return (null, ""); }
        }

        /// <summary>
        /// Mirrors SendAsync without content; the same ownership rule applies to the returned
        /// response.
        /// </summary>
        private async Task<(HttpResponseMessage? Resp, string Body)> SendGetAsync(string path, string token, CancellationToken ct)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, ApiBase + path);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var resp = await Http.SendAsync(req, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                return (resp, body);
            }
            catch { return (null, ""); }
        }
    }
}
