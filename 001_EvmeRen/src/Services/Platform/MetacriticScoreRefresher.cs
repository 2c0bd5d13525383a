using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Backfills <see cref="GameData.MetacriticScore"/> for games that don't
    /// already carry one.
    ///
    /// Sources, in order of preference, first one that returns a real score
    /// wins:
    ///   1. Steam appdetails (<see cref="SteamMetadataHelper.FetchSteamDetailsAsync"/>).
    ///   2. IGDB, as a fallback for games Steam has no score for.
    /// Every result is checked through <see cref="MetacriticScore.IsKnown"/>.
    ///
    /// Throttled: one batch at most every <see cref="SweepInterval"/> (29 min),
    /// at most <see cref="MaxGamesPerSweep"/> games per batch, and a game whose
    /// last check is newer than <see cref="MissRetryInterval"/> is skipped.
    /// </summary>
    public sealed class MetacriticScoreRefresher
    {
        private const int MaxGamesPerSweep = 60;
        private const int PerLookupDelayMs = 250;
        private static readonly TimeSpan MissRetryInterval = TimeSpan.FromDays(7);

        internal static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(29);

        private readonly GameImageManager _imageManager = new GameImageManager();
        private int _busy;
        private DateTime _lastSweepUtc = DateTime.MinValue;

        /// <summary>
        /// Runs one sweep over <paramref name="games"/>. Returns how many
        /// games received a newly-filled Metacritic score (saved via
        /// <paramref name="saveAsync"/>). Never throws.
        /// </summary>
        public async Task<int> SweepAsync(
            IReadOnlyList<GameData> games,
            Func<Task> saveAsync,
            bool force = false)
        {
            if (games is null || games.Count == 0)
                return 0;

            // Only one sweep runs at a time; an overlapping call returns 0 at once instead of
            // waiting.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                return 0;

            try
            {
                DateTime now = DateTime.UtcNow;
                // The sweep time is stamped before the work, so a sweep that finds nothing still
                // starts the 29-minute wait; force skips only this check.
                if (!force && now - _lastSweepUtc < SweepInterval)
                    return 0;
                _lastSweepUtc = now;

                var due = games
                    .Where(g => g != null && NeedsLookup(g, now))
                    .OrderBy(g => g.MetacriticCheckedUtc ?? DateTime.MinValue)
                    .Take(MaxGamesPerSweep)
                    .ToList();
                if (due.Count == 0)
                    return 0;

                int filled = 0;

                foreach (GameData game in due)
                {
                    string? score = await LookupAsync(game).ConfigureAwait(false);
                    // The check time is stamped on a miss too, which holds off a retry for
                    // MissRetryInterval (7 days).
                    game.MetacriticCheckedUtc = DateTime.UtcNow;

                    if (MetacriticScore.IsKnown(score))
                    {
                        game.MetacriticScore = score!.Trim();
                        filled++;
                    }

                    // 250 ms between lookups keeps a full sweep of 60 games at about 15 s of delay
                    // plus lookup time.
                    await Task.Delay(PerLookupDelayMs).ConfigureAwait(false);
                }

                if (saveAsync is not null)
                {
                    // Save runs once per sweep, after all lookups, even when nothing was filled.
                    try { await saveAsync().ConfigureAwait(false); } catch { }
                }

                return filled;
            }
            catch
            {
                return 0;
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        private static bool NeedsLookup(GameData? game, DateTime nowUtc)
        {
            // The caller filters out nulls before this, which the null-forgiving operator relies
            // on.
            if (string.IsNullOrWhiteSpace(game!.Name))
                return false;
            if (MetacriticScore.IsKnown(game.MetacriticScore))
                return false;
            if (game.MetacriticCheckedUtc is null)
                return true;
            return nowUtc - game.MetacriticCheckedUtc.Value >= MissRetryInterval;
        }

        /// <summary>
        /// Steam's Metacritic score first, IGDB only as a fallback.
        /// </summary>
        private async Task<string?> LookupAsync(GameData game)
        {
            try
            {
                // A Steam exception is swallowed, so IGDB is still tried.
                var steam = await SteamMetadataHelper.FetchSteamDetailsAsync(game.Name).ConfigureAwait(false);
                if (steam is not null && MetacriticScore.IsKnown(steam.MetacriticScore))
                    return steam.MetacriticScore;
            }
            catch { /* fall through to IGDB */ }

            try
            {
                var igdb = await _imageManager.FetchIgdbMetacriticScoreAsync(game.Name).ConfigureAwait(false);
                if (MetacriticScore.IsKnown(igdb))
                    return igdb;
            }
            catch { /* best effort only */ }

            return null;
        }
    }
}
