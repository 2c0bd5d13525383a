/*
 * Wraps the server's economy and achievement HTTP endpoints so that balances, unlocks, toasts,
 * prestige and mastery rewards are decided by the server and only read back here. Every call takes
 * the bearer token from the shared auth bridge. On a 401 it asks the bridge to refresh and then
 * sends the same request again. Action posts go through ExecuteAsync, which adds an idempotency
 * key, puts the request on the action queue when the token is missing, the server returns 429 or
 * 5xx, or the call throws, and merges successful balances into the L6DB2 cache. The other
 * endpoints build their own requests and turn any failure into an empty, false or error-shaped
 * result instead of queueing it.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace EvmeRen.Services.Server;

/// <summary>
/// Thin HTTP client for server-authoritative economy actions.
/// The server is the single source of truth — the desktop never writes Cr/XP/GS locally.
/// </summary>
public sealed class ServerEconomyClient
{
    /// <summary>
    /// One static client serves every instance and every request. The 15-second timeout surfaces as
    /// an exception, which each method's catch turns into its failure result; in ExecuteAsync that
    /// failure result means the request is queued.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Supplies AccessToken, RefreshToken and RefreshAsync. Each method reads AccessToken again on
    /// entry, so a recursive retry after a refresh picks up the new token.
    /// </summary>
    private readonly ServerAuthBridge _auth;
    /// <summary>
    /// Holds the Current snapshot that UpdateCacheFromResult edits in place and pushes back with
    /// Update after a successful action.
    /// </summary>
    private readonly L6DB2Cache _cache;
    /// <summary>
    /// Receives the path and the full form, idempotency key included, for requests that
    /// ExecuteAsync could not complete now.
    /// </summary>
    private readonly ActionQueue _queue;

    public ServerEconomyClient(ServerAuthBridge auth, L6DB2Cache cache, ActionQueue queue)
    {
        _auth = auth;
        _cache = cache;
        _queue = queue;
    }

    /// <summary>Claim a specific achievement via the server's unlock gatekeeper.</summary>
    public Task<ActionResult> ClaimAchievementAsync(string achievementKey, string? idempotencyKey = null, CancellationToken ct = default)
        => ExecuteAsync("/api/actions/claim-achievement", new Dictionary<string, string>
        {
            ["achievementKey"] = achievementKey,
        }, idempotencyKey, ct);

    /// <summary>Claim an achievement through the server's optimistic-claim endpoint.</summary>
    public Task<ActionResult> ClaimAchievementOptimisticAsync(string achievementKey, string? idempotencyKey = null, CancellationToken ct = default)
        => ExecuteAsync("/api/actions/claim-achievement-optimistic", new Dictionary<string, string>
        {
            ["achievementKey"] = achievementKey,
        }, idempotencyKey, ct);

    /// <summary>
    /// Client-assert unlock: the detectors already observed the user did the thing.
    /// </summary>
    public Task<ActionResult> UnlockAchievementAsync(string achievementKey, CancellationToken ct = default)
        => ExecuteAsync("/api/actions/unlock-achievement", new Dictionary<string, string>
        {
            ["achievementKey"] = achievementKey,
            ["source"] = "client_assert",
        }, null, ct);

    /// <summary>Ask the server to witness every achievement it can — returns newly unlocked keys.</summary>
    public async Task<IReadOnlyList<string>> SweepAchievementsAsync(CancellationToken ct = default)
    {
        // Without an access token no request is sent and the sweep reports nothing. Unlike
        // ExecuteAsync, the sweep is not queued.
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
            return Array.Empty<string>();
        try
        {
            // The endpoint takes no fields, but a POST with an empty form-encoded body is sent so
            // the request still carries a content type.
            var req = new HttpRequestMessage(HttpMethod.Post, "https://api.economy-hub.example/api/actions/sweep-achievements")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>()),
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                // After a successful refresh the whole method runs again from the top. That
                // re-reads the token and sends a fresh request message, because a message that has
                // already been sent cannot be sent a second time.
                if (await _auth.RefreshAsync(ct))
                    return await SweepAchievementsAsync(ct);
                return Array.Empty<string>();
            }
            if (!resp.IsSuccessStatusCode)
                return Array.Empty<string>();
            // Only string entries that are not empty are kept. For example,
            // {"unlocked":["a","",3]} gives ["a"], and a body without an "unlocked" array gives an
            // empty list.
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!root.TryGetProperty("unlocked", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<string>();
            var list = new List<string>();
            foreach (var el in arr.EnumerateArray())
                if (el.ValueKind == JsonValueKind.String)
                {
                    var s = el.GetString();
                    if (!string.IsNullOrEmpty(s))
                        list.Add(s);
                }
            return list;
        }
        catch
        {
            // Timeouts, network errors and malformed JSON all end here. The caller therefore sees
            // a failed sweep the same way as a sweep that unlocked nothing.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Pull the badges whose toasts the server still has pending.
    /// Returns an empty list on any failure so the caller can no-op silently.
    /// </summary>
    public async Task<IReadOnlyList<PendingToast>> GetPendingToastsAsync(CancellationToken ct = default)
    {
        // Like the sweep, this returns an empty list instead of queueing when no one is signed in.
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
            return Array.Empty<PendingToast>();
        try
        {
            // A GET needs no body, unlike the POST endpoints in this class.
            var req = new HttpRequestMessage(HttpMethod.Get, "https://api.economy-hub.example/api/achievements/pending-toasts");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (await _auth.RefreshAsync(ct))
                    return await GetPendingToastsAsync(ct);
                return Array.Empty<PendingToast>();
            }
            if (!resp.IsSuccessStatusCode)
                return Array.Empty<PendingToast>();
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // The payload must have an "items" array at the top level. Any other shape yields no
            // toasts.
            if (!root.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<PendingToast>();
            var list = new List<PendingToast>();
            foreach (var el in arr.EnumerateArray())
            {
                // Entries that are not objects are skipped, and entries with no string "key" are
                // dropped at the next check, because the key is what MarkToastShownAsync needs
                // later.
                if (el.ValueKind != JsonValueKind.Object) continue;
                var key = el.TryGetProperty("key", out var kEl) && kEl.ValueKind == JsonValueKind.String ? kEl.GetString() ?? string.Empty : string.Empty;
                if (string.IsNullOrEmpty(key)) continue;
                // A missing name, description or icon, or one that is not a string, becomes an
                // empty string, so the record never holds null text.
                var name = el.TryGetProperty("name", out var nEl) && nEl.ValueKind == JsonValueKind.String ? nEl.GetString() ?? string.Empty : string.Empty;
                var desc = el.TryGetProperty("description", out var dEl) && dEl.ValueKind == JsonValueKind.String ? dEl.GetString() ?? string.Empty : string.Empty;
                var icon = el.TryGetProperty("icon", out var iEl) && iEl.ValueKind == JsonValueKind.String ? iEl.GetString() ?? string.Empty : string.Empty;
                // A missing or non-numeric reward reads as 0. A number that does not fit a long,
                // such as 1.5, makes GetInt64 throw. The catch then drops the whole list, not just
                // that entry.
                long cr = el.TryGetProperty("rewardCr", out var crEl) && crEl.ValueKind == JsonValueKind.Number ? crEl.GetInt64() : 0;
                long xp = el.TryGetProperty("rewardXp", out var xpEl) && xpEl.ValueKind == JsonValueKind.Number ? xpEl.GetInt64() : 0;
                long gs = el.TryGetProperty("rewardGs", out var gsEl) && gsEl.ValueKind == JsonValueKind.Number ? gsEl.GetInt64() : 0;
                list.Add(new PendingToast(key, name, desc, icon, cr, xp, gs));
            }
            return list;
        }
        catch
        {
            return Array.Empty<PendingToast>();
        }
    }

    /// <summary>
    /// Mark a badge's toast as shown on the server.
    /// Returns true only when the server answers ok and shown.
    /// </summary>
    public async Task<bool> MarkToastShownAsync(string key, CancellationToken ct = default)
    {
        // A blank key is rejected before any token check or network call.
        if (string.IsNullOrWhiteSpace(key)) return false;
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return false;
        try
        {
            // The key travels in the query string and is escaped, so characters such as '&' or
            // spaces cannot break the URL. The form body is empty.
            var req = new HttpRequestMessage(HttpMethod.Post, "https://api.economy-hub.example/api/achievements/toast-shown?key=" + Uri.EscapeDataString(key))
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>()),
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (await _auth.RefreshAsync(ct))
                    return await MarkToastShownAsync(key, ct);
                return false;
            }
            if (!resp.IsSuccessStatusCode)
                return false;
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Both flags must be the JSON literal true. A string "true" or a number 1 counts as
            // false, so the toast is treated as not yet marked.
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            var shown = root.TryGetProperty("shown", out var shownEl) && shownEl.ValueKind == JsonValueKind.True;
            return ok && shown;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Perform a server-authoritative prestige reset. Returns the prestige count
    /// and level reported by the server.
    /// </summary>
    public async Task<PrestigeResult> PrestigeAsync(CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
            return new PrestigeResult(false, 0, 0, "not_signed_in");
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "https://api.economy-hub.example/api/progression/prestige")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>()),
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (await _auth.RefreshAsync(ct))
                    return await PrestigeAsync(ct);
                return new PrestigeResult(false, 0, 0, "unauthorized");
            }
            // No success-status check happens here. The body of a 4xx or 5xx reply is parsed the
            // same way, so the server's "error" string reaches the caller. A body that is not JSON
            // throws and ends in the catch below.
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            int prestige = root.TryGetProperty("prestige", out var pEl) && pEl.ValueKind == JsonValueKind.Number ? pEl.GetInt32() : 0;
            int level = root.TryGetProperty("level", out var lEl) && lEl.ValueKind == JsonValueKind.Number ? lEl.GetInt32() : 0;
            string? err = root.TryGetProperty("error", out var eEl) && eEl.ValueKind == JsonValueKind.String ? eEl.GetString() : null;
            return new PrestigeResult(ok, prestige, level, err);
        }
        catch (Exception ex)
        {
            // The exception message becomes the Error text. That covers timeouts, network failures
            // and unparsable bodies.
            return new PrestigeResult(false, 0, 0, ex.Message);
        }
    }

    /// <summary>Mark a game complete for awards.</summary>
    public Task<ActionResult> MarkCompleteAsync(string gameId, string platform, int playtimeMinutes, string? idempotencyKey = null, CancellationToken ct = default, string? completionKind = null, string? gameName = null)
        => ExecuteAsync("/api/actions/mark-complete", new Dictionary<string, string>
        {
            ["gameId"] = gameId,
            ["platform"] = platform,
            ["playtimeMinutes"] = playtimeMinutes.ToString(),
            ["completionKind"] = completionKind ?? "",
            ["gameName"] = gameName ?? "",
        }, idempotencyKey, ct);

    /// <summary>Claim the daily reward.</summary>
    public Task<ActionResult> DailyRewardAsync(string? idempotencyKey = null, CancellationToken ct = default)
        => ExecuteAsync("/api/actions/daily-reward", new Dictionary<string, string>(), idempotencyKey, ct);

    /// <summary>Report an in-app activity — e.g. "launch", "magazine_read", "game_played".</summary>
    public Task<ActionResult> ActivityAsync(string activityName, string? context = null, int playtimeMinutes = 0, string? idempotencyKey = null, CancellationToken ct = default, string? platform = null)
    {
        // The activity is reported through the mark-complete endpoint, with a synthetic game id in
        // place of a real one. For example, activityName "launch" with context "home" gives
        // "activity:launch:home", and a null or empty context gives "activity:launch".
        var idemKey = $"activity:{activityName}{(string.IsNullOrEmpty(context) ? "" : $":{context}")}";
        // A blank platform is sent as "client".
        var plat = string.IsNullOrWhiteSpace(platform) ? "client" : platform!;
        // Each call gets a new GUID unless the caller passes a key, so repeated reports of the
        // same activity are separate requests. completionKind and gameName are left null and are
        // sent as empty strings.
        return MarkCompleteAsync(idemKey, plat, playtimeMinutes, idempotencyKey ?? Guid.NewGuid().ToString("N"), ct);
    }

    /// <summary>
    /// Retro-reward endpoint for activities that flow through the server.
    /// </summary>
    public Task<ActionResult> RetroRewardAsync(string activity, string? context = null, string? idempotencyKey = null, CancellationToken ct = default)
    {
        // A null context is sent as an empty field, not left out. A new GUID is made here when no
        // key is given, so ExecuteAsync's own default never applies to this path.
        var path = "/api/actions/retro-reward";
        var form = new Dictionary<string, string>
        {
            ["activity"] = activity,
            ["context"] = context ?? string.Empty,
        };
        return ExecuteAsync(path, form, idempotencyKey ?? Guid.NewGuid().ToString("N"), ct);
    }

    /// <summary>
    /// When no key is given, the default is derived from challengeId, so every report of the same
    /// challenge shares one key. For example, "w12" gives "challenge:w12". The description goes out
    /// as the form field "desc", and any null argument is sent as an empty string.
    /// </summary>
    public Task<ActionResult> ChallengeCompleteAsync(string tier, string challengeId, string? idempotencyKey = null, CancellationToken ct = default, string? name = null, string? description = null)
        => ExecuteAsync("/api/actions/challenge-complete", new Dictionary<string, string>
        {
            ["tier"] = tier ?? string.Empty,
            ["challengeId"] = challengeId ?? string.Empty,
            ["name"] = name ?? string.Empty,
            ["desc"] = description ?? string.Empty,
        }, idempotencyKey ?? $"challenge:{challengeId}", ct);

    /// <summary>Generic POST for arbitrary server action paths.</summary>
    public Task<ActionResult> PostActionAsync(string path, Dictionary<string, string> form, string? idempotencyKey = null, CancellationToken ct = default)
        => ExecuteAsync(path, form, idempotencyKey, ct);

    /// <summary>
    /// Steam Smart Mastery: report this library's Steam mastery progress (unlocked vs total)
    /// and optionally claim the reward. Rate-limited or server-error responses come back
    /// marked as queued.
    /// </summary>
    public async Task<SteamMasteryResult> CheckSteamMasteryAsync(
        string appId, int clientUnlocked, int clientTotal, bool claimReward,
        string? idempotencyKey = null, CancellationToken ct = default)
    {
        // Without a token this returns a not-signed-in result with NewLevel 1, matching the level
        // ParseSteamMasteryResult uses when the field is absent.
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
            return new SteamMasteryResult(false, "not_signed_in", false, 0, 0, 0, 0, 0, 0, 1, "not_signed_in", false);
        // The idempotency key is fixed once, here in the form, so that the retry after a refresh
        // can pass the same key back in through form["idempotencyKey"].
        var form = new Dictionary<string, string>
        {
            ["appId"] = appId ?? string.Empty,
            ["clientUnlocked"] = clientUnlocked.ToString(),
            ["clientTotal"] = clientTotal.ToString(),
            ["claimReward"] = claimReward ? "true" : "false",
            ["idempotencyKey"] = idempotencyKey ?? Guid.NewGuid().ToString("N"),
        };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "https://api.economy-hub.example/api/actions/steam-mastery-check")
            {
                Content = new FormUrlEncodedContent(form),
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (await _auth.RefreshAsync(ct))
                    return await CheckSteamMasteryAsync(appId, clientUnlocked, clientTotal, claimReward, form["idempotencyKey"], ct);
                return new SteamMasteryResult(false, "unauthorized", false, 0, 0, 0, 0, 0, 0, 1, "unauthorized", false);
            }
            var statusCode = (int)resp.StatusCode;
            // Rate limits and server errors return Queued=true with the Error "transient". This
            // method does not use _queue, so sending the report again is left to the caller.
            if (statusCode == 429 || statusCode >= 500)
                return new SteamMasteryResult(false, "queued", false, 0, 0, 0, 0, 0, 0, 1, "transient", true);
            // Other statuses, including 4xx replies, fall through, and their body is read as a
            // normal mastery result.
            var json = await resp.Content.ReadAsStringAsync(ct);
            return ParseSteamMasteryResult(json);
        }
        catch
        {
            // Timeouts, network errors and other exceptions give an "error" result with
            // Queued=false, unlike the transient case above.
            return new SteamMasteryResult(false, "error", false, 0, 0, 0, 0, 0, 0, 1, "error", false);
        }
    }

    /// <summary>
    /// Multi-platform mastery: report progress for other platforms the same way
    /// CheckSteamMasteryAsync reports Steam. verifyTicket / verifySessionId / verifyRef are
    /// sent as form fields only when present.
    /// </summary>
    public async Task<SteamMasteryResult> CheckPlatformMasteryAsync(
        string provider, string gameId, int clientUnlocked, int clientTotal, bool claimReward,
        string? idempotencyKey = null,
        string? verifyTicket = null, string? verifySessionId = null, string? verifyRef = null,
        CancellationToken ct = default)
    {
        // Same sign-in handling and result shape as CheckSteamMasteryAsync, so callers can treat
        // both kinds of report in the same way.
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
            return new SteamMasteryResult(false, "not_signed_in", false, 0, 0, 0, 0, 0, 0, 1, "not_signed_in", false);
        var form = new Dictionary<string, string>
        {
            ["provider"] = provider ?? string.Empty,
            ["gameId"] = gameId ?? string.Empty,
            ["clientUnlocked"] = clientUnlocked.ToString(),
            ["clientTotal"] = clientTotal.ToString(),
            ["claimReward"] = claimReward ? "true" : "false",
            ["idempotencyKey"] = idempotencyKey ?? Guid.NewGuid().ToString("N"),
        };
        // The optional verification fields are added only when they hold text. A blank value
        // leaves the field out instead of sending it empty.
        if (!string.IsNullOrWhiteSpace(verifyTicket)) form["verifyTicket"] = verifyTicket;
        if (!string.IsNullOrWhiteSpace(verifySessionId)) form["verifySessionId"] = verifySessionId;
        if (!string.IsNullOrWhiteSpace(verifyRef)) form["verifyRef"] = verifyRef;
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "https://api.economy-hub.example/api/actions/platform-mastery-check")
            {
                Content = new FormUrlEncodedContent(form),
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (await _auth.RefreshAsync(ct))
                    return await CheckPlatformMasteryAsync(provider, gameId, clientUnlocked, clientTotal, claimReward, form["idempotencyKey"],
                        verifyTicket, verifySessionId, verifyRef, ct);
                return new SteamMasteryResult(false, "unauthorized", false, 0, 0, 0, 0, 0, 0, 1, "unauthorized", false);
            }
            var statusCode = (int)resp.StatusCode;
            if (statusCode == 429 || statusCode >= 500)
                return new SteamMasteryResult(false, "queued", false, 0, 0, 0, 0, 0, 0, 1, "transient", true);
            var json = await resp.Content.ReadAsStringAsync(ct);
            return ParseSteamMasteryResult(json); /* same response shape */
        }
        catch
        {
            return new SteamMasteryResult(false, "error", false, 0, 0, 0, 0, 0, 0, 1, "error", false);
        }
    }

    /// <summary>
    /// Shared by both mastery checks. Each field is read only when its JSON kind matches. A missing
    /// field gives false, an empty string or 0, and NewLevel defaults to 1.
    /// </summary>
    private static SteamMasteryResult ParseSteamMasteryResult(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            var status = root.TryGetProperty("status", out var stEl) && stEl.ValueKind == JsonValueKind.String ? stEl.GetString() ?? string.Empty : string.Empty;
            var rewarded = root.TryGetProperty("rewarded", out var rEl) && rEl.ValueKind == JsonValueKind.True;
            var awardedCr = root.TryGetProperty("awardedCr", out var acrEl) && acrEl.ValueKind == JsonValueKind.Number ? acrEl.GetInt64() : 0L;
            var awardedXp = root.TryGetProperty("awardedXp", out var axpEl) && axpEl.ValueKind == JsonValueKind.Number ? axpEl.GetInt64() : 0L;
            var awardedGs = root.TryGetProperty("awardedGs", out var agsEl) && agsEl.ValueKind == JsonValueKind.Number ? agsEl.GetInt64() : 0L;
            var newCr = root.TryGetProperty("newCr", out var ncrEl) && ncrEl.ValueKind == JsonValueKind.Number ? ncrEl.GetInt64() : 0L;
            var newXp = root.TryGetProperty("newXp", out var nxpEl) && nxpEl.ValueKind == JsonValueKind.Number ? nxpEl.GetInt64() : 0L;
            var newGs = root.TryGetProperty("newGs", out var ngsEl) && ngsEl.ValueKind == JsonValueKind.Number ? ngsEl.GetInt64() : 0L;
            var newLevel = root.TryGetProperty("newLevel", out var nlEl) && nlEl.ValueKind == JsonValueKind.Number ? nlEl.GetInt32() : 1;
            string? error = root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String ? errEl.GetString() : null;
            // A parsed reply always has Queued=false. Only the 429/5xx branches in the callers set
            // it to true.
            return new SteamMasteryResult(ok, status, rewarded, awardedCr, awardedXp, awardedGs, newCr, newXp, newGs, newLevel, error, false);
        }
        catch
        {
            // A body that is not valid JSON, or a number that does not fit its target type, gives
            // the status and error "parse_error".
            return new SteamMasteryResult(false, "parse_error", false, 0, 0, 0, 0, 0, 0, 1, "parse_error", false);
        }
    }

    // Returned by the server after an economy action; the new balances are
    // applied to the L6DB2 cache so the UI reads server state for economy display.
    // AwardedCr/Xp/Gs carry what the user earned.
    public sealed record ActionResult(
        bool Ok, string? Error,
        long NewCr, long NewXp, long NewGs,
        int NewLevel,
        long? LedgerEntryId,
        long ServerVersion,
        long RemainingDailyCap,
        bool Queued,
        long AwardedCr = 0, long AwardedXp = 0, long AwardedGs = 0,
        bool AlreadyUnlocked = false,
        long HeldCr = 0);

    /// <summary>Steam Smart Mastery result: what to display and, when a reward was awarded, the new ledger balances.</summary>
    public sealed record SteamMasteryResult(
        bool Ok,
        string Status,
        bool Rewarded,
        long AwardedCr, long AwardedXp, long AwardedGs,
        long NewCr, long NewXp, long NewGs,
        int NewLevel,
        string? Error,
        bool Queued = false);

    /// <summary>Pending-toast wire shape; missing rewards read as 0.</summary>
    public sealed record PendingToast(
        string Key, string Name, string Description, string Icon,
        long RewardCr, long RewardXp, long RewardGs);

    /// <summary>Result of a prestige call: the prestige count and level reported by the server.</summary>
    public sealed record PrestigeResult(
        bool Ok, int Prestige, int Level, string? Error);

    /// <summary>
    /// allowRefresh is true only on the first attempt. The recursive call passes false, so one call
    /// refreshes the token at most once before it queues or fails.
    /// </summary>
    private async Task<ActionResult> ExecuteAsync(string path, Dictionary<string, string> form, string? idempotencyKey, CancellationToken ct, bool allowRefresh = true)
    {
        // A missing key becomes a GUID once per call. The same key is then used for the retry and
        // for any queued copy.
        idempotencyKey ??= Guid.NewGuid().ToString("N");
        // The key is written into the caller's dictionary itself. A form passed to PostActionAsync
        // therefore comes back with "idempotencyKey" added.
        form["idempotencyKey"] = idempotencyKey;

        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
        {
            // With no access token but a refresh token still held, the session is taken to be
            // recoverable. The action is queued instead of dropped.
            if (!string.IsNullOrEmpty(_auth.RefreshToken))
            {
                _queue.Enqueue(path, form);
                return new ActionResult(false, "queued", 0, 0, 0, 1, null, 0, 0, Queued: true);
            }
            // With no token of either kind the action is dropped and reported as "not_signed_in".
            return new ActionResult(false, "not_signed_in", 0, 0, 0, 1, null, 0, 0, Queued: false);
        }

        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, $"https://api.economy-hub.example{path}")
            {
                Content = new FormUrlEncodedContent(form),
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Retries once with the same path, form and key after a successful refresh.
                if (allowRefresh && await _auth.RefreshAsync(ct))
                    return await ExecuteAsync(path, form, idempotencyKey, ct, allowRefresh: false);
                // Refresh failed or was already tried — queue for retry when auth recovers
                if (!string.IsNullOrEmpty(_auth.RefreshToken))
                {
                    // Queued only when a refresh token is still present. Otherwise the result
                    // below is "unauthorized".
                    _queue.Enqueue(path, form);
                    return new ActionResult(false, "queued", 0, 0, 0, 1, null, 0, 0, Queued: true);
                }
                return new ActionResult(false, "unauthorized", 0, 0, 0, 1, null, 0, 0, Queued: false);
            }

            int transientStatus = (int)resp.StatusCode;
            // 429 and any 5xx status are queued for replay. Other error statuses, such as 400 or
            // 404, carry on to parsing so that the server's error text is returned.
            if (transientStatus == 429 || transientStatus >= 500)
            {
                _queue.Enqueue(path, form);
                return new ActionResult(false, "queued", 0, 0, 0, 1, null, 0, 0, Queued: true);
            }

            // The body is parsed whether the status was 2xx or 4xx. Its "ok" field, not the HTTP
            // status, decides success.
            var json = await resp.Content.ReadAsStringAsync(ct);
            var result = ParseResult(json);
            // Runs before the result is returned, so the cache already holds the new balances when
            // the caller reads them.
            UpdateCacheFromResult(result);
            return result;
        }
        catch
        {
            // Network failures, timeouts and cancellations all queue the action. The queued form
            // still carries the same idempotency key.
            _queue.Enqueue(path, form);
            return new ActionResult(false, "queued", 0, 0, 0, 1, null, 0, 0, Queued: true);
        }
    }

    private static ActionResult ParseResult(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // GetBoolean throws when "ok" is not a JSON boolean, so such a reply ends as
            // "parse_error" instead of a plain failure.
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            var error = root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String
                ? errEl.GetString()
                : null;
            // These numeric fields are read without a kind check. A null or string value throws
            // and turns the whole reply into "parse_error". A missing field gives 0, or level 1.
            var newCr = root.TryGetProperty("newCr", out var crEl) ? crEl.GetInt64() : 0L;
            var newXp = root.TryGetProperty("newXp", out var xpEl) ? xpEl.GetInt64() : 0L;
            var newGs = root.TryGetProperty("newGs", out var gsEl) ? gsEl.GetInt64() : 0L;
            var newLevel = root.TryGetProperty("newLevel", out var lvlEl) ? lvlEl.GetInt32() : 1;
            // An explicit JSON null for ledgerEntryId is allowed and reads as no entry, unlike the
            // numeric fields above.
            var entryId = root.TryGetProperty("ledgerEntryId", out var eidEl) && eidEl.ValueKind != JsonValueKind.Null
                ? eidEl.GetInt64()
                : (long?)null;
            var serverVersion = root.TryGetProperty("serverVersion", out var svEl) ? svEl.GetInt64() : 0L;
            var remainingDailyCap = root.TryGetProperty("remainingDailyCap", out var rdcEl) ? rdcEl.GetInt64() : 0L;
            var awardedCr = root.TryGetProperty("awardedCr", out var awCrEl) ? awCrEl.GetInt64() : 0L;
            var awardedXp = root.TryGetProperty("awardedXp", out var awXpEl) ? awXpEl.GetInt64() : 0L;
            var awardedGs = root.TryGetProperty("awardedGs", out var awGsEl) ? awGsEl.GetInt64() : 0L;
            // Only the literal true sets AlreadyUnlocked. heldCr is checked for a number before it
            // is read, so a bad value there falls back to 0 instead of failing the parse.
            var alreadyUnlocked = root.TryGetProperty("alreadyUnlocked", out var auEl) && auEl.ValueKind == JsonValueKind.True;
            var heldCr = root.TryGetProperty("heldCr", out var hcEl) && hcEl.ValueKind == JsonValueKind.Number ? hcEl.GetInt64() : 0L;
            return new ActionResult(ok, error, newCr, newXp, newGs, newLevel, entryId, serverVersion, remainingDailyCap,
                Queued: false, awardedCr, awardedXp, awardedGs, alreadyUnlocked, heldCr);
        }
        catch
        {
            return new ActionResult(false, "parse_error", 0, 0, 0, 1, null, 0, 0, Queued: false);
        }
    }

    private void UpdateCacheFromResult(ActionResult r)
    {
        // Failed actions never touch the cache, so a queued or rejected action leaves the
        // displayed balances as they were.
        if (!r.Ok) return;
        var snap = _cache.Current;
        // With no snapshot loaded there is nothing to merge into, and the server result is
        // returned without being cached.
        if (snap == null) return;
        // Merge the server's authoritative balance into the cache — UI reads
        // from the cache for economy display, so this propagates server state.
        // Responses the cache reports as stale are skipped.
        if (r.ServerVersion > 0)
        {
            // The cache judges staleness from GS, level, the cached prestige and the server
            // version. A reply it reports as stale leaves the snapshot unchanged. A reply with
            // ServerVersion 0, such as one without the field, skips the merge entirely.
            if (_cache.IsStaleMoneyPush(r.NewGs, r.NewLevel, _cache.Current?.Prestige ?? 0, r.ServerVersion))
                return;
            // The snapshot object is changed in place and then passed to Update, so it carries the
            // server's Cr, Xp, GS, level, version and daily cap together.
            snap.Cr = r.NewCr;
            snap.Xp = r.NewXp;
            snap.Gs = r.NewGs;
            snap.Level = r.NewLevel;
            snap.ProgressionServerVersion = r.ServerVersion;
            snap.DailyCapRemainingToday = r.RemainingDailyCap;
            _cache.Update(snap, false, true);
        }
    }
}
