/*
 * Drives the Pulse page's Free Games grid, its front page and its game focus panel. Discovery gets
 * the server list from the view model, merges it through the aggregator, and builds tiles against
 * library snapshots read from the main window. It then puts not-owned tiles before owned ones and
 * hands the list to the grid; a shared counter token lets only the newest discovery apply. Each
 * claim gets its own cancellation source, kept per tile id in _freeClaimWatches. Seen-state
 * tracking marks visible tiles as pending and commits them when the page hides.
 * InitializeFrontPage hooks the header and ticker, runs every section initializer, starts the page
 * build and applies front-page mode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Controls;
using EvmeRen.Controls.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services;
using EvmeRen.Services.Core;
using EvmeRen.Services.Pulse;
using EvmeRen.ViewModels.Pages;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Diagnostics;
using EvmeRen.Helpers.Pulse;

namespace EvmeRen.Views
{
    public partial class PulsePage : UserControl, EvmeRen.Services.Pulse.IPulseClaimBrowser
    {
        // =================================================================
        // FREE GAMES
        // -----------------------------------------------------------------
        // Claiming, discovery/refresh, display arrangement and seen-state
        // tracking for the Free Games grid.
        // =================================================================

        // Registers this page as the claim browser and wires the Free Games grid.
        private void InitializeFreeGames()
        {
            // The page registers itself on the service type, so the service sends its browser work
            // to whichever page ran this last.
            PulseFreeGameClaimService.Browser = this;
            FreeGamesStrip.ClaimRequested += OnFreeGameClaimRequested;
            FreeGamesStrip.GameActivated += (_, tile) => OpenFreeGameSheet(tile);
            // FreeGamesChanged may be raised off the UI thread, so the count refresh is posted to
            // the dispatcher in that case. Any exception is swallowed here so it never reaches the
            // code that raised the event.
            _vm.FreeGamesChanged += (_, __) =>
            {
                try
                {
                    if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke(new Action(RefreshFreeGamesCountLine));
                    else RefreshFreeGamesCountLine();
                }
                catch { }
            };
            InitializeFreeGamesSeenTracking();

            // Auto-discovery: populate the grid from all sources when the page is set up.
            InitializeFreeGamesDiscovery();
        }

        /// <summary>
        /// Empty or missing shown items clear the line. Only shown tiles that are neither owned nor
        /// claim-disabled are counted. Example: 5 shown, 2 owned and 1 disabled gives "3 free games
        /// you don't own yet". A count of 1 uses the singular text, and 0 falls through to the
        /// plural format.
        /// </summary>
        private void RefreshFreeGamesCountLine()
        {
            var shown = FreeGamesStrip.ShownItems;
            if (shown == null || shown.Count == 0) { FreeGamesStrip.CountLineText = string.Empty; return; }
            var freeToGet = shown.Count(f => !f.IsOwned && f.IsClaimEnabled);
            FreeGamesStrip.CountLineText = freeToGet == 1
                ? TrFree("1 free game you don't own yet")
                : string.Format(TrFree("{0} free games you don't own yet"), freeToGet);
        }

        /// <summary>
        /// An async void event handler. It finds the tile, replaces any older watch for the same
        /// id, arms the abandonment watch with the new source, then runs the claim with that
        /// source's token.
        /// </summary>
        private async void OnFreeGameClaimRequested(object sender, string id)
        {
            var tile = FindFreeTile(id);
            if (tile == null) return;
            // One watch per claim: a later claim for the same tile cancels a still-armed older watch first.
            if (_freeClaimWatches.TryGetValue(id, out var staleWatch))
            {
                _freeClaimWatches.Remove(id);
                try { staleWatch.Cancel(); } catch { }
                try { staleWatch.Dispose(); } catch { }
            }
            var watch = new CancellationTokenSource();
            _freeClaimWatches[id] = watch;
            // The watch is armed before the claim starts, and the claim below gets the same token,
            // so cancelling this source reaches both.
            await ArmClaimAbandonmentWatchAsync(tile.ClaimUrl, watch).ConfigureAwait(true);
            try
            {
                // ReadLibrarySnapshots is passed as a delegate, so the view model reads library
                // state when it needs it. ShowClaimConfirmedToast is the callback for a confirmed
                // claim.
                await _vm.ClaimFreeGameAsync(tile, ReadLibrarySnapshots, ShowClaimConfirmedToast, watch.Token).ConfigureAwait(true);
            }
            finally
            {
                // The entry is removed, cancelled and disposed however the claim ends, including
                // when it throws.
                _freeClaimWatches.Remove(id);
                try { watch.Cancel(); } catch { }
                try { watch.Dispose(); } catch { }
            }
        }

        private void ShowClaimStoreUnavailableToast()
        {
            try
            {
                // The method returns silently when the main window is not a MainWindow, and any
                // toast failure is swallowed.
                if (global::System.Windows.Application.Current?.MainWindow is not MainWindow main) return;
                AchievementToast.ShowAchievementToast(main.MainContentGrid, "⏳", TrFree("Couldn't reach the store"),
                    TrFree("The store is limiting requests right now - try claiming this again in a few minutes."),
                    "#E9BC55", 0, 0, TrFree("CLAIM UNAVAILABLE"));
            }
            catch { }
        }

        // Prefer the tile currently held by the rendered grid; only falls back to the
        // view model's own lookup when no rendered tile matches.
        private PulseFreeGameTile FindFreeTile(string id)
        {
            // A blank id yields null, which makes the claim handler return before it creates any
            // watch.
            if (string.IsNullOrWhiteSpace(id)) return null;
            // This searches the grid's full Items list, not just ShownItems, with an exact,
            // case-sensitive id match.
            var shown = FreeGamesStrip.Items;
            if (shown != null)
            {
                var match = shown.FirstOrDefault(f => f.Id == id);
                if (match != null) return match;
            }
            return _vm.FindFreeGame(id);
        }

        // Library/history are read from the live MainWindow.
        private (IReadOnlyList<GameData> Library, IReadOnlyList<GameData> HistoricalGames) ReadLibrarySnapshots()
        {
            // Both lists exist before the try block, so callers always get two non-null lists.
            // They stay empty when the main window is unavailable or reading it throws.
            var library = new List<GameData>();
            var historical = new List<GameData>();
            try
            {
                if (global::System.Windows.Application.Current?.MainWindow is MainWindow main && main.ViewModel != null)
                {
                    // LibraryGames and HistoricalGames are only read when Games is non-null.
                    if (main.ViewModel.Games != null)
                    {
                        library.AddRange(main.ViewModel.LibraryGames);
                        historical.AddRange(main.ViewModel.HistoricalGames);
                    }
                }
            }
            catch { }
            return (library, historical);
        }

        private void ShowClaimConfirmedToast(PulseFreeGameTile tile)
        {
            try
            {
                if (global::System.Windows.Application.Current?.MainWindow is not MainWindow main) return;
                // The tile title is the toast heading, and the tile's store name fills the body
                // text.
                AchievementToast.ShowAchievementToast(main.MainContentGrid, "🎁", tile.Title,
                    string.Format(TrFree("Added to your library on {0}."), tile.StoreDisplay),
                    "#00C853", 0, 0, TrFree("FREE GAME CLAIMED"));
            }
            catch { }
        }

        private void InitializeFreeGamesDiscovery()
        {
            // This guard keeps handler hookup and the first fetch to a single time; a second call
            // would add duplicate handlers.
            if (_freeDiscoveryHooked) return;
            _freeDiscoveryHooked = true;
            FreeGamesStrip.RefreshRequested += OnFreeGamesRefreshRequested;
            IsVisibleChanged += OnFreeGamesVisibleChanged;
            // The first discovery is not forced, unlike the manual refresh.
            RefreshFreeGamesFromAllSources(false);
        }

        /// <summary>
        /// Fire-and-forget: the returned task is discarded, and the async body catches its own
        /// exceptions.
        /// </summary>
        private void RefreshFreeGamesFromAllSources(bool force = false) => _ = RefreshFreeGamesFromAllSourcesAsync(force);

        private void OnFreeGamesRefreshRequested(object sender, EventArgs e) => _ = ManualRefreshFreeGamesAsync();

        // Manual refresh: serialised, captures the grid before the forced fetch, waits at least
        // MinimumRefreshFeedback, then moves newly found tiles to the top and reports the result.
        private async System.Threading.Tasks.Task ManualRefreshFreeGamesAsync()
        {
            // The flag is checked and set on the UI thread before the first await, so a second
            // click during the fetch returns here.
            if (_manualFreeGamesRefreshing) return; // serialise - ignore a re-entrant manual refresh while one is in flight
            _manualFreeGamesRefreshing = true;
            try
            {
                var before = CurrentFreeGameIds(); // capture the grid BEFORE the fetch/merge
                FreeGamesStrip.IsRefreshing = true; // start IMMEDIATELY so the bubble shows right away
                FreeGamesStrip.ShowRefreshBubble(Tr("Checking for new free games..."));
                var fetch = RefreshFreeGamesFromAllSourcesAsync(force: true);
                // Example: if the fetch ends almost at once, the bubble still stays until
                // MinimumRefreshFeedback has passed. If the fetch is slower, WhenAll waits for the
                // fetch.
                var floor = System.Threading.Tasks.Task.Delay(MinimumRefreshFeedback); // the floor runs concurrently with the fetch
                await System.Threading.Tasks.Task.WhenAll(fetch, floor);
                // New tiles are judged against the ids captured before the fetch, not against
                // anything the view model holds.
                int found = MoveNewFreeGamesToTop(before);
                FreeGamesStrip.SwapRefreshBubble(found > 0 ? string.Format(Tr("{0} new games found!"), found) : Tr("All free games found"));
            }
            finally
            {
                FreeGamesStrip.IsRefreshing = false;
                _manualFreeGamesRefreshing = false; // release the serialisation guard
                // This runs in finally, so the bubble is scheduled to hide even if the fetch or
                // the reordering throws.
                FreeGamesStrip.HideRefreshBubbleAfter(RefreshBubbleHold);
            }
        }

        private HashSet<string> CurrentFreeGameIds()
        {
            // The set ignores case, so an id that differs from an earlier one only in case is not
            // counted as new.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var shown = FreeGamesStrip.Items;
            if (shown == null) return ids;
            foreach (var t in shown) if (t != null && !string.IsNullOrEmpty(t.Id)) ids.Add(t.Id);
            return ids;
        }

        /// <summary>
        /// Sorts tiles into four buckets: new and not owned, old and not owned, new and owned, old
        /// and owned. Example: before={a,b} and Items=[a(owned), c, b, d(owned)] becomes [c, b, d,
        /// a] and returns 2. Tiles with an empty Id count as old, and null tiles are dropped.
        /// </summary>
        private int MoveNewFreeGamesToTop(HashSet<string> before)
        {
            if (before == null) return 0;
            var shown = FreeGamesStrip.Items;
            if (shown == null || shown.Count == 0) return 0;
            var buyableFresh = new List<PulseFreeGameTile>();
            var buyableOld = new List<PulseFreeGameTile>();
            var ownedFresh = new List<PulseFreeGameTile>();
            var ownedOld = new List<PulseFreeGameTile>();
            int newCount = 0;
            foreach (var tile in shown)
            {
                if (tile == null) continue;
                bool isFresh = !string.IsNullOrEmpty(tile.Id) && !before.Contains(tile.Id);
                if (isFresh) newCount++;
                if (tile.IsOwned) (isFresh ? ownedFresh : ownedOld).Add(tile);
                else (isFresh ? buyableFresh : buyableOld).Add(tile);
            }
            // With no new tiles the grid order is left untouched.
            if (newCount == 0) return 0; // nothing changed - the caller shows the "All free games found" message
            var arranged = new List<PulseFreeGameTile>(shown.Count);
            arranged.AddRange(buyableFresh);
            arranged.AddRange(buyableOld);
            arranged.AddRange(ownedFresh);
            arranged.AddRange(ownedOld);
            // The whole list is replaced, then the count line is recomputed from the new items.
            FreeGamesStrip.Items = arranged;
            RefreshFreeGamesCountLine();
            return newCount;
        }

        // Shared by the automatic and the manual route.
        private async Task RefreshFreeGamesFromAllSourcesAsync(bool force = false)
        {
            // Only one discovery attempt is allowed to win - superseded tokens simply stop applying.
            int token = ++_freeDiscoveryToken;
            try
            {
                // Every await is followed by a check against the shared counter. Example: the
                // automatic run takes token 1, then a manual refresh takes 2. When the automatic
                // server fetch returns, 1≠2, so it returns and only the manual run updates the
                // grid.
                var serverAll = await _vm.GetAllFreeGamesAsync().ConfigureAwait(true);
                if (token != _freeDiscoveryToken) return;
                // force is passed through to the aggregator, which is how the manual route gets a
                // forced fetch.
                var merged = await PulseFreeGameAggregator.Instance.BuildAsync(serverAll, default, force: force).ConfigureAwait(true);
                if (token != _freeDiscoveryToken) return;
                if (merged == null || merged.Count == 0) return; // an empty result must never wipe existing content
                // Library and history are read after the merge, so ownership on the tiles reflects
                // the library state at that point.
                var (library, history) = ReadLibrarySnapshots();
                var tiles = _vm.BuildFreeGameTiles(merged, library, history);
                if (token != _freeDiscoveryToken) return;
                // An empty tile list also leaves the existing grid as it is.
                if (tiles == null || tiles.Count == 0) return;
                FreeGamesStrip.Items = ArrangeForDisplay(tiles);
                RefreshFreeGamesCountLine();
            }
            catch { }
        }

        // Not-owned tiles first, owned tiles after, each half in its original order.
        private List<PulseFreeGameTile> ArrangeForDisplay(List<PulseFreeGameTile> tiles)
        {
            // On any exception the input list comes back unchanged. Example: [A, B(owned), C,
            // D(owned)] becomes [A, C, B, D].
            try
            {
                var buyable = new List<PulseFreeGameTile>();
                var owned = new List<PulseFreeGameTile>();
                foreach (var t in tiles)
                {
                    // Null tiles are dropped from the arranged list.
                    if (t == null) continue;
                    (t.IsOwned ? owned : buyable).Add(t);
                }
                var arranged = new List<PulseFreeGameTile>(tiles.Count);
                arranged.AddRange(buyable);
                arranged.AddRange(owned);
                return arranged;
            }
            catch { return tiles; }
        }

        // ---- seen-state wiring --------------------------------------------
        private void InitializeFreeGamesSeenTracking()
        {
            // The grid reports which tiles are in view; those reports feed the pending state in
            // the seen store.
            FreeGamesStrip.VisibleFreeGamesChanged += OnVisibleFreeGamesChanged;
            // Only boolean NewValue changes are forwarded: false commits the pending items, true
            // asks for a rescan.
            IsVisibleChanged += (_, e) => { if (e.NewValue is bool nv) OnPulseVisibilityChangedForFreeGamesSeenTracking(nv); };
            // An empty PropertyName means every property may have changed, so the badge is
            // recomputed then, just as for FrontPage.
            _vm.PropertyChanged += (_, e) => { if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "FrontPage") RecomputeFreeGamesUnseenBadge(); };
            // The badge is computed once at setup, before any visibility or property event.
            RecomputeFreeGamesUnseenBadge();
        }

        private void OnVisibleFreeGamesChanged(object sender, IReadOnlyList<PulseFreeGameTile> tiles)
        {
            // Visible items are only marked pending here; they become Seen when the page is left.
            foreach (var tile in tiles)
            {
                // Keys come from title plus store name. Tiles whose key is empty are not marked.
                string key = PulseSeenItemStore.MakeKey(tile?.Title, tile?.StoreDisplay);
                if (key.Length > 0) PulseSeenItemStore.Instance.MarkPendingVisible("freegame", key);
            }
        }

        private void OnPulseVisibilityChangedForFreeGamesSeenTracking(bool visible)
        {
            try
            {
                if (!visible)
                {
                    // Leaving the page: commit Visible -> Seen, prune, then re-check the badge.
                    PulseSeenItemStore.Instance.CommitPendingVisible("freegame");
                    PruneFreeGamesSeenStore();
                    RecomputeFreeGamesUnseenBadge();
                }
                else
                {
                    // When the page is shown again, the grid is asked to rescan, so tiles already
                    // in view are reported again.
                    FreeGamesStrip.RequestVisibilityRescan();
                }
            }
            catch { }
        }

        private void PruneFreeGamesSeenStore()
        {
            try
            {
                // Keys come from the view model's FrontPage.FreeGames, not from the grid's Items.
                // A missing front page turns into an empty key sequence.
                var displayedKeys = (_vm?.FrontPage?.FreeGames ?? new List<PulseFreeGameTile>())
                    .Select(f => PulseSeenItemStore.MakeKey(f?.Title, f?.StoreDisplay)).Where(k => k.Length > 0);
                PulseSeenItemStore.Instance.Prune("freegame", displayedKeys);
            }
            catch { }
        }

        private void RecomputeFreeGamesUnseenBadge()
        {
            try
            {
                // The keys are materialised because they are used twice, for the first-run
                // baseline and for the unseen count.
                var freeKeys = (_vm?.FrontPage?.FreeGames ?? new List<PulseFreeGameTile>())
                    .Select(f => PulseSeenItemStore.MakeKey(f?.Title, f?.StoreDisplay)).Where(k => k.Length > 0).ToList();
                // First run: seed the current set as Seen before counting, so the initial catalog starts silent.
                if (freeKeys.Count > 0 && PulseSeenItemStore.Instance.IsFirstRunForCategory("freegame"))
                {
                    PulseSeenItemStore.Instance.BaselineFirstRun("freegame", freeKeys);
                    // After the baseline the grid re-reads seen state, so its tiles match the
                    // store before the count is taken.
                    FreeGamesStrip.RefreshSeenState();
                }
                int count = PulseSeenItemStore.Instance.CountUnseen("freegame", freeKeys);
                // The count is only written when the grid element exists.
                if (FreeGamesStrip != null) FreeGamesStrip.UnseenCount = count;
                // CheckForNewOffers runs after each recomputation, including the initial one at
                // setup.
                CheckForNewOffers();
            }
            catch { }
        }

        // =================================================================
        // FRONT PAGE
        // =================================================================

        private void InitializeFrontPage()
        {
            // Header browser buttons, URL box input and the copy and share requests are wired
            // here. The section initializers run afterwards.
            PulseHeader.BrowserBackBtn.Click += BrowserBack_Click;
            PulseHeader.BrowserForwardBtn.Click += BrowserForward_Click;
            PulseHeader.BrowserReloadBtn.Click += BrowserReload_Click;
            PulseHeader.ReaderDarkModeBtn.Click += ReaderDarkMode_Click;
            PulseHeader.FavoriteStarBtn.Click += FavoriteStar_Click;
            PulseHeader.HeaderCloseReaderBtn.Click += HeaderCloseReader_Click;
            PulseHeader.UrlBox.KeyDown += UrlBox_KeyDown;
            PulseHeader.UrlBox.PreviewMouseDoubleClick += UrlBox_PreviewMouseDoubleClick;
            PulseHeader.CopyAddressRequested += (_, __) => CopyCurrentAddress();
            PulseHeader.ShareAddressRequested += (_, __) => ShareCurrentPage();
            PulseTicker.ItemActivated += (_, item) => OpenTickerItem(item);
            // ExtendTickerAsync is called without waiting for it.
            ExtendTickerAsync();
            InitializeSearch();
            InitializeGameFocus();
            InitializeSearchResults();
            InitializeWishlist();
            InitializeFeed();
            InitializeFreeGames();
            InitializeDeals();
            InitializeTopSellers();
            InitializeVgChartz();
            InitializeRecommendations();
            InitializePriceAlerts();
            InitializeTabs();
            InitializeNewTab();
            InitializeStoryOpening();
            InitializeFilters();
            // The front page build is not awaited, so front-page mode below is applied while
            // loading is still under way.
            RunFrontPageBuildAsync();
            ApplyMode(PulseHeaderMode.FrontPage);
        }

        private async Task RunFrontPageBuildAsync()
        {
            try
            {
                // Sections are rendered only after loading completes; if either step throws, the
                // exception is swallowed and the sections stay as they were.
                await _vm.LoadFrontPageAsync();
                RenderSectionsFromCurrentPage();
            }
            catch { }
        }

        private void OpenTickerItem(PulseTickerItem item)
        {
            try
            {
                // Ticker items without a link are ignored.
                if (item == null || string.IsNullOrWhiteSpace(item.Link)) return;
                // The headline falls back to Rest when Title is blank. The numeric id is formatted
                // with the invariant culture, so the article id does not depend on the user's
                // locale.
                OpenArticleInReader(new PulseNewsItem
                {
                    ArticleId = item.Id.ToString(CultureInfo.InvariantCulture),
                    Headline = string.IsNullOrWhiteSpace(item.Title) ? item.Rest : item.Title,
                    GameName = item.Subject,
                    Link = item.Link
                });
            }
            catch { }
        }

        // Switches between the front page and the browser/reader, restoring the front page's scroll position.
        private void ApplyMode(PulseHeaderMode mode)
        {
            // Any mode other than Browser is treated as the front page.
            bool isBrowser = mode == PulseHeaderMode.Browser;
            if (isBrowser)
            {
                // The offset is saved only when entering the browser, so going back restores the
                // position from before that switch.
                _frontPageScrollOffset = FrontPageScroll.VerticalOffset;
            }
            FrontPageHost.Visibility = isBrowser ? Visibility.Collapsed : Visibility.Visible;
            ReaderPanel.Visibility = isBrowser ? Visibility.Visible : Visibility.Collapsed;
            // Leaving browser mode also hides the new-tab page.
            if (!isBrowser) HideNewTabPage();
            PulseTicker.Visibility = isBrowser ? Visibility.Collapsed : Visibility.Visible;
            PulseHeader.HeaderMode = mode;
            if (!isBrowser)
            {
                // The scroll is posted at Loaded priority, so it runs after the layout pass of the
                // host that was just made visible.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    try { FrontPageScroll.ScrollToVerticalOffset(_frontPageScrollOffset); } catch { }
                }));
            }
        }

        // =================================================================
        // GAME FOCUS
        // =================================================================

        private void InitializeGameFocus()
        {
            GameFocusPanel.Closed += OnGameFocusClosed;
            GameFocusPanel.StorePageRequested += OnGameFocusStorePageRequested;
            GameFocusPanel.WishlistToggleRequested += OnGameFocusWishlistToggleRequested;
            PulseHeader.SearchTextChanged += OnHeaderBoxTextChangedForGameFocus;
            InitializeGameFocusData();
            InitializeGameFocusMotion();
            InitializeGameFocusLayout();
        }

        private void OnHeaderBoxTextChangedForGameFocus(object sender, string text)
        {
            // Text changes made while _suppressSearchFromUrlBox is set are ignored.
            if (_suppressSearchFromUrlBox) return;
            // Clearing the header box while the focus panel is open closes the panel.
            if (string.IsNullOrWhiteSpace(text) && IsGameFocusOpen) CloseGameFocus();
        }

        private void CloseGameFocus()
        {
            GameFocusPanel.Dismiss();
        }

        private bool IsGameFocusOpen => GameFocusPanel != null && GameFocusPanel.IsOpen;

        private void OpenGameFocusFor(PulseSearchRow row)
        {
            UiStallProbe.Mark("PulsePage.GameFocus.OpenGameFocusFor ENTRY - Title='" + row.Title + "'");
            var game = row.Game;
            if (game == null)
            {
                // A row without a Game gets a result built from the row plus the known-offer
                // tuple. Item1 is the offer, Item2 is the free-now flag, Item3 is the store and
                // Item4 is the external id.
                var offer = KnownOfferForSearchRow(row);
                game = new PulseSearchResult
                {
                    Title = row.Title,
                    SubLabel = row.SubLabel,
                    InitialLetter = row.InitialLetter,
                    Ownership = PulseOwnership.NotOwned,
                    ThumbnailPath = row.ThumbnailPath ?? string.Empty,
                    ExternalStore = offer.Item3,
                    ExternalId = offer.Item4,
                    KnownOffer = offer.Item1,
                    IsFreeNow = offer.Item2
                };
            }
            // Ownership reconciliation runs only for results still marked NotOwned.
            if (game.Ownership == PulseOwnership.NotOwned) ApplyOwnershipReconciliation(game);
            // An open reader is closed before the panel is shown.
            if (ReaderPanel.Visibility == Visibility.Visible) CloseReader();
            UiStallProbe.Mark("PulsePage.GameFocus.OpenGameFocusFor - calling GameFocusPanel.Show");
            // The panel is told whether the search results panel is open at this moment.
            GameFocusPanel.Show(game, SearchResultsPanel.IsOpen);
            UiStallProbe.Mark("PulsePage.GameFocus.OpenGameFocusFor EXIT - Title='" + game.Title + "'");
        }

        private void OnGameFocusClosed(object sender, EventArgs e)
        {
        }

        private void OnGameFocusStorePageRequested(object sender, string url)
        {
            // Blank URLs are ignored; anything else is navigated with an empty second argument.
            if (string.IsNullOrWhiteSpace(url)) return;
            NavigateToUrl(url, "");
        }

        private void OnGameFocusWishlistToggleRequested(object sender, PulseSearchResult result)
        {
            // After the toggle, the panel's wishlist label is refreshed to show the new state.
            _vm.ToggleWishlist(result);
            GameFocusPanel.RefreshWishlistLabel();
        }

        private void InitializeGameFocusData()
        {
            // The offers finder is built over the page's view model.
            _gameFocusOffersFinder = new PulseGameOffersFinder(_vm);
            GameFocusPanel.NewsRequested += OnGameFocusNewsRequested;
            GameFocusPanel.NewsStoryRequested += OnGameFocusNewsStoryRequested;
            GameFocusPanel.PriceViewRequested += OnGameFocusPriceViewRequested;
            GameFocusPanel.DealBuyRequested += OnDealBuyRequested;
            GameFocusPanel.ClaimRequested += OnGameFocusClaimRequested;
        }

        private void InitializeGameFocusMotion()
        {
            GameFocusPanel.HeightMotionStarting += OnGameFocusHeightMotionStarting;
            GameFocusPanel.HeightMotionEnded += OnGameFocusHeightMotionEnded;
        }

        // Registers the focus panel as a fixed occupant of the reflow host, so its own height
        // reservation anchors the layout instead of chasing it.
        private void InitializeGameFocusLayout()
        {
            // This guard keeps the Unloaded hook and the occupant registration to a single time.
            if (_gameFocusLayoutInitialized) return;
            _gameFocusLayoutInitialized = true;
            // The Unloaded handler is attached before the occupant check, so it is in place even
            // when registration is skipped below.
            Unloaded += OnGameFocusLayoutUnloaded;
            var occupant = GameFocusOccupant;
            if (occupant == null)
            {
                CrashLogger.Breadcrumb("Pulse game focus layout: no element named GameFocusPanel under the front page, so fixed-occupant registration was skipped.");
                return;
            }
            // The panel is marked as a fixed occupant only when its host is a reflow panel;
            // otherwise the method returns without a log entry.
            if (!GameFocusHostIsReflow) return;
            PulseReflowPanel.SetIsFixedOccupant(occupant, true);
        }
    }
}
