/*
 * Serves the in-app store catalog and answers queries about it: listings by category, featured and
 * badge filters, search, recommendations, one item's purchase status and per-category purchase
 * counts. Every public async query first calls LoadCatalogAsync, which reuses _catalog for 60
 * seconds and otherwise rebuilds it through LoadCatalogCoreAsync. That rebuild tries the server
 * merge service, then the catalog saved through SecureFileService, then the built-in list from
 * InitializeStoreCatalog. Whichever source wins gets its display text and images copied from the
 * built-in list. IsCatalogStale records whether the last rebuild came from the server. Ownership
 * and balance come from WalletService, keyed by each item's FeatureFlagId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Economy
{
    /// <summary>
    /// Holds one catalog list that every query reads after awaiting a load. A reload assigns a new
    /// list reference to _catalog instead of editing the old list, so lists already handed to
    /// callers keep the items they were given.
    /// </summary>
    public class StoreInventoryService
    {
        /// <summary>
        /// Recomputed on every access by combining the data folder currently reported by
        /// SettingsService with a fixed file name. The read in LoadCatalogCoreAsync and the write
        /// in SaveCatalogAsync therefore target the same file for whichever folder is in effect at
        /// that moment.
        /// </summary>
        private string _catalogPath => System.IO.Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "LQ4MT.sysdat");

        /// <summary>
        /// Reads and writes the persisted catalog. It is required: the constructor throws
        /// ArgumentNullException when it is null.
        /// </summary>
        private readonly EvmeRen.Services.Core.SecureFileService _secureFileService;
        /// <summary>
        /// Supplies the credit balance and the unlocked-flag checks used by
        /// GetItemPurchaseStatusAsync and GetCategorySummaryAsync. It is required, like the file
        /// service.
        /// </summary>
        private readonly WalletService _walletService;
        /// <summary>
        /// Optional. When the constructor receives null, LoadCatalogCoreAsync skips the server step
        /// entirely and starts from the saved file.
        /// </summary>
        private readonly ServerCatalogMergeService _catalogMergeService;
        /// <summary>
        /// The current catalog, read by every query. The constructor seeds it with the built-in
        /// list, so it is non-null from construction on, and each load replaces the whole list
        /// reference.
        /// </summary>
        private List<StoreItem> _catalog = null!;
        /// <summary>
        /// False until the first load completes. The first query after construction therefore
        /// always runs LoadCatalogCoreAsync, even though _catalog already holds the built-in list.
        /// </summary>
        private bool _catalogLoaded = false;
        /// <summary>
        /// True after a load fell back to the saved file or the built-in list, and false after a
        /// successful server merge. Before any load it keeps its default of false, while _catalog
        /// holds only the built-in list.
        /// </summary>
        public bool IsCatalogStale { get; private set; }

        /// <summary>
        /// Validates the two required services and seeds _catalog synchronously with the built-in
        /// list, so GetPriceForFeatureFlagSnapshot has data before any async load. No file or
        /// network work happens here.
        /// </summary>
        public StoreInventoryService(
            EvmeRen.Services.Core.SecureFileService secureFileService,
            WalletService walletService,
            ServerCatalogMergeService? catalogMergeService = null)
        {
            _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
            _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
            _catalogMergeService = catalogMergeService;
            _catalog = InitializeStoreCatalog();
        }

        /// <summary>
        /// Loads the catalog if needed and returns a new list. GetAllItemsAsync and
        /// GetStoreItemsAsync both route here and share its Boosts filter; the other queries in
        /// this class do not apply that filter.
        /// </summary>
        public async Task<List<StoreItem>> GetCatalogAsync()
        {
            await LoadCatalogAsync();
            // App.FeatureGate is a static; when it is null the check is skipped and every item is
            // returned. Only an existing gate that reports feature.boosts as disabled removes the
            // Boosts category.
            if (App.FeatureGate != null && !App.FeatureGate.IsEnabled("feature.boosts"))
                return _catalog.Where(i => i.Category != StoreCategory.Boosts).ToList();
            // ToList gives the caller its own list, so adding or removing entries leaves _catalog
            // unchanged. The StoreItem objects inside are the same instances the catalog holds.
            return _catalog.ToList();
        }

        // Flag-snapshot lookup that uses the already-cached catalog instead of
        // awaiting LoadCatalogAsync.
        public int GetPriceForFeatureFlagSnapshot(string featureFlagId)
        {
            // Matches on FeatureFlagId, not Id, and the two differ for several items. With the
            // built-in list, "retro_page_unlocked" returns 10000 while "retro_page" finds nothing
            // and returns 0. A null or empty flag also returns 0, so 0 can mean either free or
            // unknown.
            if (string.IsNullOrEmpty(featureFlagId)) return 0;
            // Takes the reference once so the null check and the search see the same list, even if
            // a load swaps _catalog in between. Before the first load this is the constructor's
            // built-in list, so server prices appear only after a load has run.
            var cached = _catalog;
            if (cached == null) return 0;
            var item = cached.FirstOrDefault(i => i.FeatureFlagId == featureFlagId);
            // When several items share a flag, the first match wins. Its price passes through an
            // explicit int cast.
            return item != null ? (int)item.PriceCredits : 0;
        }

        /// <summary>
        /// Filters the loaded catalog by exact category and returns an empty list for a category
        /// with no items. No feature-gate check is made, so asking for Boosts returns those items
        /// even when GetCatalogAsync would hide them.
        /// </summary>
        public async Task<List<StoreItem>> GetItemsByCategoryAsync(StoreCategory category)
        {
            await LoadCatalogAsync();
            return _catalog.Where(item => item.Category == category).ToList();
        }

        public async Task<List<StoreItem>> GetFeaturedItemsAsync()
        {
            await LoadCatalogAsync();
            // For items that also exist in the built-in list, IsFeatured comes from the built-in
            // list, because both merge paths copy that flag across.
            return _catalog.Where(item => item.IsFeatured).ToList();
        }

        public async Task<List<StoreItem>> GetBadgeItemsAsync()
        {
            await LoadCatalogAsync();
            // An item counts as a badge item when its BadgeLabel is neither null nor empty. In the
            // built-in list that covers labels such as PREMIUM, POPULAR, NEW, HOT, BUNDLE and
            // BOOST.
            return _catalog.Where(item => !string.IsNullOrEmpty(item.BadgeLabel)).ToList();
        }

        /// <summary>
        /// Builds the purchase status for one item by Id. Any exception, from the load or from
        /// WalletService, is caught and returned as IsAvailable false with an error Status. Callers
        /// never see a throw from here; they can tell a failure from a missing item only by the
        /// Status text.
        /// </summary>
        public async Task<ItemPurchaseStatus> GetItemPurchaseStatusAsync(string itemId)
        {
            try
            {
                await LoadCatalogAsync();
                // Looks up by Id, not FeatureFlagId. An unknown Id, including a string that exists
                // only as a feature flag such as "retro_page_unlocked", takes the not-found
                // branch.
                var item = _catalog.FirstOrDefault(i => i.Id == itemId);
                
                if (item == null)
                {
                    return new ItemPurchaseStatus
                    {
                        IsAvailable = false,
                        Status = "Item not found"
                    };
                }

                // Ownership is checked by the item's FeatureFlagId, the same key
                // GetCategorySummaryAsync passes to the wallet. The two wallet calls are awaited
                // one after the other.
                var isUnlocked = await _walletService.IsFeatureUnlocked(item.FeatureFlagId);
                var currentBalance = await _walletService.GetBalance();
                // Equality counts as affordable. A balance of 10000 against Retro Page's 10000
                // gives true, while 9999 gives false, and a price of 0 is affordable at any
                // balance of zero or more.
                var canAfford = currentBalance >= item.PriceCredits;

                // An unlocked item reports Purchased regardless of balance; otherwise CanAfford
                // chooses between Available and Insufficient credits. For an unowned 250-credit
                // background and a balance of 200, CanAfford is false and Status is Insufficient
                // credits, with Price 250 and CurrentBalance 200 returned for display.
                return new ItemPurchaseStatus
                {
                    IsAvailable = true,
                    IsPurchased = isUnlocked,
                    CanAfford = canAfford,
                    CurrentBalance = currentBalance,
                    Price = item.PriceCredits,
                    Status = isUnlocked ? "Purchased" : canAfford ? "Available" : "Insufficient credits"
                };
            }
            catch (Exception)
            {
                // IsPurchased, CanAfford, Price and CurrentBalance are not set on this path, only
                // availability and the error text.
                return new ItemPurchaseStatus
                {
                    IsAvailable = false,
                    Status = "Error checking status"
                };
            }
        }

        /// <summary>
        /// For every StoreCategory value, counts the catalog items in that category and how many of
        /// them the wallet reports as unlocked. Categories with no items still get an entry, with
        /// every count at 0. Boosts is counted regardless of the feature gate.
        /// </summary>
        public async Task<CategorySummary> GetCategorySummaryAsync()
        {
            await LoadCatalogAsync();
            var summary = new CategorySummary();

            foreach (var category in Enum.GetValues<StoreCategory>())
            {
                // This query is deferred. It is enumerated three times, by the loop and by both
                // Count calls, and each pass scans the list _catalog referenced when Where was
                // called. The total and the purchased count therefore come from the same filter
                // over the same list.
                var items = _catalog.Where(i => i.Category == category);
                var purchasedCount = 0;

                // Wallet checks run one item at a time, so the method makes one awaited
                // IsFeatureUnlocked call per catalog item overall.
                foreach (var item in items)
                {
                    if (await _walletService.IsFeatureUnlocked(item.FeatureFlagId))
                    {
                        purchasedCount++;
                    }
                }

                // AvailableItems is total minus purchased. With the four built-in Career add-ons
                // and one of them unlocked, the entry holds 4 total, 1 purchased and 3 available.
                summary.Categories[category] = new CategoryInfo
                {
                    TotalItems = items.Count(),
                    PurchasedItems = purchasedCount,
                    AvailableItems = items.Count() - purchasedCount
                };
            }

            return summary;
        }

        /// <summary>Loads the catalog ahead of the store page, so the server's discounted prices are in place.</summary>
        public Task LoadDiscountsAsync() => LoadCatalogAsync();

        /// <summary>
        /// Forces a rebuild through LoadCatalogCoreAsync regardless of the 60-second window, then
        /// restarts that window from now. Queries in the next 60 seconds reuse the refreshed list.
        /// </summary>
        public async Task RefreshCatalogAsync()
        {
            await LoadCatalogCoreAsync();
            _catalogLoaded = true;
            _catalogLoadedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Cache gate in front of every query. It rebuilds only when nothing has been loaded yet or
        /// when at least CatalogCacheTtl has passed since the last load.
        /// </summary>
        private async Task LoadCatalogAsync()
        {
            // For a load at time t, a call at t+59s returns at once. A call at t+60s finds the
            // difference equal to the TTL, not less than it, and reloads.
            if (_catalogLoaded && (DateTime.UtcNow - _catalogLoadedUtc) < CatalogCacheTtl) return; // still fresh
            await LoadCatalogCoreAsync();
            // The flag and the timestamp are set after the rebuild returns, and the server and
            // file steps catch their own exceptions. Even a fully offline rebuild therefore marks
            // the catalog loaded, and the built-in list is reused for the next 60 seconds.
            _catalogLoaded = true;
            _catalogLoadedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Shared by all instances: the 60-second freshness window compared in LoadCatalogAsync.
        /// </summary>
        private static readonly TimeSpan CatalogCacheTtl = TimeSpan.FromSeconds(60);
        /// <summary>
        /// MinValue before any load. LoadCatalogAsync reads it only after _catalogLoaded is true,
        /// which guards the first load.
        /// </summary>
        private DateTime _catalogLoadedUtc = DateTime.MinValue;

        /// <summary>
        /// Rebuilds _catalog from the first source that yields a non-empty list: the server merge,
        /// then the saved file, then the built-in list. Each source step swallows its own
        /// exceptions and falls through to the next, so a null or empty result and a thrown error
        /// are handled alike.
        /// </summary>
        private async Task LoadCatalogCoreAsync()
        {
            // Builds a fresh set of StoreItem objects on every call. Copying its properties onto
            // other items, or adding its items to the cached list, never touches objects from a
            // previous load.
            var displayMaster = InitializeStoreCatalog(); // master list with PreviewImagePath

            // Prefer the live server catalog, then the cached secure catalog file as a graceful fallback
            if (_catalogMergeService != null)
            {
                try
                {
                    // The built-in list is passed as the base for the merge. A null result or an
                    // empty list is treated like a failure, and execution moves on to the saved
                    // file without assigning _catalog.
                    var merged = await _catalogMergeService.FetchAndMergeAsync(displayMaster);
                    if (merged != null && merged.Count > 0)
                    {
                        // Re-attach display properties from the master list
                        foreach (var master in displayMaster)
                        {
                            // Matched by Id, taking the first hit. Server items with no built-in
                            // counterpart keep whatever display fields the merge produced.
                            // Built-in items missing from the merged result are not added back, so
                            // the merged result decides which items exist.
                            var existing = merged.FirstOrDefault(c => c.Id == master.Id);
                            if (existing != null)
                            {
                                // Six display fields are overwritten here, including Requirements.
                                // Fields not listed, such as PriceCredits and Category, keep the
                                // merged values.
                                existing.PreviewImagePath = master.PreviewImagePath;
                                existing.Description = master.Description;
                                existing.BadgeLabel = master.BadgeLabel;
                                existing.Features = master.Features;
                                existing.IsFeatured = master.IsFeatured;
                                existing.Requirements = master.Requirements;
                            }
                        }

                        // _catalog is assigned before SaveCatalogAsync because the save writes
                        // whatever _catalog holds. The file therefore receives the merged list
                        // with the display fields already reattached.
                        _catalog = merged;
                        IsCatalogStale = false; // success
                        // A failed save is swallowed inside SaveCatalogAsync and does not undo the
                        // assigned catalog or the cleared stale flag.
                        await SaveCatalogAsync();
                        return;
                    }
                }
                catch
                {
                }
            }

            try
            {
                // Reads the list last saved after a server merge. A null result, an empty list or
                // a read exception all fall through to the built-in list.
                var cached = await _secureFileService.ReadSecure<List<StoreItem>>(_catalogPath);
                if (cached != null && cached.Count > 0)
                {
                    // Re-attach display properties to the stale cache
                    foreach (var master in displayMaster)
                    {
                        // Unlike the server path, built-in items absent from the file are
                        // appended, so items added to the built-in list still appear offline. File
                        // entries with no built-in counterpart are kept as saved.
                        var existing = cached.FirstOrDefault(c => c.Id == master.Id);
                        if (existing == null)
                        {
                            // The appended item is the built-in object itself, carrying the
                            // built-in price.
                            cached.Add(master);
                        }
                        else
                        {
                            // Five display fields are refreshed here. Requirements is not among
                            // them, so file items keep the Requirements value saved with them.
                            existing.PreviewImagePath = master.PreviewImagePath;
                            existing.Description = master.Description;
                            existing.BadgeLabel = master.BadgeLabel;
                            existing.Features = master.Features;
                            existing.IsFeatured = master.IsFeatured;
                        }
                    }

                    _catalog = cached;
                    // Results from the offline file are marked stale even when a successful merge
                    // wrote that file moments earlier.
                    IsCatalogStale = true; // stale offline cache
                    return;
                }
            }
            catch
            {
            }

            // Last resort when both sources produced nothing usable: the built-in list, with its
            // own prices, becomes the catalog and is reported as stale.
            _catalog = displayMaster;
            IsCatalogStale = true;
        }

        /// <summary>
        /// Writes the current _catalog to the catalog path and discards any write exception, so a
        /// disk problem never fails a load. Only the server-merge path calls it, so the file holds
        /// the most recently merged catalog.
        /// </summary>
        private async Task SaveCatalogAsync()
        {
            try
            {
                await _secureFileService.WriteSecure(_catalogPath, _catalog);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the built-in catalog as new objects on every call. It serves as the constructor's
        /// seed, the base handed to the server merge, the source of display fields for both merge
        /// paths and the offline last resort. Pages use an Id without the _unlocked suffix and a
        /// FeatureFlagId with it, and the backgrounds bundle uses premium_backgrounds as its flag,
        /// so each lookup must use the key its method expects. A price of 0 marks the free pages,
        /// and IsConsumable is set on the boosts and several social items.
        /// </summary>
        private List<StoreItem> InitializeStoreCatalog()
        {
            return new List<StoreItem>
            {
                // ═══ PAGES ═══
                new StoreItem
                {
                    // Id is the key for GetItemAsync, GetItemPurchaseStatusAsync and both merge
                    // paths. Each entry needs a distinct Id, because every one of those lookups
                    // takes only the first match.
                    Id = "retro_page",
                    Name = "Retro Page",
                    Description = "Relive the classics. The Retro Page is a full-featured ROM library manager — import your collection, auto-scrape box art, screenshots, and metadata from multiple sources, organize games into smart playlists, configure emulators, track play sessions, and launch any retro title in one click. Supports 60+ platforms from NES to Dreamcast.",
                    PriceCredits = 10000,
                    Category = StoreCategory.Pages,
                    FeatureFlagId = "retro_page_unlocked",
                    IsFeatured = true,
                    BadgeLabel = "PREMIUM",
                    PreviewImagePath = "img/Demo_Retro_Page.jpg",
                    Features = new[] { "ROM library with multiple views", "Media scraping (EmuMovies, RetroAchievements)", "Smart playlists and filters", "Emulator management" }
                },
                new StoreItem
                {
                    Id = "backlog_page",
                    Name = "Backlog Page",
                    Description = "Take control of your ever-growing game library. The Backlog Page lets you organize every unplayed game into a prioritized queue with single-player and multiplayer sections, drag-and-drop ranking, custom tags, install-status tracking, and powerful filters so you always know what to play next.",
                    PriceCredits = 10000,
                    Category = StoreCategory.Pages,
                    FeatureFlagId = "backlog_page_unlocked",
                    IsFeatured = true,
                    BadgeLabel = "POPULAR",
                    PreviewImagePath = "img/backlogdemo.jpg",
                    Features = new[] { "Priority sorting and ranking", "Custom tags and labels", "Progress tracking per game", "Smart filtering and search" }
                },
                new StoreItem
                {
                    Id = "history_page",
                    Name = "History Page",
                    Description = "Never lose track of a game again. The History Page keeps a permanent record of every title that has ever touched your PC — installs, uninstalls, deletions, and reinstalls — complete with timestamps, file paths, cover art thumbnails, and full activity logs. Search, sort, and filter your entire gaming history at a glance.",
                    PriceCredits = 10000,
                    Category = StoreCategory.Pages,
                    FeatureFlagId = "history_page_unlocked",
                    PreviewImagePath = "img/Demo_History_Page.jpg",
                    Features = new[] { "Full install/uninstall history", "Timestamps and file paths", "Activity logs per game", "Search and filter records" }
                },
                new StoreItem
                {
                    Id = "speedrun_page",
                    Name = "Speedrun Page",
                    Description = "Turn any game or ROM into a speedrun. The Speedrun Page is a full LiveSplit-grade timing suite — a high-precision split timer with live deltas and gold splits, a stream-ready overlay, per-target splits and run history, PB charts, built-in recording, OBS-assisted streaming, and one-click submission to speedrun.com and the global EvmeRen boards.",
                    PriceCredits = 10000,
                    Category = StoreCategory.Pages,
                    FeatureFlagId = "speedrun_page_unlocked",
                    IsFeatured = true,
                    BadgeLabel = "PREMIUM",
                    PreviewImagePath = "img/Demo_Speedrun_Page.jpg",
                    Features = new[] { "High-precision split timer with live deltas", "Stream-ready overlay and recording", "Per-target run history and PB charts", "One-click submit to speedrun.com and EvmeRen boards" }
                },
                new StoreItem
                {
                    Id = "completed_page",
                    Name = "Completed Page",
                    Description = "Track every game you have ever finished across all platforms. The Completed Page records your completion stats, years late, 100% status, game values, and more — with per-system breakdowns, global aggregates, and a beautiful slide-in detail panel for each title.",
                    PriceCredits = 250,
                    Category = StoreCategory.Pages,
                    FeatureFlagId = "completed_page_unlocked",
                    PreviewImagePath = "img/Demo_Completed_Page.jpg",
                    Features = new[] { "Completion tracking", "Per-system breakdowns", "Global aggregate stats", "Detail panel per title" }
                },
                new StoreItem
                {
                    Id = "journal_page",
                    Name = "Journal Page",
                    Description = "Your personal gaming diary. Write rich-text journal entries linked to the games you play, build a book collection, pin floating sticky notes to your desktop, and track your mood over time. Perfect for documenting memorable sessions, logging achievements, or just keeping notes on your next strategy.",
                    PriceCredits = 5000,
                    Category = StoreCategory.Pages,
                    FeatureFlagId = "journal_page_unlocked",
                    PreviewImagePath = "img/Demo_Journal_Page.jpg",
                    Features = new[] { "Rich text journal entries", "Game-linked book collection", "Floating sticky notes", "Mood tracking and tags" }
                },
                new StoreItem
                {
                    Id = "spotlight_page",
                    Name = "Spotlight Page",
                    Description = "Showcase your greatest gaming moments. The Spotlight Page automatically discovers screenshots and video clips from every capture tool on your PC, organizes them into a sleek media gallery with favorites, and lets you browse or play them back in a fullscreen viewer — all without leaving EvmeRen.",
                    PriceCredits = 5000,
                    Category = StoreCategory.Pages,
                    FeatureFlagId = "spotlight_page_unlocked",
                    PreviewImagePath = "img/Demo_Spotlight_Page.jpg",
                    Features = new[] { "Media capture gallery", "Screenshot and video viewer", "Favorites collection", "Fullscreen media player" }
                },
                new StoreItem
                {
                    Id = "career_page",
                    Name = "Career Page",
                    Description = "Track your gaming career from day one. The Career Page visualizes your lifetime stats — total playtime, games launched, achievements unlocked, milestones reached, and XP progression — with interactive charts, leaderboard rankings, and a detailed activity timeline. Always free.",
                    PriceCredits = 0,
                    Category = StoreCategory.Pages,
                    FeatureFlagId = "career_page_unlocked",
                    PreviewImagePath = "img/Demo_Career_Page.jpg",
                    Features = new[] { "Achievement tracking", "Playtime statistics", "Career milestones", "Visual progress charts" }
                },
                new StoreItem
                {
                    Id = "pulse_page",
                    Name = "Pulse Page",
                    Description = "Stay informed without leaving your library. Pulse is a built-in dark-themed web browser purpose-built for gamers — read news articles, check Metacritic scores, browse forums, and follow links from anywhere in EvmeRen, all in a distraction-free reading environment. Always free.",
                    PriceCredits = 0,
                    Category = StoreCategory.Pages,
                    FeatureFlagId = "pulse_page_unlocked",
                    PreviewImagePath = "img/Demo_Pulse_Page.jpg",
                    Features = new[] { "Built-in dark web browser", "Game news and articles", "In-app link navigation", "Dark reading mode" }
                },
                new StoreItem
                {
                    Id = "stream_page",
                    Name = "Stream Page",
                    Description = "Go live like a pro, straight from EvmeRen. The Stream Page is a full broadcasting studio. Pick any PC game or retro ROM, wrap it in a custom overlay with your facecam, live Twitch and YouTube chat, on-stream alerts and fully customizable edge panels, then go live to Twitch or YouTube in one click. Includes a Be-Right-Back pause screen and a branded standby scene for when you step away. Always free.",
                    PriceCredits = 0,
                    Category = StoreCategory.Pages,
                    FeatureFlagId = "stream_page_unlocked",
                    PreviewImagePath = "img/Demo_Stream_Page.jpg",
                    Features = new[] { "One-click Twitch & YouTube go-live", "Custom overlay with facecam & chat", "On-stream alerts & standby scene", "Stream any PC game or retro ROM" }
                },
                
                // ═══ CAREER ADD-ONS (CR ~600–1,200) — sub-features that require Career Page ═══
                new StoreItem
                {
                    Id = "career_analytics",
                    Name = "Career Analytics",
                    Description = "Advanced analytics with charts and insights — playtime trends, genre preferences, and gaming patterns.",
                    PriceCredits = 1200,
                    Category = StoreCategory.Career,
                    FeatureFlagId = "career_analytics",
                    IsFeatured = true,
                    BadgeLabel = "PREMIUM",
                    Features = new[] { "Playtime trend charts", "Genre preference analysis", "Gaming pattern insights", "Predictive analytics" },
                    Requirements = "Requires Career Page"
                },
                new StoreItem
                {
                    Id = "career_leaderboards",
                    Name = "Career Leaderboards",
                    Description = "Compare stats with other players on global leaderboards. Rank in playtime, achievements, and completion rates.",
                    PriceCredits = 1000,
                    Category = StoreCategory.Career,
                    FeatureFlagId = "career_leaderboards",
                    IsFeatured = true,
                    Features = new[] { "Global rankings", "Friend comparisons", "Multiple leaderboard categories", "Weekly and monthly boards" },
                    Requirements = "Requires Career Page"
                },
                new StoreItem
                {
                    Id = "career_statistics",
                    Name = "Career Statistics",
                    Description = "Detailed performance metrics: total playtime, games completed, session lengths, and achievement rates.",
                    PriceCredits = 750,
                    Category = StoreCategory.Career,
                    FeatureFlagId = "career_statistics",
                    BadgeLabel = "NEW",
                    Features = new[] { "Total playtime tracking", "Completion rates", "Session length analytics", "Personal gaming insights" },
                    Requirements = "Requires Career Page"
                },
                new StoreItem
                {
                    Id = "career_activity_log",
                    Name = "Career Activity Log",
                    Description = "Track all in-app activities with timestamps — installs, achievements, milestones, and more.",
                    PriceCredits = 600,
                    Category = StoreCategory.Career,
                    FeatureFlagId = "career_activity_log",
                    Features = new[] { "Timestamped activity feed", "Achievement history", "Install/uninstall records", "Milestone tracking" },
                    Requirements = "Requires Career Page"
                },

                // ═══ FILTERS ═══
                new StoreItem
                {
                    Id = "advanced_filters",
                    Name = "Advanced Filters",
                    Description = "Filter your backlog by installation status: show only Installed or Not-Installed games, across your single-player, multiplayer, and board views.",
                    PriceCredits = 600,
                    Category = StoreCategory.Filters,
                    FeatureFlagId = "advanced_filters",
                    PreviewImagePath = "img/advfilters.jpg",
                    Features = new[] { "Installation status filters", "List and board views", "Single-player and multiplayer backlogs" },
                    Requirements = "Requires Backlog Page"
                },

                // ═══ STARTUP ═══
                new StoreItem
                {
                    Id = "custom_startup_page",
                    Name = "Custom Startup Page",
                    Description = "Choose your default page on app launch — games, career, store, or any page you prefer.",
                    PriceCredits = 500,
                    Category = StoreCategory.Startup,
                    FeatureFlagId = "custom_startup_page",
                    PreviewImagePath = "img/Demo_Feature_CustomStartup.jpg",
                    Features = new[] { "Choose default launch page", "Quick-switch presets", "Remember last page option", "Per-profile startup settings" }
                },

                new StoreItem
                {
                    Id = "gs_focus",
                    Name = "GS Focus",
                    Description = "Your PC gets out of the way the second you launch a game. GS Focus freezes the background apps you pick and releases the memory they were holding, switches Windows to its High Performance power plan, silences EvmeRen's own notifications, and turns off Xbox Game DVR. Quit the game and every single one of them is restored exactly as you left it — your browser tabs, your music, all of it, untouched.",
                    PriceCredits = 1250,
                    Category = StoreCategory.Utilities,
                    FeatureFlagId = "gs_focus",
                    PreviewImagePath = "img/gsfocusStore1.png",
                    IsFeatured = true,
                    BadgeLabel = "NEW",
                    Features = new[] { "Freezes background apps and releases their memory", "Restores everything exactly on exit — nothing is closed", "Switches to the High Performance power plan", "Turns off Xbox Game DVR while you play", "Per-game rules — keep a browser alive for the co-op wiki" }
                },

                new StoreItem
                {
                    Id = "gs_launcher",
                    Name = "GS Launcher",
                    Description = "A transparent, draggable quick-launch cross you summon with a keyboard shortcut from anywhere. Pin four favorite games to up, down, left, and right, then jump straight into any of them with the arrow keys or a click — no alt-tabbing through your whole library.",
                    PriceCredits = 3000,
                    Category = StoreCategory.Utilities,
                    FeatureFlagId = "gs_launcher",
                    PreviewImagePath = "img/GSlauncher.jpg",
                    IsFeatured = true,
                    BadgeLabel = "NEW",
                    Features = new[] { "Transparent on-screen cross overlay", "Four quick-launch slots (up / down / left / right)", "Summon with a rebindable global shortcut", "Drag anywhere; launch by keyboard or mouse" }
                },

                new StoreItem
                {
                    Id = "crosshair",
                    Name = "Crosshair",
                    Description = "A crosshair that is always dead center of your screen, in any game and on the desktop. Pick from 134 hand-designed reticles — crosses, dots, rings, chevrons, brackets and more — then tune the thickness, length, gap, outline, color and size until it is exactly yours, and save as many as you like. EvmeRen also knows which games object to third-party crosshairs and hides yours automatically in those, so a game never refuses to start because of it.",
                    PriceCredits = 3500,
                    Category = StoreCategory.Utilities,
                    FeatureFlagId = "crosshair",
                    PreviewImagePath = "img/gsCrosshairStore1.png",
                    IsFeatured = true,
                    BadgeLabel = "NEW",
                    Features = new[] { "134 reticles — crosses, dots, rings, chevrons, brackets", "Tune thickness, length, gap, outline, rotation and size", "8 preset colours, a full colour wheel, and gradients", "Save a named library and switch between them instantly", "Hides itself automatically in games that object to overlays" }
                },

                new StoreItem
                {
                    Id = "poweruser_kb_control",
                    Name = "PowerUser KB Control",
                    Description = "Drive all of EvmeRen from the keyboard. Unlocks the command palette (Ctrl+K) to launch any game or jump to any page in an instant, page-switch shortcuts for every page, arrow-key plus Enter/Play control of your library, keyboard-driven multi-select on your lists, and a fully remappable shortcut editor in Settings. Free while you are EvmeRen Pro — buy it for CR to keep it forever.",
                    PriceCredits = 1000,
                    Category = StoreCategory.Utilities,
                    FeatureFlagId = "poweruser_kb_control_unlocked",
                    IsFeatured = true,
                    BadgeLabel = "NEW",
                    PreviewImagePath = "img/Demo_Feature_PowerUserKB.jpg",
                    Features = new[] { "Command palette (Ctrl+K) — launch games & jump pages", "Page-switch shortcuts for every page", "Keyboard library control (arrows, Enter, Play)", "Remappable shortcut editor in Settings" }
                },

                // ═══ COSMETICS ═══
                new StoreItem
                {
                    Id = "theme_upgrade",
                    Name = "Theme Upgrade",
                    Description = "Unlock the entire Settings → Theme suite in one purchase: set any solid color or gradient as your whole-app background with the 16-million-color picker, recolor the animated background, and customize the top navbar text, hover text and hover background colors — plus loading-screen backgrounds.",
                    PriceCredits = 2500,
                    Category = StoreCategory.Cosmetics,
                    FeatureFlagId = "theme_upgrade",
                    IsFeatured = true,
                    BadgeLabel = "THEME",
                    PreviewImagePath = "img/Demo_Feature_ColorPicker.jpg",
                    Features = new[] { "16-million-color wheel + gradient builder for the app background", "Recolor the animated background", "Custom navbar text, hover-text and hover-background colors", "Custom loading-screen backgrounds" }
                },

                // ═══ BACKGROUNDS ═══
                new StoreItem
                {
                    Id = "premium_backgrounds_bundle",
                    Name = "Premium Backgrounds Bundle",
                    Description = "Unlock all 24 premium backgrounds at a massive discount — cosmic, geometric, abstract, and gaming themes.",
                    PriceCredits = 3000,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "premium_backgrounds",
                    IsFeatured = true,
                    BadgeLabel = "BUNDLE",
                    Features = new[] { "All 24 premium backgrounds", "Save over 2,500 CR vs individual", "Cosmic and space themes", "Geometric and abstract designs" }
                },
                // ═══ INDIVIDUAL BACKGROUNDS ═══
                new StoreItem
                {
                    Id = "bg_amethyst_cosmos",
                    Name = "Amethyst Cosmos",
                    Description = "Purple cosmic space with nebula clouds and distant stars.",
                    PriceCredits = 250,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_amethyst_cosmos",
                    PreviewImagePath = "img/bg/amethyst_cosmos.jpg"
                },
                new StoreItem
                {
                    Id = "bg_angular_shadows",
                    Name = "Angular Shadows",
                    Description = "Modern geometric shadow patterns with sharp angles and dark tones.",
                    PriceCredits = 200,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_angular_shadows",
                    PreviewImagePath = "img/bg/angular_shadows.jpg"
                },
                new StoreItem
                {
                    Id = "bg_ashen_splatter",
                    Name = "Ashen Splatter",
                    Description = "Dark splatter texture with ashen gray tones, artistic and edgy.",
                    PriceCredits = 200,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_ashen_splatter",
                    PreviewImagePath = "img/bg/ashen_splatter.jpg"
                },
                new StoreItem
                {
                    Id = "bg_black_screen",
                    Name = "Black Screen",
                    Description = "Minimal black background for maximum focus.",
                    PriceCredits = 150,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_black_screen",
                    PreviewImagePath = "img/bg/black_screen.jpg"
                },
                new StoreItem
                {
                    Id = "bg_brushed_ebony",
                    Name = "Brushed Ebony",
                    Description = "Brushed dark metal texture with subtle light reflections.",
                    PriceCredits = 200,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_brushed_ebony",
                    PreviewImagePath = "img/bg/brushed_ebony.jpg"
                },
                new StoreItem
                {
                    Id = "bg_celestial_threads",
                    Name = "Celestial Threads",
                    Description = "Cosmic thread patterns weaving through deep space.",
                    PriceCredits = 250,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_celestial_threads",
                    PreviewImagePath = "img/bg/celestial_threads.jpg"
                },
                new StoreItem
                {
                    Id = "bg_control_room",
                    Name = "Control Room",
                    Description = "Sci-fi control room with holographic displays.",
                    PriceCredits = 300,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_control_room",
                    PreviewImagePath = "img/bg/control_room.jpg"
                },
                new StoreItem
                {
                    Id = "bg_dark_canvas",
                    Name = "Dark Canvas",
                    Description = "Minimal dark canvas with subtle texture.",
                    PriceCredits = 150,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_dark_canvas",
                    PreviewImagePath = "img/bg/dark_canvas.jpg"
                },
                new StoreItem
                {
                    Id = "bg_faceted_obsidian",
                    Name = "Faceted Obsidian",
                    Description = "Dark crystal texture with light-catching surfaces.",
                    PriceCredits = 200,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_faceted_obsidian",
                    PreviewImagePath = "img/bg/faceted_obsidian.jpg"
                },
                new StoreItem
                {
                    Id = "bg_gaming",
                    Name = "Gaming",
                    Description = "Gaming themed with controller icons and gaming elements.",
                    PriceCredits = 250,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_gaming",
                    PreviewImagePath = "img/bg/gaming.jpg",
                    BadgeLabel = "HOT"
                },
                new StoreItem
                {
                    Id = "bg_galactic_divide",
                    Name = "Galactic Divide",
                    Description = "Dramatic split between light and dark cosmic regions.",
                    PriceCredits = 250,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_galactic_divide",
                    PreviewImagePath = "img/bg/galactic_divide.jpg"
                },
                new StoreItem
                {
                    Id = "bg_graphite_mosaic",
                    Name = "Graphite Mosaic",
                    Description = "Interlocking geometric shapes in varying gray shades.",
                    PriceCredits = 200,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_graphite_mosaic",
                    PreviewImagePath = "img/bg/graphite_mosaic.jpg"
                },
                new StoreItem
                {
                    Id = "bg_lara_icy_defiance",
                    Name = "Lara Icy Defiance",
                    Description = "Icy landscape with frozen mountains and aurora borealis.",
                    PriceCredits = 250,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_lara_icy_defiance",
                    PreviewImagePath = "img/bg/lara_icy_defiance.jpg"
                },
                new StoreItem
                {
                    Id = "bg_midnight_pinstripes",
                    Name = "Midnight Pinstripes",
                    Description = "Dark pinstripe pattern, classic and timeless.",
                    PriceCredits = 200,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_midnight_pinstripes",
                    PreviewImagePath = "img/bg/midnight_pinstripes.jpg"
                },
                new StoreItem
                {
                    Id = "bg_molten_path",
                    Name = "Molten Path",
                    Description = "Flowing magma and glowing embers, intense and energetic.",
                    PriceCredits = 300,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_molten_path",
                    PreviewImagePath = "img/bg/molten_path.jpg"
                },
                new StoreItem
                {
                    Id = "bg_moonlit_gorge",
                    Name = "Moonlit Gorge",
                    Description = "Moonlit canyon with dramatic cliffs and starlight.",
                    PriceCredits = 200,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_moonlit_gorge",
                    PreviewImagePath = "img/bg/moonlit_gorge.jpg"
                },
                new StoreItem
                {
                    Id = "bg_nested_chevrons",
                    Name = "Nested Chevrons",
                    Description = "Geometric chevron pattern with nested arrow shapes.",
                    PriceCredits = 200,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_nested_chevrons",
                    PreviewImagePath = "img/bg/nested_chevrons.jpg"
                },
                new StoreItem
                {
                    Id = "bg_nocturnal_hollow",
                    Name = "Nocturnal Hollow",
                    Description = "Dark hollow scene with mysterious shadows and ambient lighting.",
                    PriceCredits = 300,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_nocturnal_hollow",
                    PreviewImagePath = "img/bg/nocturnal_hollow.jpg"
                },
                new StoreItem
                {
                    Id = "bg_onyx_leather",
                    Name = "Onyx Leather",
                    Description = "Premium leather texture with subtle grain patterns.",
                    PriceCredits = 200,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_onyx_leather",
                    PreviewImagePath = "img/bg/onyx_leather.jpg"
                },
                new StoreItem
                {
                    Id = "bg_retro_invaders",
                    Name = "Retro Invaders",
                    Description = "Retro arcade invaders with pixel art aliens.",
                    PriceCredits = 250,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_retro_invaders",
                    PreviewImagePath = "img/bg/retro_invaders.jpg",
                    BadgeLabel = "NEW"
                },
                new StoreItem
                {
                    Id = "bg_spectral_silk",
                    Name = "Spectral Silk",
                    Description = "Ethereal silk fabric folds, soft and elegant.",
                    PriceCredits = 200,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_spectral_silk",
                    PreviewImagePath = "img/bg/spectral_silk.jpg"
                },
                new StoreItem
                {
                    Id = "bg_stellar_cradle",
                    Name = "Stellar Cradle",
                    Description = "Nebula clouds and newborn stars, wonder and exploration.",
                    PriceCredits = 250,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_stellar_cradle",
                    PreviewImagePath = "img/bg/stellar_cradle.jpg"
                },
                new StoreItem
                {
                    Id = "bg_synthwave_sunrise",
                    Name = "Synthwave Sunrise",
                    Description = "Neon colors, retro grid lines, and 80s synthwave aesthetic.",
                    PriceCredits = 300,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_synthwave_sunrise",
                    PreviewImagePath = "img/bg/synthwave_sunrise.jpg",
                    BadgeLabel = "HOT"
                },
                new StoreItem
                {
                    Id = "bg_ultraviolet_horizon",
                    Name = "Ultraviolet Horizon",
                    Description = "Deep purple tones with atmospheric lighting.",
                    PriceCredits = 250,
                    Category = StoreCategory.Backgrounds,
                    FeatureFlagId = "bg_ultraviolet_horizon",
                    PreviewImagePath = "img/bg/ultraviolet_horizon.jpg"
                },
                
                // ═══ BOOSTS (Consumables) ═══
                new StoreItem
                {
                    Id = "boost_xp_24h",
                    Name = "XP Boost — 24 Hours",
                    Description = "Doubles all XP and CR earnings for 24 hours. Stack this with a high-engagement day to fast-track level progression.",
                    PriceCredits = 1000,
                    Category = StoreCategory.Boosts,
                    FeatureFlagId = "boost_xp_24h",
                    IsConsumable = true,
                    IsFeatured = true,
                    BadgeLabel = "BOOST",
                    Features = new[] { "2x XP for 24 hours", "2x CR for 24 hours" }
                },
                new StoreItem
                {
                    Id = "boost_xp_7d",
                    Name = "XP Boost — 7 Days",
                    Description = "Doubles all XP and CR earnings for a full week. The power-user's weekly boost.",
                    PriceCredits = 5000,
                    Category = StoreCategory.Boosts,
                    FeatureFlagId = "boost_xp_7d",
                    IsConsumable = true,
                    BadgeLabel = "POPULAR",
                    Features = new[] { "2x XP for 7 days", "2x CR for 7 days" }
                },
                new StoreItem
                {
                    Id = "reroll_daily_challenge",
                    Name = "Reroll Daily Challenge",
                    Description = "Swap today's daily challenge for a fresh one. Use when the challenge isn't something you'll do anyway.",
                    PriceCredits = 100,
                    Category = StoreCategory.Boosts,
                    FeatureFlagId = "reroll_daily_challenge",
                    IsConsumable = true,
                    Features = new[] { "Replace today's challenge", "Same difficulty distribution", "One-time consumable" }
                },

                // ═══ SOCIAL ═══
                new StoreItem
                {
                    Id = "rename_profile",
                    Name = "Profile Rename",
                    Description = "Change your in-app display name. Your first rename is free; subsequent renames cost 50 CR.",
                    PriceCredits = 50,
                    Category = StoreCategory.Social,
                    FeatureFlagId = "rename_profile",
                    IsConsumable = true,
                    Features = new[] { "Change display name", "Reflected in leaderboards", "Visible to friends" }
                },
                new StoreItem
                {
                    Id = "promote_spotlight_clip",
                    Name = "Pin Spotlight Clip",
                    Description = "Pin one screenshot or clip to the top of your Spotlight gallery. Visible to anyone viewing your profile.",
                    PriceCredits = 100,
                    Category = StoreCategory.Social,
                    FeatureFlagId = "promote_spotlight_clip",
                    IsConsumable = true,
                    Features = new[] { "Pin one media item", "Always shown first", "Replace any time" }
                },
                new StoreItem
                {
                    Id = "custom_badge_starter",
                    Name = "Custom Badge",
                    Description = "Cosmetic badge displayed next to your name in chat and leaderboards. Stand out from the crowd.",
                    PriceCredits = 500,
                    Category = StoreCategory.Social,
                    FeatureFlagId = "custom_badge_starter",
                    BadgeLabel = "COSMETIC",
                    Features = new[] { "Custom name badge", "Shown in chat / leaderboards", "Lifetime unlock" }
                },
                new StoreItem
                {
                    Id = "profile_frame_classic",
                    Name = "Profile Frame — Classic",
                    Description = "Decorative frame for your profile avatar. The Classic variant has a subtle dark gradient.",
                    PriceCredits = 500,
                    Category = StoreCategory.Social,
                    FeatureFlagId = "profile_frame_classic",
                    Features = new[] { "Profile avatar frame", "Lifetime unlock", "Toggleable in profile settings" }
                },
                new StoreItem
                {
                    Id = "emote_pack_starter",
                    Name = "Emote Pack — Starter",
                    Description = "Six expressive reactions for in-app social interactions. The first pack ships with the social system.",
                    PriceCredits = 250,
                    Category = StoreCategory.Social,
                    FeatureFlagId = "emote_pack_starter",
                    Features = new[] { "6 reaction emotes", "Use in chat and reactions", "Lifetime unlock" }
                }
            };

        }

        /// <summary>
        /// Returns the whole loaded catalog for a null, empty or whitespace term. Otherwise each
        /// item is tested against its Name, its Description and the enum member name of its
        /// Category, such as Backgrounds; BadgeLabel, Features and Requirements are not searched.
        /// No feature-gate filter is applied, so Boosts items can appear in results.
        /// </summary>
        public async Task<List<StoreItem>> SearchCatalogAsync(string searchTerm)
        {
            await LoadCatalogAsync();

            if (string.IsNullOrWhiteSpace(searchTerm))
                return _catalog.ToList();

            // Quoted phrases stay an exact substring; every bare term is OR'd across fields.
            var terms = EvmeRen.Helpers.SearchTerms.Parse(searchTerm);

            // Where keeps catalog order, so matching items come back in the order the loaded
            // catalog lists them.
            return _catalog
                .Where(item => terms.Matches(
                    item.Name,
                    item.Description,
                    item.Category.ToString()))
                .ToList();
        }

        /// <summary>
        /// Picks up to six items that are featured or labelled POPULAR. Sorting by IsFeatured
        /// descending puts every featured item ahead of non-featured POPULAR ones, then cheaper
        /// items first, and LINQ ordering is stable, so equal prices keep catalog order. With the
        /// built-in list the result is career_leaderboards, poweruser_kb_control and boost_xp_24h
        /// at 1000, then career_analytics at 1200, gs_focus at 1250 and theme_upgrade at 2500.
        /// boost_xp_7d, the only non-featured POPULAR item, is cut off.
        /// </summary>
        public async Task<List<StoreItem>> GetRecommendationsAsync()
        {
            await LoadCatalogAsync();

            return _catalog
                .Where(item => item.IsFeatured || item.BadgeLabel == "POPULAR")
                .OrderByDescending(item => item.IsFeatured)
                .ThenBy(item => item.PriceCredits)
                .Take(6)
                .ToList();
        }

        /// <summary>
        /// Alias for GetCatalogAsync, including its Boosts filter when the feature gate disables
        /// boosts.
        /// </summary>
        public async Task<List<StoreItem>> GetAllItemsAsync()
        {
            return await GetCatalogAsync();
        }

        /// <summary>
        /// Finds one item by Id and returns null when nothing matches. Unlike GetCatalogAsync it
        /// ignores the feature gate, so a Boosts item is still returned.
        /// </summary>
        public async Task<StoreItem?> GetItemAsync(string itemId)
        {
            await LoadCatalogAsync();
            return _catalog.FirstOrDefault(item => item.Id == itemId);
        }

        /// <summary>
        /// Gives the same result as GetAllItemsAsync: a new, feature-gated list from
        /// GetCatalogAsync.
        /// </summary>
        public async Task<List<StoreItem>> GetStoreItemsAsync()
        {
            return await GetCatalogAsync();
        }
    }
}
