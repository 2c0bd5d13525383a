/*
 * Backs the store page: it pulls the catalogue from the inventory service into a cached list,
 * filters it by the active tab and a hidden-id set, and spools tile view models into StoreItems on
 * the UI dispatcher in batches. The same cached list and tab feed the featured banner, while
 * purchase history, the token chip and server entitlements load alongside. Buy and redeem commands
 * only run checks and then raise events. The page shows its dialog and calls back into
 * PerformArtifactPurchaseAsync or PerformRedeemAsync, and displays the result it gets back. Server
 * pushes, language changes and artifact ownership changes rebuild the tiles and banner on the
 * dispatcher.
 */
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Career;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Economy.Store;
using EvmeRen.Services.Server;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// LoadAsync is the entry point and is meant to run after the page subscribes to
    /// PropertyChanged. The load paths change StoreItems and PurchaseHistoryItems through the
    /// application dispatcher, so bindings see those changes on the UI thread.
    /// </summary>
    public sealed class StorePageViewModel : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Holds the last catalogue the inventory service returned, so tab switches, language
        /// changes and ownership changes can repopulate without a fetch. It stays null until the
        /// first load that has a service present. If a later load has no service, or its fetch
        /// throws, the previous value is kept.
        /// </summary>
        private List<StoreItem>? _allStoreItems;
        /// <summary>
        /// The active tab name, compared as a plain string. "All", "Prestige" and "Artifacts" get
        /// their own filters, and any other value is matched against MapCategoryToFilter.
        /// PopulateStoreItems reads it at populate time, so a tab switch must set it before
        /// repopulating.
        /// </summary>
        private string _currentCategory = "All";
        /// <summary>
        /// Generation counter for PopulateStoreItems. Each call bumps it, and a queued
        /// AppendNextBatch carries the value it was scheduled with. Batches from a superseded
        /// populate therefore stop as soon as they run.
        /// </summary>
        private int _populateToken;

        /// <summary>
        /// Tiles added synchronously on first paint; the rest follow in chunks of StoreBatchSize at
        /// background dispatcher priority. With 20 items that is 6 now, then 6, 6 and 2 in three
        /// later dispatcher passes.
        /// </summary>
        private const int StoreFirstBatch = 6;
        private const int StoreBatchSize = 6;

        /// <summary>Prefix that marks a store item id as an artifact.</summary>
        private const string ArtifactItemPrefix = "artifact_";

        /// <summary>Whether an item id names an artifact, by its prefix alone. Independent of where it sits in a
        /// list, so the detail panel resolves the same answer for a tile the grid built and the featured one.</summary>
        private static bool IsArtifactItem(string itemId)
            => itemId.StartsWith(ArtifactItemPrefix, StringComparison.Ordinal);

        /// <summary>The artifact code a shelf item resolves to, or "" when it has none. Strips the prefix and
        /// the separators the item id carries to land on the matching artifact ordinal.</summary>
        private static string ArtifactKeyFor(string itemId)
        {
            // Example: "artifact_recon_drone" drops the nine-character prefix to give
            // "recon_drone", then loses its underscores to give "recondrone". The loop returns the
            // ArtifactOrdinals entry equal to that, ignoring case, spelled as ArtifactOrdinals
            // spells it. Callers therefore get the canonical code rather than the lowered id text.
            var key = itemId[ArtifactItemPrefix.Length..].Replace("_", string.Empty);
            for (var i = 0; i < ArtifactOrdinals.Count; i++)
            {
                var code = ArtifactOrdinals.At(i);
                if (string.Equals(code, key, StringComparison.OrdinalIgnoreCase)) return code;
            }
            // No match yields an empty string. Every caller here tests Length before asking the
            // ownership service, so an unmatched id skips ownership checks.
            // PerformArtifactPurchaseAsync then turns it away as not on the shelf.
            return string.Empty;
        }

        /// <summary>
        /// Artifact tiles take their own purchase path. They are recognised before the wallet is offered at all.
        /// </summary>
        /// <returns>
        /// True when the tile is an artifact, so the caller stops: the artifact flow has handled it.
        /// </returns>
        private bool TryRequestArtifactPurchase(string itemId)
        {
            // Returning false hands control back to BuyItemAsync for the ordinary wallet path.
            // Every other exit returns true so the caller stops, whether the artifact was refused
            // here or handed on to the page.
            if (!IsArtifactItem(itemId)) return false;

            // Found by ID, NEVER by display name.
            var shelf = FindArtifactStoreItem(itemId);
            // Only the built-in shelf is searched. An artifact id that exists only in the server
            // catalogue lands here and is reported as not available.
            if (shelf is null)
            {
                // The shelf copy is what supplies the PRICE, so without it there is nothing to offer.
                ErrorRequested?.Invoke(
                    LocalizationManager.Tr("That artifact is not on the shelf right now."),
                    LocalizationManager.Tr("Not available"));
                return true;
            }

            // An artifact is ownable ONCE, so if it is already owned there is nothing to buy.
            var key = ArtifactKeyFor(shelf.Id);
            if (key.Length > 0)
            {
                var owned = false;
                // A thrown ownership lookup counts as not owned, so the request still goes to the
                // page. The ownership service's purchase call has the final say.
                try { owned = Services.Career.ArtifactOwnershipService.Instance.IsOwned(key); }
                catch { }
                if (owned)
                {
                    ErrorRequested?.Invoke(
                        LocalizationManager.Tr("This one is already on your wall. You keep an artifact for good, so there is nothing more to buy."),
                        LocalizationManager.Tr("You already have this"));
                    return true;
                }
            }

            // The shelf copy, not a catalogue row, is handed to the page. The page's handler owns
            // the confirmation, and PerformArtifactPurchaseAsync is the call that actually buys.
            ArtifactPurchaseRequested?.Invoke(shelf);
            return true;
        }

        /// <summary>The shelf copy of an artifact, found by ITS ID and nothing else.</summary>
        private static StoreItem? FindArtifactStoreItem(string itemId)
        {
            // Ordinal, case-sensitive match over a freshly built shelf list. The item returned is
            // a new object from this call, not shared with the grid's tiles.
            foreach (var candidate in GetArtifactStoreItems())
                if (string.Equals(candidate.Id, itemId, StringComparison.Ordinal)) return candidate;
            return null;
        }

        /// <summary>
        /// Performs an artifact purchase once the customer has been asked, through the artifact ownership
        /// service. The result is returned rather than reported here, so the page can show it for this tile.
        /// </summary>
        public async Task<ArtifactPurchaseOutcome> PerformArtifactPurchaseAsync(StoreItem item)
        {
            // The code is re-derived from the item the page passes back. An item whose id resolves
            // to no artifact code is refused here without any call to the ownership service.
            var key = ArtifactKeyFor(item.Id);
            if (key.Length == 0)
                return new ArtifactPurchaseOutcome(false,
                    LocalizationManager.Tr("That artifact is not on the shelf right now."));

            // Only a grant with Granted set counts as success; otherwise its Reason picks the
            // refusal message.
            var grant = await Services.Career.ArtifactOwnershipService.Instance.PurchaseAsync(key);
            if (grant.Granted)
            {
                // Catalogue first, so the tile reads as owned without another round-trip.
                try { await ReloadAfterPurchaseAsync(); } catch { }
                // A reload failure is swallowed just above, so a granted purchase still reports
                // success. The message formats the item's Name as stored, without passing it
                // through L.
                return new ArtifactPurchaseOutcome(true,
                    string.Format(LocalizationManager.Instance["{0} is on the wall. Open Artifacts to see it in place."], item.Name));
            }

            // Refused. The code is turned into words the customer can act on, never shown raw.
            return new ArtifactPurchaseOutcome(false, FriendlyRefusal(grant.Reason));
        }

        /// <summary>Words a customer can act on for a refused grant.</summary>
        private static string FriendlyRefusal(string? reason)
        {
            // Reason codes are matched exactly as sent, with no trimming or case folding. Null and
            // any unlisted code fall to the generic message. The two credit codes share one
            // message, and so do the two unavailable codes.
            return reason switch
            {
                "already_owned"                          => LocalizationManager.Instance["You already have this artifact. It can only be owned once."],
                "insufficient_credits" or
                "insufficient_funds"                     => LocalizationManager.Instance["You do not have enough CR for this artifact yet."],
                "not_for_sale" or "unknown_artifact"     => LocalizationManager.Instance["That artifact is not on the shelf right now."],
                "not_signed_in"                          => LocalizationManager.Instance["Sign in to EvmeRen to buy an artifact."],
                "network"                                => LocalizationManager.Instance["We could not reach the server. Check your connection and try again."],
                _                                        => LocalizationManager.Instance["That purchase could not be completed. Nothing was charged."]
            };
        }

        /// <summary>
        /// Every service is resolved optionally in the constructor and may be null. The code checks
        /// each one before use and either returns quietly or raises ErrorRequested.
        /// </summary>
        private readonly WalletService? _walletService;
        private readonly StoreInventoryService? _storeInventoryService;
        private readonly PurchaseHistoryService? _purchaseHistoryService;
        private readonly EntitlementsService? _entitlementsService;
        private readonly ServerStoreClient? _serverStoreClient;
        /// <summary>
        /// Cached server snapshot, read for prestige level and token balance and written with
        /// entitlement keys during hydration. Prestige and token reads fall back to zero when the
        /// cache or its Current snapshot is missing.
        /// </summary>
        private readonly L6DB2Cache? _l6db2Cache;
        private readonly PendingActionsApplier? _pendingActionsApplier;
        private readonly NagPaywallService? _nagPaywallService;
        /// <summary>
        /// Translates desktop catalogue ids to server ledger keys for redemption. When the map is
        /// absent or has no entry, the desktop id is sent unchanged.
        /// </summary>
        private readonly Services.Economy.Store.StoreItemKeyMap? _keyMap;

        /// <summary>
        /// Item IDs hidden from the store because the installed build does not implement them yet.
        /// Matched against both the item id and its feature flag id.
        /// </summary>
        private static readonly HashSet<string> _unimplementedHiddenIds = new(StringComparer.OrdinalIgnoreCase)
        {
            "career_analytics", "career.analytics",
            "career_leaderboards", "career.leaderboards",
            "career_statistics", "career.statistics",
            "career_activity_log", "career.activity_log",
            "rename_profile", "social.rename_profile",
            "custom_badge_starter", "social.custom_badge",
            "profile_frame_classic", "social.profile_frame",
            "emote_pack_starter", "social.emote_pack",
            "promote_spotlight_clip", "social.pin_spotlight",
            "boost_xp_24h", "boost.xp_24h",
            "boost_xp_7d", "boost.xp_7d",
            "reroll_daily_challenge", "boost.reroll_daily",
            "undo_completion", "boost.undo_completion",
            "mark_complete_fee", "search_add_to_completed_fee", "boost.mark_complete",
            "premium_backgrounds_bundle", "bg.bundle_premium",
            "navbar_button_styles", "cosmetic.navbar_button_styles"
        };

        /// <summary>True when the item id or its feature flag id is on the hidden list.</summary>
        private bool IsHidden(StoreItem i)
            => _unimplementedHiddenIds.Contains(i.Id)
               || (!string.IsNullOrEmpty(i.FeatureFlagId) && _unimplementedHiddenIds.Contains(i.FeatureFlagId));

        /// <summary>Only priced, visible items can be featured in the banner.</summary>
        private bool IsFeaturable(StoreItem i) => i.PriceCredits > 0 && !IsHidden(i);

        /// <summary>Returns the localized value for a known key, or the seeded English text itself when there is no
        /// translation to swap in (custom/unknown text falls through LocalizationManager's indexer untouched).</summary>
        private static string L(string? s) => string.IsNullOrEmpty(s) ? s! : LocalizationManager.Instance[s];

        #endregion

        #region Construction

        /// <summary>
        /// Exposed as resolved, so it can be null when the service is not registered.
        /// </summary>
        public WalletService? Wallet => _walletService;

        public PurchaseHistoryService? History => _purchaseHistoryService;

        /// <summary>
        /// BuyItemCommand and RedeemItemCommand take the item id string as their parameter. A null,
        /// empty or non-string parameter does nothing.
        /// </summary>
        public ICommand BuyItemCommand { get; }

        /// <summary>
        /// Forces a catalogue refresh, then reloads tiles, banner and server entitlements.
        /// </summary>
        public ICommand RetryStaleCommand { get; }

        public ICommand RedeemItemCommand { get; }

        /// <summary>
        /// The request events carry the item to confirm, and the page's handlers show the dialogs.
        /// ErrorRequested carries the message first and the title second.
        /// </summary>
        public event Action<StoreItem>? ArtifactPurchaseRequested;
        public event Action<StoreItem>? PurchaseConfirmationRequested;
        public event Action<StoreItem>? RedeemConfirmationRequested;
        public event Action<string, string>? ErrorRequested;

        /// <summary>
        /// Resolved from the running application on each use, so background continuations reach the
        /// UI thread's dispatcher.
        /// </summary>
        private static Dispatcher Disp => System.Windows.Application.Current.Dispatcher;

        /// <summary>
        /// Resolves services, wires the language, ownership and server-push handlers, and builds
        /// the commands. No catalogue is loaded here; that waits for LoadAsync.
        /// </summary>
        public StorePageViewModel()
        {
            _walletService = App.Services.GetService<WalletService>();
            _storeInventoryService = App.Services.GetService<StoreInventoryService>();
            _purchaseHistoryService = App.Services.GetService<PurchaseHistoryService>();
            _entitlementsService = App.Services.GetService<EntitlementsService>();
            _serverStoreClient = App.Services.GetService<ServerStoreClient>();
            _l6db2Cache = App.Services.GetService<L6DB2Cache>();
            _pendingActionsApplier = App.Services.GetService<PendingActionsApplier>();
            _nagPaywallService = App.Services.GetService<NagPaywallService>();
            _keyMap = App.Services.GetService<Services.Economy.Store.StoreItemKeyMap>();

            LanguageChangeListener.Attach(this, () =>
            {
                // An empty property name tells bindings that every property changed, so computed
                // text such as PrestigeTokenText re-reads in the new language. Tiles are rebuilt
                // because their strings were localized when they were built.
                Raise(string.Empty);
                CategoryHeading = HeadingFor(_currentCategory);
                if (_allStoreItems != null && _allStoreItems.Count > 0)
                    PopulateStoreItems(_allStoreItems);
                UpdateFeaturedBanner();
            });

            // Seeds the token chip from whatever snapshot is already cached, before any load runs.
            RefreshPrestigeTokenChip();

            // Wrapped so that a failure while subscribing to the ownership service singleton lets
            // the rest of construction run.
            try
            {
                Services.Career.ArtifactOwnershipService.Instance.OwnershipChanged += (_, _) =>
                {
                    try
                    {
                        // Posted to the dispatcher because StoreItems must change on the UI
                        // thread. It rebuilds from the cached catalogue without refetching, so
                        // artifact tiles and the banner pick up new ownership.
                        Disp.BeginInvoke(new Action(() =>
                        {
                            if (_allStoreItems != null && _allStoreItems.Count > 0)
                                PopulateStoreItems(_allStoreItems);
                            UpdateFeaturedBanner();
                        }));
                    }
                    catch { }
                };
            }
            catch { }

            BuyItemCommand = new AsyncRelayCommand(BuyItemAsync);
            RedeemItemCommand = new AsyncRelayCommand(RedeemItemAsync);
            RetryStaleCommand = new AsyncRelayCommand(RetryLoadAsync);

            if (_pendingActionsApplier != null)
            {
                // Progression pushes only refresh the token chip, queued onto the dispatcher.
                _pendingActionsApplier.ProgressionUpdated += _ =>
                {
                    try { Disp.InvokeAsync(RefreshPrestigeTokenChip); }
                    catch { }
                };

                // On a catalogue push, in order: refresh the catalogue, rebuild tiles and banner
                // from it, then re-apply it to the paywall service, all on the dispatcher. Nothing
                // happens without an inventory service. Errors are swallowed, so a failing push
                // does not escape the handler.
                _pendingActionsApplier.CatalogUpdated += async payload =>
                {
                    try
                    {
                        await Disp.InvokeAsync<Task>(async () =>
                        {
                            if (_storeInventoryService != null)
                            {
                                await _storeInventoryService.RefreshCatalogAsync();
                                await InitializeDataAsync();
                                if (_nagPaywallService != null)
                                    await _nagPaywallService.ApplyServerCatalogAsync();
                            }
                        });
                    }
                    catch { }
                };

                // On an entitlement grant, server hydration runs first so the cached snapshot
                // holds the new keys. Tiles and then the banner are reloaded after it, all on the
                // dispatcher.
                _pendingActionsApplier.EntitlementGranted += async payload =>
                {
                    try
                    {
                        await Disp.InvokeAsync<Task>(async () =>
                        {
                            await HydrateServerCatalogAndEntitlementsAsync();
                            await LoadStoreItemsAsync();
                            UpdateFeaturedBanner();
                        });
                    }
                    catch { }
                };
            }
        }

        #endregion

        #region Load / Populate

        /// <summary>
        /// Tiles first, then the banner, which reads the _allStoreItems that LoadStoreItemsAsync
        /// has just replaced. Errors only reach debug output.
        /// </summary>
        private async Task InitializeDataAsync()
        {
            try
            {
                await LoadStoreItemsAsync();
                UpdateFeaturedBanner();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"StorePageViewModel.InitializeDataAsync error: {ex.Message}");
            }
        }

        /// <summary>User-initiated retry of the catalog/entitlements/wallet pull.
        /// Forces a server re-fetch (bypassing the freshness cache) so a transient outage
        /// can be recovered without reopening the tab.</summary>
        private async Task RetryLoadAsync()
        {
            // A failed refresh is swallowed, so the reload below still runs from whatever
            // catalogue the service holds. LoadStoreItemsAsync then recomputes
            // IsStaleBannerVisible from the service.
            try
            {
                if (_storeInventoryService != null)
                    await _storeInventoryService.RefreshCatalogAsync();
            }
            catch { }
            await LoadStoreItemsAsync();
            UpdateFeaturedBanner();
            // Server hydration runs last and is awaited here, unlike in LoadAsync.
            await HydrateServerCatalogAndEntitlementsAsync();
        }

        private async Task LoadStoreItemsAsync()
        {
            try
            {
                // Fetch off the UI thread, then marshal BOTH collection mutations onto the dispatcher as one unit.
                // Mutating an ObservableCollection from a non-UI thread raises NotSupportedException.
                if (_storeInventoryService != null)
                    _allStoreItems = await _storeInventoryService.GetAllItemsAsync();

                // With no inventory service and no earlier load, this paints an empty grid instead
                // of skipping the populate.
                var items = _allStoreItems ?? new List<StoreItem>();
                // Disp.Invoke blocks until the dispatcher runs the delegate. The load therefore
                // continues only after the tiles, the stale state and the token chip are set.
                Disp.Invoke(() => { PopulateStoreItems(items); UpdateCatalogState(); RefreshPrestigeTokenChip(); });
            }
            catch (Exception)
            {
                // Any fetch failure clears the grid to the empty state. _allStoreItems keeps what
                // it held, so a later tab switch can still repopulate from it.
                Disp.Invoke(() => { PopulateStoreItems(new List<StoreItem>()); UpdateCatalogState(); });
            }
        }

        private void UpdateCatalogState()
        {
            // Without an inventory service the stale flag keeps its last value.
            if (_storeInventoryService == null) return;
            IsStaleBannerVisible = _storeInventoryService.IsCatalogStale;
        }

        private void PopulateStoreItems(List<StoreItem> items)
        {
            // First paint: only the first few items. The remainder spools in over
            // subsequent dispatcher calls so the user gets something on screen immediately.
            // A token guard cancels in-flight loads on tab switch so background tabs don't
            // continue to add their items to a now-foreground tab.
            StoreItems.Clear();

            // The token is taken after the grid is cleared and before any batch is queued. A
            // populate started later bumps it and strands this call's queued batches.
            int token = ++_populateToken;
            // Hidden ids are dropped before every tab filter, the All tab included.
            var nonHidden = items.Where(i => !IsHidden(i)).ToList();

            List<StoreItem> filteredItems;
            // The Prestige tab keeps items that are gated by prestige or priced in tokens. When
            // the catalogue has none, it falls back to the built-in sample list.
            if (_currentCategory == "Prestige")
            {
                filteredItems = nonHidden
                    .Where(i => i.RequiredPrestige > 0 || i.PriceTokens > 0)
                    .ToList();

                if (filteredItems.Count == 0)
                    filteredItems = GetSamplePrestigeItems();
            }
            else if (_currentCategory == "Artifacts")
            {
                // Catalogue rows in the Artifacts category, or the built-in artifact shelf when there are none.
                filteredItems = nonHidden
                    .Where(i => i.Category == StoreCategory.Artifacts)
                    .ToList();
                // Catalogue rows get artwork keys written onto the shared StoreItem objects in
                // place. The built-in shelf already carries them from GetArtifactStoreItems.
                if (filteredItems.Count == 0)
                    filteredItems = GetArtifactStoreItems();
                else
                    StampArtifactArtwork(filteredItems);
            }
            else if (_currentCategory == "All")
            {
                filteredItems = nonHidden;
            }
            else
            {
                // Other tabs compare against MapCategoryToFilter, so a ColorPicker item appears
                // under "Cosmetics" and any unmapped category under "Features". A tab name that
                // matches no mapping yields an empty grid.
                filteredItems = nonHidden
                    .Where(i => MapCategoryToFilter(i.Category) == _currentCategory)
                    .ToList();
            }

            // Set from the full filtered count before any tile is added, so the empty state is
            // decided once per populate, not per batch.
            IsEmptyCategoryVisible = filteredItems.Count == 0;

            // With 4 items the first batch is all 4 and nothing is queued; with exactly 6 the same
            // holds.
            var firstBatchSize = Math.Min(StoreFirstBatch, filteredItems.Count);
            for (var i = 0; i < firstBatchSize; i++)
                StoreItems.Add(BuildStoreItemVm(filteredItems[i]));

            // Spool the rest in small chunks so the main thread isn't blocked
            // for the full collection size at once.
            if (firstBatchSize < filteredItems.Count)
            {
                // The returned operation is discarded, so nothing waits for the remaining batches
                // and the load returns after the first batch. filteredItems is a list built by
                // this call in every branch, so queued batches read a fixed filter result.
                _ = Disp.BeginInvoke(() => AppendNextBatch(filteredItems, firstBatchSize, token),
                    DispatcherPriority.Background);
            }
        }

        /// <summary>Spools the remaining items in. Aborts if a newer PopulateStoreItems
        /// has started (token mismatch) — avoids leaking items from a stale tab selection.</summary>
        private void AppendNextBatch(List<StoreItem> items, int start, int token)
        {
            // A newer populate, from a tab switch, language change or reload, has already cleared
            // StoreItems and started its own batches. Adding these would mix in tiles from the old
            // filter.
            if (token != _populateToken) return;
            // Example: 20 items starting at 6 give end 12. The next call starts at 12, and the
            // chain stops once end reaches the count.
            var end = Math.Min(start + StoreBatchSize, items.Count);
            for (var i = start; i < end; i++)
                StoreItems.Add(BuildStoreItemVm(items[i]));
            if (end < items.Count)
                Disp.BeginInvoke(() => AppendNextBatch(items, end, token), DispatcherPriority.Background);
        }

        private StoreItemViewModel BuildStoreItemVm(StoreItem item)
        {
            // A price of zero means free. Free items show as owned without any entitlement lookup.
            var isFree = item.PriceCredits == 0;
            var isProEntitled = false;
            var isOwned = false;

            // Paid items with a feature flag are checked for permanent ownership first. Only when
            // that check fails does a Pro user whose entitlements include the flag get Pro access
            // instead of ownership.
            if (!isFree && _entitlementsService != null && !string.IsNullOrEmpty(item.FeatureFlagId))
            {
                isOwned = _entitlementsService.IsPermanentlyOwned(item.FeatureFlagId);
                if (!isOwned && _entitlementsService.IsPro && _entitlementsService.IsOwned(item.FeatureFlagId))
                    isProEntitled = true;
            }

            // For artifact tiles, the ownership service's answer for the resolved code replaces
            // whatever the entitlement check found, and a thrown lookup reads as not owned. A code
            // that does not resolve leaves the entitlement result in place.
            if (item.Category == StoreCategory.Artifacts)
            {
                // The shelf tile's ownership comes from the artifact ownership service, by the code it resolves to.
                var flag = ArtifactKeyFor(item.Id);
                if (flag.Length > 0)
                {
                    try { isOwned = Services.Career.ArtifactOwnershipService.Instance.IsOwned(flag); }
                    catch { isOwned = false; }
                }
            }

            // Pro access splits two ways: a Pages item offers buy-to-own, and any other category
            // is marked as a Pro unlock.
            bool isProBuyToOwn = isProEntitled && item.Category == StoreCategory.Pages;
            bool isProUnlock = isProEntitled && !isProBuyToOwn;
            bool showOwnedState = isFree || isOwned;
            var thumbnailPath = GetThumbnailPath(item);
            // Read from the server balance (L6DB2Cache). An item locks until the signed-in
            // user's prestige reaches the requirement.
            var userPrestige = _l6db2Cache?.Current?.Prestige ?? 0;
            // The lock uses a strict less-than: a requirement of 3 locks at prestige 2 and unlocks
            // at 3. A missing snapshot counts as prestige 0, so any requirement locks.
            var prestigeLocked = item.RequiredPrestige > 0 && userPrestige < item.RequiredPrestige;

            // Display strings are resolved through L at build time, which is why a language change
            // rebuilds the tiles. PriceFormatted uses N0 in the current culture, so 7000 reads
            // "7,000 CR" in an English culture. Token text uses the singular key only when
            // PriceTokens is exactly 1. The buy text checks sold out, then coming soon, then
            // buy-to-own, then plain buy.
            return new StoreItemViewModel
            {
                Id = item.Id,
                Name = L(item.Name),
                RequiredPrestige = item.RequiredPrestige,
                IsPrestigeLocked = prestigeLocked,
                PrestigeRequirementText = item.RequiredPrestige > 0
                    ? string.Format(L("REQUIRES PRESTIGE {0}"), item.RequiredPrestige)
                    : string.Empty,
                // Prestige Tokens redeem — only for items the server has flagged token-redeemable.
                PriceTokens = item.PriceTokens,
                IsTokenRedeemable = item.PriceTokens > 0 && !showOwnedState,
                TokenPriceText = item.PriceTokens > 0
                    ? string.Format(L(item.PriceTokens == 1 ? "REDEEM FOR {0} TOKEN" : "REDEEM FOR {0} TOKENS"), item.PriceTokens)
                    : string.Empty,
                Description = L(item.Description),
                PriceFormatted = item.PriceCredits == 0
                    ? L("StorePage_Free")
                    : $"{item.PriceCredits:N0}{" CR"}",
                CategoryLabel = L(GetCategoryLabel(item.Category)),
                CategoryIcon = GetCategoryIcon(item.Category),
                BadgeLabel = GetBadgeLabel(item),
                // Sold-out reads "SOLD OUT" and not-yet-launched reads "COMING SOON".
                BuyButtonText = item.SoldOut ? L("StorePage_SoldOut")
                              : item.ComingSoon ? L("StorePage_ComingSoon")
                              : (isProBuyToOwn ? L("Store_BuyToOwn") : L("StorePage_Buy")),
                ThumbnailPath = thumbnailPath,
                ArtworkImage = Helpers.StoreImageResolver.ResolveArtwork(item),
                IsPurchased = showOwnedState,
                IsProUnlock = isProUnlock,
                IsSoldOut = item.SoldOut,
                IsComingSoon = item.ComingSoon,
                IsProBuyToOwn = isProBuyToOwn,
                IsProDiscounted = item.ProDiscountApplied && !showOwnedState,
            };
        }

        /// <summary>
        /// Each call builds a new list of new StoreItem objects, so one caller's changes do not
        /// reach another's copy. The shelf is the fallback for the Artifacts tab and its banner,
        /// the lookup source for artifact purchases, and the fallback in GetItemAsync.
        /// </summary>
        internal static List<StoreItem> GetArtifactStoreItems()
        {
            var items = new List<StoreItem>
            {
                new() {
                    Id = "artifact_recon_drone", Name = "Recon Drone",
                    Category = StoreCategory.Artifacts,
                    Description = "The last piece of CLOSE QUARTERS in The Armory, and the only one that " +
                                  "cannot be found by playing. Buy it and the set is finished, which puts " +
                                  "the gold outline around the board. Platinum rarity, so it pays 400 CR, " +
                                  "200 GS and 700 XP back when it lands on the wall.",
                    PriceCredits = 7000,
                    BadgeLabel = "ARTIFACT",
                    Features = new[]
                    {
                        "Completes CLOSE QUARTERS in The Armory",
                        "Platinum rarity — pays 400 CR, 200 GS, 700 XP on arrival",
                        "Cannot be found by playing. This is the only source."
                    },
                    Requirements = "Owned once, forever. It cannot be bought twice.",
                },
                new() {
                    Id = "artifact_ration_coin", Name = "Ration Coin",
                    Category = StoreCategory.Artifacts,
                    Description = "A brass chit worth one hot meal, and worth a good deal more than that by " +
                                  "the end of a long week. The first piece of THE REQUISITION, the Armory set " +
                                  "that cannot be found by playing. Normal rarity, so it pays 50 CR, 10 GS " +
                                  "and 50 XP back when it lands on the wall.",
                    PriceCredits = 500,
                    BadgeLabel = "ARTIFACT",
                    Features = new[]
                    {
                        "Joins THE REQUISITION in The Armory",
                        "Normal rarity — pays 50 CR, 10 GS, 50 XP on arrival",
                        "Cannot be found by playing. This is the only source."
                    },
                    Requirements = "Owned once, forever. It cannot be bought twice.",
                },
                new() {
                    Id = "artifact_issue_watch", Name = "Issue Watch",
                    Category = StoreCategory.Artifacts,
                    Description = "Plain, accurate, and the only thing on the list anybody ever asked to " +
                                  "keep. The second piece of THE REQUISITION, the Armory set that cannot be " +
                                  "found by playing. Gold rarity, so it pays 125 CR, 40 GS and 150 XP back " +
                                  "when it lands on the wall.",
                    PriceCredits = 1500,
                    BadgeLabel = "ARTIFACT",
                    Features = new[]
                    {
                        "Joins THE REQUISITION in The Armory",
                        "Gold rarity — pays 125 CR, 40 GS, 150 XP on arrival",
                        "Cannot be found by playing. This is the only source."
                    },
                    Requirements = "Owned once, forever. It cannot be bought twice.",
                },
                new() {
                    Id = "artifact_sealed_orders", Name = "Sealed Orders",
                    Category = StoreCategory.Artifacts,
                    Description = "Still sealed, and carried far enough to soften at the corners. The third " +
                                  "piece of THE REQUISITION, the Armory set that cannot be found by playing. " +
                                  "Legendary rarity, so it pays 300 CR, 150 GS and 500 XP back when it lands " +
                                  "on the wall.",
                    PriceCredits = 4000,
                    BadgeLabel = "ARTIFACT",
                    Features = new[]
                    {
                        "Joins THE REQUISITION in The Armory",
                        "Legendary rarity — pays 300 CR, 150 GS, 500 XP on arrival",
                        "Cannot be found by playing. This is the only source."
                    },
                    Requirements = "Owned once, forever. It cannot be bought twice.",
                },
                new() {
                    Id = "artifact_courier_satchel", Name = "Courier Satchel",
                    Category = StoreCategory.Artifacts,
                    Description = "The bag that moved everything and was opened by nobody. The last piece " +
                                  "of THE REQUISITION and the rarest thing on this shelf. Ultra rarity, so " +
                                  "it pays 500 CR, 300 GS and 1,000 XP back when it lands on the wall.",
                    PriceCredits = 10000,
                    BadgeLabel = "ARTIFACT",
                    Features = new[]
                    {
                        "Completes THE REQUISITION in The Armory",
                        "Ultra rarity — pays 500 CR, 300 GS, 1,000 XP on arrival",
                        "Cannot be found by playing. This is the only source."
                    },
                    Requirements = "Owned once, forever. It cannot be bought twice.",
                }
            };
            // Artwork keys are stamped on the way out, so only entries whose id resolves through
            // ArtifactOrdinals get one.
            return StampArtifactArtwork(items);
        }

        /// <summary>
        /// Gives every shelf artifact the artwork resource key of the artifact it resolves to, so the tile
        /// shows the same picture as the artifact itself.
        /// </summary>
        private static List<StoreItem> StampArtifactArtwork(List<StoreItem> items)
        {
            // Mutates the list in place and returns that same list, so it can wrap a return value
            // or run over catalogue rows. An id resolving to code C gets the resource key
            // "Trinket." followed by C.
            foreach (var item in items)
            {
                var key = ArtifactKeyFor(item.Id);
                if (key.Length > 0)
                    item.ArtworkResourceKey = "Trinket." + key;
            }
            return items;
        }

        /// <summary>
        /// Fresh sample items, shown only on the Prestige tab when the catalogue has no
        /// prestige-gated or token-priced items. Their RequiredPrestige values drive the same lock
        /// text as real items. They are not part of _allStoreItems, so the banner does not consider
        /// them.
        /// </summary>
        private static List<StoreItem> GetSamplePrestigeItems() => new()
        {
            new StoreItem
            {
                Id = "sample_prestige_aurora", Name = "Prestige Aurora Backdrop",
                Category = StoreCategory.Backgrounds,
                Description = "An exclusive drifting-aurora profile backdrop, unlocked once you reach Prestige 1.",
                PriceCredits = 4000, RequiredPrestige = 1, BadgeLabel = "PREMIUM",
            },
            new StoreItem
            {
                Id = "sample_prestige_nameplate", Name = "Prestige Gold Nameplate",
                Category = StoreCategory.Cosmetics,
                Description = "A radiant gold nameplate that marks you as a seasoned prestige player. Requires Prestige 3.",
                PriceCredits = 6000, RequiredPrestige = 3, BadgeLabel = "PREMIUM",
            },
            new StoreItem
            {
                Id = "sample_prestige_emblempack", Name = "Prestige Emblem Collection",
                Category = StoreCategory.Cosmetics,
                Description = "A curated set of animated prestige emblems for your profile. Requires Prestige 5.",
                PriceCredits = 9000, RequiredPrestige = 5, BadgeLabel = "PREMIUM",
            },
            new StoreItem
            {
                Id = "sample_prestige_masterframe", Name = "Prestige Master Frame",
                Category = StoreCategory.Cosmetics,
                Description = "The pinnacle avatar frame, reserved for those who have reached Prestige Master.",
                PriceCredits = 15000, RequiredPrestige = 10, BadgeLabel = "PREMIUM",
            },
        };

        /// <summary>
        /// Never returns "Prestige" or "All"; PopulateStoreItems handles those tabs before it
        /// consults this mapping.
        /// </summary>
        private string MapCategoryToFilter(StoreCategory category) => category switch
        {
            StoreCategory.Pages => "Pages",
            StoreCategory.Backgrounds => "Backgrounds",
            StoreCategory.Cosmetics or StoreCategory.ColorPicker => "Cosmetics",
            StoreCategory.Artifacts => "Artifacts",
            _ => "Features",
        };

        /// <summary>Localized display name for a seeded category — see Helpers.StoreCategoryLabels.</summary>
        private string GetCategoryLabel(StoreCategory category) => StoreCategoryLabels.For(category);

        /// <summary>
        /// Unlisted categories, Artifacts among them, get the default icon, and ColorPicker shares
        /// the Backgrounds icon.
        /// </summary>
        public string GetCategoryIcon(StoreCategory category) => category switch
        {
            StoreCategory.Pages => "📄",
            StoreCategory.Backgrounds => "🎨",
            StoreCategory.Themes => "🎭",
            StoreCategory.Integrations => "🔗",
            StoreCategory.Analytics => "📊",
            StoreCategory.Profile => "👤",
            StoreCategory.Utilities => "🔧",
            StoreCategory.Cosmetics => "✨",
            StoreCategory.Career => "🏆",
            StoreCategory.ColorPicker => "🎨",
            StoreCategory.LoadingWindow => "⏳",
            StoreCategory.Startup => "🚀",
            StoreCategory.Filters => "🔍",
            _ => "🛍",
        };

        /// <summary>
        /// An explicit BadgeLabel wins. Otherwise the 2000-credit rule is checked before the
        /// Integrations rule, so a 2500 CR integration reads PREMIUM and a 1500 CR one reads
        /// POPULAR. The label is returned as stored, not localized.
        /// </summary>
        private string GetBadgeLabel(StoreItem item)
        {
            if (!string.IsNullOrEmpty(item.BadgeLabel)) return item.BadgeLabel;
            if (item.PriceCredits >= 2000) return "PREMIUM";
            if (item.Category == StoreCategory.Integrations) return "POPULAR";
            return string.Empty;
        }

        /// <summary>
        /// Delegates to StoreImageResolver.Resolve. The banner only uses this path when no artwork
        /// image resolved.
        /// </summary>
        public string GetThumbnailPath(StoreItem item) => StoreImageResolver.Resolve(item);

        private void UpdateFeaturedBanner()
        {
            // With no cached catalogue the banner keeps its earlier or initial text, even on the
            // Artifacts tab, where the built-in shelf could supply an item.
            if (_allStoreItems == null || !_allStoreItems.Any()) return;

            // The banner features the most expensive priced, visible item of the active tab.
            StoreItem? topItem;
            // Candidates must be priced and not hidden, and the highest PriceCredits wins.
            // OrderByDescending is a stable sort, so among equal prices the earlier catalogue item
            // is chosen.
            if (_currentCategory == "All")
            {
                var featurable = _allStoreItems.Where(i => IsFeaturable(i));
                topItem = featurable
                    .OrderByDescending(i => i.PriceCredits)
                    .FirstOrDefault();
            }
            else
            {
                topItem = _allStoreItems
                    .Where(i => IsFeaturable(i) && MapCategoryToFilter(i.Category) == _currentCategory)
                    .OrderByDescending(i => i.PriceCredits)
                    .FirstOrDefault();
            }

            // On the Artifacts tab with no catalogue artifacts, the built-in shelf supplies the
            // pick, which by price is its 10000 CR entry.
            if (topItem == null && _currentCategory == "Artifacts")
            {
                topItem = GetArtifactStoreItems()
                    .Where(i => IsFeaturable(i))
                    .OrderByDescending(i => i.PriceCredits)
                    .FirstOrDefault();
            }

            // The last resort is the whole catalogue. The Prestige tab also gets its banner this
            // way, since MapCategoryToFilter never yields "Prestige".
            if (topItem == null)
            {
                topItem = _allStoreItems
                    .Where(i => IsFeaturable(i))
                    .OrderByDescending(i => i.PriceCredits)
                    .FirstOrDefault();
            }

            if (topItem != null)
            {
                // The name is upper-cased with invariant rules after localization.
                FeaturedItemName = L(topItem.Name).ToUpperInvariant();
                FeaturedItemDescription = L(topItem.Description);
                FeaturedItemId = topItem.Id;
                FeaturedItemArtwork = StoreImageResolver.ResolveArtwork(topItem);
                // A thumbnail path is set only when no artwork image resolved; otherwise it is
                // emptied.
                FeaturedItemThumbnail = FeaturedItemArtwork == null
                    ? (GetThumbnailPath(topItem) ?? string.Empty)
                    : string.Empty;

                // Ownership is worked out with the same rules as BuildStoreItemVm, so the banner
                // button and the matching tile agree.
                var isFree = topItem.PriceCredits == 0;
                var isProEntitled = false;
                var isOwned = false;

                if (!isFree && _entitlementsService != null && !string.IsNullOrEmpty(topItem.FeatureFlagId))
                {
                    isOwned = _entitlementsService.IsPermanentlyOwned(topItem.FeatureFlagId);
                    if (!isOwned && _entitlementsService.IsPro && _entitlementsService.IsOwned(topItem.FeatureFlagId))
                        isProEntitled = true;
                }

                if (topItem.Category == StoreCategory.Artifacts)
                {
                    // Same rule as the tiles: the ownership service decides, by the code this item resolves to.
                    var flag = ArtifactKeyFor(topItem.Id);
                    if (flag.Length > 0)
                    {
                        try { isOwned = Services.Career.ArtifactOwnershipService.Instance.IsOwned(flag); }
                        catch { isOwned = false; }
                    }
                }

                var isProBuyToOwn = isProEntitled && topItem.Category == StoreCategory.Pages;
                var isProUnlock = isProEntitled && !isProBuyToOwn;
                var showOwnedState = isFree || isOwned;

                // Button precedence is sold out, then coming soon, then buy-to-own (enabled and
                // priced), then Pro unlock (disabled), then owned or buy. Example: an unowned 7000
                // CR item reads the buy text followed by " - 7,000 CR" in an English culture and
                // is enabled. A free item reads owned and is disabled.
                if (topItem.SoldOut)
                {
                    FeaturedButtonText = L("StorePage_SoldOut");
                    FeaturedButtonEnabled = false;
                }
                else if (topItem.ComingSoon)
                {
                    FeaturedButtonText = L("StorePage_ComingSoon");
                    FeaturedButtonEnabled = false;
                }
                else if (isProBuyToOwn)
                {
                    FeaturedButtonText = $"{L("Store_BuyToOwn")} - {topItem.PriceCredits:N0}{" CR"}";
                    FeaturedButtonEnabled = true;
                }
                else if (isProUnlock)
                {
                    FeaturedButtonText = L("Store_ProUnlock");
                    FeaturedButtonEnabled = false;
                }
                else
                {
                    FeaturedButtonText = showOwnedState
                        ? L("StorePage_Owned")
                        : $"{L("StorePage_Buy")} - {topItem.PriceCredits:N0}{" CR"}";
                    FeaturedButtonEnabled = !showOwnedState;
                }
            }
        }

        /// <summary>
        /// Reconciles the catalog and entitlements against the server on every Store re-open:
        ///   (1) pulls <c>/api/store/catalog</c>;
        ///   (2) pulls <c>/api/store/entitlements</c> and writes the keys (and token) onto the
        ///       L6DB2Cache snapshot;
        ///   (3) re-applies the server catalog to the paywall service.
        ///
        /// Best-effort: any failure leaves the existing state untouched and the
        /// page proceeds with what it has.
        /// </summary>
        private async Task HydrateServerCatalogAndEntitlementsAsync()
        {
            // Without a server client nothing is hydrated, and the snapshot keeps its current
            // entitlement fields.
            if (_serverStoreClient == null) return;
            try
            {
                // Here the catalogue pull is only logged by its count. The paywall step below
                // applies the server catalogue through its own service.
                var serverItems = await _serverStoreClient.FetchCatalogAsync();
                Debug.WriteLine($"StorePage: pulled {serverItems.Count} items from /api/store/catalog");

                var bundle = await _serverStoreClient.GetEntitlementsAsync();
                // Only an Ok bundle with an existing snapshot is written. A null Keys becomes an
                // empty array, while OwnedKeys, the token and the expiry are copied as given,
                // nulls included.
                if (bundle.Ok && _l6db2Cache != null)
                {
                    // Write the keys (and token) into the cached snapshot so the next
                    // EntitlementsService reload sees them.
                    var current = _l6db2Cache.Current;
                    if (current != null)
                    {
                        current.EntitlementKeys = bundle.Keys ?? Array.Empty<string>();
                        current.OwnedKeys = bundle.OwnedKeys;
                        current.EntitlementToken = bundle.Token;
                        current.EntitlementTokenExpiresUtc = bundle.ExpiresUtc;
                        // The snapshot is changed in place and then passed back through the
                        // cache's Update.
                        _l6db2Cache.Update(current, false, false);
                    }
                }

                // The paywall re-apply runs even when the entitlement bundle was not Ok or no
                // snapshot existed.
                if (_nagPaywallService != null)
                {
                    await _nagPaywallService.ApplyServerCatalogAsync();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"HydrateServerCatalogAndEntitlementsAsync: {ex.Message}");
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Tile view models for the grid. PopulateStoreItems and AppendNextBatch fill it, and
        /// PopulateStoreItems and ReleaseForHide clear it.
        /// </summary>
        public ObservableCollection<StoreItemViewModel> StoreItems { get; } = new();

        /// <summary>True when the on-disk catalog is past its TTL and a refresh attempt failed.
        /// Drives the in-page stale-data banner.</summary>
        private bool _isStaleBannerVisible;
        public bool IsStaleBannerVisible
        {
            get => _isStaleBannerVisible;
            private set { if (_isStaleBannerVisible != value) { _isStaleBannerVisible = value; Raise(); } }
        }

        /// <summary>True when the active store category has no items, so the page can show
        /// an empty state instead of a silently blank grid.</summary>
        private bool _isEmptyCategoryVisible;
        public bool IsEmptyCategoryVisible
        {
            get => _isEmptyCategoryVisible;
            private set { if (_isEmptyCategoryVisible != value) { _isEmptyCategoryVisible = value; Raise(); } }
        }

        public ObservableCollection<PurchaseHistoryItem> PurchaseHistoryItems { get; } = new();

        /// <summary>
        /// Starts true, so the empty-history state shows until a load finds rows.
        /// </summary>
        private bool _isEmptyHistoryVisible = true;
        public bool IsEmptyHistoryVisible
        {
            get => _isEmptyHistoryVisible;
            private set { if (_isEmptyHistoryVisible != value) { _isEmptyHistoryVisible = value; Raise(); } }
        }

        private long _prestigeTokenCount = 0;
        /// <summary>
        /// Setting the count also notifies PrestigeTokenText and HasPrestigeTokens, which are
        /// computed from it and have no setters of their own.
        /// </summary>
        public long PrestigeTokenCount
        {
            get => _prestigeTokenCount;
            private set
            {
                if (_prestigeTokenCount != value)
                {
                    _prestigeTokenCount = value;
                    Raise();
                    Raise(nameof(PrestigeTokenText));
                    Raise(nameof(HasPrestigeTokens));
                }
            }
        }

        public bool HasPrestigeTokens => _prestigeTokenCount > 0;

        /// <summary>"n Token(s)" label for the Store header chip, using the shipped {0} plural format.</summary>
        public string PrestigeTokenText => string.Format(
            LocalizationManager.Instance[_prestigeTokenCount == 1 ? "{0} Token" : "{0} Tokens"],
            _prestigeTokenCount);

        /// <summary>Token balance for the header chip, read from the L6DB2 snapshot.</summary>
        private void RefreshPrestigeTokenChip()
        {
            // A missing cache or snapshot reads as zero tokens, which makes HasPrestigeTokens
            // false.
            PrestigeTokenCount = _l6db2Cache?.Current?.PrestigeTokens ?? 0;
        }

        /// <summary>
        /// Initial banner text before any catalogue load, localized once at construction.
        /// UpdateFeaturedBanner replaces it only when it finds a candidate.
        /// </summary>
        private string _featuredItemName = LocalizationManager.Tr("Store").ToUpperInvariant();
        public string FeaturedItemName
        {
            get => _featuredItemName;
            private set { if (_featuredItemName != value) { _featuredItemName = value; Raise(); } }
        }

        private string _featuredItemDescription = LocalizationManager.Tr("Purchase premium features and enhancements for your EvmeRen experience");
        public string FeaturedItemDescription
        {
            get => _featuredItemDescription;
            private set { if (_featuredItemDescription != value) { _featuredItemDescription = value; Raise(); } }
        }

        private string _featuredItemId = string.Empty;
        public string FeaturedItemId
        {
            get => _featuredItemId;
            private set { if (_featuredItemId != value) { _featuredItemId = value; Raise(); } }
        }

        private string _featuredButtonText = LocalizationManager.Instance["StorePage_ViewItem"];
        public string FeaturedButtonText
        {
            get => _featuredButtonText;
            private set { if (_featuredButtonText != value) { _featuredButtonText = value; Raise(); } }
        }

        private bool _featuredButtonEnabled = true;
        public bool FeaturedButtonEnabled
        {
            get => _featuredButtonEnabled;
            private set { if (_featuredButtonEnabled != value) { _featuredButtonEnabled = value; Raise(); } }
        }

        private string _featuredItemThumbnail = string.Empty;
        public string FeaturedItemThumbnail
        {
            get => _featuredItemThumbnail;
            private set { if (_featuredItemThumbnail != value) { _featuredItemThumbnail = value; Raise(); } }
        }

        /// <summary>Heading above the grid, named for the active tab (Features, Pages, All Items...).</summary>
        private string _categoryHeading = LocalizationManager.Tr("ALL ITEMS");
        public string CategoryHeading
        {
            get => _categoryHeading;
            private set { if (_categoryHeading != value) { _categoryHeading = value; Raise(); } }
        }

        /// <summary>
        /// Any tab name outside the listed ones, "All" included, gets the all-items heading.
        /// </summary>
        private static string HeadingFor(string category) => category switch
        {
            "Features" => LocalizationManager.Tr("FEATURES"),
            "Pages" => LocalizationManager.Tr("PAGES"),
            "Backgrounds" => LocalizationManager.Tr("BACKGROUNDS"),
            "Cosmetics" => LocalizationManager.Tr("COSMETICS"),
            "Prestige" => LocalizationManager.Tr("PRESTIGE"),
            "Artifacts" => LocalizationManager.Tr("ARTIFACTS"),
            _ => LocalizationManager.Tr("ALL ITEMS"),
        };

        private ImageSource? _featuredItemArtwork;
        public ImageSource? FeaturedItemArtwork
        {
            get => _featuredItemArtwork;
            // Unlike the other banner setters, this one raises on every assignment, even when the
            // same image is set again.
            private set
            {
                _featuredItemArtwork = value;
                Raise();
            }
        }
        #endregion

        #region Lifecycle

        /// <summary>
        /// Workspace retarget: sheds the curated item rows. <see cref="LoadAsync"/> has never
        /// guarded against a clear — a reopen re-fetches and repopulates unconditionally — so
        /// the full contract needs no flag.
        /// </summary>
        public void ReleaseForHide()
        {
            // Only the tiles are dropped. The cached catalogue, history and banner stay, and
            // RehydrateForShow refills the tiles through a full LoadAsync.
            try { StoreItems.Clear(); }
            catch { }
        }

        /// <summary>
        /// Returns LoadAsync's task, so a show re-fetches from the services rather than
        /// repopulating from _allStoreItems.
        /// </summary>
        public Task RehydrateForShow() => LoadAsync();

        /// <summary>Load the full store payload (items, featured, history, entitlements) — call from StorePage after subscribing to PropertyChanged.</summary>
        public async Task LoadAsync()
        {
            try
            {
                // Tiles and banner come first, then history. Server hydration starts without being
                // awaited, so LoadAsync can finish before entitlements and the paywall are
                // refreshed. Hydration catches its own errors, so the discarded task does not
                // carry an exception.
                await InitializeDataAsync();
                await LoadPurchaseHistoryAsync();
                _ = HydrateServerCatalogAndEntitlementsAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"StorePageViewModel.LoadAsync error: {ex.Message}");
            }
        }

        /// <summary>
        /// When no catalogue is cached yet, only the tab and heading change, and the next load
        /// populates using the tab set here. The method does its work synchronously and only awaits
        /// an already completed task.
        /// </summary>
        public async Task SetCategoryAsync(string category)
        {
            _currentCategory = category;
            CategoryHeading = HeadingFor(category);

            if (_allStoreItems != null && _allStoreItems.Count > 0)
            {
                PopulateStoreItems(_allStoreItems);
                UpdateFeaturedBanner();
            }

            await Task.CompletedTask;
        }

        #endregion

        #region Purchase

        /// <summary>
        /// Performs the buy handshake: guards, prestige gate, then emits PurchaseConfirmationRequested.
        /// The caller (StorePage) subscribes to that event for the dialog half.
        /// </summary>
        private async Task BuyItemAsync(object? parameter)
        {
            // The command parameter must be the item id string; anything else returns without a
            // message.
            var itemId = parameter as string;
            if (string.IsNullOrEmpty(itemId)) return;

            // Demo sim (Settings > Simulate Pro): refuse purchases outright while a demo tier is applied.
            // Restoring the real account clears the demo and unblocks this.
            var viewAs = App.Services.GetService<ViewAsService>();
            // This check runs before the artifact path, so artifact purchases are blocked while
            // simulating too.
            if (viewAs?.IsSimulating == true)
            {
                ErrorRequested?.Invoke(
                    LocalizationManager.Tr("Purchases are switched off while you preview the app as another tier, so you can't spend CR by accident on something you already own. Switch back to your real account in Settings to buy."),
                    LocalizationManager.Tr("You're previewing another account tier"));
                return;
            }

            // Artifact tiles take their own purchase path, answered before the wallet is touched.
            if (TryRequestArtifactPurchase(itemId)) return;

            try
            {
                // All three services must be present before the lookup; a missing one shows a
                // generic error.
                if (_storeInventoryService == null || _walletService == null || _purchaseHistoryService == null)
                {
                    ErrorRequested?.Invoke(LocalizationManager.Tr("Store services are not available."), LocalizationManager.Tr("Error"));
                    return;
                }

                // The item is fetched again from the inventory service by id, so the confirmation
                // receives the service's StoreItem rather than the tile view model.
                var item = await _storeInventoryService.GetItemAsync(itemId);
                if (item == null)
                {
                    ErrorRequested?.Invoke(LocalizationManager.Tr("Item not found."), LocalizationManager.Tr("Error"));
                    return;
                }

                // Read from the server balance (L6DB2Cache).
                var userPrestige = _l6db2Cache?.Current?.Prestige ?? 0;
                // Same strict gate as the tile lock: a requirement of 5 refuses a user at prestige
                // 4 and lets one at 5 through.
                if (item.RequiredPrestige > 0 && userPrestige < item.RequiredPrestige)
                {
                    ErrorRequested?.Invoke(
                        string.Format(LocalizationManager.Instance["This item unlocks at Prestige {0}. Keep playing and prestige to unlock it."], item.RequiredPrestige),
                        LocalizationManager.Instance["Prestige Required"]);
                    return;
                }

                // Hand off to the page, which owns the confirmation dialog.
                PurchaseConfirmationRequested?.Invoke(item);

            }
            catch (Exception ex)
            {
                // The exception is turned into words through FriendlyError rather than shown raw.
                ErrorRequested?.Invoke(string.Format(LocalizationManager.Tr("Failed to start purchase: {0}"), Helpers.FriendlyError.For(ex)), LocalizationManager.Tr("Purchase Error"));
            }
        }

        /// <summary>
        /// Refreshes the catalogue, featured banner and purchase history after a purchase.
        /// </summary>
        public async Task ReloadAfterPurchaseAsync()
        {
            // Reloads tiles, then banner, then history, in that order; the banner depends on the
            // catalogue that the first step stores. Artifact purchase and redemption call this
            // after success and swallow its errors.
            await LoadStoreItemsAsync();
            UpdateFeaturedBanner();
            await LoadPurchaseHistoryAsync();
        }

        /// <summary>
        /// The catalogue is asked first, so a catalogue row with an artifact id wins over the shelf
        /// copy.
        /// </summary>
        public async Task<StoreItem?> GetItemAsync(string itemId)
        {
            if (_storeInventoryService != null)
            {
                var fromCatalog = await _storeInventoryService.GetItemAsync(itemId);
                if (fromCatalog != null) return fromCatalog;
            }

            // Falls back to the built-in artifact shelf when the catalogue has no such item.
            foreach (var artifact in GetArtifactStoreItems())
                if (string.Equals(artifact.Id, itemId, StringComparison.Ordinal)) return artifact;
            return null;
        }

        public bool IsItemOwned(StoreItem? item)
        {
            // Null reads as not owned. Artifacts are decided by the ownership service alone, with
            // an unresolved code or a thrown lookup reading as not owned. Other items use IsOwned
            // on the feature flag, and an item without a flag reads as not owned.
            if (item == null) return false;
            if (item.Category == StoreCategory.Artifacts)
            {
                // Keyed off what the item IS: only a real artifact code is asked about.
                var key = ArtifactKeyFor(item.Id);
                if (key.Length == 0) return false;
                try { return Services.Career.ArtifactOwnershipService.Instance.IsOwned(key); }
                catch { return false; }
            }
            return _entitlementsService != null
                && !string.IsNullOrEmpty(item.FeatureFlagId)
                && _entitlementsService.IsOwned(item.FeatureFlagId);
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name. An explicit empty string notifies
        /// every property, as the language handler does.
        /// </summary>
        private void Raise([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        #endregion

        #region Purchase History

        private async Task LoadPurchaseHistoryAsync()
        {
            try
            {
                if (_purchaseHistoryService == null) return;

                // Fetched on the calling context; only the collection changes are marshalled,
                // synchronously, through Disp.Invoke.
                var history = await _purchaseHistoryService.GetPurchaseHistoryAsync();

                Disp.Invoke(() =>
                {
                    PurchaseHistoryItems.Clear();

                    if (history != null && history.Any())
                    {
                        // Most recent purchases first, cap at 20 rows so the
                        // history card doesn't grow unbounded with a long-time user.
                        var recent = history
                            .OrderByDescending(r => r.PurchasedAt)
                            .Take(20);
                        // Each row keeps the raw server fields alongside the display strings.
                        // Example: CostCredits 1500 shows as "-1,500 CR" in an English culture.
                        // The name goes through StoreActionDisplayNames before localization.
                        foreach (var record in recent)
                        {
                            PurchaseHistoryItems.Add(new PurchaseHistoryItem
                            {
                                ItemId = record.ItemId,
                                ItemName = L(StoreActionDisplayNames.Resolve(record.ItemId, record.ItemName)),
                                PriceFormatted = $"-{record.CostCredits:N0}{" CR"}",
                                PurchaseDate = DateDisplayHelper.Date(record.PurchasedAt.ToLocalTime()),
                                // Server-derived status — "Completed" by default for
                                // rows the server hasn't tagged.
                                Status = LocalizeStatus(record.ServerStatus),
                                StatusBrush = StatusBrushFor(record.ServerStatus),
                                ServerId = record.ServerId,
                                CostCredits = record.CostCredits,
                                PurchasedAtUtc = record.PurchasedAt,
                                ServerStatus = record.ServerStatus,
                            });
                        }
                        IsEmptyHistoryVisible = false;
                    }
                    else
                    {
                        IsEmptyHistoryVisible = true;
                    }
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"StorePageViewModel.LoadPurchaseHistoryAsync error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the first purchase in the history IF it has a server-side id (synced).
        /// Locally-only rows can't be acted on because the server has no record of them yet.
        /// </summary>
        public async Task<PurchaseRecord?> GetLatestPurchaseAsync()
        {
            // Takes the first record in the order the history service returns it, without the date
            // sort the history card applies. If that first record has no server id, the result is
            // null even when a later record has one.
            if (_purchaseHistoryService == null) return null;
            try
            {
                var history = await _purchaseHistoryService.GetPurchaseHistoryAsync();
                var latest = history?.FirstOrDefault();
                if (latest != null && latest.ServerId > 0) return latest;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Frozen brushes are immutable, so one instance can be shared by every history row and
        /// read from any thread.
        /// </summary>
        private static System.Windows.Media.Brush FreezeBrush(string hex)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Created once per type and shared by every history row.
        /// </summary>
        private static readonly System.Windows.Media.Brush StatusGreenBrush = FreezeBrush("#00C853");
        private static readonly System.Windows.Media.Brush StatusAmberBrush = FreezeBrush("#E8B94F");
        private static readonly System.Windows.Media.Brush StatusRedBrush = FreezeBrush("#EF5350");

        private static System.Windows.Media.Brush StatusBrushFor(string serverStatus)
        {
            // Null counts as completed, and the status is trimmed and lower-cased first, so "
            // Pending " maps to StatusAmberBrush. Any unlisted status gets StatusGreenBrush.
            return (serverStatus ?? "completed").Trim().ToLowerInvariant() switch
            {
                "failed" or "refunded" => StatusRedBrush,
                "pending" or "refund_requested" => StatusAmberBrush,
                _ => StatusGreenBrush
            };
        }

        private static string LocalizeStatus(string? serverStatus)
        {
            // Uses the same normalisation as the brush. An unrecognised status is shown as the
            // server sent it, untrimmed and untranslated, while null reads as completed.
            return (serverStatus ?? "completed").Trim().ToLowerInvariant() switch
            {
                "completed" => L("StorePage_Status_Completed"),
                "pending" => L("StorePage_Status_Pending"),
                "failed" => L("StorePage_Status_Failed"),
                "refunded" => L("StorePage_Status_Refunded"),
                "refund_requested" => L("StorePage_Status_RefundRequested"),
                _ => serverStatus ?? L("StorePage_Status_Completed")
            };
        }
        #endregion

        #region Redeem (Prestige Tokens)

        private async Task RedeemItemAsync(object? parameter)
        {
            // Same id-string contract as BuyItemAsync. The demo-sim lockout for redemption sits in
            // PerformRedeemAsync rather than here.
            var itemId = parameter as string;
            if (string.IsNullOrEmpty(itemId)) return;

            try
            {
                if (_storeInventoryService == null)
                {
                    ErrorRequested?.Invoke(LocalizationManager.Tr("Store services are not available."), LocalizationManager.Tr("Error"));
                    return;
                }

                var item = await _storeInventoryService.GetItemAsync(itemId);
                if (item == null)
                {
                    ErrorRequested?.Invoke(LocalizationManager.Tr("Item not found."), LocalizationManager.Tr("Error"));
                    return;
                }

                // Items without a token price return silently; tiles only offer redemption when
                // PriceTokens is above zero.
                if (item.PriceTokens <= 0)
                    return;

                // Gate against the server balance (L6DB2Cache).
                var userPrestige = _l6db2Cache?.Current?.Prestige ?? 0;
                // Same strict prestige gate as buying, against the cached snapshot.
                if (item.RequiredPrestige > 0 && userPrestige < item.RequiredPrestige)
                {
                    ErrorRequested?.Invoke(
                        string.Format(LocalizationManager.Instance["This item unlocks at Prestige {0}. Keep playing and prestige to unlock it."], item.RequiredPrestige),
                        LocalizationManager.Instance["Prestige Required"]);
                    return;
                }

                var tokens = _l6db2Cache?.Current?.PrestigeTokens ?? 0;
                // The balance check uses the cached snapshot, and a missing snapshot counts as
                // zero. Example: PriceTokens 2 with a balance of 1 shows both numbers in the
                // message. The server call in PerformRedeemAsync returns its own error code if it
                // refuses.
                if (tokens < item.PriceTokens)
                {
                    ErrorRequested?.Invoke(
                        string.Format(LocalizationManager.Instance["You need {0} Prestige Tokens to redeem this. You have {1}."], item.PriceTokens, tokens),
                        LocalizationManager.Instance["Not Enough Tokens"]);
                    return;
                }

                // Hand off to the page, which owns the confirmation dialog.
                RedeemConfirmationRequested?.Invoke(item);

            }
            catch (Exception ex)
            {
                ErrorRequested?.Invoke(string.Format(LocalizationManager.Instance["Failed to start redemption: {0}"], Helpers.FriendlyError.For(ex)), LocalizationManager.Instance["Redeem Error"]);
            }
        }

        /// <summary>
        /// Posts the server-authoritative redeem and returns the outcome without raising
        /// ErrorRequested. The StorePage code-behind runs this after the user confirms and
        /// shows the result itself.
        /// </summary>
        public async Task<RedeemUiResult> PerformRedeemAsync(StoreItem? item)
        {
            // The name is localized before the null check, so failure results carry a display name
            // too; a null item gives an empty name.
            var itemName = L(item?.Name ?? string.Empty);
            if (item == null || _serverStoreClient == null)
                return new RedeemUiResult(false, itemName, LocalizationManager.Tr("Store services are not available."));

            // Same demo-sim lockout as BuyItemAsync.
            var viewAs = App.Services.GetService<ViewAsService>();
            if (viewAs?.IsSimulating == true)
                return new RedeemUiResult(false, itemName, LocalizationManager.Tr("Redeeming is switched off while you preview the app as another tier, so you can't spend tokens by accident on something you already own. Switch back to your real account in Settings to redeem."));

            // The catalogue is keyed by desktop id; the ledger only knows the server's key.
            // Only the wire call translates.
            var serverKey = _keyMap is not null && _keyMap.TryToServerKey(item.Id, out var sk) ? sk : item.Id;
            // Example: when the map turns desktop id A into server key B, B is sent. An id with no
            // entry, or no map at all, is sent as the desktop id.
            ServerStoreClient.RedeemOutcome outcome;
            try { outcome = await _serverStoreClient.RedeemAsync(serverKey); }
            catch (Exception ex)
            {
                // A thrown call reports the raw exception message, where BuyItemAsync goes through
                // FriendlyError instead.
                return new RedeemUiResult(false, itemName,
                    string.Format(LocalizationManager.Instance["Failed to complete redemption: {0}"], ex.Message));
            }

            if (outcome.Ok)
            {
                // A token balance in the response is applied directly; otherwise the chip re-reads
                // the cached snapshot. A reload failure after this does not turn a completed
                // redemption into a failure.
                if (outcome.PrestigeTokens.HasValue)
                    PrestigeTokenCount = outcome.PrestigeTokens.Value;
                else
                    RefreshPrestigeTokenChip();
                try { await ReloadAfterPurchaseAsync(); } catch { }
                return new RedeemUiResult(true, itemName,
                    string.Format(LocalizationManager.Instance["{0} is now yours — enjoy your prestige reward."], itemName));
            }

            // Failures map the server's error code to text, and the item is passed so a prestige
            // error can quote its requirement.
            return new RedeemUiResult(false, itemName, FriendlyRedeemError(outcome.Error, item));
        }

        /// <summary>Maps a server redeem error code to a human message.</summary>
        private static string FriendlyRedeemError(string? code, StoreItem item)
        {
            // Codes are trimmed and lower-cased, and null reads as empty and gets the generic
            // message. For prestige_too_low, an item with no requirement set quotes Prestige 1.
            return (code ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "insufficient_tokens" => LocalizationManager.Instance["You don't have enough Prestige Tokens to redeem this."],
                "prestige_too_low" => string.Format(
                    LocalizationManager.Instance["This item unlocks at Prestige {0}. Keep playing and prestige to unlock it."],
                    (item.RequiredPrestige > 0 ? item.RequiredPrestige : 1)),
                "already_owned" => LocalizationManager.Instance["You already own this item."],
                "not_token_redeemable" or "item_unavailable" => LocalizationManager.Instance["This item can't be redeemed with tokens right now."],
                "coming_soon" => LocalizationManager.Instance["This item is coming soon."],
                "not_signed_in" => LocalizationManager.Instance["Please sign in to redeem Prestige Tokens."],
                _ => LocalizationManager.Instance["We couldn't complete the redemption. Please try again."]
            };
        }

        /// <summary>
        /// The result the page displays: whether it succeeded, the localized item name, and a
        /// message ready to show.
        /// </summary>
        public sealed record RedeemUiResult(bool Ok, string ItemName, string Message);

        #endregion
    }
}
