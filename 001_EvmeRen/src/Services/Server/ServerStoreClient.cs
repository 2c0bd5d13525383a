using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvmeRen.Services.Server;

/// <summary>Server-hosted store catalog + purchase client.
/// When the user is signed in, the Store panel reads the catalog from the
/// server, and purchase actions POST to /api/store/purchase with the app's
/// Bearer JWT. Prestige items are redeemed through /api/prestige/redeem.</summary>
public sealed class ServerStoreClient
{
    // Shared static HttpClient used for every store request.
    private static readonly System.Net.Http.HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>One entry in the server catalog (matches /api/store/catalog payload).</summary>
    public sealed record ServerStoreItem(
        string Key,
        string DisplayName,
        string Description,
        string Category,
        long PriceCr,
        string? ImageUrl,
        bool IsAvailable,
        bool IsComingSoon,
        int RequiredLevel,
        string? BadgeLabel,
        bool IsFeatured,
        string[]? Features,
        int SortOrder,
        bool IsNagPaywallEnabled,
        int NagIntervalSeconds,
        bool ProDiscountApplied,
        int RequiredPrestige,
        long PriceTokens);

    /// <summary>Outcome of a purchase with idempotency key. Includes the new
    /// CR balance so the UI updates instantly without polling /me. Queued
    /// = the purchase could not reach the server and was handed to the
    /// action queue, which will send it when connectivity returns.</summary>
    public sealed record PurchaseOutcome(
        bool Ok,
        string? Error,
        long? PurchaseId,
        long? EntitlementId,
        long? LedgerEntryId,
        long? NewCrBalance,
        string ItemKey,
        bool Indeterminate,
        bool Queued = false);

    private static void LogPurchaseTrace(string step, string details)
    {
    }

    private readonly ServerAuthBridge? _auth;
    private readonly L6DB2Cache? _cache;
    private readonly ActionQueue? _queue;

    /// <summary>
    /// This constructor leaves auth null, so every authenticated call fails as not signed in and
    /// the catalog is fetched anonymously.
    /// </summary>
    public ServerStoreClient() : this(null!, null, null)
    {
    }

    /// <summary>The cache supplies the per-user purchase HMAC key used to sign
    /// purchase and redeem requests; the queue receives purchases that could
    /// not reach the server after all retries.</summary>
    public ServerStoreClient(ServerAuthBridge auth, L6DB2Cache? cache = null, ActionQueue? queue = null)
    {
        _auth  = auth;
        _cache = cache;
        _queue = queue;
    }

    /// <summary>Fetch the current store catalog. Empty list on failure.</summary>
    public async Task<IReadOnlyList<ServerStoreItem>> FetchCatalogAsync(CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://evmeren.app/api/store/catalog");
            // The catalog is requested anonymously when no token is available; a token is attached
            // only if present.
            var token = _auth?.AccessToken;
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return Array.Empty<ServerStoreItem>();
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A body without an "items" array is treated like a failed request and yields an empty
            // catalog.
            if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                return Array.Empty<ServerStoreItem>();

            var list = new List<ServerStoreItem>();
            foreach (var i in items.EnumerateArray())
            {
                string key      = i.TryGetProperty("key",         out var k)  && k.ValueKind  == JsonValueKind.String ? k.GetString()  ?? "" : "";
                string display  = i.TryGetProperty("displayName", out var dn) && dn.ValueKind == JsonValueKind.String ? dn.GetString() ?? "" : "";
                string desc     = i.TryGetProperty("description", out var d)  && d.ValueKind  == JsonValueKind.String ? d.GetString()  ?? "" : "";
                string cat      = i.TryGetProperty("category",    out var c)  && c.ValueKind  == JsonValueKind.String ? c.GetString()  ?? "" : "";
                // GetInt64 throws on a non-number value; the outer catch then drops the whole
                // catalog, not just this item.
                long   price    = i.TryGetProperty("priceCr",     out var p)  ? p.GetInt64() : 0;
                string? img     = i.TryGetProperty("imageUrl",    out var iu) && iu.ValueKind == JsonValueKind.String ? iu.GetString() : null;
                bool   avail    = i.TryGetProperty("isAvailable",   out var av) && av.ValueKind == JsonValueKind.True;
                bool   comingSoon = i.TryGetProperty("isComingSoon",  out var cs) && cs.ValueKind == JsonValueKind.True;
                // Defaults when absent: required level 1, sort order 0, nag interval 300 seconds,
                // prestige 0, price 0.
                int    lvl      = i.TryGetProperty("requiredLevel", out var rl) ? rl.GetInt32() : 1;
                // Premium catalog metadata (BadgeLabel / IsFeatured / Features[]).
                string? badgeLabel = i.TryGetProperty("badgeLabel", out var bl) && bl.ValueKind == JsonValueKind.String ? bl.GetString() : null;
                bool    featured   = i.TryGetProperty("isFeatured", out var fe) && fe.ValueKind == JsonValueKind.True;
                string[]? features = null;
                if (i.TryGetProperty("features", out var feat) && feat.ValueKind == JsonValueKind.Array)
                {
                    var featList = new List<string>();
                    foreach (var f in feat.EnumerateArray())
                    {
                        if (f.ValueKind == JsonValueKind.String) featList.Add(f.GetString() ?? "");
                    }
                    // An empty or all-non-string features array becomes null, the same as a
                    // missing one.
                    features = featList.Count > 0 ? featList.ToArray() : null;
                }
                int sortOrder = i.TryGetProperty("sortOrder", out var so) ? so.GetInt32() : 0;
                bool nagEnabled = i.TryGetProperty("isNagPaywallEnabled", out var ne) && ne.ValueKind == JsonValueKind.True;
                int nagInterval = i.TryGetProperty("nagIntervalSeconds", out var ni) ? ni.GetInt32() : 300;
                bool proDiscount = i.TryGetProperty("proDiscountApplied", out var pd) && pd.ValueKind == JsonValueKind.True;
                int reqPrestige = i.TryGetProperty("requiredPrestige", out var rp) ? rp.GetInt32() : 0;
                long priceTokens = i.TryGetProperty("priceTokens", out var pt) ? pt.GetInt64() : 0;
                list.Add(new ServerStoreItem(key, display, desc, cat, price, img, avail, comingSoon, lvl, badgeLabel, featured, features, sortOrder, nagEnabled, nagInterval, proDiscount, reqPrestige, priceTokens));
            }
            return list;
        }
        catch
        {
            return Array.Empty<ServerStoreItem>();
        }
    }

    /// <summary>Purchase an item via the server. Idempotent via the idempotencyKey
    /// form field. Retries with backoff, with a single silent token refresh on
    /// 401; when every attempt fails the purchase is handed to the ActionQueue
    /// if one is available.</summary>
    public async Task<PurchaseOutcome> PurchaseAsync(
        string itemKey,
        string? idempotencyKey = null,
        CancellationToken ct = default)
    {
        LogPurchaseTrace("D", $"PurchaseAsync called: itemKey={itemKey}, idempotencyKey={idempotencyKey}");

        var token = _auth?.AccessToken;
        if (string.IsNullOrEmpty(token))
        {
            LogPurchaseTrace("D", "ERROR: not_signed_in (token is null/empty)");
            // Without a token nothing is sent or queued; the purchase simply fails as
            // not_signed_in.
            return new PurchaseOutcome(false, "not_signed_in", null, null, null, null, itemKey, false);
        }

        // The key is fixed before the retry loop so every attempt and any queued replay carry the
        // same value, letting the server recognise repeats of one purchase.
        idempotencyKey ??= Guid.NewGuid().ToString("N");
        LogPurchaseTrace("D", $"Using idempotencyKey={idempotencyKey}");

        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["itemKey"]        = itemKey,
            ["idempotencyKey"] = idempotencyKey,
        });
        // The form is encoded once into bytes because each attempt needs fresh content; every
        // retry wraps these same bytes in a new ByteArrayContent.
        var formBytes = await form.ReadAsByteArrayAsync(ct);

        // Backoffs: [1, 2, 3, 4, 5]s = 15s total across 5 attempts. Plus the
        // initial attempt = 6 round-trips visible to the user as spinner.
        var backoffs = new[]
        {
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(5),
        };
        // Five backoffs give six attempts; waits total 1+2+3+4+5 = 15 seconds, not counting up to
        // 15 seconds of HTTP timeout per attempt.
        var maxAttempts = backoffs.Length + 1;
        var refreshedOnce = false;
        Exception? lastEx = null;

        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            var isLast = attempt == maxAttempts - 1;
            if (attempt > 0)
            {
                // No wait precedes the first attempt; attempt n waits backoffs[n-1]. Cancellation
                // during a wait returns "canceled" instead of queuing.
                try { await Task.Delay(backoffs[attempt - 1], ct); }
                catch (OperationCanceledException) { return new PurchaseOutcome(false, "canceled", null, null, null, null, itemKey, false); }
            }

            try
            {
                // HttpContent is single-use in .NET — build per attempt.
                using var req = new HttpRequestMessage(HttpMethod.Post, "https://evmeren.app/api/store/purchase")
                {
                    Content = new ByteArrayContent(formBytes)
                    {
                        Headers = { ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded") },
                    },
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // HMAC-SHA256(userPurchaseKey, itemKey:idempotencyKey:timestamp) signature.
                // The request is still sent unsigned when no key is cached.
                var hmacKeyB64 = _cache?.Current?.PurchaseHmacKey;
                if (!string.IsNullOrEmpty(hmacKeyB64))
                {
                    try
                    {
                        // A malformed Base64 key throws here and is caught below, so the request
                        // goes out unsigned instead of failing.
                        var userKey = Convert.FromBase64String(hmacKeyB64);
                        // The timestamp is taken per attempt, so each retry gets a fresh signature
                        // over the same item and idempotency key.
                        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        // Signed message example: item "sword", key "ab12", ts 1700000000 gives
                        // "sword:ab12:1700000000".
                        var message = $"{itemKey}:{idempotencyKey}:{ts}";
                        using var hmac = new HMACSHA256(userKey);
                        var mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
                        req.Headers.Add("X-EvmeRen-Purchase-Timestamp", ts.ToString());
                        req.Headers.Add("X-EvmeRen-Purchase-Signature", Convert.ToBase64String(mac));
                    }
                    catch
                    {
                        // HMAC failure shouldn't block the purchase.
                    }
                }

                using var resp = await Http.SendAsync(req, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                var code = (int)resp.StatusCode;
                LogPurchaseTrace("E", $"HTTP response: StatusCode={code}, BodyLength={body.Length}, First200Chars={body.Substring(0, Math.Min(200, body.Length))}");

                var parsed = TryParse(body, itemKey);
                if (parsed is not null)
                {
                    // Don't retry when the server returned a structured business/auth error.
                    // Only retry on 5xx (server hiccup).
                    if (code >= 500 && !isLast) { lastEx = new HttpRequestException($"server {code}"); continue; }
                    return parsed;
                }

                // 401: try one silent refresh then retry once.
                if (code == 401)
                {
                    // Only one refresh is attempted per call; a second 401 after a refresh, or a
                    // failed refresh, ends the call as not_signed_in without queuing.
                    var refreshed = !refreshedOnce && _auth is not null && await _auth.RefreshAsync(ct);
                    if (refreshed)
                    {
                        refreshedOnce = true;
                        // The refreshed token replaces the captured one so later attempts send it;
                        // if the bridge returns null the old token is kept.
                        token = _auth!.AccessToken ?? token;
                        // A 401 on the final attempt still returns not_signed_in even after a
                        // successful refresh, since no attempt is left to use the new token.
                        if (!isLast) continue;
                    }
                    return new PurchaseOutcome(false, "not_signed_in", null, null, null, null, itemKey, false);
                }

                // Non-JSON or unexpected status — treat as failure, but only
                // give up on the last attempt. Earlier attempts may have been
                // transient.
                lastEx = new HttpRequestException($"non-json body (status {code}, {body.Length} bytes)");
                if (!isLast) continue;

                // Last attempt and still bad response — fall through to the queue fallback.
                break;
            }
            catch (TaskCanceledException tcx)
            {
                lastEx = tcx;
                if (isLast) break;
                continue;
            }
            catch (HttpRequestException hex)
            {
                lastEx = hex;
                if (isLast) break;
                continue;
            }
        }

        // All retries exhausted with transient/5xx/unparseable — queue the
        // purchase when a queue is available.
        if (_queue is not null)
        {
            // The queued form reuses the same idempotency key, so a later replay and any attempt
            // that did reach the server resolve to one purchase.
            _queue.Enqueue("/api/store/purchase", new Dictionary<string, string>
            {
                ["itemKey"]        = itemKey,
                ["idempotencyKey"] = idempotencyKey,
            });
            // Queued outcomes set both Indeterminate and Queued; the caller cannot yet know
            // whether the server already applied an earlier attempt.
            return new PurchaseOutcome(false, "purchase_queued", null, null, null, null, itemKey, true, true);
        }

        // With no queue the result is indeterminate: an attempt may have succeeded server-side
        // even though no readable reply arrived.
        return new PurchaseOutcome(false, "purchase_indeterminate", null, null, null, null, itemKey, true);
    }

    /// <summary>Redeem an earned prestige-tier item via the free-redeem endpoint.
    /// No credit deduction; the HMAC signature is sent only when a key is
    /// cached (the prestige prerequisite is its own gate). The caller is
    /// responsible for having called PrestigeStore.TryRedeem to escrow-down
    /// the in-store balance BEFORE calling this method.
    /// On server-hard-failure (network down, 5xx, schema mismatch) after
    /// the retries, "redeem_unavailable" is returned; nothing is queued.</summary>
    public async Task<RedeemOutcome> RedeemAsync(
        string itemKey,
        string? idempotencyKey = null,
        CancellationToken ct = default)
    {
        var token = _auth?.AccessToken;
        if (string.IsNullOrEmpty(token))
            return new RedeemOutcome(false, "not_signed_in", null, null, itemKey);

        // Generated once per call so all three attempts share one idempotency key.
        idempotencyKey ??= Guid.NewGuid().ToString("N");

        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["itemKey"]        = itemKey,
            ["idempotencyKey"] = idempotencyKey,
        });
        var formBytes = await form.ReadAsByteArrayAsync(ct);

        // Two backoffs give three attempts with 1 + 2 = 3 seconds of waiting in total.
        var backoffs = new[]
        {
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
        };
        var maxAttempts = backoffs.Length + 1;
        var refreshedOnce = false;

        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            var isLast = attempt == maxAttempts - 1;
            if (attempt > 0)
            {
                try { await Task.Delay(backoffs[attempt - 1], ct); }
                catch (OperationCanceledException) { return new RedeemOutcome(false, "canceled", null, null, itemKey); }
            }

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, "https://evmeren.app/api/prestige/redeem")
                {
                    Content = new ByteArrayContent(formBytes)
                    {
                        Headers = { ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded") },
                    },
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // Optional HMAC signature header.
                var hmacKeyB64 = _cache?.Current?.PurchaseHmacKey;
                if (!string.IsNullOrEmpty(hmacKeyB64))
                {
                    try
                    {
                        var userKey  = Convert.FromBase64String(hmacKeyB64);
                        var ts       = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        var message  = $"{itemKey}:{idempotencyKey}:{ts}";
                        using var hmac = new HMACSHA256(userKey);
                        var mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
                        req.Headers.Add("X-EvmeRen-Purchase-Timestamp", ts.ToString());
                        req.Headers.Add("X-EvmeRen-Purchase-Signature", Convert.ToBase64String(mac));
                    }
                    catch { }
                }

                using var resp = await Http.SendAsync(req, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                var code = (int)resp.StatusCode;

                var parsed = TryParseRedeem(body, itemKey);
                if (parsed is not null)
                {
                    // As with purchases, a structured 5xx is retried, and on the last attempt the
                    // parsed body is returned as is.
                    if (code >= 500 && !isLast) continue;
                    return parsed;
                }

                if (code == 401)
                {
                    var refreshed = !refreshedOnce && _auth is not null && await _auth.RefreshAsync(ct);
                    if (refreshed)
                    {
                        refreshedOnce = true;
                        token = _auth!.AccessToken ?? token;
                        if (!isLast) continue;
                    }
                    return new RedeemOutcome(false, "not_signed_in", null, null, itemKey);
                }

                // Unparseable bodies and unexpected statuses are retried; after the last attempt
                // the loop exits to redeem_unavailable.
                if (!isLast) continue;
                break;
            }
            catch (TaskCanceledException)
            {
                if (isLast) break;
                continue;
            }
            catch (HttpRequestException)
            {
                if (isLast) break;
                continue;
            }
        }

        // All retries exhausted — no action-queue fallback for the redeem
        // path. PrestigeStore owns retry semantics here; the escrow-down
        // already happened, so the redeem can be retried later via
        // PrestigeStore itself, not via the queue.
        return new RedeemOutcome(false, "redeem_unavailable", null, null, itemKey);
    }

    /// <summary>Parse a free-redeem response. The shape differs from the
    /// purchase endpoint (entitlement-shaped, no credit balance) so
    /// TryParse's purchase shape wouldn't round-trip.</summary>
    private static RedeemOutcome? TryParseRedeem(string json, string itemKey)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            bool   ok    = root.TryGetProperty("ok",    out var okEl)    && okEl.ValueKind    == JsonValueKind.True;
            string? error = root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String ? errEl.GetString() : null;
            // A body with neither ok=true nor an error string is treated as unparseable, so the
            // caller retries instead of reporting it.
            if (!ok && string.IsNullOrEmpty(error)) return null;

            long? entitlementId = root.TryGetProperty("entitlementId", out var entEl) && entEl.ValueKind == JsonValueKind.Number ? entEl.GetInt64() : null;
            long? prestigeTokens = root.TryGetProperty("prestigeTokens", out var toksEl) && toksEl.ValueKind == JsonValueKind.Number ? toksEl.GetInt64() : null;
            string resultItemKey = root.TryGetProperty("itemKey", out var ikEl) && ikEl.ValueKind == JsonValueKind.String ? ikEl.GetString() ?? itemKey : itemKey;

            return new RedeemOutcome(ok, error, entitlementId, prestigeTokens, resultItemKey);
        }
        catch { return null; }
    }

    /// <summary>Result of a redeem call (free-redeem endpoint at
    /// /api/prestige/redeem; no credit charge).
    /// PrestigeStore owns the durable unlock side effect after Ok=true.</summary>
    public sealed record RedeemOutcome(
        bool Ok,
        string? Error,
        long? EntitlementId,
        long? PrestigeTokens,
        string ItemKey);

    /// <summary>Fetch the user's server-granted entitlements.
    /// Keys is the canonical entitlement list (one string per granted SKU).
    /// Token is the fresh JWT carrying these entitlements, when the server
    /// returned one.</summary>
    public async Task<EntitlementsBundle> GetEntitlementsAsync(CancellationToken ct = default)
    {
        var token = _auth?.AccessToken;
        if (string.IsNullOrEmpty(token))
            return new EntitlementsBundle(false, Array.Empty<string>(), null, null, null);

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://evmeren.app/api/me/entitlements");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return new EntitlementsBundle(false, Array.Empty<string>(), null, null, null);
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var keys = new List<string>();
            // Non-string entries are skipped; a missing array still yields Ok=true with no keys.
            if (root.TryGetProperty("entitlements", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in arr.EnumerateArray()) if (e.ValueKind == JsonValueKind.String) keys.Add(e.GetString() ?? "");
            }
            string[]? ownedKeys = null;
            if (root.TryGetProperty("ownedKeys", out var oarr) && oarr.ValueKind == JsonValueKind.Array)
            {
                var ol = new List<string>();
                foreach (var e in oarr.EnumerateArray()) if (e.ValueKind == JsonValueKind.String) ol.Add(e.GetString() ?? "");
                // OwnedKeys stays null when the field is absent, which differs from an empty array
                // sent by the server.
                ownedKeys = ol.ToArray();
            }
            string? jwt = root.TryGetProperty("token", out var tk) && tk.ValueKind == JsonValueKind.String ? tk.GetString() : null;
            DateTime? exp = null;
            // Timestamps without a zone are read as UTC and normalised to UTC.
            if (root.TryGetProperty("tokenExpiresUtc", out var ex) && ex.ValueKind == JsonValueKind.String
                && DateTime.TryParse(ex.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)) exp = d;
            return new EntitlementsBundle(true, keys.ToArray(), jwt, exp, ownedKeys);
        }
        catch
        {
            return new EntitlementsBundle(false, Array.Empty<string>(), null, null, null);
        }
    }

    public sealed record EntitlementsBundle(bool Ok, string[] Keys, string? Token, DateTime? ExpiresUtc, string[]? OwnedKeys = null);

    /// <summary>One row in the user's purchase history. Maps from the
    /// /api/me/purchases JSON shape.</summary>
    public sealed record ServerPurchaseRecord(
        long   Id,
        string ItemKey,
        long   AmountCr,
        string Status,
        DateTime CreatedUtc,
        string? ItemName);

    /// <summary>Fetch the purchase history from /api/me/purchases.
    /// Empty list on any failure (auth fault, network blip, malformed JSON).</summary>
    public async Task<IReadOnlyList<ServerPurchaseRecord>> GetServerPurchaseHistoryAsync(
        int limit = 100, CancellationToken ct = default)
    {
        var token = _auth?.AccessToken;
        if (string.IsNullOrEmpty(token)) return Array.Empty<ServerPurchaseRecord>();

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"https://evmeren.app/api/me/purchases?limit={limit}");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return Array.Empty<ServerPurchaseRecord>();
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var list = new List<ServerPurchaseRecord>();
            if (root.TryGetProperty("purchases", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in arr.EnumerateArray())
                {
                    // The id is read from "purchaseId" first, then "id"; 0 means neither was a
                    // number.
                    long   id    = e.TryGetProperty("purchaseId", out var pidEl) && pidEl.ValueKind == JsonValueKind.Number ? pidEl.GetInt64() :
                                   e.TryGetProperty("id", out var idEl)           && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt64() : 0L;
                    string key   = e.TryGetProperty("itemKey", out var kEl)      && kEl.ValueKind == JsonValueKind.String ? kEl.GetString() ?? "" : "";
                    // A non-numeric amountCr throws and the outer catch returns an empty history.
                    long   amt   = e.TryGetProperty("amountCr", out var aEl)     ? aEl.GetInt64() : 0L;
                    string status= e.TryGetProperty("status", out var sEl)       && sEl.ValueKind == JsonValueKind.String ? sEl.GetString() ?? "" : "";
                    string? name = e.TryGetProperty("displayName", out var dnEl)  && dnEl.ValueKind == JsonValueKind.String ? dnEl.GetString() :
                                   e.TryGetProperty("itemName", out var nEl)       && nEl.ValueKind == JsonValueKind.String ? nEl.GetString() : null;
                    // A missing or unparseable createdUtc falls back to the current time, so such
                    // rows look newly made.
                    DateTime created = DateTime.UtcNow;
                    if (e.TryGetProperty("createdUtc", out var cEl) && cEl.ValueKind == JsonValueKind.String
                        && DateTime.TryParse(cEl.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d))
                        created = d;
                    list.Add(new ServerPurchaseRecord(id, key, amt, status, created, name));
                }
            }
            return list;
        }
        catch
        {
            return Array.Empty<ServerPurchaseRecord>();
        }
    }

    /// <summary>Request a refund for a specific purchase.
    /// Calls /api/store/refund-request.
    /// Returns true on success, false on any failure (signed out, network blip, server error).</summary>
    public async Task<bool> RequestRefundAsync(long purchaseId, string reason, CancellationToken ct = default)
    {
        var token = _auth?.AccessToken;
        if (string.IsNullOrEmpty(token)) return false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://evmeren.app/api/store/refund-request")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["purchaseId"] = purchaseId.ToString(),
                    ["reason"] = reason ?? "",
                }),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            // Only the status code is checked; the response body is ignored.
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private static PurchaseOutcome? TryParse(string json, string itemKey)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // Server field naming — purchase/entitlement/ledger/newCr
            bool   ok    = root.TryGetProperty("ok",    out var okEl)     && okEl.ValueKind    == JsonValueKind.True;
            string? error= root.TryGetProperty("error", out var errEl)  && errEl.ValueKind == JsonValueKind.String ? errEl.GetString() : null;
            // Neither ok=true nor an error string means the body is not a recognised reply;
            // returning null lets PurchaseAsync retry it.
            if (!ok && string.IsNullOrEmpty(error)) return null;

            long? pId   = root.TryGetProperty("purchaseId",    out var pidEl) && pidEl.ValueKind    == JsonValueKind.Number ? pidEl.GetInt64() : null;
            long? entId = root.TryGetProperty("entitlementId", out var entEl) && entEl.ValueKind    == JsonValueKind.Number ? entEl.GetInt64() : null;
            long? lid   = root.TryGetProperty("ledgerEntryId", out var ledEl)&& ledEl.ValueKind    == JsonValueKind.Number ? ledEl.GetInt64() : null;
            long? newCr = root.TryGetProperty("newCr",         out var balEl) && balEl.ValueKind    == JsonValueKind.Number ? balEl.GetInt64() : null;
            // The item key the server echoes wins over the requested one; a missing or null key
            // falls back to the requested key.
            string resultItemKey = root.TryGetProperty("itemKey", out var ikEl) && ikEl.ValueKind == JsonValueKind.String
                ? ikEl.GetString() ?? itemKey : itemKey;

            // Indeterminate and Queued are always false here because a parsed reply is a definite
            // server answer.
            return new PurchaseOutcome(ok, error, pId, entId, lid, newCr, resultItemKey, false, false);
        }
        catch { return null; }
    }
}
