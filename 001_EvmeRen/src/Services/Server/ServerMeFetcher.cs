/*
 * Fetches the signed-in user's profile from the server's /me endpoint and turns the JSON reply
 * into an L6DB2Cache.Snapshot that replaces the cached account state. A token comes from
 * ServerAuthBridge; a 401 triggers one refresh and one retry. The money epoch is read before
 * sending so that PreserveConfirmedMoney can judge a reply that arrives after a spend. Only after
 * the cache update are any server-queued pending actions handed to PendingActionsApplier. Every
 * failure, including network errors, bad JSON, cancellation and parse exceptions, comes back as
 * false rather than an exception.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace EvmeRen.Services.Server;

/// <summary>
/// Calls GET /api/auth/me and refreshes the L.6 DB2 cache.
/// </summary>
public sealed class ServerMeFetcher
{
    /// <summary>
    /// One client is shared by all instances; a request exceeding 15 seconds throws, and the catch
    /// at the end of FetchAsync turns that into false.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Supplies the bearer token and performs the refresh after a 401.
    /// </summary>
    private readonly ServerAuthBridge _auth;
    /// <summary>
    /// Target of the parsed snapshot and source of the money epoch read before each request.
    /// </summary>
    private readonly L6DB2Cache _cache;
    /// <summary>
    /// Receives the pending actions list, and only after the cache has been updated.
    /// </summary>
    private readonly PendingActionsApplier _applier;

    /// <summary>
    /// Stores the three collaborators as given; no null checks, so a null one fails at first use
    /// and the fetch returns false.
    /// </summary>
    public ServerMeFetcher(ServerAuthBridge auth, L6DB2Cache cache, PendingActionsApplier applier)
    {
        _auth = auth;
        _cache = cache;
        _applier = applier;
    }

    /// <summary>
    /// Returns true if the fetch succeeded. Caller decides cadence.
    /// </summary>
    public Task<bool> FetchAsync(CancellationToken ct = default)
        => FetchAsync(ct, allowRefresh: true);

    /// <summary>
    /// allowRefresh is true on the public entry and false on the retry, which caps a call at two
    /// HTTP requests.
    /// </summary>
    private async Task<bool> FetchAsync(CancellationToken ct, bool allowRefresh)
    {
        // v0.6.7: diag trace of every /me decision -- when the account bar
        // shows stale numbers the log must say whether a /me ran at all and
        // whether it updated the DB2 bus.
        var token = _auth.AccessToken;
        // Logging is wrapped in its own empty catch so a failed diagnostic write can never change
        // the fetch result.
        try { EvmeRen.Helpers.DebugLog.WriteToDebugFiles("stale-account-bar-diag.txt", $"{DateTime.Now:HH:mm:ss.fff} [/me] FetchAsync called, hasToken={!string.IsNullOrEmpty(token)}{Environment.NewLine}"); } catch { }
        // With no token the method returns false before any network traffic.
        if (string.IsNullOrEmpty(token)) return false;

        try
        {
            // A fresh request message is built on every pass because an HttpRequestMessage cannot
            // be sent twice; the retry builds its own.
            var req = new HttpRequestMessage(HttpMethod.Get, "https://api-host.example/api/auth/me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            EvmeRen.Helpers.AppVersionHeader.Apply(req); // v0.6.4: update-prompt signal

            // v0.7.2: capture the optimistic money epoch NOW. If a spend
            // lands (and ticks the epoch) while this request is in flight,
            // applying the reply would overwrite the just-projected balance
            // with the pre-purchase server value. Checked at apply time.
            long epochAtRequest = _cache.MoneyEpoch;

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Access silently expired — refresh and retry once
                if (!allowRefresh || !await _auth.RefreshAsync(ct)) return false;
                // The recursive call always re-reads AccessToken and captures a fresh money epoch;
                // a second 401 inside that retry returns false instead of refreshing again.
                return await FetchAsync(ct, allowRefresh: false);          // single bonus retry
            }
            // Any other non-2xx status, including a 401 on the retry pass when refresh is not
            // allowed, ends the fetch with false and leaves the cache untouched.
            if (!resp.IsSuccessStatusCode)
            {
                return false;
            }

            // The body is read only after the status checks, so an error page is never parsed.
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // GetBoolean throws if "ok" is not a JSON boolean; the outer catch turns that into
            // false.
            if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                return false;
            }
            // A reply with ok true but no user object is treated as a failure.
            if (!root.TryGetProperty("user", out var user)) return false;

            // Missing or non-string fields become null, except PublicId, Role and Status, which
            // get "", "user" and "active"; missing numbers become 0 through TryGetLong.
            var snap = new L6DB2Cache.Snapshot
            {
                UserId                 = TryGetLong(user, "id"),
                PublicId               = TryGetString(user, "publicId") ?? "",
                Email                  = TryGetString(user, "email"),
                Username               = TryGetString(user, "username"),
                DisplayName            = TryGetString(user, "displayName"),
                Bio                    = TryGetString(user, "bio"),
                AvatarPath             = TryGetString(user, "avatarPath"),
                CountryCode            = TryGetString(user, "countryCode"),
                Role                   = TryGetString(user, "role") ?? "user",
                Status                 = TryGetString(user, "status") ?? "active",
                BanReason              = TryGetString(user, "banReason"),
                UserServerVersion      = TryGetLong(user, "serverVersion"),
            };

            // A suspension date that is missing, not a string, or unparsable leaves
            // SuspendedUntilUtc at its snapshot default.
            if (user.TryGetProperty("suspendedUntilUtc", out var sue) && sue.ValueKind == JsonValueKind.String)
            {
                // TryParse yields local time for a value like "2030-01-01T00:00:00Z", and
                // ToUniversalTime converts it back to UTC.
                if (DateTime.TryParse(sue.GetString(), out var dt))
                    snap.SuspendedUntilUtc = dt.ToUniversalTime();
            }

            // If progression is absent, none of these fields are set, so Level keeps the snapshot
            // default instead of the fallback 1 used below.
            if (user.TryGetProperty("progression", out var prog) && prog.ValueKind == JsonValueKind.Object)
            {
                // The int casts are not range-checked in the default unchecked context.
                snap.Level             = (int)TryGetLong(prog, "level", 1);
                snap.Prestige          = (int)TryGetLong(prog, "prestige", 0);
                // 500_000 is used only when progression exists but has no numeric xpTo55.
                snap.XpTo55            = TryGetLong(prog, "xpTo55", 500_000);
                snap.PrestigeXpBase    = TryGetLong(prog, "prestigeXpBase");
                snap.PrestigeTokens    = TryGetLong(prog, "prestigeTokens");
                snap.Xp                = TryGetLong(prog, "xp");
                snap.Cr                = TryGetLong(prog, "cr");
                snap.Gs                = TryGetLong(prog, "gs");
                snap.GsSeasonal        = TryGetLong(prog, "gsSeasonal");
                snap.ProgressionServerVersion = TryGetLong(prog, "serverVersion");

                if (prog.TryGetProperty("lastActivityUtc", out var la) && la.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(la.GetString(), out var dt2))
                    snap.LastActivityUtc = dt2.ToUniversalTime();
                if (prog.TryGetProperty("memberSinceUtc", out var ms) && ms.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(ms.GetString(), out var dt3))
                    snap.MemberSinceUtc = dt3.ToUniversalTime();

                snap.AllTimeGameScore  = TryGetLong(prog, "allTimeGameScore");
                snap.LifetimeCrEarned  = TryGetLong(prog, "lifetimeCrEarned");
                snap.LifetimeCrSpent   = TryGetLong(prog, "lifetimeCrSpent");
                snap.TotalGamesAdded   = (int)TryGetLong(prog, "totalGamesAdded");
                snap.GamesLaunched     = (int)TryGetLong(prog, "gamesLaunched");
                snap.BacklogCompleted  = (int)TryGetLong(prog, "backlogCompleted");
                snap.TimeInAppMinutes  = TryGetLong(prog, "timeInAppMinutes");
                // Nullable ranks keep "no rank" (null) apart from a rank of 0.
                snap.GlobalRank        = TryGetNullableLong(prog, "globalRank");
                snap.LeaderboardScore  = TryGetLong(prog, "leaderboardScore");
                snap.LeaderboardRank   = TryGetNullableLong(prog, "leaderboardRank");
                snap.Title             = TryGetString(prog, "title");

                // Flair sub-objects are read only when present as objects; a missing equipped item
                // leaves both its key and display name unset.
                if (prog.TryGetProperty("flair", out var flair) && flair.ValueKind == JsonValueKind.Object)
                {
                    snap.TierRingKey = TryGetString(flair, "ring");
                    // Only a literal JSON true sets the flag; a string "true" or a number counts
                    // as false.
                    snap.IsAllTimeNo1 = flair.TryGetProperty("isAllTimeNo1", out var a1) && a1.ValueKind == JsonValueKind.True;
                    if (flair.TryGetProperty("equippedTitle", out var et) && et.ValueKind == JsonValueKind.Object)
                    { snap.EquippedTitleKey = TryGetString(et, "key"); snap.EquippedTitleDisplay = TryGetString(et, "displayName"); }
                    if (flair.TryGetProperty("equippedEmblem", out var em) && em.ValueKind == JsonValueKind.Object)
                    { snap.EquippedEmblemKey = TryGetString(em, "key"); snap.EquippedEmblemDisplay = TryGetString(em, "displayName"); }
                    if (flair.TryGetProperty("equippedTheme", out var th) && th.ValueKind == JsonValueKind.Object)
                    { snap.EquippedThemeKey = TryGetString(th, "key"); snap.EquippedThemeDisplay = TryGetString(th, "displayName"); snap.EquippedThemeAccent = TryGetString(th, "accent"); }
                }
            }

            // Daily cap values are set only when the object exists; absent fields inside it become
            // 0.
            if (user.TryGetProperty("dailyCap", out var dc) && dc.ValueKind == JsonValueKind.Object)
            {
                snap.DailyCapEarnedToday  = TryGetLong(dc, "earnedToday");
                snap.DailyCapRolloverBank = TryGetLong(dc, "rolloverBank");
                snap.DailyCapRemainingToday = TryGetLong(dc, "remainingToday");
                snap.DailyCapBankBalance  = TryGetLong(dc, "bankBalance");
            }

            if (user.TryGetProperty("entitlements", out var ents) && ents.ValueKind == JsonValueKind.Object)
            {
                // Non-string array items are dropped silently; a missing array leaves
                // EntitlementKeys unassigned rather than empty.
                if (ents.TryGetProperty("keys", out var keys) && keys.ValueKind == JsonValueKind.Array)
                {
                    var list = new List<string>();
                    foreach (var k in keys.EnumerateArray())
                        if (k.ValueKind == JsonValueKind.String) list.Add(k.GetString()!);
                    snap.EntitlementKeys = list.ToArray();
                }
                if (ents.TryGetProperty("ownedKeys", out var owned) && owned.ValueKind == JsonValueKind.Array)
                {
                    var ownedList = new List<string>();
                    foreach (var k in owned.EnumerateArray())
                        if (k.ValueKind == JsonValueKind.String) ownedList.Add(k.GetString()!);
                    snap.OwnedKeys = ownedList.ToArray();
                }
                snap.EntitlementToken = TryGetString(ents, "token");
                if (ents.TryGetProperty("tokenExpiresUtc", out var ee) && ee.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(ee.GetString(), out var dt4))
                    snap.EntitlementTokenExpiresUtc = dt4.ToUniversalTime();
            }

            // The per-user L.8 signing secret; null until the server has
            // minted it.
            snap.PurchaseHmacKey = TryGetString(user, "purchaseHmacKey");

            // Content-only remote config. Read defensively -- a reply without
            // the block just leaves RemoteConfig null. JSON values are
            // normalised to strings at this boundary.
            if (root.TryGetProperty("config", out var cfgObj) && cfgObj.ValueKind == JsonValueKind.Object)
            {
                // Keys compare ordinally, and a repeated property name overwrites the earlier
                // value because the indexer is used.
                var cfg = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var p in cfgObj.EnumerateObject())
                    cfg[p.Name] = RemoteConfigClient.JsonValueToString(p.Value);
                snap.RemoteConfig = cfg;
            }
            // GetInt64 throws on a fractional configVersion, which fails the whole fetch.
            if (root.TryGetProperty("configVersion", out var cfgVer) && cfgVer.ValueKind == JsonValueKind.Number)
                snap.RemoteConfigVersion = (int)cfgVer.GetInt64();

            // Pro, donation and avatar flags follow the same rule: anything but a JSON true is
            // false.
            snap.IsProActive = user.TryGetProperty("isProActive", out var ipa) && ipa.ValueKind == JsonValueKind.True;
            snap.ProPlan = TryGetString(user, "proPlan");
            if (user.TryGetProperty("proUntilUtc", out var puu) && puu.ValueKind == JsonValueKind.String
                && DateTime.TryParse(puu.GetString(), out var pdt)) snap.ProUntilUtc = pdt.ToUniversalTime();
            snap.ProCancelAtPeriodEnd = user.TryGetProperty("proCancelAtPeriodEnd", out var pca) && pca.ValueKind == JsonValueKind.True;
            snap.ProRefunded = user.TryGetProperty("proRefunded", out var prf) && prf.ValueKind == JsonValueKind.True;
            snap.HasDonated = user.TryGetProperty("hasDonated", out var hd) && hd.ValueKind == JsonValueKind.True;
            snap.AvatarDisabled = user.TryGetProperty("avatarDisabled", out var ad) && ad.ValueKind == JsonValueKind.True;
            // The founder offer deadline is read from the root object, not from user.
            if (root.TryGetProperty("founderOfferEndsUtc", out var foe) && foe.ValueKind == JsonValueKind.String
                && DateTime.TryParse(foe.GetString(), out var fdt)) snap.FounderOfferEndsUtc = fdt.ToUniversalTime();

            // This log line reports the values parsed from the reply, before
            // PreserveConfirmedMoney may replace them.
            try { EvmeRen.Helpers.DebugLog.WriteToDebugFiles("stale-account-bar-diag.txt", $"{DateTime.Now:HH:mm:ss.fff} [/me] PARSED ok user={snap.Username} Gs={snap.Gs} Cr={snap.Cr} Lvl={snap.Level} Xp={snap.Xp} -> Update(serverAuthoritative:true){Environment.NewLine}"); } catch { }
            // A reply overtaken in flight (money moved after this request
            // was sent) keeps the confirmed money instead of its own.
            if (_cache.PreserveConfirmedMoney(snap, epochAtRequest))
            {
                // The log reads snap after PreserveConfirmedMoney, so it reports the values that
                // will actually be written.
                try { EvmeRen.Helpers.DebugLog.WriteToDebugFiles("stale-account-bar-diag.txt", $"{DateTime.Now:HH:mm:ss.fff} [/me] OVERTAKEN in flight -- kept confirmed Cr={snap.Cr} Gs={snap.Gs} Lvl={snap.Level}, discarded this reply's money{Environment.NewLine}"); } catch { }
            }
            // The cache update runs after PreserveConfirmedMoney so that Update receives the
            // snapshot with any kept money already in place.
            _cache.Update(snap, true, false);

            // Server-queued actions (bonus CR/Gs/XP, admin grants) targeted
            // at this client. Applied AFTER the money update so corrections
            // land on the freshest base.
            if (user.TryGetProperty("pendingActions", out var pas) && pas.ValueKind == JsonValueKind.Array)
            {
                // Entries without a string type are skipped; id stays null when missing or not a
                // number.
                var pending = new List<PendingActionsApplier.PendingAction>();
                foreach (var pa in pas.EnumerateArray())
                {
                    long? id = pa.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number
                        ? idEl.GetInt64() : (long?)null;
                    string type = pa.TryGetProperty("type", out var tEl) && tEl.ValueKind == JsonValueKind.String
                        ? tEl.GetString()! : "";
                    // Clone lets the payload outlive the JsonDocument disposed when this method
                    // returns; a missing payload becomes default, whose ValueKind is Undefined.
                    var payload = pa.TryGetProperty("payload", out var pEl) ? pEl.Clone() : default;
                    if (!string.IsNullOrEmpty(type))
                        pending.Add(new PendingActionsApplier.PendingAction { Id = id, Type = type, Payload = payload });
                }
                // The applier is called only when at least one entry survived filtering.
                if (pending.Count > 0)
                    await _applier.ApplyAsync(pending, ct);
            }
            // If ApplyAsync throws, the catch returns false even though the cache was already
            // updated.
            return true;
        }
        catch
        {
            // Cancellation, timeouts, parse errors and applier exceptions all end here as false.
            return false;
        }
    }

    /// <summary>
    /// Returns null for a missing property or any non-string kind, including JSON null.
    /// </summary>
    private static string? TryGetString(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// GetInt64 throws for a number with a fraction or outside the long range, which makes the
    /// fetch return false.
    /// </summary>
    private static long TryGetLong(JsonElement el, string name, long fallback = 0)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : fallback;

    /// <summary>
    /// Like TryGetLong, but a missing or non-number value gives null instead of a fallback.
    /// </summary>
    private static long? TryGetNullableLong(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;
}
