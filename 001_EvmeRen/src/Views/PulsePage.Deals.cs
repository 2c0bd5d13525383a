using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Controls;
using EvmeRen.Controls.Pulse;
using EvmeRen.Services.Pulse;

namespace EvmeRen.Views
{
    public partial class PulsePage : UserControl, IPulseClaimBrowser
    {
        private void ToggleBookmarkForItem(EvmeRen.Services.Core.PulseNewsItem item)
        {
            if (item == null) return;
            bool nowBookmarked = _vm.ToggleItemBookmark(item);

            // Re-stamp just this item's bookmark icon — no full rebuild.
            RefreshBookmarkIcon(item);

            // Article footer star, if this is the open article.
            if (ReferenceEquals(_currentArticleItem, item)) UpdateFavoriteStar();

            // Feedback: the toast is the visible confirmation.
            try
            {
                (System.Windows.Application.Current?.MainWindow as MainWindow)?
                    .ShowNotificationText(nowBookmarked ? Tr("Bookmarked") : Tr("Bookmark removed"));
            }
            catch { }

            // The bookmarked filter shows exactly the bookmarked items, so removing
            // one must drop its card — the only place a per-item patch is not enough.
            if (_vm.ActiveFilter == "bookmarked") ApplyFilter();
        }

        // Re-stamps one item's bookmark icon from its current state — no rebuild.
        private void RefreshBookmarkIcon(EvmeRen.Services.Core.PulseNewsItem item)
        {
            // Only cards registered in the icon map are patched. An item without a card on screen
            // is a no-op.
            if (item != null
                && _bookmarkIconByItem.TryGetValue(item, out var icon))
            {
                bool bm = item.IsBookmarked;
                icon.Text = bm ? "\uE735" : "\uE734";          // filled / outline
                icon.Foreground = bm ? BrushGold : BrushWhite;
            }
        }

        // The deals the collapsed strip shows: the kept list, else the front page's.
        private System.Collections.Generic.List<EvmeRen.Models.Pulse.PulseDealTile> CollapsedDeals()
        {
            // A kept list, whether sorted or reordered, takes priority over the front page, so
            // collapsing keeps the user's order.
            return _collapsedDeals
                   ?? (_vm.FrontPage?.Deals?.ToList()
                       ?? new System.Collections.Generic.List<EvmeRen.Models.Pulse.PulseDealTile>());
        }

        // "Open in browser" affordance behind the link-icon overlays.
        private void OpenItemInBrowser(EvmeRen.Services.Core.PulseNewsItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Link)) return;
            // Only absolute http and https links are handed to the shell, so other schemes never
            // launch through UseShellExecute.
            if (!Uri.TryCreate(item.Link.Trim(), UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return;
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = uri.AbsoluteUri,
                        UseShellExecute = true
                    });
            }
            catch { }
        }

        // Marks an item read from the overflow menu — same path as a card click, plus
        // a per-item patch of the title's read brush.
        private void MarkItemReadFromMenu(EvmeRen.Services.Core.PulseNewsItem item)
        {
            // An item already read skips the view-model update and the badge recount.
            if (item == null || item.IsRead) return;
            _vm.MarkRead(item);
            if (_headlineByItem.TryGetValue(item, out var headline))
                headline.Foreground = BrushRead;
            UpdateUnreadBadge();
        }

        // Copies the item's article URL to the clipboard.
        private void CopyItemLink(EvmeRen.Services.Core.PulseNewsItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Link)) return;
            try { System.Windows.Clipboard.SetText(item.Link); } catch { }
        }

        // ══════════════════════════════════════════════════════════════
        // SHARED GAME SHEET
        //
        // Every "this is a game" affordance in Pulse (a front-page tile, a
        // library row) opens the SAME GameSheetControl. Ownership comes from
        // the library the user already has loaded.
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// Opens the game sheet for a library game. Does nothing when
        /// <paramref name="game"/> is null or has no name.
        /// </summary>
        public void ShowGameSheetFor(EvmeRen.Models.GameData game)
        {
            // The initial letter below takes the first character, so a blank name is rejected up
            // front.
            if (game == null || string.IsNullOrWhiteSpace(game.Name)) return;
            try
            {
                SelectFrontPageTab();

                var result = new PulseSearchResult
                {
                    Title = game.Name,
                    InitialLetter = game.Name.Substring(0, 1).ToUpperInvariant(),
                    // A library game is owned by construction.
                    Ownership = PulseOwnership.Owned,
                    Platform = game.Platform ?? string.Empty,
                    PlatformDisplay = PlatformDisplayNameConverter.ToDisplayName(game.Platform),
                    ThumbnailPath = game.CoverImagePath ?? string.Empty,
                    Description = game.Description ?? string.Empty,
                    Genre = game.Genre ?? string.Empty,
                    Developer = game.Developer ?? string.Empty,
                    Publisher = game.Publisher ?? string.Empty,
                    LibraryGame = game,
                };

                // Steam appid rides on Platform == "Steam" rows; other games resolve
                // through the title match instead.
                string appId = string.Equals(game.Platform, "Steam",
                    StringComparison.OrdinalIgnoreCase)
                    ? game.AppId : string.Empty;
                result.OwnedCopies = PulseOwnershipResolver.ResolveOwnedCopies(
                    result.Title, appId, LiveGames(), LiveHistory());

                GameSheet.Show(result);
            }
            catch
            {
                // Opening a sheet must never take down the tile that asked for it.
            }
        }

        // ===================================================================
        // DEALS — the current-deals strip.
        // ===================================================================

        private void InitializeDeals()
        {
            DealStrip.DealActivated += OnDealActivated;
            DealStrip.SeeAllRequested += OnSeeAllDealsRequested;
            DealStrip.BuyRequested += OnDealBuyRequested;
            DealStrip.RefreshRequested += OnDealsRefreshRequested;
            _vm.DealPurchaseConfirmed += OnDealPurchaseConfirmed;
            GameSheet.PriceViewRequested += (s, url) =>
            {
                if (!string.IsNullOrWhiteSpace(url)) NavigateToUrl(url, string.Empty);
            };
            _vm.PropertyChanged += (s, e) =>
            {
                // A null or empty property name means every property changed, so it also triggers
                // the deals refresh.
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "FrontPage")
                {
                    UpdateCollapsedDealsLabel();
                    RecomputeDealsUnseenBadge();
                    FillDealRow();
                }
            };
            // Seen tracking and page visibility are two separate handlers on the same event.
            IsVisibleChanged += (s, e) =>
            {
                if (e.NewValue is bool visible) OnPulseVisibilityChangedForSeenTracking(visible);
            };
            IsVisibleChanged += OnCheckItOutEnabledChanged;
            InitializeDealsSeenTracking();
        }

        // ── manual refresh ───────────────────────────────────────────────
        private void OnDealsRefreshRequested(object sender, System.EventArgs e) => _ = ManualRefreshDealsAsync();

        private async Task ManualRefreshDealsAsync()
        {
            // A second click while a refresh is already in flight is a no-op.
            if (_manualDealsRefreshing) return;
            _manualDealsRefreshing = true;
            try
            {
                // This snapshot has to be taken before any refresh call touches DealStrip.Items,
                // or every deal would compare as already present.
                var before = CurrentDealIds();
                DealStrip.IsRefreshing = true;
                DealStrip.ShowRefreshBubble(Tr("Checking for new deals..."));

                // The bubble stays up at least this long, even on an instant answer.
                var floor = Task.Delay(MinimumRefreshFeedback);

                var client = PulseFeedClient.Current;
                if (client != null) await client.RefreshAsync().ConfigureAwait(true);

                var wider = await _vm.GetAllDealsAsync().ConfigureAwait(true);
                // An empty or null answer keeps the previously fetched wider board and its
                // timestamp instead of wiping them.
                if (wider != null && wider.Count > 0)
                {
                    _widerDeals = wider.ToList();
                    _widerDealsFetchedUtc = System.DateTime.UtcNow;
                }

                // Each step is isolated in its own try, so a failed front-page reload still lets
                // the fill, the floor wait and the result bubble run.
                try { _vm.LoadFrontPage(); } catch { }
                try { await FillDealRowTask().ConfigureAwait(true); } catch { }

                // An expanded row is re-built from the freshly fetched board.
                if (_showingAllDeals && _widerDeals != null && _widerDeals.Count > 0)
                {
                    var expandedTiles = _vm.BuildDealTiles(_widerDeals);
                    if (expandedTiles.Count > 20) expandedTiles = expandedTiles.Take(20).ToList();
                    DealStrip.SetDealsAnimated(expandedTiles, expanded: true);
                    _pageOwnsDealItems = true;
                }

                // The refresh work and the minimum display delay run concurrently. Awaiting the
                // floor here keeps the bubble visible for at least MinimumRefreshFeedback before
                // the result text replaces it.
                await floor;
                // The new deals are counted against ids captured before the refresh started. A
                // deal that was already shown counts as old even if it moved.
                int found = MoveNewDealsToTop(before);
                DealStrip.SwapRefreshBubble(found > 0
                    ? string.Format(Tr("{0} new deals found!"), found)
                    : Tr("All deals found"));
            }
            finally
            {
                DealStrip.IsRefreshing = false;
                _manualDealsRefreshing = false;
                DealStrip.HideRefreshBubbleAfter(RefreshBubbleHold);
            }
        }

        // Ids of the deals currently on the strip.
        private System.Collections.Generic.HashSet<string> CurrentDealIds()
        {
            var ids = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var shown = DealStrip.Items;
            if (shown == null) return ids;
            foreach (var tile in shown)
                if (tile != null && !string.IsNullOrEmpty(tile.Id)) ids.Add(tile.Id);
            return ids;
        }

        // Puts deals that were not on the strip before the refresh first; returns how many.
        private int MoveNewDealsToTop(System.Collections.Generic.HashSet<string> before)
        {
            if (before == null) return 0;
            var shown = DealStrip.Items;
            if (shown == null || shown.Count == 0) return 0;

            var fresh = new System.Collections.Generic.List<EvmeRen.Models.Pulse.PulseDealTile>();
            var rest = new System.Collections.Generic.List<EvmeRen.Models.Pulse.PulseDealTile>();
            foreach (var tile in shown)
            {
                if (tile == null) continue;
                // Tiles without an id can never be matched against the earlier set, so they stay
                // in the rest group rather than being counted as new.
                if (!string.IsNullOrEmpty(tile.Id) && !before.Contains(tile.Id)) fresh.Add(tile);
                else rest.Add(tile);
            }
            // When nothing is new the strip is left untouched and no reassignment or re-render
            // happens.
            if (fresh.Count == 0) return 0;

            int found = fresh.Count;
            // The result is the new tiles in their current order, followed by the old ones in
            // theirs. For example, with A B C shown before and C D A B after, the new order is D C
            // A B and the count is 1.
            fresh.AddRange(rest);
            DealStrip.Items = fresh;
            _pageOwnsDealItems = true;
            // A collapsed row keeps the reordered list, so toggling expand and collapse does not
            // undo the move-to-top.
            if (!_showingAllDeals) _collapsedDeals = fresh;
            return found;
        }

        // A card opens the same game sheet a library game does. Looks the tile up (the
        // strip holds PulseDealTile; the control takes a PulseSearchResult) and shows it.
        private void OnDealActivated(object sender, string id)
        {
            var tile = FindDealTile(id);
            if (tile == null) return;

            var result = new PulseSearchResult
            {
                Title = tile.Title,
                SubLabel = tile.StoreDisplay,
                ThumbnailPath = tile.ImagePath,
                InitialLetter = string.IsNullOrEmpty(tile.Title) ? "?" : tile.Title.Substring(0, 1).ToUpperInvariant(),
                Ownership = tile.IsOwned ? PulseOwnership.Owned : PulseOwnership.Available,
                ExternalStore = tile.StoreDisplay,
                ExternalId = tile.SteamAppId,
                StoreUrl = tile.DealUrl,
                IsFreeNow = tile.SalePriceCents == 0 && !tile.IsOwned,
                KnownOffer = OfferFor(tile),            // a concrete Buy button, not "Search stores"
                LibraryGame = FindLibraryGame(tile.NormalizedTitle, tile.SteamAppId),
            };
            // A library match outranks the deal's own ownership flag and image. The local platform
            // and cover replace the store values, and the game counts as owned.
            if (result.LibraryGame != null)
            {
                if (!string.IsNullOrWhiteSpace(result.LibraryGame.Platform))
                {
                    result.Platform = result.LibraryGame.Platform;
                    result.PlatformDisplay = EvmeRen.Helpers.PlatformDisplayNameConverter.ToDisplayName(result.LibraryGame.Platform);
                }
                if (!string.IsNullOrWhiteSpace(result.LibraryGame.CoverImagePath))
                    result.ThumbnailPath = result.LibraryGame.CoverImagePath;
                result.Ownership = PulseOwnership.Owned;
            }

            // An owned game gets its owned copies resolved for the platform badges.
            if (result.Ownership == PulseOwnership.Owned)
            {
                // The appid is passed only for a Steam store. Other stores resolve owned copies by
                // title alone.
                string appId = string.Equals(result.ExternalStore, "Steam",
                    StringComparison.OrdinalIgnoreCase) ? result.ExternalId : string.Empty;
                result.OwnedCopies = PulseOwnershipResolver.ResolveOwnedCopies(
                    result.Title, appId, LiveGames(), LiveHistory());
            }
            GameSheet.Show(result);
        }

        // The tile's own store offer, shown as the sheet's known price.
        private static EvmeRen.Models.Pulse.PulsePriceQuote OfferFor(EvmeRen.Models.Pulse.PulseDealTile tile)
        {
            if (tile == null || string.IsNullOrWhiteSpace(tile.StoreDisplay)) return null;
            return new EvmeRen.Models.Pulse.PulsePriceQuote
            {
                StoreName = tile.StoreDisplay,
                PriceCents = tile.SalePriceCents,
                RetailCents = tile.NormalPriceCents > 0 ? tile.NormalPriceCents : tile.SalePriceCents,
                SavingsPercent = tile.SavingsPercent,
                DealUrl = tile.DealUrl ?? string.Empty,
                FetchedUtc = System.DateTime.UtcNow,
            };
        }

        // Finds the library game for a deal: Steam appid first, then the normalized title.
        private EvmeRen.Models.GameData FindLibraryGame(string normalizedTitle, string steamAppId)
        {
            try
            {
                var host = System.Windows.Application.Current?.MainWindow as MainWindow;
                if (host == null) return null;
                System.Collections.Generic.IEnumerable<EvmeRen.Models.GameData> games =
                    host.ViewModel?.Games == null ? null : host.ViewModel.LibraryGames;
                if (games == null) return null;

                // The appid match runs over the whole library before any title match, so an exact
                // Steam id wins even if another game earlier in the list has the same normalized
                // title.
                if (!string.IsNullOrWhiteSpace(steamAppId))
                {
                    foreach (var game in games)
                    {
                        if (game == null) continue;
                        if (!string.Equals(game.Platform, "Steam", StringComparison.OrdinalIgnoreCase)) continue;
                        if (string.Equals(game.AppId, steamAppId, StringComparison.OrdinalIgnoreCase)) return game;
                    }
                }
                if (!string.IsNullOrWhiteSpace(normalizedTitle))
                {
                    foreach (var game in games)
                    {
                        if (game == null) continue;
                        if (PulseTitleKey.Normalize(game.Name) == normalizedTitle) return game;
                    }
                }
            }
            catch { }
            return null;
        }

        // ── collapsed-row label ──────────────────────────────────────────
        private void UpdateCollapsedDealsLabel()
        {
            if (_showingAllDeals) return;
            var dealCount = _vm.FrontPage?.Deals?.Count ?? 0;
            DealStrip.SeeAllLabel = dealCount > 0 ? TrFree("SHOW MORE") : string.Empty;
        }

        // A "show fewer"/"show more" toggle reads CURRENT state, so a language change
        // while expanded would otherwise leave it saying the opposite of what a click
        // does.
        private void RepaintDealsSeeAllLabel()
        {
            try
            {
                if (DealStrip is null) return;
                if (_showingAllDeals)
                    DealStrip.SeeAllLabel = TrFree("SHOW FEWER");
                else
                    UpdateCollapsedDealsLabel();
            }
            catch { }
        }

        /// <summary>
        /// Finds the tile for an id across the currently shown deals, then the
        /// front page's deals.
        /// </summary>
        private EvmeRen.Models.Pulse.PulseDealTile FindDealTile(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            var shown = DealStrip.Items;
            if (shown != null)
            {
                // The shown tiles are searched first, because an expanded strip holds deals that
                // are not on the front page.
                var hit = shown.FirstOrDefault(d => d.Id == id);
                if (hit != null) return hit;
            }
            return _vm.FrontPage?.Deals?.FirstOrDefault(d => d.Id == id);
        }

        private async void OnSeeAllDealsRequested(object sender, System.EventArgs e)
        {
            try
            {
                if (_showingAllDeals)
                {
                    // Collapse back to the front-page set.
                    _showingAllDeals = false;

                    // `animatedWidth` is false on collapse and true on expand.
                    DealStrip.SetDealsAnimated(CollapsedDeals(), expanded: false);
                    _pageOwnsDealItems = true;

                    UpdateCollapsedDealsLabel();

                    // Rebuild only when nothing is embedded yet, so the set stays
                    // stable once it is filled.
                    if (_collapsedDeals == null)
                        FillDealRow();
                    return;
                }

                DealStrip.SeeAllLabel = TrFree("LOADING...");

                // Fetch the full catalog and render the same tiles as the row, capped
                // at 20. While expanded, SHOW FEWER is the way back to the bounded row.
                var all = await _vm.GetAllDealsAsync();
                if (all != null && all.Count > 0)
                {
                    _widerDeals = all.ToList();
                    _widerDealsFetchedUtc = System.DateTime.UtcNow;
                }
                // `all` is dereferenced here without a null guard, unlike the check above. A null
                // result lands in the catch and resets to the collapsed label.
                if (all.Count == 0) { UpdateCollapsedDealsLabel(); return; }
                _showingAllDeals = true;
                var expandedTiles = _vm.BuildDealTiles(all);
                // The expanded row shows at most 20 tiles. For example, 37 deals render as 20.
                if (expandedTiles.Count > 20) expandedTiles = expandedTiles.Take(20).ToList();
                DealStrip.SetDealsAnimated(expandedTiles, expanded: true);
                _pageOwnsDealItems = true;
                DealStrip.SeeAllLabel = TrFree("SHOW FEWER");
            }
            catch
            {
                // A failed expand falls back to the collapsed state and label so the toggle never
                // stays on LOADING...
                try { _showingAllDeals = false; UpdateCollapsedDealsLabel(); } catch { }
            }

        }

        // Fills the deal row from the front page.
        private void FillDealRow() => FillDealRowTask();

        // Serialise: a fill already in flight is reused instead of starting a second one.
        private Task FillDealRowTask()
        {
            // A fill still running is reused, so overlapping triggers (a FrontPage change plus a
            // manual refresh) share one load. A completed or faulted task is replaced by a fresh
            // fill.
            if (_fillDealRowTask == null || _fillDealRowTask.IsCompleted)
                _fillDealRowTask = FillDealRowAsync();
            return _fillDealRowTask;
        }

        private async Task FillDealRowAsync()
        {
            // This takes the generation before any await, so later writers to the strip can be
            // detected when the load returns.
            var gen = DealStrip.NextItemsGeneration();
            // The items shown before the swap are kept so PulseChangedTiles can pulse only the
            // tiles that differ.
            var previous = DealStrip.Items;   // for the header change-pulse
            var snapshot = await _vm.LoadFrontPageAsync();
            // Never overwrite an expanded row with the collapsed set.
            if (!DealStrip.IsExpanded)
            {
                var deals = snapshot.Deals.ToList();

                // If the user has picked a non-recommended sort, apply it to the
                // new set instead of flipping back to "best deal".
                var chip = DealStrip.SortChip;
                // The sorted set is kept as the collapsed list so a later collapse returns to the
                // user's sort, not the feed order.
                if (chip.HasOptions && !chip.IsRecommended)
                {
                    ApplyDealsSortInPlace(deals, chip.SelectedId);
                    chip.PulseSelection();
                    _collapsedDeals = deals;
                }
                DealStrip.Items = deals;
                _pageOwnsDealItems = true;
                DealStrip.PulseChangedTiles(previous, 3);

                // Scrape-status chip, fed off the same snapshot the row renders.
                DealStrip.DealsReported = snapshot.PricesReported;
            }
            // The fill awaited the front-page load, so a newer fill or a direct Items assignment
            // may have replaced the strip meanwhile. A changed generation means this result is
            // stale, and the count label must not be stamped over the newer set.
            if (gen != DealStrip.ItemsGeneration) return;

            // Grow the "+N more deals" footer to the true total.
            bool expanded = _showingAllDeals;
            System.DateTime widerFetched = _widerDealsFetchedUtc;
            string count =
                await _vm.ResolveDealStripCountLabelAsync(snapshot, expanded, _widerDeals,
                                                          widerFetched).ConfigureAwait(true);
            // The count lookup is a second await, so the generation is checked again. Otherwise a
            // slow count for an old set could land on a newer row.
            if (gen != DealStrip.ItemsGeneration) return;
            DealStrip.CountLabel = string.IsNullOrEmpty(count) ? null : count;

            // This clears the cached task only on a full run. The early returns leave a completed
            // task in place, and that is still fine because FillDealRowTask starts a new fill
            // whenever the cached task IsCompleted.
            _fillDealRowTask = null;   // let the next refresh start a fresh fill

            CacheIdleCards();
            if (_currentPageIndex == 0) ApplyDealMarks();
        }

        // ── purchase ─────────────────────────────────────────────────────
        // Buy goes to the cheapest linked offer when one is known, else the tile's own link.
        private async void OnDealBuyRequested(object sender,
            EvmeRen.Models.Pulse.PulseDealTile tile)
        {
            if (tile == null) return;
            // The tile's own link is the fallback, and it is used whenever the price lookup is
            // unavailable, throws or returns no row with a link.
            string url = tile.DealUrl ?? string.Empty;
            try
            {
                var client = PulseFeedClient.Current;
                if (client != null)
                {
                    var quotes = await client.GetPricesAsync(tile.Title, tile.SteamAppId)
                        .ConfigureAwait(true);
                    var rows = PulsePriceTableMapper.Rows(quotes);
                    // The first row with a link is taken as the cheapest, which assumes the mapper
                    // returns rows already ordered by price.
                    var cheapest = rows.FirstOrDefault(r => r != null && r.HasLink);
                    if (cheapest != null && !string.IsNullOrWhiteSpace(cheapest.DealUrl))
                        url = cheapest.DealUrl;
                }
            }
            catch { }
            if (string.IsNullOrWhiteSpace(url)) return;
            // If rewriting throws, the unmodified url is used, so a rewrite failure never blocks
            // navigation.
            try { url = AffiliateLinkService.Rewrite(url); } catch { }

            // Open the store page in the page's own browser. The ViewModel watches
            // the library and raises DealPurchaseConfirmed when a new game shows up.
            NavigateToUrl(url, tile.Title ?? string.Empty);
            // The watch is started without being awaited. Its result arrives later through
            // DealPurchaseConfirmed.
            try { _vm.WatchDealPurchaseAsync(tile, ReadLibrarySnapshots); }
            catch { }
        }

        /// A confirmed deal purchase shows a celebratory toast.
        private void OnDealPurchaseConfirmed(object sender,
            EvmeRen.Models.Pulse.PulseDealTile tile)
        {
            try
            {
                if (tile == null) return;
                // The event is raised from the ViewModel's own task — not
                // guaranteed on the dispatcher.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(
                        new System.Action(() => OnDealPurchaseConfirmed(sender, tile)));
                    return;
                }

                var host = System.Windows.Application.Current?.MainWindow as MainWindow;
                if (host == null) return;
                // The savings are computed in cents. For example, a normal price of 2999 and a
                // sale price of 749 give 2250, shown as the saved amount. A zero or negative
                // difference switches to the plain "added" line.
                int saved = tile.NormalPriceCents - tile.SalePriceCents;
                string line = saved > 0
                    ? string.Format(LocalizationManager.Tr("You saved {0} on {1}."),
                                    PulseMoney.FromCents(saved), tile.StoreDisplay)
                    : string.Format(LocalizationManager.Tr("Added to your library on {0}."),
                                    tile.StoreDisplay);
                AchievementToast.ShowAchievementToast(
                    host.MainContentGrid, "🛒",
                    tile.Title, line,
                    "#00C853" /* Theme.Primary.Green */, 0, 0, LocalizationManager.Tr("DEAL CLAIMED"),
                    0, "", "EVMEREN", "");
            }
            catch { }
        }

        // ── discovery rows ───────────────────────────────────────────────
        private async System.Threading.Tasks.Task<System.Collections.Generic.List<EvmeRen.Models.Pulse.PulseRecommendation>>
            BuildDiscoveredGenreRowsAsync(string genre, int rotation,
                                          System.Collections.Generic.HashSet<string> excluded)
        {
            try
            {
                // Warm the owned-apps cache first so owned games are excluded by
                // ToRecommendations.
                await EvmeRen.Services.Pulse.PulseOwnedSteamAppsCache.Instance
                    .EnsureLoadedAsync().ConfigureAwait(true);
                var found = await EvmeRen.Services.Pulse.PulseGameDiscoveryService.Instance
                    .ByGenreAsync(genre, rotation).ConfigureAwait(true);
                var reason = string.Format(
                    TrFree("{0} is one of your most-played genres"), genre);
                return ToRecommendations(found, excluded, reason, matchedMaker: false);
            }
            catch { return new System.Collections.Generic.List<EvmeRen.Models.Pulse.PulseRecommendation>(); }
        }
        private async System.Threading.Tasks.Task<System.Collections.Generic.List<EvmeRen.Models.Pulse.PulseRecommendation>>
            BuildDiscoveredSimilarRowsAsync(string seedTitle, string seedSteamAppId,
                                            System.Collections.Generic.HashSet<string> excluded)
        {
            try
            {
                // Over-ask (+8 headroom) so the owned-skip in ToRecommendations can
                // backfill the row back to the cap.
                int want = 6;
                await EvmeRen.Services.Pulse.PulseOwnedSteamAppsCache.Instance
                    .EnsureLoadedAsync().ConfigureAwait(true);
                var found = await EvmeRen.Services.Pulse.PulseGameDiscoveryService.Instance
                    .SimilarToAsync(seedTitle, seedSteamAppId, want + 8).ConfigureAwait(true);
                var reason = string.Format(TrFree("Similar to {0}"), seedTitle);
                return ToRecommendations(found, excluded, reason, matchedMaker: false);
            }
            catch { return new System.Collections.Generic.List<EvmeRen.Models.Pulse.PulseRecommendation>(); }
        }

        /// <summary>
        /// Converts discovered games into recommendation cards, up to six, skipping
        /// games without an appid or title, excluded titles and owned games. Each card
        /// carries its appid-based store page and price.
        /// </summary>
        private System.Collections.Generic.List<EvmeRen.Models.Pulse.PulseRecommendation>
            ToRecommendations(System.Collections.Generic.List<EvmeRen.Models.Pulse.PulseDiscoveredGame> found,
                              System.Collections.Generic.HashSet<string> excluded,
                              string reason, bool matchedMaker)
        {
            var rows = new System.Collections.Generic.List<EvmeRen.Models.Pulse.PulseRecommendation>();
            if (found == null || found.Count == 0) return rows;
            // Ownership is checked against the library snapshots as well as the
            // owned-apps cache.
            var vsnap = ReadLibrarySnapshots();
            var vmatcher = new PulseOwnershipMatcher();
            vmatcher.Load(vsnap.Item1, vsnap.Item2);
            const int RowCap = 6;
            foreach (var g in found)
            {
                // Cap the row, not the harvest: skipped candidates leave room for later ones.
                if (rows.Count >= RowCap) break;
                // Every card needs an appid for its store page and a title for its art.
                if (g == null || g.SteamAppId.Length == 0 || g.Title.Length == 0) continue;
                var normalized = g.NormalizedTitle.Length > 0
                    ? g.NormalizedTitle
                    : PulseTitleKey.Normalize(g.Title);
                // Owned games do not belong on discovery rows.
                if (normalized.Length > 0 && excluded.Contains(normalized)) continue;
                // The ownership check combines a title and appid match against the library
                // snapshots with the owned-apps cache verdict.
                if (vmatcher.Check(g.Title, g.SteamAppId,
                                   PulseOwnedSteamAppsCache.Instance.Owns(g.SteamAppId)).Owned)
                    continue;
                rows.Add(new EvmeRen.Models.Pulse.PulseRecommendation
                {
                    Title = g.Title,
                    NormalizedTitle = normalized,
                    ImagePath = g.BestImageUrl,
                    ArtTitle = g.Title,
                    ArtIndex = PulseArtPalette.IndexForTitle(g.Title),
                    Reason = reason,
                    MatchedMaker = matchedMaker,
                    HasPrice = g.PriceCents.HasValue,
                    PriceText = g.PriceCents.HasValue
                        ? EvmeRen.Models.Pulse.PulseMoney.FromCents(g.PriceCents.Value) : string.Empty,
                    PriceCents = g.PriceCents,
                    Url = g.StorePageUrl,       // direct product page
                    StoreDisplay = "Steam",
                    IsOwned = false,            // never on a recommendation row
                    OwnedChipText = string.Empty,
                });
            }
            return rows;
        }

        private string RotatingPlayedGenre(int rotation)
        {
            try
            {
                // The taste profile's top genres, rotated by the caller's counter.
                var profile = _vm?.TasteProfile;
                if (profile?.TopGenres == null) return string.Empty;
                // Only the first five non-blank genres take part in the rotation.
                var genres = profile.TopGenres
                    .Where(g => g != null && !string.IsNullOrWhiteSpace(g.Genre))
                    .Select(g => g.Genre.Trim())
                    .Take(5).ToList();
                if (genres.Count == 0) return string.Empty;
                // Math.Abs(int.MinValue) would overflow, so that one value maps to offset 0. With
                // three genres, a rotation of 7 gives 7 % 3, which picks genres[1].
                int offset = rotation == int.MinValue ? 0 : Math.Abs(rotation) % genres.Count;
                return genres[offset];
            }
            catch { return string.Empty; }
        }

        // ── header controls, forwarded from the header bar ───────────────
        internal System.Windows.Controls.TextBox UrlBox => PulseHeader.UrlBox;
        internal System.Windows.Controls.Border UrlCopiedPill => PulseHeader.UrlCopiedPill;
        internal System.Windows.Controls.Border UrlBarBorder => PulseHeader.UrlBarBorder;
        internal System.Windows.Controls.Button BrowserBackBtn => PulseHeader.BrowserBackBtn;
        internal System.Windows.Controls.Button BrowserForwardBtn => PulseHeader.BrowserForwardBtn;
        internal System.Windows.Controls.Button BrowserReloadBtn => PulseHeader.BrowserReloadBtn;
        internal System.Windows.Controls.Button ReaderDarkModeBtn => PulseHeader.ReaderDarkModeBtn;
        internal System.Windows.Controls.TextBlock DarkModeIcon => PulseHeader.DarkModeIcon;
        internal System.Windows.Controls.Button FavoriteStarBtn => PulseHeader.FavoriteStarBtn;
        internal System.Windows.Controls.TextBlock FavStarIcon => PulseHeader.FavStarIcon;
        internal System.Windows.Controls.Button HeaderCloseReaderBtn => PulseHeader.HeaderCloseReaderBtn;
    }
}
