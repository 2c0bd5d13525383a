/*
 * Reacts to Pulse section visibility and enabled changes by starting or stopping timers and feed
 * refresh, or by drawing a new per-visit random seed before refreshing a section. It also folds
 * game lists into title-keyed indexes where the first game per normalized title wins, and tops up
 * the collapsed deal strip from a cached wider deal pool. It fetches deeper top stories on demand.
 * The deal logic shares the `_widerDeals` cache and its timestamp, and uses `_pageOwnsDealItems`
 * and `_showingAllDeals` to decide whether `DealStrip.Items` may be replaced.
 */
using System.Windows;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Server;

namespace EvmeRen.Views;

public partial class PulsePage : System.Windows.Controls.UserControl, IPulseClaimBrowser
{
    /// <summary>
    /// Only a change to true reshuffles, using a new random seed so each visit orders deals
    /// differently. Any exception is swallowed so the property-change callback never throws.
    /// </summary>
    private void OnCheckItOutEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (e.NewValue is bool enabled && enabled)
                _vm.ReshuffleDealsForNewVisit(System.Random.Shared.Next());
        }
        catch { }
    }

    /// <summary>
    /// Hiding the section does nothing here. Showing it refreshes with `force: false`.
    /// </summary>
    private void OnFreeGamesVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool value && value)
            RefreshFreeGamesFromAllSources(force: false);
    }

    /// <summary>
    /// The seed is replaced before `RefreshRecommendations` runs, so that call sees the new value.
    /// </summary>
    private void OnRecommendationsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (e.NewValue is bool value && value)
            {
                _pulseVisitSeed = System.Random.Shared.Next();
                RefreshRecommendations();
            }
        }
        catch { }
    }

    /// <summary>
    /// Unlike the other handlers, this one also acts on hide: a false or non-bool value stops the
    /// feed refresh.
    /// </summary>
    private void OnFeedRefreshVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool value && value)
            StartFeedRefresh();
        else
            StopFeedRefresh();
    }

    /// <summary>
    /// Same order as recommendations: new seed first, then refresh.
    /// </summary>
    private void OnSimilarGamesVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (e.NewValue is bool value && value)
            {
                _similarGamesVisitSeed = System.Random.Shared.Next();
                RefreshSimilarGames();
            }
        }
        catch { }
    }

    /// <summary>
    /// The first game for a normalized title wins. Later duplicates, null games and names that
    /// normalize to empty are skipped. `acc.byKey` must already exist, since the struct's
    /// dictionary field is not initialized by default. Merging list A and then list B with a shared
    /// title keeps A's entry.
    /// </summary>
    private static void MergeKeyedGameIndex(IReadOnlyList<GameData>? source, ref YourGamesKeyedIndex acc)
    {
        if (source is null) return;
        foreach (var game in source)
        {
            if (game is null) continue;
            var key = PulseTitleKey.Normalize(game.Name);
            if (key.Length == 0 || acc.byKey.ContainsKey(key)) continue;
            acc.byKey[key] = game;
        }
    }

    /// <summary>
    /// The timer may be null, in which case nothing happens.
    /// </summary>
    private void OnFeaturedRotationVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (e.NewValue is bool value && value)
                _featuredRotationTimer?.Start();
            else
                _featuredRotationTimer?.Stop();
        }
        catch { }
    }

    /// <summary>
    /// Uses the same first-wins rule, but stores the recency and playtime weight with the display
    /// name, using empty when `Name` is null. `Index` and `Coolness` stay 0 through the
    /// two-argument constructor.
    /// </summary>
    private static void MergeYourGamesMatchIndex(IReadOnlyList<GameData>? source, ref YourGamesMatchIndex acc)
    {
        if (source is null) return;
        foreach (var game in source)
        {
            if (game is null) continue;
            var key = PulseTitleKey.Normalize(game.Name);
            if (key.Length == 0 || acc.byKey.ContainsKey(key)) continue;
            var weight = new YourGamesWeight(game.LastPlayedUtcResolved, game.EffectivePlaytimeMinutes, game.AddedToLibraryUtc);
            acc.byKey[key] = new YourGamesMatch(weight, game.Name ?? string.Empty);
        }
    }

    // Tops the collapsed deal strip up from the wider deal pool when the
    // front page holds fewer tiles than one collapsed row, skipping tiles
    // whose id or normalized title is already shown.
    private async Task RefillCollapsedDealsAsync()
    {
        try
        {
            // For example, with a capacity of 6 and 4 front-page tiles, up to 2 tiles come from
            // the wider pool.
            var capacity = DealStrip.CollapsedRowCapacity;
            var tiles = _vm.FrontPage?.Deals?.ToList() ?? new List<PulseDealTile>();
            // With enough tiles, the strip is replaced only when the page owns its items and the
            // expanded view is not showing.
            if (tiles.Count >= capacity)
            {
                _collapsedDeals = tiles;
                if (_pageOwnsDealItems && !_showingAllDeals) DealStrip.Items = tiles;
                return;
            }

            // The pool is refetched when absent or older than `WiderDealsMaxAge`. A null or empty
            // result leaves the old pool and timestamp as they are, so an older non-empty pool is
            // still used.
            if (_widerDeals is null || DateTime.UtcNow - _widerDealsFetchedUtc > WiderDealsMaxAge)
            {
                var deals = await _vm.GetAllDealsAsync();
                if (deals is { Count: > 0 })
                {
                    _widerDeals = deals.ToList();
                    _widerDealsFetchedUtc = DateTime.UtcNow;
                }
            }

            // With no pool, the front tiles are recorded without touching the strip.
            if (_widerDeals is null || _widerDeals.Count == 0)
            {
                _collapsedDeals = tiles;
                return;
            }

            // The tiles are read again because the front page may have changed while awaiting the
            // fetch.
            tiles = _vm.FrontPage?.Deals?.ToList() ?? new List<PulseDealTile>();
            if (tiles.Count >= capacity)
            {
                _collapsedDeals = tiles;
                if (_pageOwnsDealItems && !_showingAllDeals) DealStrip.Items = tiles;
                return;
            }

            // The seen sets start from the existing tiles, so wider tiles that repeat an id or
            // normalized title, case-insensitively, are skipped.
            var merged = new List<PulseDealTile>(tiles);
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tile in merged)
            {
                if (tile is null) continue;
                if (!string.IsNullOrWhiteSpace(tile.Id)) seenIds.Add(tile.Id);
                if (!string.IsNullOrWhiteSpace(tile.NormalizedTitle)) seenTitles.Add(tile.NormalizedTitle);
            }

            // Wider tiles are added in `BuildDealTiles` order until capacity is reached. Untitled
            // tiles are dropped.
            foreach (var tile in _vm.BuildDealTiles(_widerDeals))
            {
                if (merged.Count >= capacity) break;
                if (tile is null || string.IsNullOrWhiteSpace(tile.Title)) continue;
                if (!string.IsNullOrWhiteSpace(tile.Id) && !seenIds.Add(tile.Id)) continue;
                if (!string.IsNullOrWhiteSpace(tile.NormalizedTitle) && !seenTitles.Add(tile.NormalizedTitle)) continue;
                merged.Add(tile);
            }

            _collapsedDeals = merged;
            // If nothing was added and the page does not already own the items, the strip is left
            // alone. Otherwise the page takes ownership, which lets the earlier branches keep
            // updating the strip.
            if (merged.Count == tiles.Count && !_pageOwnsDealItems) return;
            _pageOwnsDealItems = true;
            if (!_showingAllDeals) DealStrip.Items = merged;
        }
        catch { }
    }

    /// <summary>
    /// The flag blocks overlapping fetches and is cleared in `finally`, including after the early
    /// return.
    /// </summary>
    private async void OnTopStoriesLoadMoreRequested(object sender, EventArgs e)
    {
        if (_topStoriesDeepFetchRunning) return;
        _topStoriesDeepFetchRunning = true;
        try
        {
            try
            {
                var client = PulseFeedClient.Current;
                // Without a client, the rail's loading state is cancelled so the load-more request
                // does not stay pending.
                if (client is null)
                {
                    TopStoriesRail?.CancelLoadingMore();
                    return;
                }

                // `ConfigureAwait(true)` resumes on the captured context before the rail is
                // touched.
                var wire = await client.GetMoreStoriesAsync(60).ConfigureAwait(true);
                var rows = BuildTopStoryRowsFromWire(wire);
                var applied = TopStoriesRail?.ApplyDeeperStories(rows) ?? false;
                // The rail's loading state is also cancelled when the rail reports the rows were
                // not applied.
                if (!applied) TopStoriesRail?.CancelLoadingMore();
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, because this is an async void handler.
                CrashLogger.Breadcrumb("Pulse top stories deep fetch (suppressed): " + ex.Message);
                TopStoriesRail?.CancelLoadingMore();
            }
        }
        finally
        {
            _topStoriesDeepFetchRunning = false;
        }
    }

    /// <summary>
    /// Immutable holder pairing a window with a refresh progress plan and an owned flag.
    /// </summary>
    private sealed class PulseRefreshPlate
    {
        public PulseRefreshPlate(MainWindow window, RefreshProgressPlan plan, bool owned)
        {
            Window = window;
            Plan = plan;
            Owned = owned;
        }

        public MainWindow Window { get; }
        public RefreshProgressPlan Plan { get; }
        public bool Owned { get; }
    }

    /// <summary>
    /// Carries whether a claim page loaded and the HTTP status code seen.
    /// </summary>
    private readonly struct ClaimNavigationResult
    {
        public ClaimNavigationResult(bool loaded, int httpStatusCode)
        {
            Loaded = loaded;
            HttpStatusCode = httpStatusCode;
        }

        public bool Loaded { get; init; }
        public int HttpStatusCode { get; init; }
    }

    /// <summary>
    /// The dates are nullable so games never played or without an added date still get a weight.
    /// </summary>
    private readonly struct YourGamesWeight
    {
        public YourGamesWeight(DateTime? lastPlayedUtc, double effectiveMinutes, DateTime? addedUtc)
        {
            LastPlayedUtc = lastPlayedUtc;
            EffectiveMinutes = effectiveMinutes;
            AddedUtc = addedUtc;
        }

        public DateTime? LastPlayedUtc { get; }
        public double EffectiveMinutes { get; }
        public DateTime? AddedUtc { get; }
    }

    /// <summary>
    /// The two-argument constructor leaves `Index` and `Coolness` at 0. The six-argument one chains
    /// to it and then sets both.
    /// </summary>
    private readonly struct YourGamesMatch
    {
        public YourGamesMatch(YourGamesWeight weight, string displayName)
        {
            Weight = weight;
            DisplayName = displayName;
            Index = 0;
            Coolness = 0;
        }

        /// <summary>A game's entry with its position in its source list and its coolness.</summary>
        public YourGamesMatch(int index, string displayName, DateTime? lastPlayedUtc, DateTime? addedUtc,
            double effectiveMinutes, double coolness)
            : this(new YourGamesWeight(lastPlayedUtc, effectiveMinutes, addedUtc), displayName)
        {
            Index = index;
            Coolness = coolness;
        }

        public int Index { get; }
        public double Coolness { get; }

        public YourGamesWeight Weight { get; }
        public string DisplayName { get; }
    }

    /// <summary>
    /// A default instance has a null `byKey`, so callers create the dictionary before merging.
    /// </summary>
    private struct YourGamesKeyedIndex
    {
        public Dictionary<string, GameData> byKey;
    }

    private struct YourGamesMatchIndex
    {
        public Dictionary<string, YourGamesMatch> byKey;
    }
}
