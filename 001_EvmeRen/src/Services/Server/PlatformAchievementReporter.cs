using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvmeRen.Models;
using EvmeRen.Services.Achievements;

namespace EvmeRen.Services.Server;

/// Achievement reporting for platform-sourced games (EA App /
/// Valdemex Connect): this client reports which achievement ids a user
/// has already earned (POST /api/platform/achievements/report).
///
/// Fire-and-forget and strictly non-critical: it can never affect the
/// local scan/UI. A deferred re-trigger coalesces rapid scans, and a
/// per-game last-reported count makes the steady state a no-op (no
/// traffic when nothing newly unlocked).
public sealed class PlatformAchievementReporter
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    private const int MaxGamesPerRequest = 200;

    private readonly ServerAuthBridge _auth;
    private readonly GameAchievementService _achievements;
    private int _running;
    private int _rerunRequested;
    private readonly object _gate = new();
    private readonly Dictionary<string, int> _lastReported = new(StringComparer.Ordinal);

    public PlatformAchievementReporter(ServerAuthBridge auth, GameAchievementService achievements)
    {
        _auth = auth;
        _achievements = achievements;
    }

    /// Schedule a (re)report for the given games. Call after a scan; the
    /// short defer coalesces a burst of scans into one pass.
    public Task TriggerAsync(Func<IReadOnlyList<GameData>> getGames, int deferMs = 5000)
        => Task.Run(async () =>
        {
            try
            {
                if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                await ReportAsync(getGames).ConfigureAwait(false);
            }
            catch { /* fire-and-forget */ }
        });

    private async Task ReportAsync(Func<IReadOnlyList<GameData>> getGames)
    {
        // Only one pass runs at a time; a second trigger during a pass just sets the rerun flag
        // and returns.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            // A pass is in flight. Remember the request and let the
            // active pass loop once more before giving up the slot.
            Interlocked.Exchange(ref _rerunRequested, 1);
            return;
        }
        try
        {
            // Cleared before the first pass because this pass already reads fresh games, so only
            // triggers arriving during it cause another loop.
            Interlocked.Exchange(ref _rerunRequested, 0);
            do
            {
                await ReportOnceAsync(getGames).ConfigureAwait(false);
            } while (Interlocked.CompareExchange(ref _rerunRequested, 0, 1) == 1);
        }
        finally
        {
            // The slot is released even if a pass throws, otherwise every later trigger would only
            // set the flag and nothing would report again.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    private async Task ReportOnceAsync(Func<IReadOnlyList<GameData>> getGames)
    {
        try
        {
            if (string.IsNullOrEmpty(_auth?.AccessToken)) return;
            IReadOnlyList<GameData> games;
            // The callback runs on a pool thread; if it throws, this pass reports nothing and the
            // counts stay as they were.
            try { games = getGames() ?? Array.Empty<GameData>(); }
            catch { return; }

            // EA and Valdemex are sent one after the other, so a slow EA request delays the Valdemex
            // report.
            await ReportProviderAsync("ea", "EA", games).ConfigureAwait(false);
            await ReportProviderAsync("valdemex", "Valdemex", games).ConfigureAwait(false);
        }
        catch { /* fire-and-forget */ }
    }

    private async Task<int> ReportProviderAsync(
        string provider, string platform, IReadOnlyList<GameData> games)
    {
        // Candidates: platform-sourced games with provider achievements,
        // whose unlocked count has grown since the last successful report.
        var candidates = new List<GameData>();
        foreach (var g in games)
        {
            if (g == null) continue;
            if (!string.Equals(g.Platform, platform, StringComparison.OrdinalIgnoreCase)) continue;
            if (g.UnlockedAchievements <= 0) continue;
            var gid = GameIdOf(g);
            if (string.IsNullOrEmpty(gid)) continue;
            lock (_gate)
            {
                // Skipped once the unlocked count is at or below the last accepted value; e.g.
                // last 12 and now 12 means no request. A count that drops is never resent.
                if (_lastReported.TryGetValue(provider + ":" + gid, out var last)
                    && last >= g.UnlockedAchievements) continue;
            }
            candidates.Add(g);
        }
        if (candidates.Count == 0) return 0;

        // Resolve the currently-earned achievement IDs per game.
        var payloadGames = new List<ReportGame>(candidates.Count);
        foreach (var g in candidates)
        {
            var gid = GameIdOf(g);
            try
            {
                var set = await _achievements.GetAsync(
                    g, CancellationToken.None).ConfigureAwait(false);
                if (set?.Entries == null || set.Entries.Count == 0) continue;
                // Duplicate ids keep only their first entry, so keys and unlocks hold each id
                // once.
                var earnedEntries = set.Entries
                    .Where(e => e != null && e.IsEarned && !string.IsNullOrWhiteSpace(e.Id))
                    .GroupBy(e => e.Id, StringComparer.Ordinal)
                    .Select(grp => grp.First())
                    .ToList();
                var earned = earnedEntries.Select(e => e.Id).ToList();
                // Unlock instants in UTC; earned-but-undated ids are omitted.
                var unlocks = earnedEntries
                    .Where(e => e.UnlockedAt.HasValue)
                    .Select(e => new ReportUnlock
                    {
                        id = e.Id,
                        at = (e.UnlockedAt!.Value.Kind == DateTimeKind.Utc
                            ? e.UnlockedAt!.Value
                            : e.UnlockedAt!.Value.ToUniversalTime()),
                    })
                    .ToList();
                // The game is left out of the batch and not recorded, so it is retried on the next
                // pass.
                if (earned.Count == 0) continue;
                payloadGames.Add(new ReportGame
                {
                    gameId = gid,
                    keys = earned,
                    unlocks = unlocks,
                    unlockedCount = g.UnlockedAchievements,
                });
            }
            catch { /* skip this game; retried on next pass */ }
        }
        if (payloadGames.Count == 0) return 0;

        int reported = 0;
        // Chunks of 200; e.g. 450 games make requests of 200, 200 and 50, and each chunk succeeds
        // or fails on its own.
        for (var i = 0; i < payloadGames.Count; i += MaxGamesPerRequest)
        {
            var batch = payloadGames.GetRange(
                i, Math.Min(MaxGamesPerRequest, payloadGames.Count - i));
            if (await PostBatchAsync(provider, batch, allowRefresh: true).ConfigureAwait(false))
            {
                reported += batch.Count;
                lock (_gate)
                {
                    // Recorded only after the server accepts the batch, so failed games are sent
                    // again next time.
                    foreach (var b in batch)
                        _lastReported[provider + ":" + b.gameId] = b.unlockedCount;
                }
            }
        }
        return reported;
    }

    private async Task<bool> PostBatchAsync(
        string provider, List<ReportGame> batch, bool allowRefresh)
    {
        var token = _auth?.AccessToken;
        if (string.IsNullOrEmpty(token)) return false;
        try
        {
            var body = JsonSerializer.Serialize(new { provider, games = batch });
            using var req = new HttpRequestMessage(
                HttpMethod.Post, "https://server.example/api/platform/achievements/report");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, CancellationToken.None).ConfigureAwait(false);
            // One token refresh and retry at most; allowRefresh false stops a second 401 from
            // looping.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && allowRefresh)
            {
                if (await _auth.RefreshAsync(CancellationToken.None).ConfigureAwait(false))
                    return await PostBatchAsync(provider, batch, allowRefresh: false)
                        .ConfigureAwait(false);
                return false;
            }
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Valdemex games are keyed by space id, all others by app id; a blank id returns null and the
    /// game is skipped.
    /// </summary>
    private static string GameIdOf(GameData g)
        => string.Equals(g.Platform, "Valdemex", StringComparison.OrdinalIgnoreCase)
            ? (string.IsNullOrWhiteSpace(g.ValdemexSpaceId) ? null : g.ValdemexSpaceId)
            : (string.IsNullOrWhiteSpace(g.AppId) ? null : g.AppId);

    private sealed class ReportGame
    {
        public string gameId { get; set; } = "";
        public List<string> keys { get; set; } = new();
        public List<ReportUnlock> unlocks { get; set; } = new();
        /// <summary>
        /// Kept out of the JSON body; it only feeds the local last-reported map.
        /// </summary>
        [JsonIgnore] public int unlockedCount { get; set; }
    }

    private sealed class ReportUnlock
    {
        public string id { get; set; } = "";
        public DateTime at { get; set; } // UTC
    }
}
