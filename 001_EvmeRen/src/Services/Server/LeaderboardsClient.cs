/*
 * Fetches leaderboard and speedrun data from the server and turns the JSON into view records for
 * the leaderboard pages. Most public fetches forward to a private overload with an allowRefresh
 * flag. On the first attempt, a 401 triggers one token refresh through the auth bridge and a 429
 * triggers one short wait, and either is followed by a single retry with the flag cleared. Board
 * bodies all pass through ParseSnapshot and ParseRows, which rely on the lenient Try* readers and
 * on PrettyBoard for titles. Network and parse failures inside a request are caught and become an
 * empty list, empty snapshot, empty map or null.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Services.Server;

/// <summary>
/// Each instance holds only the auth bridge; the HTTP client and the lookup tables are static, so
/// all instances share them and differ only in where tokens come from.
/// </summary>
public sealed class LeaderboardsClient
{
    /// <summary>
    /// One client serves every instance and call. Tokens go on each HttpRequestMessage rather than
    /// on default headers, so concurrent calls never change shared client state. The 15-second
    /// timeout applies to each send on its own, so a retry gets a fresh 15 seconds.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Supplies the bearer token and RefreshAsync. AccessToken is read at the start of every
    /// attempt, so a retry after a refresh sends whatever token the bridge holds at that moment.
    /// </summary>
    private readonly ServerAuthBridge _auth;

    // "master" is the EVMEREN master-score board.
    private const string MasterKey = "master";

    /// <summary>
    /// Title used when an unmapped key can't be turned into readable words by
    /// HumanizeUnbrandedBoard.
    /// </summary>
    private const string GenericBoardName = "EvmeRen Leaderboard";

    /// <summary>
    /// Maps one underscore-separated key segment to a display word. Lookup is ordinal and
    /// case-sensitive, and keys reach it already lower-cased by FriendlyUnknownBoard. Several
    /// segments can share a word, for example both pct and rate give Rate.
    /// </summary>
    private static readonly Dictionary<string, string> Abbreviations = new(StringComparer.Ordinal)
    {
        ["gs"]       = "GameScore",
        ["cr"]       = "Credits",
        ["xp"]       = "Experience",
        ["ach"]      = "Achievements",
        ["ra"]       = "Retro",
        ["pc"]       = "PC",
        ["pb"]       = "Personal Best",
        ["wr"]       = "World Records",
        ["pct"]      = "Rate",
        ["rate"]     = "Rate",
        ["avg"]      = "Average",
        ["max"]      = "Best",
        ["min"]      = "Lowest",
        ["num"]      = "Total",
        ["cnt"]      = "Count",
        ["count"]    = "Count",
        ["alltime"]  = "All-Time",
        ["seasonal"] = "Season",
        ["apptime"]  = "Time in EvmeRen",
    };

    /// <summary>
    /// FriendlyUnknownBoard scans these in order. A token matches only the whole key, a prefix
    /// ending in an underscore, or a suffix starting with one. When a key carries two tokens, the
    /// earlier entry here wins.
    /// </summary>
    private static readonly (string Token, string Label)[] PlatformTokens =
    {
        ("steam", "Steam"),
        ("xbox", "Xbox"),
        ("gog", "GOG"),
        ("epic", "Epic"),
        ("ea", "EA"),
        ("valdemex", "Valdemex"),
        ("itch", "itch.io"),
        ("battlenet", "Battle.net"),
        ("riot", "Riot Games"),
        ("psn", "PlayStation"),
        ("retro", "Retro"),
    };

    /// <summary>
    /// Reads a row's optional extras object, and its kind picks which fields are read. A missing
    /// extras value, a non-object, an unknown kind, or any exception while reading gives null, so
    /// one odd row can't fail the rest of the board. Missing numbers become 0 through TryInt and
    /// TryLong, while the date fields stay null when absent.
    /// </summary>
    private static LeaderboardExtrasView? ParseExtras(JsonElement row)
    {
        try
        {
            if (!row.TryGetProperty("extras", out var ex) || ex.ValueKind != JsonValueKind.Object)
                return null;
            // Trimmed and lower-cased, so " Library " and LIBRARY both match library. A missing or
            // non-string kind becomes the empty string, which matches no case and yields null.
            var kind = (TryStr(ex, "kind") ?? string.Empty).Trim().ToLowerInvariant();
            return kind switch
            {
                "library" => new LeaderboardExtrasView(
                    Kind: kind,
                    PcGames: TryInt(ex, "pcGames"),
                    Roms: TryInt(ex, "roms"),
                    Installed: TryInt(ex, "installed"),
                    DiskUsedGb: TryNullableDouble(ex, "diskUsedGb") ?? 0),
                "completion" => new LeaderboardExtrasView(
                    Kind: kind,
                    HundredPercent: TryInt(ex, "hundredPercent"),
                    CompletedTotal: TryInt(ex, "total"),
                    CompletedMinutes: TryLong(ex, "minutes"),
                    LastTitle: TryStr(ex, "lastTitle"),
                    LastUtc: TryUtcOrNull(ex, "lastUtc")),
                "progression" => new LeaderboardExtrasView(
                    Kind: kind,
                    Xp: TryLong(ex, "xp"),
                    MemberSinceUtc: TryUtcOrNull(ex, "memberSinceUtc")),
                "wealth" => new LeaderboardExtrasView(
                    Kind: kind,
                    CrEarned: TryLong(ex, "earned"),
                    CrSpent: TryLong(ex, "spent")),
                "playtime" => new LeaderboardExtrasView(
                    Kind: kind,
                    PlayTotalMinutes: TryLong(ex, "totalMinutes"),
                    PlayWeekMinutes: TryLong(ex, "weekMinutes"),
                    PlayMonthMinutes: TryLong(ex, "monthMinutes"),
                    Trend: TryIntArray(ex, "trend")),
                "retro" => new LeaderboardExtrasView(
                    Kind: kind,
                    RetroPoints: TryLong(ex, "points"),
                    RetroHardcore: TryInt(ex, "hardcore"),
                    RetroGamesPlayed: TryInt(ex, "gamesPlayed"),
                    RetroAchievements: TryInt(ex, "achievements")),
                _ => null,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads a string date as UTC. AssumeUniversal makes a value without an offset count as UTC,
    /// and AdjustToUniversal converts one that has an offset. Absent, non-string, blank or
    /// unparsable values give null rather than a default date.
    /// </summary>
    private static DateTime? TryUtcOrNull(JsonElement el, string name)
    {
        try
        {
            if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
            var s = v.GetString();
            if (string.IsNullOrWhiteSpace(s)) return null;
            return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var d) ? d : (DateTime?)null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns one int per element so positions stay aligned with the JSON. Negatives clamp to 0,
    /// and non-numbers, fractions or values outside int range also become 0; for example [5, -2,
    /// "x"] yields [5, 0, 0]. An absent property, a non-array or an empty array gives null.
    /// </summary>
    private static IReadOnlyList<int>? TryIntArray(JsonElement el, string name)
    {
        try
        {
            if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return null;
            var list = new List<int>(v.GetArrayLength());
            foreach (var n in v.EnumerateArray())
            {
                if (n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var i))
                    list.Add(i < 0 ? 0 : i);
                else list.Add(0);
            }
            return list.Count == 0 ? null : list;
        }
        catch { return null; }
    }

    public LeaderboardsClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// Public entry point: the first attempt may refresh once or wait once before its single retry.
    /// </summary>
    public Task<IReadOnlyList<LeaderboardCatalogEntry>> FetchCatalogAsync(CancellationToken ct = default)
        => FetchCatalogAsync(allowRefresh: true, ct);

    /// <summary>
    /// GETs the catalog and accepts three shapes, checked in this order: a bare array, an object
    /// holding the array under boards, or one holding it under catalog. Entries without a key are
    /// dropped, and a missing title falls back to PrettyBoard(key). A non-success status, a 401
    /// that can't be refreshed, or a parse failure yields an empty list.
    /// </summary>
    private async Task<IReadOnlyList<LeaderboardCatalogEntry>> FetchCatalogAsync(bool allowRefresh, CancellationToken ct)
    {
        var token = _auth.AccessToken;
        try
        {
            var url = $"{ServerAuthBridge.BaseUrl}/api/leaderboards/catalog";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            // A refresh happens only when a token was actually sent and this is the first attempt.
            // The retry passes false, so a second 401 or a 429 on it is not retried again. With no
            // token, a 401 falls through to the non-success branch and returns empty.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRefresh && !string.IsNullOrEmpty(token))
            {
                if (await _auth.RefreshAsync(ct)) return await FetchCatalogAsync(false, ct);
                return Array.Empty<LeaderboardCatalogEntry>();
            }
            if (resp.StatusCode == HttpStatusCode.TooManyRequests && allowRefresh)
            {
                // The wait comes from the Retry-After delta, or 2 s when the header is absent or
                // gives a date. It is then clamped to 1..5 s: a 30 s delta waits 5 s, and a 0 s
                // delta waits 1 s.
                var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                if (wait > TimeSpan.FromSeconds(5)) wait = TimeSpan.FromSeconds(5);
                if (wait < TimeSpan.FromSeconds(1)) wait = TimeSpan.FromSeconds(1);
                // A cancelled delay is swallowed. The retried send then sees the same cancelled
                // token and throws, and the outer catch returns the empty result.
                try { await Task.Delay(wait, ct); } catch { }
                return await FetchCatalogAsync(false, ct);
            }
            if (!resp.IsSuccessStatusCode)
                return Array.Empty<LeaderboardCatalogEntry>();

            var body = await resp.Content.ReadAsStringAsync(ct);
            // Elements are valid only while doc is alive, so every value is copied out as strings,
            // numbers or lists before doc is disposed at the end of the try.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            JsonElement arr;
            if (root.ValueKind == JsonValueKind.Array) arr = root;
            else if (root.TryGetProperty("boards", out var b) && b.ValueKind == JsonValueKind.Array) arr = b;
            else if (root.TryGetProperty("catalog", out var c) && c.ValueKind == JsonValueKind.Array) arr = c;
            else return Array.Empty<LeaderboardCatalogEntry>();

            var list = new List<LeaderboardCatalogEntry>();
            foreach (var e in arr.EnumerateArray())
            {
                var key = TryStr(e, "key") ?? "";
                if (string.IsNullOrEmpty(key)) continue;

                var title = TryStr(e, "title") ?? PrettyBoard(key);
                var category = TryStr(e, "category") ?? "";
                // disabled: true always wins; otherwise enabled defaults to true when it is
                // missing or not a boolean. So {} is enabled, {"enabled": false} is not, and
                // {"disabled": true, "enabled": true} is not.
                var enabled = !TryBool(e, "disabled") && TryBool(e, "enabled", true);
                // A missing list becomes an empty array, never null, and only non-empty strings
                // are kept.
                var periods = TryStrArray(e, "periods");
                var scopes = TryStrArray(e, "scopes");
                list.Add(new LeaderboardCatalogEntry(key, title, category, enabled, periods, scopes));
            }
            return list;
        }
        catch
        {
            return Array.Empty<LeaderboardCatalogEntry>();
        }
    }

    public Task<LeaderboardSnapshot> FetchBoardAsync(
        string key,
        string period,
        string scope,
        int    limit,
        string? country,
        CancellationToken ct = default)
        => FetchBoardAsync(key, period, scope, limit, country, allowRefresh: true, ct);

    /// <summary>
    /// Builds /api/leaderboards/{key} with escaped period, scope and optional country; country is
    /// left off when null or empty. The empty snapshot is built first so every failure path here
    /// returns it, titled with the raw key rather than with PrettyBoard.
    /// </summary>
    private async Task<LeaderboardSnapshot> FetchBoardAsync(
        string key,
        string period,
        string scope,
        int    limit,
        string? country,
        bool   allowRefresh,
        CancellationToken ct)
    {
        var empty = EmptySnapshot(key, title: key, period, scope);
        var token = _auth.AccessToken;
        try
        {
            // Each path part and query value is escaped, so a key or scope containing spaces,
            // slashes or ampersands can't alter the URL structure; limit is an int and needs no
            // escaping.
            var url = $"{ServerAuthBridge.BaseUrl}/api/leaderboards/{Uri.EscapeDataString(key)}" +
                      $"?period={Uri.EscapeDataString(period)}" +
                      $"&scope={Uri.EscapeDataString(scope)}" +
                      $"&limit={limit}";
            if (!string.IsNullOrEmpty(country))
                url += "&country=" + Uri.EscapeDataString(country);

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRefresh && !string.IsNullOrEmpty(token))
            {
                if (await _auth.RefreshAsync(ct)) return await FetchBoardAsync(key, period, scope, limit, country, false, ct);
                return empty;
            }
            if (resp.StatusCode == HttpStatusCode.TooManyRequests && allowRefresh)
            {
                var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                if (wait > TimeSpan.FromSeconds(5)) wait = TimeSpan.FromSeconds(5);
                if (wait < TimeSpan.FromSeconds(1)) wait = TimeSpan.FromSeconds(1);
                try { await Task.Delay(wait, ct); } catch { }
                return await FetchBoardAsync(key, period, scope, limit, country, false, ct);
            }
            if (!resp.IsSuccessStatusCode) return empty;

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            // The request values are passed on so ParseSnapshot can fall back to them when the
            // body omits period or scope.
            return ParseSnapshot(doc.RootElement, key, period, scope);
        }
        catch
        {
            return empty;
        }
    }

    /// <summary>
    /// Master board: fixed key, top 100 rows, and no country filter.
    /// </summary>
    public Task<LeaderboardSnapshot> MasterAsync(string period, string scope, CancellationToken ct = default)
        => FetchBoardAsync(MasterKey, period, scope, 100, country: null, ct);

    public Task<IReadOnlyDictionary<string, long>> FetchMyRanksAsync(CancellationToken ct = default)
        => FetchMyRanksAsync(allowRefresh: true, ct);

    /// <summary>
    /// Returns a map from board key to rank. The filled map compares keys case-insensitively, so a
    /// lookup of GS_ALLTIME finds gs_alltime. ok: false, a missing or non-object ranks value, or
    /// any failure returns the empty map instead.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, long>> FetchMyRanksAsync(bool allowRefresh, CancellationToken ct)
    {
        IReadOnlyDictionary<string, long> empty = new Dictionary<string, long>();
        var token = _auth.AccessToken;
        try
        {
            var url = $"{ServerAuthBridge.BaseUrl}/api/leaderboards/my-ranks";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRefresh && !string.IsNullOrEmpty(token))
            {
                if (await _auth.RefreshAsync(ct)) return await FetchMyRanksAsync(false, ct);
                return empty;
            }
            if (resp.StatusCode == HttpStatusCode.TooManyRequests && allowRefresh)
            {
                var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                if (wait > TimeSpan.FromSeconds(5)) wait = TimeSpan.FromSeconds(5);
                if (wait < TimeSpan.FromSeconds(1)) wait = TimeSpan.FromSeconds(1);
                try { await Task.Delay(wait, ct); } catch { }
                return await FetchMyRanksAsync(false, ct);
            }
            if (!resp.IsSuccessStatusCode) return empty;

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // ok defaults to true, so a body without it is accepted; only an explicit false
            // rejects the response.
            if (!TryBool(root, "ok", true)) return empty;

            if (!root.TryGetProperty("ranks", out var ranksEl) || ranksEl.ValueKind != JsonValueKind.Object)
                return empty;

            var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Non-numeric values are skipped. GetInt64 throws on a fraction or an out-of-range
            // number, and the catch then discards the whole map rather than just that entry.
            foreach (var p in ranksEl.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Number) map[p.Name] = p.Value.GetInt64();
            return map;
        }
        catch { return empty; }
    }

    /// <summary>
    /// Public ranks for ANY user (same shape as my-ranks). Null on failure.
    /// </summary>
    public Task<EvmeRen.Models.PlayerRanksResult?> FetchPlayerRanksAsync(string publicId, CancellationToken ct = default)
        => FetchPlayerRanksAsync(publicId, allowRefresh: true, ct);

    /// <summary>
    /// A blank publicId returns null without sending a request. Unlike my-ranks, a missing ranks
    /// object still yields a result, with an empty map. A publicId in the body takes precedence
    /// over the requested one.
    /// </summary>
    private async Task<EvmeRen.Models.PlayerRanksResult?> FetchPlayerRanksAsync(
        string publicId, bool allowRefresh, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(publicId)) return null;
        var token = _auth.AccessToken;
        try
        {
            var url = $"{ServerAuthBridge.BaseUrl}/api/leaderboards/ranks?publicId={Uri.EscapeDataString(publicId)}";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRefresh && !string.IsNullOrEmpty(token))
            {
                if (await _auth.RefreshAsync(ct)) return await FetchPlayerRanksAsync(publicId, allowRefresh: false, ct);
                return null;
            }
            if (resp.StatusCode == HttpStatusCode.TooManyRequests && allowRefresh)
            {
                var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                if (wait > TimeSpan.FromSeconds(5)) wait = TimeSpan.FromSeconds(5);
                if (wait < TimeSpan.FromSeconds(1)) wait = TimeSpan.FromSeconds(1);
                try { await Task.Delay(wait, ct); } catch { }
                return await FetchPlayerRanksAsync(publicId, allowRefresh: false, ct);
            }
            if (!resp.IsSuccessStatusCode) return null;

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!TryBool(root, "ok", true)) return null;

            var pid = TryStr(root, "publicId") ?? publicId;
            var displayName = TryStr(root, "displayName");
            var avatarPath = TryStr(root, "avatarPath");
            // private defaults to false when it is absent or not a boolean.
            var isPrivate = TryBool(root, "private", false);

            var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("ranks", out var ranksEl) && ranksEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in ranksEl.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Number) map[p.Name] = p.Value.GetInt64();
            }

            return new EvmeRen.Models.PlayerRanksResult(
                pid, displayName, avatarPath, isPrivate, map);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Current season header (badge + tooltips); null on failure.</summary>
    public async Task<EvmeRen.Models.SeasonHeader?> SeasonHeaderAsync(CancellationToken ct = default)
    {
        // Single attempt only: unlike the other fetches there is no refresh on 401 and no wait on
        // 429, and any non-success returns null.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"{ServerAuthBridge.BaseUrl}/api/leaderboards/season");
            var token = _auth.AccessToken;
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return null;

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!TryBool(root, "ok", true)) return null;

            // A missing number or lengthDays reads as 0, a missing status as active, and an
            // unreadable start or end as the default DateTimeOffset returned by TryDate.
            var number = TryInt(root, "number");
            var status = TryStr(root, "status") ?? "active";
            var lengthDays = TryInt(root, "lengthDays");
            var start = TryDate(root, "startUtc");
            var end = TryDate(root, "endUtc");
            // Prefer the server-computed interval; fall back to the end-now gap.
            var endsIn = TimeSpan.Zero;
            // endsInIso is an ISO 8601 duration read by XmlConvert; for example P3DT4H is 3 days 4
            // hours. If it is absent or fails to parse, the gap from now to end is used instead. A
            // past or unreadable end gives zero, because default(DateTimeOffset) is never later
            // than now.
            var iso = TryStr(root, "endsInIso");
            if (!string.IsNullOrEmpty(iso))
            {
                try { endsIn = System.Xml.XmlConvert.ToTimeSpan(iso); }
                catch { endsIn = end > DateTimeOffset.UtcNow ? end - DateTimeOffset.UtcNow : TimeSpan.Zero; }
            }
            else if (end > DateTimeOffset.UtcNow)
            {
                endsIn = end - DateTimeOffset.UtcNow;
            }

            return new EvmeRen.Models.SeasonHeader(number, status, start, end, endsIn, lengthDays);
        }
        catch { return null; }
    }

    /// <summary>
    /// Permanent leaderboard + season badges ("Hall of Fame"); empty on failure.
    /// </summary>
    public Task<IReadOnlyList<LeaderboardLegacyAward>> FetchLegacyAwardsAsync(CancellationToken ct = default)
        => FetchLegacyAwardsAsync(allowRefresh: true, ct);

    /// <summary>
    /// Requires a token: without one it returns an empty list and sends nothing. A 401 gets a
    /// single refresh and retry, but a 429 gets no wait. Each award's title and icon are derived
    /// locally from its kind, board key and season.
    /// </summary>
    private async Task<IReadOnlyList<LeaderboardLegacyAward>> FetchLegacyAwardsAsync(bool allowRefresh, CancellationToken ct)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
            return Array.Empty<LeaderboardLegacyAward>();

        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Get,
                $"{ServerAuthBridge.BaseUrl}/api/leaderboards/legacy");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRefresh)
            {
                if (await _auth.RefreshAsync(ct)) return await FetchLegacyAwardsAsync(allowRefresh: false, ct);
                return Array.Empty<LeaderboardLegacyAward>();
            }
            if (!resp.IsSuccessStatusCode)
                return Array.Empty<LeaderboardLegacyAward>();

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!TryBool(root, "ok", true)) return Array.Empty<LeaderboardLegacyAward>();
            if (!root.TryGetProperty("awards", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<LeaderboardLegacyAward>();

            var list = new List<LeaderboardLegacyAward>();
            foreach (var a in arr.EnumerateArray())
            {
                var kind = TryStr(a, "awardKind") ?? "";
                var boardKey = TryStr(a, "boardKey") ?? "";
                var peak = TryLong(a, "peakValue");
                var first = TryUtc(a, "firstAchievedUtc");
                var holding = TryBool(a, "stillHolding");
                long? seasonIdLong = TryNullableLong(a, "seasonId");
                // seasonId is read as a long and narrowed to int for the title. An absent or
                // non-numeric value gives null, which leaves the number out of the title.
                int? seasonId = seasonIdLong.HasValue ? (int)seasonIdLong.Value : (int?)null;

                string title = LegacyTitleFor(kind, boardKey, seasonId);
                string icon = LegacyIconFor(kind);
                list.Add(new LeaderboardLegacyAward(
                    boardKey, title, kind, peak, first, icon, holding));
            }
            return list;
        }
        catch
        {
            return Array.Empty<LeaderboardLegacyAward>();
        }
    }

    /// <summary>
    /// Kinds match case-sensitively. Example: season_no1 on gs_seasonal with season 3 gives "Season
    /// 3 Champion — Season GameScore". Without a season it reads "Season Champion — Season
    /// GameScore", and an unknown kind gives "Season GameScore Legacy".
    /// </summary>
    internal static string LegacyTitleFor(string kind, string boardKey, int? seasonId)
    {
        var boardName = PrettyBoard(boardKey);
        var seasonText = seasonId.HasValue ? $"Season {seasonId.Value} " : "Season ";
        return kind switch
        {
            "all_time_no1" => $"All-Time #1 — {boardName}",
            "regional_no1" => $"Regional #1 — {boardName}",
            "season_no1" => $"{seasonText}Champion — {boardName}",
            "season_top100" => $"{seasonText}Top 100 — {boardName}",
            "season_top500" => $"{seasonText}Top 500 — {boardName}",
            _ => $"{boardName} Legacy",
        };
    }

    /// <summary>
    /// Maps an award kind to an icon resource key: both number-one kinds share the crown, both
    /// top-N season kinds share the medal, and season champions and unknown kinds get the trophy.
    /// </summary>
    internal static string LegacyIconFor(string kind) => kind switch
    {
        "all_time_no1" => "Icon.Crown",
        "regional_no1" => "Icon.Crown",
        "season_no1" => "Icon.Trophy",
        "season_top100" => "Icon.Medal",
        "season_top500" => "Icon.Medal",
        _ => "Icon.Trophy",
    };

    // ---------------- Parsing helpers ----------------

    internal static string PrettyBoard(string key)
    {
        // Null or empty keys get the master title. The switch below is exact and case-sensitive,
        // so GS_ALLTIME misses it. FriendlyUnknownBoard then lower-cases it, finds no platform
        // token, and humanizes it to "GameScore All-Time".
        if (string.IsNullOrEmpty(key)) return "EVMEREN";
        // Several server keys share one title: gs_alltime and gamescore both read GameScore, and
        // cr_current and cr both read Wealth.
        return key switch
        {
            MasterKey       => "EVMEREN",

            // --- Instant ---
            "gs_alltime"    => "GameScore",
            "gamescore"     => "GameScore",
            "cr_current"    => "Wealth",
            "cr"            => "Wealth",
            "completed"     => "Completionist",
            "speed"         => "Speedrun",

            // Library
            "playtime"      => "Playtime",
            "owned"         => "Platform Games",
            "library"       => "PC Games",
            "owned_steam"   => "Steam Games",
            "owned_epic"    => "Epic Games",
            "owned_gog"     => "GOG Games",
            "owned_xbox"    => "Xbox Games",
            // Library (extended)
            "retro_games"   => "Retro Games",
            "games_total"   => "Games Owned",
            "playtime_steam" => "Steam Playtime",
            "playtime_xbox" => "Xbox Playtime",
            "friend_count"  => "Friends",
            "emulated_systems" => "Emulated Systems",
            "single_platform" => "Single-Platform Library",

            // Activity
            "played_games"  => "Games Played",
            "platforms_played" => "Storefronts Played",
            "longest_session" => "Longest Session",
            "launches"      => "Game Launches",

            // Achievements
            "ach_hunter"    => "Total Achievements",
            // --- Achievement/hardware ---
            "best_rig"      => "Gaming PC",
            "ach_steam"     => "Steam Achievements",
            "ach_xbox"      => "Xbox Achievements",
            "ach_gog"       => "GOG Achievements",
            "ach_ea"        => "EA Achievements",
            "ach_valdemex"   => "Valdemex Achievements",
            "ach_normal"    => "Normal Achievements",
            "ach_hard"      => "Hard Achievements",
            "ach_legendary" => "Legendary Achievements",
            "ach_confidential" => "Confidential Achievements",

            // PlayStation
            "owned_psn"     => "PlayStation Games",
            "ach_psn"       => "PlayStation Trophies",
            "playtime_psn"  => "PlayStation Playtime",

            // --- Seasonal ---
            "gs_seasonal"   => "Season GameScore",

            // --- Tracked ---
            "xp"            => "Experience",
            "level"         => "Level",
            "cr_earned"     => "Credits Earned",
            "cr_spent"      => "Credits Spent",
            "ach_app"       => "EvmeRen Achievements",
            "ach_pc"        => "Platform Achievements",
            "ach_retro"     => "Retro Achievements",
            "ra_points"     => "Retro Points",
            "ra_hardcore"   => "Retro Hardcore Points",
            "rarity_weighted_score" => "Rarity Score",
            "purist_score"    => "Purist Score",
            "completion_pct"  => "Completion Rate",
            "completion_100_rate" => "Full Completions",
            "perfect"       => "Perfect Games",
            "backlog"       => "Backlog",
            "items"         => "Items Owned",
            "games_added"   => "Games Added",
            "platforms"     => "Storefronts Connected",
            "apptime"       => "Time in EvmeRen",
            "active_clicks" => "Activity",

            // --- Misc ---
            "owned_ea"     => "EA Games",
            "owned_valdemex" => "Valdemex Games",
            "owned_itch"   => "itch.io Games",
            "owned_battlenet" => "Battle.net Games",
            "owned_riot"   => "Riot Games",
            "playtime_epic" => "Epic Playtime",
            "playtime_gog" => "GOG Playtime",
            "playtime_ea"  => "EA Playtime",
            "playtime_valdemex" => "Valdemex Playtime",
            "playtime_itch" => "itch.io Playtime",
            "playtime_battlenet" => "Battle.net Playtime",
            "playtime_riot" => "Riot Games Playtime",

            // --- Speedrun ---
            "speedrun_pb"   => "Speedrun Personal Best",
            "speedrun_fastest_aggregate" => "Fastest Overall Speedrunner",
            "speedrun_most_wr" => "World Records",
            "speedrun_most_golds" => "Gold Splits",
            "speedrun_most_categories" => "Speedrun Categories",
            "speedrun_most_attempts" => "Speedrun Attempts",
            "speedrun_runner_of_week" => "Runner of the Week",
            // --- Installed — all-time ---
            "installed_total"     => "Installed Games",
            "installed_steam"     => "Installed Steam Games",
            "installed_epic"      => "Installed Epic Games",
            "installed_gog"       => "Installed GOG Games",
            "installed_xbox"      => "Installed Xbox Games",
            "installed_ea"        => "Installed EA Games",
            "installed_valdemex"   => "Installed Valdemex Games",
            "installed_itch"      => "Installed itch.io Games",
            "installed_battlenet" => "Installed Battle.net Games",
            "installed_riot"      => "Installed Riot Games",
            "installed_local"     => "Installed Non-Store Games",
            "pc_storage"          => "PC Storage",

            _ => FriendlyUnknownBoard(key),
        };
    }

    /// <summary>
    /// Unmapped boards: keys carrying a platform token ("owned_psn" -> "PlayStation Games")
    /// get a platform label; anything else is humanized.
    /// </summary>
    private static string FriendlyUnknownBoard(string key)
    {
        // Works on a trimmed, lower-cased copy, so token and noun matching ignore case.
        var k = key.Trim().ToLowerInvariant();

        string? root = null;
        foreach (var (token, label) in PlatformTokens)
        {
            // Only a whole key, a token_ prefix or an _token suffix matches. A token inside a
            // longer segment, or between two underscores in the middle of the key, does not.
            if (k == token || k.EndsWith("_" + token, StringComparison.Ordinal) ||
                k.StartsWith(token + "_", StringComparison.Ordinal))
            {
                root = label;
                break;
            }
        }

        // With no platform token the key is humanized segment by segment, which can still end in
        // the generic name.
        if (root == null)
            return HumanizeUnbrandedBoard(k);

        // The noun is picked in priority order: achievements, owned, playtime, completed, and
        // Contains finds the word anywhere. Example: completed_retro has the token retro and
        // passes only the completed test, giving "Retro Completions". A branded key with none of
        // these words, such as retro_level, gives "Retro Leaderboard".
        bool isAch = k.StartsWith("ach_", StringComparison.Ordinal) || k.Contains("achiev");
        bool isOwned = k.StartsWith("owned_", StringComparison.Ordinal) || k.Contains("owned");
        bool isPlaytime = k.StartsWith("playtime_", StringComparison.Ordinal) || k.Contains("playtime");
        bool isCompleted = k.StartsWith("completed_", StringComparison.Ordinal) || k.Contains("completed");

        var noun = isAch
            ? (root == "PlayStation" ? "Trophies" : "Achievements")
            : isOwned ? "Games"
            : isPlaytime ? "Playtime"
            : isCompleted ? "Completions"
            : "Leaderboard";

        return $"{root} {noun}";
    }

    /// <summary>
    /// Last resort for unknown board keys: expand internal tags ("gs", "cr", …) and
    /// never surface raw digits or short fragments.
    /// </summary>
    private static string HumanizeUnbrandedBoard(string key)
    {
        // Empty segments from doubled or edge underscores are dropped, so _xp__avg_ reads like
        // xp_avg. A key of only underscores has no segments and gets the generic name.
        var segments = key.Split('_', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0) return GenericBoardName;

        var words = new List<string>(segments.Length);
        // One unusable segment rejects the whole key: top_10 gives the generic name because 10 is
        // shorter than three characters, and build123 does too because of its digits. Known tags
        // pass first, so xp_avg_weekly becomes "Experience Average Weekly".
        foreach (var seg in segments)
        {
            if (Abbreviations.TryGetValue(seg, out var tag))
            {
                words.Add(tag);
                continue;
            }

            // Digits = build/version/id fragment; raw fragments read as garbage.
            if (seg.Length < 3) return GenericBoardName;
            if (seg.Any(char.IsDigit)) return GenericBoardName;

            // Only the first letter is raised and the rest keeps its case; when called from
            // FriendlyUnknownBoard the rest is already lower case.
            words.Add(char.ToUpperInvariant(seg[0]) + seg[1..]);
        }

        return words.Count == 0 ? GenericBoardName : string.Join(" ", words);
    }

    /// <summary>
    /// Builds one snapshot from a board body; both the regular and the speedrun fetches use it.
    /// Body fields override the request: title falls back to PrettyBoard(key), period and scope to
    /// the requested values, and valueFormat to N0, which is then used for every row lacking its
    /// own valueDisplay. Exceptions from the readers propagate to the calling fetch, whose catch
    /// returns its empty snapshot.
    /// </summary>
    private static LeaderboardSnapshot ParseSnapshot(
        JsonElement root, string key, string period, string scope)
    {
        var valueFormat = TryStr(root, "valueFormat") ?? "N0";
        var title       = TryStr(root, "title")       ?? PrettyBoard(key);
        var category    = TryStr(root, "category")    ?? "";
        var resolvedPeriod = TryStr(root, "period")   ?? period;
        var resolvedScope  = TryStr(root, "scope")    ?? scope;

        var topRows    = ParseRows(root, "top",    valueFormat);
        var nearbyRows = ParseRows(root, "nearby", valueFormat);

        // Stamp the local user's staff flags onto their own row in both lists.
        var (localAdmin, localMod) = LocalStaffFlags();
        // Stamping runs only when the local user holds a staff role, so other users keep the flags
        // exactly as parsed.
        if (localAdmin || localMod)
        {
            topRows    = StampSelfStaff(topRows,    localAdmin, localMod);
            nearbyRows = StampSelfStaff(nearbyRows, localAdmin, localMod);
        }

        var yourRank    = TryNullableLong(root, "yourRank");
        var yourValue   = TryNullableLong(root, "yourValue");
        var yourDisplay = TryStr(root, "yourValueDisplay");
        // When the server sends no display text, the raw value is formatted locally; with neither,
        // the display stays null. Example: yourValue 1536 with format gb shows 1.5 TB.
        if (string.IsNullOrWhiteSpace(yourDisplay))
            yourDisplay = yourValue is long raw
                ? FormatValue(raw, valueFormat)
                : null;
        var yourPct     = TryNullableDouble(root, "yourPercentile");
        var yourBoard   = TryNullableLong(root, "yourLeaderboardScore");

        return new LeaderboardSnapshot(
            Key:           key,
            Title:              title,
            Top:            topRows,
            YourRank:           yourRank,
            YourValueDisplay:   yourDisplay,
            YourPercentile:     yourPct,
            Nearby:         nearbyRows,
            Period:             resolvedPeriod,
            Scope:              resolvedScope,
            Category:           category,
            YourLeaderboardScore: yourBoard,
            YourValue:       yourValue);
    }

    /// <summary>Staff flags for the local user, from the cached profile role.</summary>
    private static (bool admin, bool moderator) LocalStaffFlags()
    {
        try
        {
            // Looked up through the app's service provider on every parse. A missing provider,
            // cache or profile passes a null role to the StaffRole checks, and any exception gives
            // no flags.
            var cache = App.Services?.GetService<EvmeRen.Services.Server.L6DB2Cache>();
            var role  = cache?.Current?.Role;
            return (EvmeRen.Helpers.StaffRole.IsAdmin(role), EvmeRen.Helpers.StaffRole.IsModerator(role));
        }
        catch { return (false, false); }
    }

    /// <summary>
    /// Returns a new list in which each IsYou row is a copy carrying the local admin and moderator
    /// flags. This replaces the parsed values, so a flag the row carried but the local profile
    /// lacks is cleared; other rows pass through unchanged. Empty input comes back as is, and null
    /// becomes an empty array.
    /// </summary>
    private static IReadOnlyList<LeaderboardRow> StampSelfStaff(
        IReadOnlyList<LeaderboardRow> rows, bool admin, bool moderator)
    {
        if (rows == null || rows.Count == 0) return rows ?? Array.Empty<LeaderboardRow>();
        var list = new List<LeaderboardRow>(rows.Count);
        foreach (var r in rows)
        {
            // Only enrich the row the server already flagged as the local user.
            list.Add(r.IsYou ? r with { IsAdmin = admin, IsModerator = moderator } : r);
        }
        return list;
    }

    /// <summary>
    /// Parses one array property into rows; a missing or non-array property gives an empty list.
    /// Fields are read leniently: missing strings fall back or stay null, missing numbers become 0,
    /// and booleans default to false.
    /// </summary>
    private static IReadOnlyList<LeaderboardRow> ParseRows(
        JsonElement root, string prop, string valueFormat)
    {
        var rows = new List<LeaderboardRow>();
        if (!root.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return rows;

        foreach (var row in arr.EnumerateArray())
        {
            var rank         = TryLong(row, "rank");
            var publicId     = TryStr(row, "publicId") ?? "";
            // userId falls back to publicId, and the shown name falls back to publicId when
            // displayName is missing or blank.
            var userId       = TryStr(row, "userId") ?? publicId;
            var displayName  = TryStr(row, "displayName") ?? "";
            var display      = string.IsNullOrWhiteSpace(displayName) ? publicId : displayName;
            var rawValue     = TryLong(row, "value");
            var valueDisplay = TryStr(row, "valueDisplay") ?? FormatValue(rawValue, valueFormat);
            // Only a literal JSON true marks the local user; the string "true" or the number 1
            // does not.
            bool isYou       = row.TryGetProperty("isYou", out var iu)
                               && iu.ValueKind == JsonValueKind.True;
            var trend        = TryInt(row, "trend");
            var avatarPath   = TryStr(row, "avatarPath");
            var countryCode  = TryStr(row, "countryCode");
            var medal        = ParseMedal(row);
            var isRegionalChampion = TryBool(row, "isRegionalChampion");
            var isAllTimeNo1 = false;
            int? topSeasonLevel = null;
            // Legacy awards are matched case-insensitively. The season tier keeps the better level
            // in either order: [season_top500, season_top100] ends at 100, and [season_top100,
            // season_top500] stays at 100, because 500 can only replace null or 500.
            if (row.TryGetProperty("legacy", out var legEl) && legEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var leg in legEl.EnumerateArray())
                {
                    var lk = TryStr(leg, "awardKind");
                    if (string.Equals(lk, "all_time_no1", StringComparison.OrdinalIgnoreCase))
                        isAllTimeNo1 = true;
                    else if (string.Equals(lk, "season_top100", StringComparison.OrdinalIgnoreCase))
                        topSeasonLevel = 100;
                    else if (string.Equals(lk, "season_top500", StringComparison.OrdinalIgnoreCase)
                             && topSeasonLevel != 100)
                        topSeasonLevel = 500;
                }
            }
            // A top-level isAllTimeNo1 of true also sets the flag, so either source is enough.
            if (!isAllTimeNo1 && TryBool(row, "isAllTimeNo1")) isAllTimeNo1 = true;
            var equippedTitle = ParseEquippedTitle(row);
            // ring is preferred, and tierRingKey is read only when ring is absent or not a string.
            var ring         = TryStr(row, "ring") ?? TryStr(row, "tierRingKey");
            var boardXp      = TryLong(row, "leaderboardScore");
            var isPro        = TryBool(row, "isPro");
            var isFounder    = TryBool(row, "isFounder");
            var isAdmin      = TryBool(row, "isAdmin");
            var isModerator  = TryBool(row, "isModerator");
            var role         = TryStr(row, "role");
            // Each staff flag is true if either the explicit boolean is set or StaffRole
            // recognises the role string.
            if (!isAdmin && EvmeRen.Helpers.StaffRole.IsAdmin(role)) isAdmin = true;
            if (!isModerator && EvmeRen.Helpers.StaffRole.IsModerator(role)) isModerator = true;
            // Level and prestige are read as long and narrowed to int. Level is then raised to at
            // least 1 and prestige to at least 0, so a missing level shows as 1.
            var profLevel    = (int)TryLong(row, "level");
            if (profLevel < 1) profLevel = 1;
            var profPrestige = (int)TryLong(row, "prestige");
            if (profPrestige < 0) profPrestige = 0;

            // Rig / Gaming PC (nullable — null unless the server sent a rig).
            string? rigGpu = null, rigGpuVendor = null, rigCpu = null, rigRamType = null;
            double rigGpuVram = 0, rigRam = 0; int rigRamMhz = 0;
            // Rig fields stay null or 0 unless rig is an object. The GB sizes are read as doubles,
            // so fractional values such as 7.5 survive.
            if (row.TryGetProperty("rig", out var rig) && rig.ValueKind == JsonValueKind.Object)
            {
                rigGpu = TryStr(rig, "gpu"); rigGpuVendor = TryStr(rig, "gpuVendor");
                rigCpu = TryStr(rig, "cpu"); rigRamType = TryStr(rig, "ramType");
                rigGpuVram = TryNullableDouble(rig, "gpuVramGb") ?? 0;
                rigRam = TryNullableDouble(rig, "ramGb") ?? 0;
                rigRamMhz = TryInt(rig, "ramSpeedMhz");
            }

            var extras = ParseExtras(row);

            rows.Add(new LeaderboardRow(
                Rank:            rank,
                UserId:          userId,
                PublicId:        publicId,
                DisplayName:     display,
                Value:           rawValue,
                IsYou:           isYou,
                ValueDisplay:    valueDisplay,
                Trend:           trend,
                AvatarPath:      avatarPath,
                CountryCode:     countryCode,
                Medal:           medal,
                IsRegionalChampion: isRegionalChampion,
                IsAllTimeNo1:    isAllTimeNo1,
                EquippedTitle:   equippedTitle,
                TierRingKey:            ring,
                SeasonBadgeTier:  topSeasonLevel,
                LeaderboardScore: boardXp,
                IsPro:            isPro,
                IsFounder:        isFounder,
                IsAdmin:          isAdmin,
                IsModerator:      isModerator,
                Level:            profLevel,
                Prestige:         profPrestige,
                Gpu:           rigGpu,
                GpuVendor:     rigGpuVendor,
                GpuVramGb:     rigGpuVram,
                Cpu:           rigCpu,
                RamGb:         rigRam,
                RamType:       rigRamType,
                RamSpeedMhz:   rigRamMhz,
                Extras:           extras));
        }
        return rows;
    }

    /// <summary>
    /// Accepts either string title id ("title_speedrunner_top") or object
    /// { id, displayName }. Returns the display name, or null.
    /// </summary>
    private static string? ParseEquippedTitle(JsonElement row)
    {
        // A string is returned as is, even when empty. An object yields its displayName only when
        // it is non-blank, and any other kind, such as null or a number, yields null.
        if (!row.TryGetProperty("equippedTitle", out var el)) return null;
        if (el.ValueKind == JsonValueKind.String) return el.GetString();
        if (el.ValueKind == JsonValueKind.Object)
        {
            var dn = TryStr(el, "displayName");
            return string.IsNullOrWhiteSpace(dn) ? null : dn;
        }
        return null;
    }

    /// <summary>
    /// Accepts 1/2/3, "gold"/"silver"/"bronze", or null/absent. Returns 0..3.
    /// </summary>
    private static int ParseMedal(JsonElement row)
    {
        if (!row.TryGetProperty("medal", out var el)) return 0;
        // A numeric medal is returned as sent, without mapping to 0..3. GetInt32 throws on a
        // fraction, and that exception reaches the calling fetch's catch.
        if (el.ValueKind == JsonValueKind.Number) return el.GetInt32();
        if (el.ValueKind == JsonValueKind.String)
        {
            // Strings are trimmed and lower-cased, so " Gold " maps to 1 and "2" maps to 2; any
            // other text is 0.
            return el.GetString()?.Trim().ToLowerInvariant() switch
            {
                "gold"   or "1" => 1,
                "silver" or "2" => 2,
                "bronze" or "3" => 3,
                _               => 0,
            };
        }
        return 0;
    }

    /// <summary>
    /// Failure result: empty top and nearby lists and no personal fields. The title is whatever the
    /// caller passes, and both callers in this class pass the raw key.
    /// </summary>
    private static LeaderboardSnapshot EmptySnapshot(
        string key, string title, string period, string scope)
        => new(
            Key:              key,
            Title:            title,
            Top:              Array.Empty<LeaderboardRow>(),
            YourRank:         null,
            YourValueDisplay: null,
            YourPercentile:   null,
            Nearby:           Array.Empty<LeaderboardRow>(),
            Period:           period,
            Scope:            scope);

    /// <summary>
    /// duration and gb are compared case-insensitively, the remaining formats exactly. An unknown
    /// format falls back to grouped digits in the current culture, for example 12345 as 12,345
    /// under en-US.
    /// </summary>
    private static string FormatValue(long v, string fmt)
    {
        if (string.Equals(fmt, "duration", StringComparison.OrdinalIgnoreCase))
            return EvmeRen.Helpers.SpeedrunTimeFormat.Format(v);

        // Values are in GB. Zero or less shows nothing, 512 shows 512 GB, 1536 reaches 1024 and
        // shows 1.5 TB, and 2048 shows 2 TB because 0.# drops a zero decimal.
        if (string.Equals(fmt, "gb", StringComparison.OrdinalIgnoreCase))
            return v <= 0
                ? string.Empty
                : v >= 1024 ? (v / 1024.0).ToString("0.#") + " TB" : v.ToString("0") + " GB";

        // playmins converts minutes to whole hours by integer division, so 125 shows 2h and 59
        // shows 0h; hours and d only append a suffix.
        return fmt switch
        {
            "CR"     => v.ToString("N0") + " CR",
            "d"      => v.ToString("N0") + "d",
            "playmins" => (v / 60).ToString("N0") + "h",
            "hours"  => v.ToString("N0") + "h",
            _        => v.ToString("N0"),
        };
    }

    /// <summary>
    /// Only JSON strings count; a number, a JSON null or an absent property gives null.
    /// </summary>
    private static string? TryStr(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only numbers count; anything else gives the fallback. GetInt64 throws for fractions or
    /// values beyond long, and callers here rely on the surrounding fetch's catch.
    /// </summary>
    private static long TryLong(JsonElement el, string name, long fallback = 0)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : fallback;

    private static int TryInt(JsonElement el, string name, int fallback = 0)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : fallback;

    /// <summary>
    /// Absent or non-boolean values, including the strings "true" and "false", give the fallback.
    /// </summary>
    private static bool TryBool(JsonElement el, string name, bool fallback = false)
    {
        if (!el.TryGetProperty(name, out var v)) return fallback;
        return v.ValueKind switch
        {
            JsonValueKind.True  => true,
            JsonValueKind.False => false,
            _                   => fallback,
        };
    }

    /// <summary>
    /// Unlike TryLong, a missing or non-numeric value is null rather than 0, so callers can tell
    /// "no value" apart from zero.
    /// </summary>
    private static long? TryNullableLong(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return null;
        return v.ValueKind != JsonValueKind.Number ? null : v.GetInt64();
    }

    private static double? TryNullableDouble(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return null;
        return v.ValueKind != JsonValueKind.Number ? null : v.GetDouble();
    }

    /// <summary>
    /// An absent or unparsable string gives default(DateTimeOffset). A string without an offset is
    /// read by DateTimeOffset.TryParse as local time.
    /// </summary>
    private static DateTimeOffset TryDate(JsonElement el, string name)
    {
        var s = TryStr(el, name);
        return DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : default;
    }

    /// <summary>
    /// A Z-suffixed string parses as UTC and is kept. Any other string is converted with
    /// ToUniversalTime, which treats an offset-less value as local time. Unparsable input gives
    /// default(DateTime).
    /// </summary>
    private static DateTime TryUtc(JsonElement el, string name)
    {
        var s = TryStr(el, name);
        if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var d))
            return d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime();
        return default;
    }

    /// <summary>
    /// Non-string and empty entries are skipped, so indexes in the result don't line up with the
    /// JSON array.
    /// </summary>
    private static IReadOnlyList<string> TryStrArray(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        var list = new List<string>();
        foreach (var s in v.EnumerateArray())
        {
            if (s.ValueKind != JsonValueKind.String) continue;
            var str = s.GetString();
            if (!string.IsNullOrEmpty(str)) list.Add(str);
        }
        return list;
    }

    // ---------------- Speedrun variants ----------------

    /// <summary>
    /// GET /api/speedrun/leaderboard/{metric}?scope={kind}&amp;value={value}&amp;limit={n}
    ///
    /// metric ∈ {fastest_aggregate, most_wr, most_golds, most_categories, most_attempts}
    /// scopeKind ∈ {global, region, platform}
    /// </summary>
    public Task<LeaderboardSnapshot> FetchSpeedrunRunnerBoardAsync(
        string metric,
        string scopeKind,
        string scopeValue,
        int    limit,
        CancellationToken ct = default)
    {
        // The metric doubles as the snapshot key, so a body without a title is named by
        // PrettyBoard. For example, most_wr isn't mapped, has no platform token, and humanizes to
        // "Most World Records". A null scopeValue is sent as an empty value parameter.
        var url = $"{ServerAuthBridge.BaseUrl}/api/speedrun/leaderboard/"
                  + Uri.EscapeDataString(metric)
                  + $"?scope={Uri.EscapeDataString(scopeKind)}"
                  + $"&value={Uri.EscapeDataString(scopeValue ?? string.Empty)}"
                  + $"&limit={limit}";

        // scopeKind becomes the snapshot scope unless the body sends its own.
        return FetchSpeedrunSnapshotAsync(url, metric, scopeKind, allowRefresh: true, ct);
    }

    /// <summary>
    /// GET /api/speedrun/leaderboard/pb?targetId={id}&amp;category={name}&amp;limit={n}
    /// Fastest runners for a specific speedrun target and category, parsed like any other board.
    /// </summary>
    public Task<LeaderboardSnapshot> FetchSpeedrunPbBoardAsync(
        string targetId,
        string categoryName,
        int    limit,
        CancellationToken ct = default)
    {
        // A null target or category is sent as an empty parameter rather than left out.
        var url = $"{ServerAuthBridge.BaseUrl}/api/speedrun/leaderboard/pb"
                  + $"?targetId={Uri.EscapeDataString(targetId ?? string.Empty)}"
                  + $"&category={Uri.EscapeDataString(categoryName ?? string.Empty)}"
                  + $"&limit={limit}";

        // Uses the fixed key pb and scope target. With no title in the body, PrettyBoard turns pb
        // into "Personal Best" through the abbreviation table.
        return FetchSpeedrunSnapshotAsync(url, "pb", "target", allowRefresh: true, ct);
    }

    /// <summary>
    /// Shared by both speedrun boards. The caller builds the URL, and a retry reuses it unchanged.
    /// The period defaults to all for both the empty and the parsed snapshot, though a period in
    /// the body still overrides it in ParseSnapshot. Refresh and 429 handling match
    /// FetchBoardAsync.
    /// </summary>
    private async Task<LeaderboardSnapshot> FetchSpeedrunSnapshotAsync(
        string url,
        string key,
        string scope,
        bool   allowRefresh,
        CancellationToken ct)
    {
        var empty = EmptySnapshot(key, title: key, period: "all", scope: scope);
        var token = _auth.AccessToken;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRefresh && !string.IsNullOrEmpty(token))
            {
                if (await _auth.RefreshAsync(ct)) return await FetchSpeedrunSnapshotAsync(url, key, scope, false, ct);
                return empty;
            }
            if (resp.StatusCode == HttpStatusCode.TooManyRequests && allowRefresh)
            {
                var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                if (wait > TimeSpan.FromSeconds(5)) wait = TimeSpan.FromSeconds(5);
                if (wait < TimeSpan.FromSeconds(1)) wait = TimeSpan.FromSeconds(1);
                try { await Task.Delay(wait, ct); } catch { }
                return await FetchSpeedrunSnapshotAsync(url, key, scope, false, ct);
            }
            if (!resp.IsSuccessStatusCode) return empty;

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            return ParseSnapshot(doc.RootElement, key, "all", scope);
        }
        catch
        {
            return empty;
        }
    }

    /// <summary>
    /// GET /api/speedrun/champions
    ///
    /// Returns the per-console runner-of-the-week champions.
    /// </summary>
    public Task<IReadOnlyList<EvmeRen.Models.Speedrun.SpeedrunChampion>> FetchSpeedrunChampionsAsync(
        CancellationToken ct = default)
        => FetchSpeedrunChampionsAsync(allowRefresh: true, ct);

    /// <summary>
    /// Reads entries from the champions array and skips any without a console. The name falls back
    /// to publicId, and level and prestige are clamped as in ParseRows; ConsoleDisplay is left null
    /// here. ok: false, a missing array or any failure gives an empty list.
    /// </summary>
    private async Task<IReadOnlyList<EvmeRen.Models.Speedrun.SpeedrunChampion>> FetchSpeedrunChampionsAsync(
        bool allowRefresh, CancellationToken ct)
    {
        var token = _auth.AccessToken;
        try
        {
            var url = $"{ServerAuthBridge.BaseUrl}/api/speedrun/champions";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRefresh && !string.IsNullOrEmpty(token))
            {
                if (await _auth.RefreshAsync(ct)) return await FetchSpeedrunChampionsAsync(false, ct);
                return Array.Empty<EvmeRen.Models.Speedrun.SpeedrunChampion>();
            }
            if (resp.StatusCode == HttpStatusCode.TooManyRequests && allowRefresh)
            {
                var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                if (wait > TimeSpan.FromSeconds(5)) wait = TimeSpan.FromSeconds(5);
                if (wait < TimeSpan.FromSeconds(1)) wait = TimeSpan.FromSeconds(1);
                try { await Task.Delay(wait, ct); } catch { }
                return await FetchSpeedrunChampionsAsync(false, ct);
            }
            if (!resp.IsSuccessStatusCode)
                return Array.Empty<EvmeRen.Models.Speedrun.SpeedrunChampion>();

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!TryBool(root, "ok", true)) return Array.Empty<EvmeRen.Models.Speedrun.SpeedrunChampion>();

            JsonElement arr;
            if (!root.TryGetProperty("champions", out arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<EvmeRen.Models.Speedrun.SpeedrunChampion>();

            var list = new List<EvmeRen.Models.Speedrun.SpeedrunChampion>();
            foreach (var c in arr.EnumerateArray())
            {
                var console = TryStr(c, "console") ?? "";
                if (string.IsNullOrEmpty(console)) continue;
                var pid = TryStr(c, "publicId") ?? "";
                var dn  = TryStr(c, "displayName") ?? "";
                var name = string.IsNullOrWhiteSpace(dn) ? pid : dn;
                var avatar = TryStr(c, "avatarPath");
                var score  = TryLong(c, "score");
                // A missing scoreDisplay formats the raw score with grouped digits, like
                // FormatValue's default branch, without any board format.
                var scoreDisplay = TryStr(c, "scoreDisplay") ?? score.ToString("N0");
                var isPro = TryBool(c, "isPro");
                var isFounder = TryBool(c, "isFounder");
                var isAdmin = TryBool(c, "isAdmin");
                var isModerator = TryBool(c, "isModerator");
                var champLevel = (int)TryLong(c, "level");
                if (champLevel < 1) champLevel = 1;
                var champPrestige = (int)TryLong(c, "prestige");
                if (champPrestige < 0) champPrestige = 0;

                list.Add(new EvmeRen.Models.Speedrun.SpeedrunChampion(
                    Console:      console,
                    PublicId:     pid,
                    DisplayName:  name,
                    AvatarPath:   avatar,
                    Score:        score,
                    ScoreDisplay: scoreDisplay,
                    IsPro:        isPro,
                    IsFounder:    isFounder,
                    IsAdmin:      isAdmin,
                    IsModerator:  isModerator,
                    ConsoleDisplay: null,
                    Level:        champLevel,
                    Prestige:     champPrestige));
            }
            return list;
        }
        catch
        {
            return Array.Empty<EvmeRen.Models.Speedrun.SpeedrunChampion>();
        }
    }
}
