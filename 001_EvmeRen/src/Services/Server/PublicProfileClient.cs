using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Services.Server;

/// <summary>
/// Fetches another user's public profile snapshot via GET /api/profile/public.
/// No credentials required for the endpoint itself; a bearer token is attached when available.
/// Best-effort — never throws.
/// </summary>
public sealed class PublicProfileClient
{
    /// <summary>
    /// One HttpClient is shared by every instance, so the 15-second timeout applies to every
    /// request. A timeout surfaces as an exception, which the catch blocks below turn into a failed
    /// result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// The token is read from here once at the start of each attempt, so a retry after RefreshAsync
    /// sends whatever token the bridge holds by then.
    /// </summary>
    private readonly ServerAuthBridge _auth;

    public PublicProfileClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// The public entry point always starts with allowRefresh true, which lets the private overload
    /// make at most one extra attempt.
    /// </summary>
    public Task<PublicProfile?> FetchAsync(string publicId, CancellationToken ct = default) =>
        FetchAsync(publicId, allowRefresh: true, ct);

    /// <summary>
    /// POST /api/profile/like — toggles this user's affection token on the target's currently
    /// equipped Rig. Returns the target's new like count + whether the caller has now liked it.
    /// Returns Ok = false on any failure (4xx, socket error, etc.).
    /// </summary>
    public Task<(bool Ok, long Count, bool Liked)> LikeAsync(string publicId, string kind = "rig", string? platform = null, CancellationToken ct = default) =>
        LikeAsync(publicId, kind, platform, allowRefresh: true, ct);

    /// <summary>
    /// A single allowRefresh flag guards both the 401 and the 429 retry. The retried call passes
    /// false, so any call sends at most two requests, e.g. a 429 followed by a 401 does not trigger
    /// a refresh.
    /// </summary>
    private async Task<(bool Ok, long Count, bool Liked)> LikeAsync(string publicId, string kind, string? platform, bool allowRefresh, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(publicId)) return (false, 0, false);
        var token = _auth.AccessToken;
        // A like needs an authenticated caller, so with no token the request is never sent and the
        // result is (false, 0, false).
        if (string.IsNullOrEmpty(token)) return (false, 0, false);
        try
        {
            var url = "https://evmeren.example/api/profile/like";
            var fields = new List<KeyValuePair<string, string>>
            {
                new("publicId", publicId),
                new("kind", string.IsNullOrWhiteSpace(kind) ? "rig" : kind),
            };
            // The platform field is sent only when it is non-blank; a blank or missing kind is
            // sent as "rig".
            if (!string.IsNullOrWhiteSpace(platform)) fields.Add(new("platform", platform!));
            var content = new FormUrlEncodedContent(fields);
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = content,
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Awaiting under the caller's token means cancellation throws here. The outer catch
            // turns that into (false, 0, false) rather than letting it reach the caller.
            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRefresh)
            {
                // Only one refresh is tried. If RefreshAsync reports failure, the 401 is reported
                // as a plain failure without another request.
                if (await _auth.RefreshAsync(ct)) return await LikeAsync(publicId, kind, platform, allowRefresh: false, ct);
                return (false, 0, false);
            }
            if (resp.StatusCode == HttpStatusCode.TooManyRequests && allowRefresh)
            {
                // The wait comes only from a delta-form Retry-After and is clamped to 1–5 seconds.
                // A header of 10 s waits 5 s, 0 s waits 1 s, and a missing or date-form header
                // waits 2 s.
                var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                if (wait > TimeSpan.FromSeconds(5)) wait = TimeSpan.FromSeconds(5);
                if (wait < TimeSpan.FromSeconds(1)) wait = TimeSpan.FromSeconds(1);
                // A cancelled delay is swallowed, so the retry below still runs. It then fails
                // fast on the cancelled token, and the catch returns failure.
                try { await Task.Delay(wait, ct); } catch { }
                return await LikeAsync(publicId, kind, platform, allowRefresh: false, ct);
            }
            if (!resp.IsSuccessStatusCode) return (false, 0, false);
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // "ok" defaults to true, so a body without it, or with a non-boolean value, counts as
            // success. Only a literal false rejects the response.
            if (!TryBool(root, "ok", true)) return (false, 0, false);
            long count = TryLong(root, "count");
            // If the server omits "liked", the result reports the item as liked, while a missing
            // count reads as 0.
            bool liked = TryBool(root, "liked", true);
            return (true, count, liked);
        }
        catch
        {
            // Malformed JSON, numbers that GetInt64 cannot represent, and network errors all end
            // here.
            return (false, 0, false);
        }
    }

    /// <summary>
    /// Unlike LikeAsync, this works without a token: the request is sent anonymously and only gets
    /// an Authorization header when one is available.
    /// </summary>
    private async Task<PublicProfile?> FetchAsync(string publicId, bool allowRefresh, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(publicId)) return null;
        var token = _auth.AccessToken;
        try
        {
            var url = $"https://evmeren.example/api/profile/public?publicId={Uri.EscapeDataString(publicId)}";
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            // A refresh is attempted only when a token was actually sent. An anonymous 401 falls
            // through to the non-success check and yields null.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRefresh && !string.IsNullOrEmpty(token))
            {
                if (await _auth.RefreshAsync(ct)) return await FetchAsync(publicId, allowRefresh: false, ct);
                return null;
            }
            if (resp.StatusCode == HttpStatusCode.TooManyRequests && allowRefresh)
            {
                // Same clamp as in LikeAsync: a delta-form Retry-After is held to 1–5 seconds, and
                // 2 seconds is used when it is absent.
                var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                if (wait > TimeSpan.FromSeconds(5)) wait = TimeSpan.FromSeconds(5);
                if (wait < TimeSpan.FromSeconds(1)) wait = TimeSpan.FromSeconds(1);
                try { await Task.Delay(wait, ct); } catch { /* cancelled during delay */ }
                return await FetchAsync(publicId, allowRefresh: false, ct);
            }
            if (!resp.IsSuccessStatusCode) { return null; }
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // As in LikeAsync, only an explicit "ok": false rejects the body.
            if (!TryBool(root, "ok", true)) { return null; }

            // The identity chain is publicId from the body, then the requested id. The display
            // name falls back to that resolved id, so a profile always has a non-null id and name.
            var pid = TryStr(root, "publicId") ?? publicId;
            var name = TryStr(root, "displayName") ?? pid;
            var avatar = TryStr(root, "avatarPath");
            var country = TryStr(root, "countryCode");

            // Restricted is checked before opted-out, so a body flagged as both produces the
            // restricted shape. Both shapes keep only id, name, avatar and country and zero out
            // every statistic.
            bool restricted = TryBool(root, "restricted");
            if (restricted)
            {
                string? restrictedReason = TryStr(root, "restrictedReason");
                // The fifth positional argument is false here and true in the opted-out branch
                // below. Presence is forced to "offline" in both branches whatever the body says.
                return new PublicProfile(pid, name, avatar, country, false, 0, 0L, 0L, 0L, 0L, 0, 0L, null,
                    EquippedTitle: null, TierRingKey: null, IsAllTimeNo1: false,
                    Legacy: Array.Empty<LeaderboardLegacyAward>(),
                    Platforms: Array.Empty<string>(), Presence: "offline",
                    Restricted: true, RestrictedReason: restrictedReason);
            }
            bool optedOut = TryBool(root, "optedOut");
            if (optedOut)
            {
                return new PublicProfile(pid, name, avatar, country, true, 0, 0L, 0L, 0L, 0L, 0, 0L, null,
                    EquippedTitle: null, TierRingKey: null, IsAllTimeNo1: false,
                    Legacy: Array.Empty<LeaderboardLegacyAward>(),
                    Platforms: Array.Empty<string>(), Presence: "offline");
            }

            // TryInt uses GetInt32, so a level or completed count outside the int range throws.
            // The catch then makes the whole fetch return null.
            int level = TryInt(root, "level");
            long gameScore = TryLong(root, "gameScore");
            long gameScoreSeasonal = TryLong(root, "gameScoreSeasonal");
            long cr = TryLong(root, "cr");
            long xp = TryLong(root, "xp");
            int completedCount = TryInt(root, "completedCount");
            long totalGames = TryLong(root, "totalGames");
            long leaderboardScore = TryLong(root, "leaderboardScore");
            // The rank stays null when it is absent or non-numeric, so "no rank" is kept distinct
            // from a rank value of 0.
            long? leaderboardRank = TryNullableLong(root, "leaderboardRank");

            string? equippedTitle = null, ring = null;
            bool no1 = false;
            var legacy = new List<LeaderboardLegacyAward>();
            // Every flair field keeps its default (null, false, empty list) when "flair" is
            // missing or is not an object.
            if (root.TryGetProperty("flair", out var flair) && flair.ValueKind == JsonValueKind.Object)
            {
                equippedTitle = ParseEquippedTitle(flair);
                ring = TryStr(flair, "ring");
                no1 = TryBool(flair, "isAllTimeNo1");
                if (flair.TryGetProperty("legacy", out var legacyArr) && legacyArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var a in legacyArr.EnumerateArray())
                    {
                        // Missing award kind or board key become empty strings, so
                        // LeaderboardsClient always receives non-null text for the title and icon
                        // lookups.
                        var kind = TryStr(a, "awardKind") ?? "";
                        var boardKey = TryStr(a, "boardKey") ?? "";
                        var peak = TryLong(a, "peakValue");
                        // An award with no parsable firstAchievedUtc keeps default(DateTime)
                        // instead of being skipped.
                        var first = TryUtc(a, "firstAchievedUtc");
                        bool holding = TryBool(a, "stillHolding");
                        var seasonIdLong = TryNullableLong(a, "seasonId");
                        // The cast is unchecked by default, so a seasonId beyond the int range
                        // wraps rather than throwing.
                        int? seasonId = seasonIdLong.HasValue ? (int)seasonIdLong.Value : null;
                        legacy.Add(new LeaderboardLegacyAward(
                            boardKey,
                            LeaderboardsClient.LegacyTitleFor(kind, boardKey, seasonId),
                            kind, peak, first,
                            LeaderboardsClient.LegacyIconFor(kind),
                            holding));
                    }
                }
            }

            bool isPro = TryBool(root, "isPro");
            bool isFounder = TryBool(root, "isFounder");
            bool isAdmin = TryBool(root, "isAdmin");
            bool isModerator = TryBool(root, "isModerator");
            // The long is narrowed with an unchecked cast, then negatives are clamped to 0.
            int prestige = (int)TryLong(root, "prestige");
            if (prestige < 0) prestige = 0;

            // Rig stays null unless there is something to show.
            PublicRigView? rig = null;
            if (root.TryGetProperty("rig", out var rigEl) && rigEl.ValueKind == JsonValueKind.Object)
            {
                string? rigPhoto = TryStr(rigEl, "photoPath");
                var parts = new List<ProfileRigPart>();
                if (rigEl.TryGetProperty("parts", out var partsArr) && partsArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var partEl in partsArr.EnumerateArray())
                    {
                        var label = TryStr(partEl, "label") ?? "";
                        var value = TryStr(partEl, "value") ?? "";
                        // A part is kept only when both label and value are non-empty strings.
                        // Non-string values read as "" and are dropped too.
                        if (label.Length > 0 && value.Length > 0) parts.Add(new ProfileRigPart(label, value));
                    }
                }
                // A rig is built only with a non-blank photo or at least one complete part, and a
                // whitespace-only photo path is stored as null.
                if (!string.IsNullOrWhiteSpace(rigPhoto) || parts.Count > 0)
                    rig = new PublicRigView(string.IsNullOrWhiteSpace(rigPhoto) ? null : rigPhoto, parts);
            }

            string? customization = TryStr(root, "customization");

            var platforms = new List<string>();
            if (root.TryGetProperty("platforms", out var platformsArr) && platformsArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in platformsArr.EnumerateArray())
                {
                    // Non-string entries and blank strings in the platforms array are skipped, so
                    // the list holds only usable tokens.
                    if (p.ValueKind != JsonValueKind.String) continue;
                    var tok = p.GetString();
                    if (!string.IsNullOrWhiteSpace(tok)) platforms.Add(tok!);
                }
            }

            // A missing or non-string presence reads as "offline", matching the restricted and
            // opted-out shapes.
            string presence = TryStr(root, "presence") ?? "offline";

            long prestigeXpBase = TryLong(root, "prestigeXpBase");
            // Negative counts from the body are clamped to 0 here and for both like counts below.
            if (prestigeXpBase < 0) prestigeXpBase = 0;

            // Rig like summary — fields default to zero/false on older servers that don't emit them.
            long rigLikeCount = TryLong(root, "rigLikeCount");
            if (rigLikeCount < 0) rigLikeCount = 0;
            bool rigLikedByMe = TryBool(root, "rigLikedByMe");

            // Video like summary — same shape as the rig summary, defaulting to zero/false when missing.
            long videoLikeCount = TryLong(root, "videoLikeCount");
            if (videoLikeCount < 0) videoLikeCount = 0;
            bool videoLikedByMe = TryBool(root, "videoLikedByMe");

            // CrEarned and the five totals below stay null when absent rather than becoming 0, so
            // the caller can tell "not sent" from zero.
            long? crEarned = TryNullableLong(root, "crEarned");

            // Ranks is null when the "ranks" object is missing. When it is present, each of the
            // ten metrics is passed through TryRankOrNull, giving null for a missing or
            // non-positive value.
            PublicProfileRanks? ranks = null;
            if (root.TryGetProperty("ranks", out var ranksEl) && ranksEl.ValueKind == JsonValueKind.Object)
            {
                ranks = new PublicProfileRanks(
                    TryRankOrNull(ranksEl, "gs_alltime"),
                    TryRankOrNull(ranksEl, "cr_earned"),
                    TryRankOrNull(ranksEl, "xp"),
                    TryRankOrNull(ranksEl, "completed"),
                    TryRankOrNull(ranksEl, "games_total"),
                    TryRankOrNull(ranksEl, "playtime"),
                    TryRankOrNull(ranksEl, "best_rig"),
                    TryRankOrNull(ranksEl, "friend_count"),
                    TryRankOrNull(ranksEl, "retro_games"),
                    TryRankOrNull(ranksEl, "ach_hunter"));
            }

            long? playtimeMinutes     = TryNullableLong(root, "playtimeMinutes");
            long? rigScore            = TryNullableLong(root, "rigScore");
            long? friendCount         = TryNullableLong(root, "friendCount");
            long? retroGames          = TryNullableLong(root, "retroGames");
            long? achievementsTotal   = TryNullableLong(root, "achievementsTotal");

            string? bio = TryStr(root, "bio");

            // The fifth positional argument is false because both flagged shapes have already
            // returned above.
            return new PublicProfile(
                PublicId: pid,
                DisplayName: name,
                AvatarPath: avatar,
                CountryCode: country,
                false,
                Level: level,
                GameScore: gameScore,
                GameScoreSeasonal: gameScoreSeasonal,
                Cr: cr,
                Xp: xp,
                CompletedCount: completedCount,
                LeaderboardScore: leaderboardScore,
                LeaderboardRank: leaderboardRank,
                EquippedTitle: equippedTitle,
                TierRingKey: ring,
                IsAllTimeNo1: no1,
                Legacy: legacy,
                IsPro: isPro,
                IsFounder: isFounder,
                IsAdmin: isAdmin,
                IsModerator: isModerator,
                TotalGames: totalGames,
                Prestige: prestige,
                Rig: rig,
                CustomizationJson: customization,
                Platforms: platforms,
                Presence: presence,
                PrestigeXpBase: prestigeXpBase,
                RigLikeCount: rigLikeCount,
                RigLikedByMe: rigLikedByMe,
                VideoLikeCount: videoLikeCount,
                VideoLikedByMe: videoLikedByMe,
                CrEarned: crEarned,
                Ranks: ranks,
                PlaytimeMinutes: playtimeMinutes,
                RigScore: rigScore,
                FriendCount: friendCount,
                RetroGames: retroGames,
                AchievementsTotal: achievementsTotal,
                Bio: bio
            );
        }
        catch
        {
            // Covers malformed JSON, int or long conversion failures, timeouts and cancellation
            // alike, so callers only ever see a profile or null.
            return null;
        }
    }

    /// <summary>
    /// The title may be either a plain string or an object with displayName. A string is returned
    /// unchanged, even when empty, while a blank object name becomes null.
    /// </summary>
    private static string? ParseEquippedTitle(JsonElement flair)
    {
        if (!flair.TryGetProperty("equippedTitle", out var t)) return null;
        if (t.ValueKind == JsonValueKind.String) return t.GetString();
        if (t.ValueKind == JsonValueKind.Object)
        {
            var n = TryStr(t, "displayName");
            return string.IsNullOrWhiteSpace(n) ? null : n;
        }
        return null;
    }

    /// <summary>
    /// Null, numbers and any other non-string kind all read as null rather than throwing.
    /// </summary>
    private static string? TryStr(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Only the value kind is checked, so a fractional number such as 1.5 passes this test and then
    /// throws in GetInt64.
    /// </summary>
    private static long TryLong(JsonElement el, string name, long fallback = 0) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt64() : fallback;

    /// <summary>
    /// Same check as TryLong, but GetInt32 also throws for numbers outside the int range.
    /// </summary>
    private static int TryInt(JsonElement el, string name, int fallback = 0) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : fallback;

    /// <summary>
    /// Anything other than a JSON true or false, including null or the string "true", yields the
    /// fallback.
    /// </summary>
    private static bool TryBool(JsonElement el, string name, bool fallback = false) =>
        el.TryGetProperty(name, out var p) ? p.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => fallback
        } : fallback;

    /// <summary>
    /// Returns null instead of a fallback so callers can tell a missing field from zero.
    /// </summary>
    private static long? TryNullableLong(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt64() : (long?)null;

    /// <summary>
    /// Per-metric rank getter — returns null when the field is missing, null, or &lt;= 0 so the UI
    /// can render an italic "—" placeholder instead of a bogus chip on a failed rank fetch.
    /// </summary>
    private static long? TryRankOrNull(JsonElement el, string name)
    {
        var v = TryNullableLong(el, name);
        return (v.HasValue && v.Value > 0) ? v : null;
    }

    /// <summary>
    /// A missing or unparsable string gives default(DateTime) with Kind Unspecified.
    /// </summary>
    private static DateTime TryUtc(JsonElement el, string name)
    {
        var s = TryStr(el, name);
        // RoundtripKind keeps the zone information: "…Z" parses as Utc and is returned as is. A
        // value with an offset parses as Local, and one without a zone parses as Unspecified; both
        // are converted with ToUniversalTime, which treats Unspecified as local time.
        return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? (d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime())
            : default;
    }
}
