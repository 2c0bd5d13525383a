/*
 * Finds the latest achievement unlock date for a game as a local calendar date, or null when there
 * is none. TryResolveAsync first reads the shared tile cache, keyed by platform and app id. When
 * the cache gives no date and network use is allowed, it fetches the set through
 * GameAchievementService and writes a non-empty result back to the cache. TryResolveRetroAsync
 * asks the signed-in retro achievement service instead. Both paths run every date through
 * Sanitize, keep the latest one, and turn any exception into null.
 */
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services;
using EvmeRen.Services.Achievements;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers;

public static class LastAchievementDateResolver
{
    /// <summary>
    /// Both fetches cancel their token after this many seconds; the cancellation surfaces as an
    /// exception and ends as null.
    /// </summary>
    private const int FetchTimeoutSeconds = 20;

    public static async Task<DateTime?> TryResolveAsync(GameData game, bool allowNetwork = true, bool require100 = false)
    {
        try
        {
            if (game == null) return null;

            string key = game.Platform + ":" + game.AppId;

            var cached = AchievementTileCacheStore.TryGet(key);
            var fromCache = MaxUnlocked(cached, require100);
            // Under require100, a partly earned cached set yields null and falls through to a live
            // fetch.
            if (fromCache.HasValue) return fromCache;

            if (!allowNetwork) return null;

            var service = App.Services?.GetService<GameAchievementService>();
            if (service == null || !service.IsSupported(game)) return null;

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(FetchTimeoutSeconds));
            var set = await service.GetAsync(game, cts.Token).ConfigureAwait(false);
            var fromLive = MaxUnlocked(set, require100);

            if (set != null && set.Entries != null && set.Entries.Count > 0)
            {
                // The set is cached as complete; a failed write is ignored so the live date is
                // still returned.
                try { AchievementTileCacheStore.Put(key, set, isComplete: true); }
                catch { }
            }
            return fromLive;
        }
        catch
        {
            return null;
        }
    }

    public static async Task<DateTime?> TryResolveRetroAsync(RetroGame rom)
    {
        try
        {
            if (rom == null) return null;
            var ra = App.Services?.GetService<IRetroAchievementsService>();
            if (ra == null || !ra.IsSignedIn) return null;

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(FetchTimeoutSeconds));
            var achs = await ra.GetAchievementsAsync(rom, cts.Token).ConfigureAwait(false);
            if (achs == null || achs.Count == 0) return null;

            DateTime? best = null;
            foreach (var a in achs)
            {
                // Null achievements pass a null date into Sanitize and are skipped.
                var when = Sanitize(a?.DateEarned);
                if (when.HasValue && (!best.HasValue || when > best))
                    best = when;
            }
            return best;
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? MaxUnlocked(GameAchievementSet? set, bool require100 = false)
    {
        try
        {
            if (set?.Entries == null || set.Entries.Count == 0) return null;
            // With require100 the date only counts once every entry is earned.
            if (require100 && set.Entries.Any(e => e == null || !e.IsEarned)) return null;
            DateTime? best = null;
            foreach (var entry in set.Entries)
            {
                if (entry == null || !entry.IsEarned) continue;
                var when = Sanitize(entry.UnlockedAt);
                if (when.HasValue && (!best.HasValue || when > best))
                    best = when;
            }
            return best;
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? Sanitize(DateTime? raw)
    {
        if (!raw.HasValue) return null;
        var dt = raw.Value;
        // Years up to 1971 are treated as no date at all.
        if (dt.Year <= 1971) return null;
        // Only Utc values are converted; Local and Unspecified values are used as given.
        var local = dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
        // Future dates are dropped. The result keeps only the date, so 23:30 UTC can become the
        // next day when converted to a local zone east of UTC.
        if (local.Date > DateTime.Today) return null;
        return local.Date;
    }
}
