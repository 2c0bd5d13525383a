using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.GameAdding.Search;

/// <summary>
/// Fans out a search query across every storefront in parallel and merges the
/// hits into a single relevance-sorted list. Per-source failures are
/// swallowed and recorded so the picker can show one provider failing without
/// breaking the others — e.g. Epic GraphQL rate-limit doesn't kill the Steam
/// store lookup behind it. Caller decides what to do with the error map.
/// </summary>
public class GameSearchAggregatorService
{
    private readonly SteamStoreSearchService _steam;
    private readonly EpicStoreSearchService _epic;
    private readonly GogStoreSearchService _gog;

    public GameSearchAggregatorService(
        SteamStoreSearchService steam,
        EpicStoreSearchService epic,
        GogStoreSearchService gog)
    {
        _steam = steam ?? throw new ArgumentNullException(nameof(steam));
        _epic = epic ?? throw new ArgumentNullException(nameof(epic));
        _gog = gog ?? throw new ArgumentNullException(nameof(gog));
    }

    /// <summary>
    /// Combined search result: flat hit list (already sorted by relevance)
    /// plus a per-storefront error map for any source that threw.
    /// </summary>
    public class AggregateResult
    {
        public List<GameSearchHit> Hits { get; set; } = new();
        public string? SteamError { get; set; }
        public string? EpicError { get; set; }
        public string? GogError { get; set; }
    }

    public async Task<AggregateResult> SearchAllAsync(string query, CancellationToken ct)
    {
        var result = new AggregateResult();
        if (string.IsNullOrWhiteSpace(query)) return result;

        var steamTask = SafeRun(() => _steam.SearchAsync(query, ct));
        var epicTask = SafeRun(() => _epic.SearchAsync(query, ct));
        var gogTask = SafeRun(() => _gog.SearchAsync(query, ct));
        // SafeRun never throws, so WhenAll always completes and each .Result below is already
        // finished and cannot block.
        await Task.WhenAll(steamTask, epicTask, gogTask).ConfigureAwait(false);

        var (steamHits, steamErr) = steamTask.Result;
        var (epicHits, epicErr) = epicTask.Result;
        var (gogHits, gogErr) = gogTask.Result;

        result.SteamError = steamErr;
        result.EpicError = epicErr;
        result.GogError = gogErr;

        result.Hits.AddRange(steamHits);
        result.Hits.AddRange(epicHits);
        result.Hits.AddRange(gogHits);

        // Final ordering: exact match wins, then prefix match, then
        // alphabetical. Keeps the top result deterministic and
        // matches user expectation that "Half-Life 2" finds Half-Life 2.
        var qLower = query.ToLowerInvariant();
        // Booleans sort false before true, hence descending. For query "half", "Half" ranks first,
        // then "Half-Life 2", then the rest alphabetically. Hits from different stores with the
        // same name stay as separate entries.
        result.Hits = result.Hits
            .OrderByDescending(h => h.Name.ToLowerInvariant() == qLower)
            .ThenByDescending(h => h.Name.ToLowerInvariant().StartsWith(qLower))
            .ThenBy(h => h.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Query was already checked non-blank at the top, so this guard always holds here.
        // Recording happens even when every store failed.
        if (!string.IsNullOrWhiteSpace(query))
        {
            Server.ActivityEvents.RecordSearch(query);
            Career.AchievementProgressSignals.SearchPerformed();
        }

        return result;
    }

    private static async Task<(IReadOnlyList<GameSearchHit> hits, string? error)> SafeRun(
        Func<Task<IReadOnlyList<GameSearchHit>>> fn)
    {
        try
        {
            var hits = await fn().ConfigureAwait(false);
            return (hits, null);
        }
        catch (OperationCanceledException)
        {
            // Caller cancelled — not an error condition we want to surface
            // each individual store fail on.
            return (Array.Empty<GameSearchHit>(), null);
        }
        catch (Exception ex)
        {
            // Only the exception message is kept; the type and stack are dropped.
            return (Array.Empty<GameSearchHit>(), ex.Message);
        }
    }
}
