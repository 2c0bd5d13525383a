using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform;

/// <summary>
/// One sweep of the background "metadata fill". Owns the headless-testable pieces: deciding
/// whether a game needs a fill and ordering the library by priority. The per-game work runs
/// through the supplied <see cref="InstalledGamesMetadataEnricher"/> and callbacks in
/// <see cref="RunAsync"/>; this class just sequences and paces it.
/// </summary>
public sealed class SeedLibraryMetadataFillService
{
    /// <summary>Pacing gap between consecutive games.</summary>
    public static readonly TimeSpan InterGameDelay = TimeSpan.FromMilliseconds(60);

    /// <summary>True when <paramref name="game"/> needs image repair or a row thumbnail, or when
    /// <see cref="InstalledGamesMetadataEnricher.NeedsEnrichment"/> says it needs enrichment. Once
    /// enrichment has been attempted, a game that <see cref="MetadataFillGiveUpPolicy"/> has given up
    /// on is skipped.</summary>
    public static bool NeedsFill(GameData? game)
    {
        if (game is null) return false;
        if (InstalledGamesMetadataEnricher.NeedsImageRepair(game)) return true;
        if (InstalledGamesMetadataEnricher.NeedsRowThumbnail(game)) return true;
        // Games never attempted are judged only on NeedsEnrichment; the give-up policy applies
        // only after an attempt.
        if (!game.MetadataEnrichmentAttempted) return InstalledGamesMetadataEnricher.NeedsEnrichment(game);
        if (MetadataFillGiveUpPolicy.HasGivenUp(game)) return false;
        return InstalledGamesMetadataEnricher.NeedsEnrichment(game);
    }

    /// <summary>
    /// Filters to games that need a fill and orders them by (a) pinned, then (b) Hall of Fame,
    /// then (c) recently played, then (d) playtime — descending.
    /// </summary>
    public static List<GameData> SelectAndOrder(IEnumerable<GameData>? libraryGames)
    {
        // A null library yields an empty list rather than throwing.
        if (libraryGames is null) return new List<GameData>();
        // Each flag sorts true before false; games never played sort last because a missing time
        // becomes DateTime.MinValue.
        return libraryGames
            .Where(NeedsFill)
            .OrderByDescending(g => g.IsPinned)
            .ThenByDescending(g => g.IsHallOfFame)
            .ThenByDescending(g => g.LastPlayedUtcResolved ?? System.DateTime.MinValue)
            .ThenByDescending(g => g.EffectivePlaytimeMinutes)
            .ToList();
    }

    /// <summary>Runs one fill sweep over <paramref name="games"/>. If <paramref name="tier1PrefillAsync"/>
    /// is supplied it is first handed the whole list; games that no longer need a fill afterwards are
    /// reported without enrichment. The rest are enriched one at a time, calling
    /// <paramref name="afterGameAsync"/> after each with a <see cref="InterGameDelay"/> between games. If
    /// <paramref name="shouldStop"/> becomes true, finishes the current step and returns. A null or
    /// empty game list is a no-op that returns 0.
    /// </summary>
    public async Task<int> RunAsync(IReadOnlyList<GameData> games, InstalledGamesMetadataEnricher enricher,
        Func<IReadOnlyList<GameData>, CancellationToken, Task<int>>? tier1PrefillAsync,
        Func<GameData, int, int, Task> afterGameAsync, Func<bool> shouldStop, CancellationToken ct)
    {
        // A missing enricher or callback is also a no-op returning 0.
        if (games is null || games.Count == 0 || enricher is null || afterGameAsync is null) return 0;
        int total = games.Count;
        int done = 0;

        // A throw inside the prefill never propagates out of the sweep.
        IReadOnlyList<GameData> remaining = games;
        if (tier1PrefillAsync is not null)
        {
            try { await tier1PrefillAsync(games, ct).ConfigureAwait(false); }
            catch { /* defensive */ }
            // Recompute NeedsFill: games the prefill settled are counted as done here,
            // the rest go through the per-game loop below.
            var stillNeeded = games.Where(NeedsFill).ToList();
            // Reference identity is not forced here, so the set relies on GameData's own equality.
            var stillNeededSet = new HashSet<GameData>(stillNeeded);
            foreach (var g in games)
            {
                if (stillNeededSet.Contains(g)) continue; // real work left for these
                // Stops before reporting the next settled game; the count returned covers only the
                // games already reported.
                if (ShouldStop()) return done;
                // Settled games advance the same counter as enriched ones, so the progress figures
                // reach total only when both groups are done.
                done++;
                try { await afterGameAsync(g, done, total).ConfigureAwait(false); } catch { }
            }
            remaining = stillNeeded;
        }

        foreach (var game in remaining)
        {
            if (ShouldStop()) break;
            // An enrichment failure still counts the game as done and reports it.
            try { await enricher.EnrichAsync(game).ConfigureAwait(false); } catch { }
            done++;
            try { await afterGameAsync(game, done, total).ConfigureAwait(false); } catch { }
            // Cancelling ct ends the sweep during the pause; it is not checked before enrichment,
            // so the current game always finishes.
            try { await Task.Delay(InterGameDelay, ct).ConfigureAwait(false); }
            catch { break; } // cancellation — finish quietly
        }
        return done;

        bool ShouldStop()
        {
            // A throwing stop callback is read as "keep going".
            try { return shouldStop is not null && shouldStop(); } catch { return false; }
        }
    }
}
