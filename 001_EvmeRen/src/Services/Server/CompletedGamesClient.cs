/*
 * Keeps the signed-in user's completed games in step with the server over HTTP, authenticated with
 * a bearer token from the auth bridge. Local CompletedGame objects are filtered, converted to a
 * flat DTO and posted as one JSON batch. Deletes address a row by its dedupe key, and fetches read
 * an "entries" array and convert each row back. On a 401 each request asks the auth bridge to
 * refresh once and retries with refresh disabled, so at most two calls go out per operation. Every
 * failure is reported as false or null rather than thrown, and the fire-and-forget wrappers
 * discard even that.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.Server;

/// <summary>
/// Per-user completed-games sync. Mirrors <see cref="CollectionsClient"/>:
/// the app posts its local CompletedGame list to the server, which returns
/// an "ok" result. dedupeKey is "src:" + SourceGameId when present
/// else "title:UPPER|sys:UPPER". Downloaded rows are projected back to
/// local CompletedGame objects.
/// </summary>
public sealed class CompletedGamesClient
{
    /// <summary>
    /// One client is shared by every instance. The 20-second timeout applies to each request, and a
    /// timeout surfaces as an exception that the catch blocks turn into false or null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = System.TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Used only when reading rows back, so server property names bind to the DTO regardless of
    /// letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Supplies the access token, which is read at the start of every attempt, and the refresh call
    /// used after a 401.
    /// </summary>
    private readonly ServerAuthBridge _auth;
    public CompletedGamesClient(ServerAuthBridge auth)
    {
        _auth = auth ?? throw new System.ArgumentNullException(nameof(auth));
    }

    /// <summary>
    /// Serialized without a naming policy, so the lowercase property names go on the wire exactly
    /// as written. The nullable fields let FromDto tell an absent value from zero or false and
    /// choose its own default.
    /// </summary>
    private sealed class CompletedGameDto
    {
        public string dedupeKey { get; set; } = "";
        public string gameTitle { get; set; } = "";
        public string developer { get; set; } = "";
        public string system { get; set; } = "";
        public string sourceGameId { get; set; } = "";
        public string source { get; set; } = "Manual";
        public string completedDate { get; set; } = "";
        public string startedUtc { get; set; } = "";
        public string completedUtc { get; set; } = "";
        public int? yearsLate { get; set; }
        public int? playtimeMinutes { get; set; }
        public double? hltbMainHours { get; set; }
        public string genre { get; set; } = "";
        public bool? isRetro { get; set; }
        public string rarity { get; set; } = "";
        public bool hundredPercent { get; set; }
        public bool? cheatsUsed { get; set; }
        public bool? saveStatesUsed { get; set; }
        public bool? emulated { get; set; }
        public string difficulty { get; set; } = "";
        public decimal? value { get; set; }
        public string publisher { get; set; }
        public string region { get; set; }
        public int? timesCompleted { get; set; }
        public string comment { get; set; }
        public string completedWith { get; set; }
        public string format { get; set; }
        public string completedOnDevice { get; set; }
        public string releaseDate { get; set; }
        public double? rating { get; set; }
        public string personalReview { get; set; }
        public string tags { get; set; }
        public bool? isHallOfFame { get; set; }
        public int? journalEntryCount { get; set; }
        public decimal? looseValue { get; set; }
        public decimal? ciBValue { get; set; }
        public decimal? sealedValue { get; set; }
    }

    /// <summary>
    /// Example: SourceGameId "123" gives "src:123". With no id, title "Zelda" on system "snes"
    /// gives "title:ZELDA|sys:SNES". A null title or system contributes nothing, giving for example
    /// "title:|sys:SNES".
    /// </summary>
    private static string DedupeKey(CompletedGame g)
    {
        if (!string.IsNullOrEmpty(g.SourceGameId)) return "src:" + g.SourceGameId;
        return "title:" + g.GameTitle?.ToUpperInvariant() + "|sys:" + g.System?.ToUpperInvariant();
    }

    /// <summary>
    /// CompletedDate and ReleaseDate become yyyy-MM-dd, or empty when they equal default(DateTime).
    /// CompletedUtc is always converted to UTC in round-trip "o" format, while StartedUtc is sent
    /// only when it has a value. isRetro is derived from Category.
    /// </summary>
    private static CompletedGameDto ToDto(CompletedGame g) => new()
    {
        dedupeKey = DedupeKey(g),
        gameTitle = g.GameTitle ?? "",
        developer = g.Developer ?? "",
        system = g.System ?? "",
        sourceGameId = g.SourceGameId ?? "",
        source = g.Source.ToString(),
        completedDate = g.CompletedDate != default ? g.CompletedDate.ToString("yyyy-MM-dd") : "",
        completedUtc = g.CompletedUtc.ToUniversalTime().ToString("o"),
        startedUtc = g.StartedUtc is { } su ? su.ToUniversalTime().ToString("o") : "",
        yearsLate = g.YearsLate,
        playtimeMinutes = g.PlaytimeMinutes,
        hltbMainHours = g.HltbMainHours,
        genre = g.Genre ?? "",
        isRetro = g.Category == CompletionCategory.Retro,
        rarity = g.Rarity ?? "",
        hundredPercent = g.HundredPercent,
        cheatsUsed = g.CheatsUsed,
        saveStatesUsed = g.SaveStatesUsed,
        emulated = g.Emulated,
        difficulty = g.Difficulty ?? "",
        value = g.Value,
        publisher = g.Publisher ?? "",
        region = g.Region ?? "",
        timesCompleted = g.TimesCompleted,
        comment = g.Comment ?? "",
        completedWith = g.CompletedWith,
        format = g.Format,
        completedOnDevice = g.CompletedOnDevice,
        releaseDate = g.ReleaseDate != default ? g.ReleaseDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "",
        rating = g.Rating,
        personalReview = g.PersonalReview ?? "",
        tags = g.Tags ?? "",
        isHallOfFame = g.IsHallOfFame,
        journalEntryCount = g.JournalEntryCount,
        looseValue = g.LooseValue,
        ciBValue = g.CiBValue,
        sealedValue = g.SealedValue,
    };

    /// <summary>Fire-and-forget single-item push (after Mark Complete). Broadcast lets the
    /// server announce the completion to the Discord feed.</summary>
    public void PushOne(CompletedGame game)
    {
        // A null game is ignored. Because the task is discarded, neither its result nor any
        // exception reaches the caller. This is the only path here that passes broadcast as true.
        if (game == null) return;
        _ = Task.Run(() => SyncUpAsync(new[] { game }, broadcast: true));
    }

    /// <summary>Fire-and-forget single-item delete (after Remove Completion).</summary>
    public void DeleteOne(CompletedGame game)
    {
        if (game == null) return;
        // The key is computed before the background task starts, so it reflects the game as it is
        // at call time.
        var key = DedupeKey(game);
        _ = Task.Run(() => DeleteAsync(key));
    }

    /// <summary>Fire-and-forget batch push (after a library rescan auto-marks completions).</summary>
    public void PushBatch(IEnumerable<CompletedGame> games)
    {
        if (games == null) return;
        // Copying into a list first means later changes to the caller's sequence cannot alter the
        // batch. Null items are dropped, and an empty batch sends nothing. The batch goes through
        // the non-broadcast overload.
        var snapshot = games.Where(g => g != null).ToList();
        if (snapshot.Count == 0) return;
        _ = Task.Run(() => SyncUpAsync(snapshot));
    }

    public async Task<bool> SyncUpAsync(IReadOnlyCollection<CompletedGame> games, CancellationToken ct = default)
        => await SyncUpAsync(games, broadcast: false, ct);

    public async Task<bool> SyncUpAsync(IReadOnlyCollection<CompletedGame> games, bool broadcast, CancellationToken ct = default)
    {
        // Having nothing to send counts as success. A missing token, by contrast, returns false.
        if (games == null || games.Count == 0) return true;
        // Only games that have a title and pass the leaderboard eligibility check are sent. If the
        // filter removes every game, the method returns true without making a request.
        var dtos = games.Where(g => g != null && !string.IsNullOrWhiteSpace(g.GameTitle)
                                    && EvmeRen.Services.Completion.CompletedGameService.IsLeaderboardEligible(g))
                        .Select(ToDto).ToList();
        if (dtos.Count == 0) return true;
        return await PostSyncAsync(dtos, broadcast, true, ct);
    }

    private async Task<bool> PostSyncAsync(List<CompletedGameDto> dtos, bool broadcast, bool allowRefresh, CancellationToken ct)
    {
        // The token is read again on the retry after a refresh, so the second attempt uses the new
        // token.
        var token = _auth.AccessToken;
        // When the user is signed out, the method returns false without any network call.
        if (string.IsNullOrEmpty(token)) return false;
        try
        {
            // Only permit a Discord broadcast when the remote kill-switch and the user are both on.
            var discordEnabled = App.FeatureGate?.State?.IsDiscordEnabled ?? true;
            // If the feature gate or its state is missing, both flags default to true. The
            // per-call flag and the user preference then decide on their own.
            var discordBroadcast = App.FeatureGate?.State?.IsDiscordBroadcastEnabled ?? true;
            var broadcastEligible = discordEnabled && discordBroadcast;
            // All three conditions must hold. For example, PushOne passes true, but if the user
            // preference is off, the result is still false.
            var doBroadcast = broadcast && DiscordPreferences.BroadcastCompletionsEnabled && broadcastEligible;

            // The anonymous object serializes as {"games":[...],"broadcast":true|false}.
            var body = JsonSerializer.Serialize(new { games = dtos, broadcast = doBroadcast });
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.example/api/completed-games/sync")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            // Only the first attempt may refresh. The retry passes false, so a second 401 falls
            // through, fails the success check and returns false.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && allowRefresh)
            {
                if (await _auth.RefreshAsync(ct)) return await PostSyncAsync(dtos, broadcast, false, ct);
                return false;
            }
            var json = await resp.Content.ReadAsStringAsync(ct);
            // Success needs a 2xx status and the literal text "ok":true in the body. The check is
            // textual, so a body written as "ok": true, with a space, returns false.
            return resp.IsSuccessStatusCode && json.Contains("\"ok\":true");
        }
        catch { return false; }
    }

    public async Task<bool> DeleteAsync(string dedupeKey, CancellationToken ct = default)
        => await DeleteAsync(dedupeKey, allowRefresh: true, ct);

    private async Task<bool> DeleteAsync(string dedupeKey, bool allowRefresh, CancellationToken ct)
    {
        // A blank key returns false without contacting the server.
        if (string.IsNullOrWhiteSpace(dedupeKey)) return false;
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return false;
        try
        {
            // The key is escaped because it contains ":" and "|". For example, "src:123" becomes
            // "src%3A123" in the query string.
            var url = $"https://api.example/api/completed-games?dedupeKey={System.Uri.EscapeDataString(dedupeKey)}";
            using var req = new HttpRequestMessage(HttpMethod.Delete, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            // Same single-refresh pattern as the sync. A second 401 makes the method return false.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && allowRefresh)
            {
                if (await _auth.RefreshAsync(ct)) return await DeleteAsync(dedupeKey, false, ct);
                return false;
            }
            var json = await resp.Content.ReadAsStringAsync(ct);
            return resp.IsSuccessStatusCode && json.Contains("\"ok\":true");
        }
        catch { return false; }
    }

    /// <summary>
    /// Blank or unrecognized text maps to AutoDetected. Otherwise the trimmed text is matched
    /// against the enum names, ignoring case.
    /// </summary>
    private static CompletionSource ParseCompletionSource(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return CompletionSource.AutoDetected;
        return System.Enum.TryParse<CompletionSource>(raw.Trim(), true, out var s) ? s : CompletionSource.AutoDetected;
    }

    /// <summary>
    /// Full per-user completed-games list, or null when signed-out / offline.
    /// </summary>
    public async Task<List<CompletedGame>?> FetchAllAsync(CancellationToken ct = default)
        => await FetchAllAsync(allowRefresh: true, ct);

    /// <summary>
    /// Returns null when there is no token, the refresh fails, the status is not a success or
    /// anything throws. Returns an empty list when the body lacks an "entries" array. This lets
    /// callers tell "unavailable" apart from "nothing stored".
    /// </summary>
    private async Task<List<CompletedGame>?> FetchAllAsync(bool allowRefresh, CancellationToken ct)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.example/api/completed-games");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && allowRefresh)
            {
                if (await _auth.RefreshAsync(ct)) return await FetchAllAsync(false, ct);
                return null;
            }
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync(ct);
            // Each element is deserialized on its own, and rows without a title are skipped. An
            // element that fails to bind throws, and the whole fetch then returns null through the
            // catch.
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("entries", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return new List<CompletedGame>();
            var list = new List<CompletedGame>();
            foreach (var el in arr.EnumerateArray())
            {
                var dto = JsonSerializer.Deserialize<CompletedGameDto>(el, JsonOpts);
                if (dto == null || string.IsNullOrWhiteSpace(dto.gameTitle)) continue;
                list.Add(FromDto(dto));
            }
            return list;
        }
        catch { return null; }
    }

    /// <summary>
    /// Several fields get defaults. An empty system becomes "PC", and an empty sourceGameId becomes
    /// null, so DedupeKey falls back to the title and system form. Missing counts become
    /// TimesCompleted 1, JournalEntryCount 0 and PlaytimeMinutes 0; Value defaults to 0 and the
    /// missing flags to false. SaveStatesUsed and Emulated stay nullable.
    /// </summary>
    private static CompletedGame FromDto(CompletedGameDto d)
    {
        var g = new CompletedGame
        {
            GameTitle = d.gameTitle ?? "",
            Developer = d.developer ?? "",
            System = string.IsNullOrEmpty(d.system) ? "PC" : d.system,
            SourceGameId = string.IsNullOrEmpty(d.sourceGameId) ? null : d.sourceGameId,
            HundredPercent = d.hundredPercent,
            Source = ParseCompletionSource(d.source),
            Genre = d.genre ?? "",
            Rarity = d.rarity ?? "",
            CheatsUsed = d.cheatsUsed ?? false,
            SaveStatesUsed = d.saveStatesUsed,
            Emulated = d.emulated,
            Category = (d.isRetro ?? false) ? CompletionCategory.Retro : CompletionCategory.Standard,
            Difficulty = d.difficulty ?? "",
            Value = d.value ?? 0m,
            Publisher = d.publisher ?? "",
            Region = d.region ?? "",
            TimesCompleted = d.timesCompleted ?? 1,
            Comment = d.comment ?? "",
            CompletedWith = d.completedWith,
            Format = d.format,
            CompletedOnDevice = d.completedOnDevice,
            Rating = d.rating,
            PersonalReview = d.personalReview ?? "",
            Tags = d.tags ?? "",
            IsHallOfFame = d.isHallOfFame ?? false,
            JournalEntryCount = d.journalEntryCount ?? 0,
            LooseValue = d.looseValue, CiBValue = d.ciBValue, SealedValue = d.sealedValue,
            PlaytimeMinutes = d.playtimeMinutes ?? 0,
            HltbMainHours = d.hltbMainHours
        };
        // Parsed with the current culture and default styles. If parsing fails, CompletedDate
        // keeps the value CompletedGame gives it on construction.
        if (System.DateTime.TryParse(d.completedDate, out var cd)) g.CompletedDate = cd;
        // AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal converts
        // any offset to UTC. For example, "T10:00:00+02:00" becomes 08:00. SpecifyKind then marks
        // the result as Utc.
        if (System.DateTime.TryParse(d.completedUtc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var cu))
            g.CompletedUtc = System.DateTime.SpecifyKind(cu, System.DateTimeKind.Utc);
        // An empty string skips parsing, so StartedUtc keeps its initial value instead of being
        // set.
        if (!string.IsNullOrEmpty(d.startedUtc)
            && System.DateTime.TryParse(d.startedUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var su))
            g.StartedUtc = System.DateTime.SpecifyKind(su, System.DateTimeKind.Utc);
        // Parsed with the invariant culture and no adjustment. This matches the yyyy-MM-dd format
        // written by ToDto.
        if (!string.IsNullOrEmpty(d.releaseDate)
            && System.DateTime.TryParse(d.releaseDate, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var rd))
            g.ReleaseDate = rd;
        // A missing yearsLate becomes 0.
        g.YearsLate = d.yearsLate ?? 0;
        return g;
    }
}
