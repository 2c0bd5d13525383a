/*
 * Drives the Pulse page's search overlay, the game sheet opened from search rows, "seen" tracking
 * for deal offers, sharing of the current page, the similar-games card and the story refresh
 * buttons. A search row becomes a PulseSearchResult, which is checked against the live library and
 * the removed-games history read from the main window's view model before the game sheet shows it.
 * Deal tiles that scroll into view are marked pending, committed as seen when the page is hidden,
 * and then the unseen badge is recounted. The similar-games card builds a pool of played games,
 * tries them as seeds in a per-visit order, falls back to the deals pool, and uses a token so a
 * newer refresh wins over an older one. Most steps catch and swallow exceptions, so a failure
 * leaves the page as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using EvmeRen.Controls.Pulse;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels.Pages;
using Microsoft.Web.WebView2.Core;
using WpfColors = System.Windows.Media.Colors;
using WpfKeyboard = System.Windows.Input.Keyboard;

namespace EvmeRen.Views
{
    public partial class PulsePage : UserControl, IPulseClaimBrowser
    {
        /// <summary>
        /// Reuses the row's own result when it has one, otherwise builds one from the row.
        /// Ownership is looked up only while the result is still NotOwned, an open reader is
        /// closed, and then the sheet is shown.
        /// </summary>
        private void OpenGameSheetFor(PulseSearchRow row)
        {
            PulseSearchResult? result = row.Game;
            if (result is null)
            {
                // Rows without a backing result get one built from the row,
                // carrying whatever offer is known for it.
                var offer = KnownOfferForSearchRow(row);
                // A built result always starts as NotOwned, with empty store fields when no offer
                // is known, so the ownership lookup below runs for every row that had no result of
                // its own.
                result = new PulseSearchResult
                {
                    Title = row.Title,
                    SubLabel = row.SubLabel,
                    InitialLetter = row.InitialLetter,
                    Ownership = PulseOwnership.NotOwned,
                    ThumbnailPath = row.ThumbnailPath ?? string.Empty,
                    ExternalStore = offer.Store,
                    ExternalId = offer.ExternalId,
                    KnownOffer = offer.Quote,
                    IsFreeNow = offer.Free
                };
            }
            // A result already marked as owned keeps its ownership and copies as they are; only
            // NotOwned results are matched against the library and history.
            if (result.Ownership == PulseOwnership.NotOwned)
            {
                ApplyOwnershipReconciliation(result);
            }
            if (ReaderPanel.Visibility == Visibility.Visible)
            {
                CloseReader();
            }
            GameSheet.Show(result);
        }

        /// <summary>
        /// The Steam app id is passed only when the store is Steam, compared without regard to
        /// case; any other store resolves by title alone. For example, store "steam" with id "440"
        /// passes "440", while any other store passes an empty id. When the resolver finds no
        /// primary copy, the result is left untouched.
        /// </summary>
        private static void ApplyOwnershipReconciliation(PulseSearchResult result)
        {
            var appId = string.Equals(result.ExternalStore, "Steam", StringComparison.OrdinalIgnoreCase)
                ? result.ExternalId
                : string.Empty;
            var resolution = PulseOwnershipResolver.Resolve(result.Title, appId, LiveGames(), LiveHistory());
            if (resolution.Primary is null)
            {
                return;
            }
            result.Ownership = resolution.Ownership;
            result.LibraryGame = resolution.Primary;
            // The raw platform stays empty when the primary copy has none, and the display text
            // then falls back to "PC" instead of the pill label.
            result.Platform = resolution.Primary.Platform ?? string.Empty;
            result.PlatformDisplay = string.IsNullOrWhiteSpace(resolution.Primary.Platform)
                ? "PC"
                : resolution.Primary.PlatformPillLabel;
            // Owned copies are built from the same resolution, so the list agrees with the
            // Ownership and LibraryGame set just above.
            result.OwnedCopies = PulseOwnershipResolver.BuildOwnedCopies(result.Title, resolution);
        }

        /// <summary>Offer context for rows that carry no PulseSearchResult (deal and free-game tiles,
        /// wishlist games): price quote, free-to-claim flag, store and store id.</summary>
        private (PulsePriceQuote? Quote, bool Free, string Store, string ExternalId) KnownOfferForSearchRow(PulseSearchRow row)
        {
            // A null row or a blank Target yields the empty tuple: no quote, not free, and empty
            // store and id.
            if (row is null || string.IsNullOrWhiteSpace(row.Target))
            {
                return (null, false, string.Empty, string.Empty);
            }
            try
            {
                // Deal tiles give a quote but are never free. Free-game tiles give no quote and
                // are free only while not owned. Wishlist entries are found by id in the service's
                // snapshot. Any other kind falls through to the empty tuple below.
                switch (row.Kind)
                {
                    case PulseSearchRowKind.Deal:
                        var tile = FindDealTile(row.Target);
                        // For deal and free tiles the external id is the tile's SteamAppId, and
                        // the store is the tile's display name.
                        return tile is not null ? (OfferFor(tile), false, tile.StoreDisplay ?? string.Empty, tile.SteamAppId ?? string.Empty) : (null, false, string.Empty, string.Empty);
                    case PulseSearchRowKind.FreeGame:
                        var free = FindFreeTile(row.Target);
                        return free is not null ? (null, !free.IsOwned, free.StoreDisplay ?? string.Empty, free.SteamAppId ?? string.Empty) : (null, false, string.Empty, string.Empty);
                    case PulseSearchRowKind.Wishlist:
                        // When the app service provider or the wishlist service is missing, entry
                        // stays null and the empty tuple is returned.
                        var wishlist = EvmeRen.App.Services?.GetService<WishlistService>();
                        var entry = wishlist?.Snapshot().FirstOrDefault(g => g.Id == row.Target);
                        return entry is not null ? (OfferFor(entry), false, entry.ExternalStore ?? string.Empty, entry.ExternalId ?? string.Empty) : (null, false, string.Empty, string.Empty);
                }
            }
            catch
            {
            }
            // Reached for kinds that are not listed above and whenever a lookup threw.
            return (null, false, string.Empty, string.Empty);
        }
        /// <summary>
        /// Store links from the game sheet open in the page's own reader: the sheet is hidden
        /// first, then the URL is loaded. Blank URLs are ignored.
        /// </summary>
        private void OnGameSheetStorePageRequested(object? sender, string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            HideGameSheetForReader();
            NavigateToUrl(url);
        }

        /// <summary>
        /// Returns a new list filled from LibraryGames, so the caller's snapshot does not change
        /// when the view model's list changes later. Returns null when the main window, its view
        /// model or its Games collection is missing, or when any step throws.
        /// </summary>
        private static IReadOnlyList<GameData>? LiveGames()
        {
            try
            {
                var window = EvmeRen.App.Current?.MainWindow as MainWindow;
                return window?.ViewModel?.Games is null ? null : new List<GameData>(window.ViewModel.LibraryGames);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// History is the set of games in the full Games collection flagged IsRemovedFromLibrary;
        /// null entries are skipped. Returns null when the window or collection is missing or a
        /// step throws, and an empty list when no game has been removed.
        /// </summary>
        private static IReadOnlyList<GameData>? LiveHistory()
        {
            try
            {
                var window = EvmeRen.App.Current?.MainWindow as MainWindow;
                var all = window?.ViewModel?.Games;
                if (all is null)
                {
                    return null;
                }
                var list = new List<GameData>();
                foreach (var g in all)
                {
                    if (g != null && g.IsRemovedFromLibrary)
                    {
                        list.Add(g);
                    }
                }
                return list;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the two readers above, this never returns null: a missing service, a null Games
        /// list or an exception all give an empty list.
        /// </summary>
        private static IReadOnlyList<RetroGame> LiveRoms()
        {
            try
            {
                var svc = EvmeRen.App.Services?.GetService<IRomLibraryService>();
                return svc?.Games ?? new List<RetroGame>();
            }
            catch
            {
                return new List<RetroGame>();
            }
        }

        /// <summary>
        /// Appends one timestamped line to the click log, with milliseconds in the time. Logging
        /// errors are swallowed so that a row click never fails because of the log.
        /// </summary>
        private static void LogSearchClick(string message)
        {
            try
            {
                DebugLog.WriteToDebugFiles(
                    "PulseSearchResultsClick.txt",
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wires the Pulse search drop-down surface: the view model raises SearchSubmitted when a
        /// search is committed and AllResultsChanged whenever the results change, and the
        /// overlay's RowActivated / WebSearchRequested route through OnSearchRowActivated.
        /// </summary>
        private void InitializeSearchResults()
        {
            _vm.SearchSubmitted += OnSearchSubmitted;
            _vm.AllResultsChanged += OnAllResultsChanged;
            SearchResultsPanel.RowActivated += OnSearchResultsRowActivated;
            SearchResultsPanel.WebSearchRequested += OnSearchResultsWebSearchRequested;
            SearchResultsPanel.WishlistToggleRequested += OnSearchResultsWishlistToggleRequested;
            SearchResultsPanel.Closed += OnSearchResultsClosed;
            // Header text changes let the overlay close itself when the search box is cleared.
            PulseHeader.SearchTextChanged += OnHeaderBoxTextChangedForSearchResults;
        }

        /// <summary>
        /// Records the search, closes an open reader and remembers the query the overlay is
        /// showing, so later result updates can be matched to it. Then it opens the overlay with
        /// the current groups and scrolls the front page to the top.
        /// </summary>
        private void OnSearchSubmitted(object? sender, string query)
        {
            ActivityEvents.RecordPulseSiteSearch(query);
            if (ReaderPanel.Visibility == Visibility.Visible) CloseReader();
            // A null query is stored as an empty string, because the refresh check compares it
            // ordinally against the view model's ResultsQuery.
            _resultsShownForQuery = query ?? string.Empty;
            SearchResultsPanel.Show(_resultsShownForQuery, _vm.AllResultGroups, _vm.TotalResultCount);
            FrontPageScroll.ScrollToTop();
        }

        /// <summary>
        /// Updates are ignored while the overlay is closed. For example, if the overlay shows
        /// "doom" and results for "doo" arrive late, the ordinal check below skips them.
        /// </summary>
        private void OnAllResultsChanged(object? sender, EventArgs e)
        {
            if (!SearchResultsPanel.IsOpen)
            {
                return;
            }
            // Only refresh while the overlay still shows the query these results belong to.
            if (!string.Equals(_vm.ResultsQuery, _resultsShownForQuery, StringComparison.Ordinal))
            {
                return;
            }
            SearchResultsPanel.Refresh(_vm.AllResultGroups, _vm.TotalResultCount);
        }

        private void OnSearchResultsRowActivated(object? sender, PulseSearchRow row)
        {
            if (row is null)
            {
                return;
            }
            // Logs the click with title and kind, then passes the row to the shared row handler
            // with the page as sender.
            LogSearchClick($"PulsePage.SearchResults.OnSearchResultsRowActivated - Title='{row.Title}' Kind={row.Kind}");
            OnSearchRowActivated(this, row);
        }

        private void OnSearchResultsWebSearchRequested(object? sender, string query)
        {
            // A web search from the overlay goes through the same row path as a built WebSearch
            // row whose Target is the query; a null query becomes an empty string.
            var row = new PulseSearchRow { Kind = PulseSearchRowKind.WebSearch, Target = query ?? string.Empty };
            OnSearchRowActivated(this, row);
        }

        private void OnSearchResultsWishlistToggleRequested(object? sender, PulseSearchResult result)
        {
            _vm.ToggleWishlist(result);
        }

        private void OnSearchResultsClosed(object? sender, EventArgs e)
        {
        }

        /// <summary>
        /// Does nothing while _suppressSearchFromUrlBox is set. Clearing the box to empty or
        /// whitespace dismisses an open overlay, and any other text leaves the overlay as it is.
        /// </summary>
        private void OnHeaderBoxTextChangedForSearchResults(object? sender, string text)
        {
            if (_suppressSearchFromUrlBox)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(text) && SearchResultsPanel.IsOpen)
            {
                SearchResultsPanel.Dismiss();
            }
        }

        /// <summary>
        /// Hooks viewport visibility of the deal tiles and computes the initial unseen count.
        /// </summary>
        private void InitializeDealsSeenTracking()
        {
            // The badge is computed once right away, so it has a value before the strip reports
            // any visible tiles.
            DealStrip.VisibleDealsChanged += OnVisibleDealsChanged;
            RecomputeDealsUnseenBadge();
        }

        /// <summary>
        /// Tiles are only marked pending here; they become seen when the page is hidden and the
        /// pending set is committed. A null tile or one whose key comes back empty is skipped.
        /// </summary>
        private void OnVisibleDealsChanged(object? sender, IReadOnlyList<PulseDealTile> tiles)
        {
            foreach (var tile in tiles)
            {
                var key = PulseSeenItemStore.MakeKey(tile?.Title, tile?.StoreDisplay);
                if (key.Length > 0)
                {
                    PulseSeenItemStore.Instance.MarkPendingVisible("deal", key);
                }
            }
        }

        /// <summary>
        /// On hide, pending views are committed first, then keys of deals no longer on the front
        /// page are pruned, and last the badge is recounted, so the count includes the views just
        /// committed. Errors are swallowed.
        /// </summary>
        private void OnPulseVisibilityChangedForSeenTracking(bool visible)
        {
            try
            {
                if (!visible)
                {
                    PulseSeenItemStore.Instance.CommitPendingVisible("deal");
                    PruneDealsSeenStore();
                    RecomputeDealsUnseenBadge();
                }
                else
                {
                    // Re-scan visibility so offers that are now on screen
                    // (shrunk window, restored from tray, etc.) flip to seen without needing the
                    // user to scroll first.
                    DealStrip.RequestVisibilityRescan();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The active keys are built exactly as in the visibility tracking, so pruning compares
        /// matching keys. When there is no front-page snapshot, an empty key sequence is passed.
        /// The sequence is lazy and is enumerated inside Prune.
        /// </summary>
        private void PruneDealsSeenStore()
        {
            try
            {
                var active = (_vm?.FrontPage?.Deals ?? new List<PulseDealTile>())
                    .Select(d => PulseSeenItemStore.MakeKey(d?.Title, d?.StoreDisplay))
                    .Where(k => k.Length > 0);
                PulseSeenItemStore.Instance.Prune("deal", active);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recomputes the deals row's new-offers badge count from the current snapshot. On the
        /// first run for the category the current offers are baselined as already seen rather
        /// than flagged as new.
        /// </summary>
        private void RecomputeDealsUnseenBadge()
        {
            try
            {
                // Keys are built the same way as in the tracking and pruning code, and empty keys
                // are dropped, so all three agree on which deals exist.
                var currentKeys = (_vm?.FrontPage?.Deals ?? new List<PulseDealTile>())
                    .Select(d => PulseSeenItemStore.MakeKey(d?.Title, d?.StoreDisplay))
                    .Where(k => k.Length > 0)
                    .ToList();

                // The first run is baselined only when there are deals. With an empty snapshot the
                // category stays on its first run, so the first real set of offers is the one that
                // gets baselined.
                if (currentKeys.Count > 0 && PulseSeenItemStore.Instance.IsFirstRunForCategory("deal"))
                {
                    PulseSeenItemStore.Instance.BaselineFirstRun("deal", currentKeys);
                    // The baselined offers now count as seen; let the strip re-read the
                    // state of the tiles it already shows.
                    DealStrip.RefreshSeenState();
                }

                // The count covers only deals in the current snapshot, and it is stored on the
                // strip before CheckForNewOffers runs.
                var unseen = PulseSeenItemStore.Instance.CountUnseen("deal", currentKeys);
                if (DealStrip is not null)
                {
                    DealStrip.UnseenCount = unseen;
                }
                CheckForNewOffers();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shares the page whose URL is in the URL box, trimmed; an empty box shares nothing.
        /// </summary>
        private void ShareCurrentPage()
        {
            try
            {
                var url = UrlBox?.Text?.Trim() ?? string.Empty;
                if (url.Length == 0)
                {
                    return;
                }

                // An open article uses its own story context (image, source,
                // game name); everything else shares on the URL alone.
                var item = _currentArticleItem;
                // The open article is used only when its trimmed link equals the URL, ignoring
                // case. Its image is the first non-blank of the landscape, header, hero and cover
                // paths.
                if (item is not null && !string.IsNullOrWhiteSpace(item.Link)
                    && string.Equals(item.Link.Trim(), url, StringComparison.OrdinalIgnoreCase))
                {
                    PulseStoryShare.Share(
                        item.Headline,
                        item.Link,
                        FirstFilled(item.LandscapeImagePath, item.HeaderImagePath, item.HeroImagePath, item.CoverImagePath),
                        item.Source,
                        whenText: null,
                        gameName: item.GameName);
                    return;
                }

                // For anything else the title comes from the active tab that is not pinned,
                // falling back to the site label. When both are empty, nothing is shared.
                var siteLabel = LabelForUrl(url);
                var activeTab = _tabs.FirstOrDefault(t => t.IsActive && !t.IsPinned);
                var title = (activeTab?.Title ?? string.Empty).Trim();
                if (title.Length == 0)
                {
                    title = siteLabel;
                }
                if (title.Length == 0)
                {
                    return;
                }

                PulseStoryShare.Share(title, url, null, siteLabel, whenText: null, gameName: null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first candidate that is not null or whitespace, unchanged and untrimmed, or
        /// an empty string when every candidate is blank. For example, (null, " ", "a.jpg") gives
        /// "a.jpg".
        /// </summary>
        private static string FirstFilled(params string?[] candidates)
        {
            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate!;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Hooks the visibility and feed-snapshot changes that refresh the similar-games card
        /// and creates the service that scores its recommendations.
        /// </summary>
        private PulseSimilarGamesService CreateSimilarGamesServiceAndInstallHooks()
        {
            // Each hook has its own try block, so a failure in one does not stop the other or the
            // creation of the service.
            try
            {
                IsVisibleChanged += OnSimilarGamesVisibleChanged;
            }
            catch
            {
            }

            try
            {
                var feed = PulseFeedClient.Current;
                if (feed is not null)
                {
                    feed.SnapshotChanged += (_, _) =>
                    {
                        try
                        {
                            // Snapshot changes may arrive off the UI thread; the refresh is then
                            // queued on the dispatcher instead of touching controls directly.
                            if (!Dispatcher.CheckAccess())
                            {
                                Dispatcher.BeginInvoke(new Action(RefreshSimilarGames));
                                return;
                            }

                            RefreshSimilarGames();
                        }
                        catch
                        {
                        }
                    };
                }
            }
            catch
            {
            }

            return new PulseSimilarGamesService();
        }

        /// <summary>
        /// Hooks the similar-games card's and the check-it-out card's events once.
        /// </summary>
        private void EnsureSimilarGamesEventsHooked()
        {
            // The flag makes later refreshes skip this method, so the card handlers are added only
            // once instead of once per refresh.
            if (_similarGamesEventsHooked)
            {
                return;
            }
            _similarGamesEventsHooked = true;

            try
            {
                SimilarGames.GameActivated += (_, row) => OpenRecommendationSheet(row);
            }
            catch
            {
            }

            try
            {
                // Wishlisting or dismissing a check-it-out item reruns the refresh, so the
                // similar-games exclusions pick up that card's new items.
                CheckItOut.WishlistRequested += (_, row) => RefreshSimilarGames();
                CheckItOut.DismissRequested += (_, row) => RefreshSimilarGames();
            }
            catch
            {
            }
        }

        private void HideSimilarGames()
        {
            try
            {
                if (SimilarGames is null)
                {
                    return;
                }
                // Items are cleared before the card collapses, so it holds no stale
                // recommendations while hidden.
                SimilarGames.Items = null;
                SimilarGames.Visibility = Visibility.Collapsed;
            }
            catch
            {
            }
        }

        private async void RefreshSimilarGames()
        {
            // Each call takes a new token. After every await, a token that no longer matches means
            // a newer refresh has started, and this run stops without touching the card.
            var token = ++_similarGamesToken;
            try
            {
                if (SimilarGames is null)
                {
                    return;
                }
                EnsureSimilarGamesEventsHooked();

                var (library, history) = ReadLibrarySnapshots();
                var seedPool = BuildSeedPool(library, history);
                // The card needs at least five played and covered seeds; with fewer it is hidden.
                if (seedPool.Count < 5)
                {
                    HideSimilarGames();
                    return;
                }

                var excluded = BuildExclusions();
                // Titles already showing in the check-it-out card are excluded, so the two cards
                // do not recommend the same game.
                foreach (var shown in CheckItOut?.Items ?? new List<PulseRecommendation>())
                {
                    if (shown is null || string.IsNullOrWhiteSpace(shown.NormalizedTitle)) continue;
                    excluded.Add(shown.NormalizedTitle);
                }

                // Try the seeds in this visit's order until one yields a full set.
                var best = new List<PulseRecommendation>();
                PulseSimilarGamesService.SeedGame? bestSeed = null;
                const int want = 6;
                // Example: if seed A yields 3 rows and seed B yields 6, B becomes best and the
                // loop stops before C. If A yields 4, B 2 and C 4, A stays best, because a later
                // seed has to beat the best strictly.
                foreach (var seed in PulseSimilarGamesService.PickSeedOrder(seedPool, _similarGamesVisitSeed))
                {
                    if (seed is null || string.IsNullOrWhiteSpace(seed.Title)) continue;

                    // ConfigureAwait(true) resumes on the UI thread, which the card property
                    // writes below need.
                    var rows = await BuildDiscoveredSimilarRowsAsync(seed.Title, seed.SteamAppId, excluded).ConfigureAwait(true);
                    if (token != _similarGamesToken) return;

                    // Keep whichever seed found the most discovered matches so far.
                    // Keep looking only while we're short of the full six.
                    if (rows.Count > best.Count)
                    {
                        best = rows;
                        bestSeed = seed;
                    }
                    if (best.Count >= want) break;
                }

                if (token != _similarGamesToken) return;

                // A null seed with no rows means no discovered seed gave any result, so the deals
                // pool is scored instead. If that also gives nothing, the card is hidden.
                if (bestSeed is null || best.Count == 0)
                {
                    // No discovered match: fall back to the deals pool.
                    var dealsFallback = BuildSimilarGamesFromDealsPool(seedPool, excluded);
                    if (token != _similarGamesToken) return;

                    if (dealsFallback.Seed is null || dealsFallback.Items.Count == 0)
                    {
                        HideSimilarGames();
                        return;
                    }

                    SimilarGames.SeedGameName = dealsFallback.Seed.Title;
                    SimilarGames.Items = dealsFallback.Items;
                    return;
                }

                SimilarGames.SeedGameName = bestSeed.Title;
                SimilarGames.Items = best;
            }
            catch
            {
                // Any failure in the refresh hides the card rather than leaving partial results.
                try
                {
                    if (SimilarGames is not null)
                    {
                        HideSimilarGames();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Scores the deals-pool candidates against each seed in this visit's order and keeps
        /// the result with the most items.
        /// </summary>
        private PulseSimilarGamesService.Result BuildSimilarGamesFromDealsPool(
            IReadOnlyList<PulseSimilarGamesService.SeedGame> seedPool,
            HashSet<string> excluded)
        {
            // Returns an empty Result when there are no candidates or anything throws. Candidate
            // facts are requested before scoring, and the same strictly-greater rule and cap of
            // six used by the discovered path apply here.
            var best = new PulseSimilarGamesService.Result();
            try
            {
                var candidates = BuildCandidates();
                if (candidates.Count == 0) return best;
                RequestCandidateFacts(candidates);

                const int want = 6;
                foreach (var seed in PulseSimilarGamesService.PickSeedOrder(seedPool, _similarGamesVisitSeed))
                {
                    var result = _similarGamesService.Build(seed, candidates, excluded);
                    if (result.Seed is not null && result.Items.Count > best.Items.Count)
                    {
                        best = result;
                    }
                    if (best.Items.Count >= want) break;
                }
            }
            catch
            {
            }
            return best;
        }

        /// <summary>
        /// Seed pool from the library and history: played games with a cover, most recently
        /// played first, capped at 40.
        /// </summary>
        private static List<PulseSimilarGamesService.SeedGame> BuildSeedPool(
            IReadOnlyList<GameData> library,
            IReadOnlyList<GameData> history)
        {
            // Library games are merged first and then history, into one map, so a game present in
            // both is handled by MergeSeed.
            var byKey = new Dictionary<string, GameData>(StringComparer.Ordinal);
            foreach (var game in library)
            {
                MergeSeed(byKey, game);
            }
            foreach (var game in history)
            {
                MergeSeed(byKey, game);
            }

            // Only played games are kept: those with a last-played time or positive playtime. They
            // are ordered by last played, newest first with a missing time sorted last, then by
            // playtime. Seeds without a cover are dropped before the cap, so up to 40 covered
            // seeds remain.
            return byKey.Values
                .Where(g => g.LastPlayedUtcResolved is not null || g.EffectivePlaytimeMinutes > 0)
                .OrderByDescending(g => g.LastPlayedUtcResolved ?? DateTime.MinValue)
                .ThenByDescending(g => g.EffectivePlaytimeMinutes)
                .Select(ToSimilarGamesSeed)
                .Where(seed => !string.IsNullOrWhiteSpace(seed.CoverImagePath))
                .Take(40)
                .ToList();
        }

        /// <summary>
        /// GameId is the AppId when set, otherwise the name. The Steam id is filled only for the
        /// Steam platform, trimmed, and the cover is resolved for a 116 by 174 box.
        /// </summary>
        private static PulseSimilarGamesService.SeedGame ToSimilarGamesSeed(GameData g)
        {
            return new PulseSimilarGamesService.SeedGame
            {
                GameId = !string.IsNullOrWhiteSpace(g.AppId) ? g.AppId : (g.Name ?? string.Empty),
                NormalizedTitle = PulseTitleKey.Normalize(g.Name),
                Title = g.Name ?? string.Empty,
                SteamAppId = string.Equals((g.Platform ?? string.Empty).Trim(), "Steam", StringComparison.OrdinalIgnoreCase)
                    ? (g.AppId ?? string.Empty).Trim()
                    : string.Empty,
                CoverImagePath = ResolveSeedCover(g, 116, 174),
                Genres = PulseTasteProfileService.SplitGenres(g.Genre),
                Makers = BuildSimilarGamesMakers(g)
            };
        }

        /// <summary>
        /// Tries the per-game cover first, then a lookup by name. A blank result or an exception
        /// gives an empty string, which makes BuildSeedPool drop the seed.
        /// </summary>
        private static string ResolveSeedCover(GameData g, double boxWidth, double boxHeight)
        {
            try
            {
                var cached = GameCoverResolver.Resolve(g, boxWidth, boxHeight, 1.15);
                if (!string.IsNullOrWhiteSpace(cached))
                {
                    return cached;
                }
                // Fall back to a lookup by name.
                var byName = GameCoverResolver.ResolveByName(g?.Name, boxWidth, boxHeight, 1.15);
                return string.IsNullOrWhiteSpace(byName) ? string.Empty : byName;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The developer comes first, and the publisher is added only when it differs after
        /// trimming, ignoring case. For example, developer "Valve" and publisher "VALVE" give
        /// ["Valve"].
        /// </summary>
        private static List<string> BuildSimilarGamesMakers(GameData g)
        {
            var makers = new List<string>();
            if (!string.IsNullOrWhiteSpace(g.Developer))
            {
                makers.Add(g.Developer.Trim());
            }
            if (!string.IsNullOrWhiteSpace(g.Publisher)
                && !makers.Contains(g.Publisher.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                makers.Add(g.Publisher.Trim());
            }
            return makers;
        }

        private void InstallSimilarGamesWishlistHook()
        {
            // The wishlist handler is added the first time the page becomes visible while the card
            // exists, and the flag keeps it from being added again. The toggle goes through the
            // view model by title, and rows with a blank title are ignored.
            IsVisibleChanged += (_, e) =>
            {
                try
                {
                    if (!_similarGamesWishlistHooked)
                    {
                        if (e.NewValue is not true)
                        {
                            return;
                        }
                        if (SimilarGames is null)
                        {
                            return;
                        }
                        _similarGamesWishlistHooked = true;
                        SimilarGames.WishlistRequested += (_, row) =>
                        {
                            if (row is not null && !string.IsNullOrWhiteSpace(row.Title))
                            {
                                _vm.ToggleWishlist(row.Title);
                            }
                        };
                    }
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// Wires the refresh buttons of the top-stories rail, the latest grid and the
        /// your-games list.
        /// </summary>
        private void InitializeStoryRefreshButtons()
        {
            // Each button starts its refresh without awaiting it. The discarded task still runs,
            // and its own try and finally blocks handle errors and reset the busy flag.
            try
            {
                if (TopStoriesRail is not null)
                {
                    TopStoriesRail.RefreshRequested += (_, _) => _ = RefreshTopStoriesAsync();
                }
                if (LatestGrid is not null)
                {
                    LatestGrid.RefreshRequested += (_, _) => _ = RefreshLatestStoriesAsync();
                }
                if (YourGamesList is not null)
                {
                    YourGamesList.RefreshRequested += (_, _) => _ = RefreshYourGamesStoriesAsync();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// IsRefreshing keeps a second click from starting an overlapping refresh. The count before
        /// loading is compared with the count after growth is awaited, and the difference is
        /// described in the bubble. The finally block always clears the flag and schedules the
        /// bubble to hide.
        /// </summary>
        private async Task RefreshTopStoriesAsync()
        {
            var rail = TopStoriesRail;
            if (rail is null || rail.IsRefreshing)
            {
                return;
            }
            rail.IsRefreshing = true;
            rail.ShowRefreshBubble(Tr("Checking for new stories..."));
            try
            {
                var before = rail.ShownStories?.Count ?? 0;
                OnTopStoriesLoadMoreRequested(this, EventArgs.Empty);
                var added = await WaitForGrowthAsync(() => rail.ShownStories?.Count ?? 0, before).ConfigureAwait(true);
                rail.SwapRefreshBubble(DescribeStoryRefreshResult(added));
            }
            catch
            {
                try { rail.SwapRefreshBubble(Tr("Could not check for stories right now")); } catch { }
            }
            finally
            {
                rail.IsRefreshing = false;
                rail.HideRefreshBubbleAfter(RefreshBubbleHold);
            }
        }

        /// <summary>
        /// Same pattern as the top-stories rail, measured on the grid's items. LoadMoreStoriesAsync
        /// is called without being awaited, and the growth wait that follows tracks its effect.
        /// </summary>
        private async Task RefreshLatestStoriesAsync()
        {
            var grid = LatestGrid;
            if (grid is null || grid.IsRefreshing)
            {
                return;
            }
            grid.IsRefreshing = true;
            grid.ShowRefreshBubble(Tr("Checking for new stories..."));
            try
            {
                var before = grid.Items?.Count ?? 0;
                LoadMoreStoriesAsync();
                var added = await WaitForGrowthAsync(() => grid.Items?.Count ?? 0, before).ConfigureAwait(true);
                grid.SwapRefreshBubble(DescribeStoryRefreshResult(added));
            }
            catch
            {
                try { grid.SwapRefreshBubble(Tr("Could not check for stories right now")); } catch { }
            }
            finally
            {
                grid.IsRefreshing = false;
                grid.HideRefreshBubbleAfter(RefreshBubbleHold);
            }
        }

        /// <summary>
        /// Same pattern again for the your-games list, triggered through the more-stories handler
        /// and measured on the list's items.
        /// </summary>
        private async Task RefreshYourGamesStoriesAsync()
        {
            var list = YourGamesList;
            if (list is null || list.IsRefreshing)
            {
                return;
            }
            list.IsRefreshing = true;
            list.ShowRefreshBubble(Tr("Checking for new stories..."));
            try
            {
                var before = list.Items?.Count ?? 0;
                OnYourGamesMoreStoriesRequested(this, EventArgs.Empty);
                var added = await WaitForGrowthAsync(() => list.Items?.Count ?? 0, before).ConfigureAwait(true);
                list.SwapRefreshBubble(DescribeStoryRefreshResult(added));
            }
            catch
            {
                try { list.SwapRefreshBubble(Tr("Could not check for stories right now")); } catch { }
            }
            finally
            {
                list.IsRefreshing = false;
                list.HideRefreshBubbleAfter(RefreshBubbleHold);
            }
        }
    }
}
