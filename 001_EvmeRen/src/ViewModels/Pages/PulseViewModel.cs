/*
 * Builds the Pulse front page from the feed client's snapshot, the library and history snapshots,
 * a personalized story ranking and a seeded deal shuffle, either inline or on a background task. A
 * build token makes sure only the latest build is applied. The same class wraps PulseService for
 * news items, bookmarks and saved pages. It runs the free-game claim and deal-purchase flows,
 * which poll the local library until the game shows up as owned. On a language change it rebuilds
 * the page and retranslates tile status text from the claim stages recorded per tile id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Server;
using EvmeRen.Services.Data; 
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using EvmeRen.Services.Pulse;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class PulseViewModel : INotifyPropertyChanged
    {
        private readonly PulseService _service;

        public PulseViewModel(PulseService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            // On a language change, an empty property name tells bindings that every property
            // changed. The front page and then the search groups are rebuilt with the new strings.
            LanguageChangeListener.Attach(this, () => {
                OnPropertyChanged(string.Empty);                
                RepaintFrontPageForLanguageChange();
                RepaintSearchForLanguageChange();
            });
        }

        private readonly PulseFrontPageMapper _mapper = new PulseFrontPageMapper();
        /// <summary>
        /// The background build in LoadFrontPageAsync uses _asyncMapper. The inline build and the
        /// language repaint use _mapper.
        /// </summary>
        private readonly PulseFrontPageMapper _asyncMapper = new PulseFrontPageMapper();

        public List<PulseNewsItem> AllItems { get; private set; } = new List<PulseNewsItem>();
        public IReadOnlyList<PulseWireStory> DeepStoryPool { get; set; }
        public int StoryRotationOffset { get; set; }
        public int TopStoryRotationOffset { get; set; }
        private PulseFrontPageSnapshot _frontPage = new PulseFrontPageSnapshot();

        public PulseFrontPageSnapshot FrontPage
        {
            get => _frontPage;
            private set { _frontPage = value ?? new PulseFrontPageSnapshot(); OnPropertyChanged(nameof(FrontPage)); }
        }

        private bool _isShowingSavedCopy;
        public bool IsShowingSavedCopy
        {
            get => _isShowingSavedCopy;
            private set { if (_isShowingSavedCopy == value) return; _isShowingSavedCopy = value; OnPropertyChanged(nameof(IsShowingSavedCopy)); }
        }

        private string _activeFilter = "all"; 
        public string ActiveFilter
        {
            get => _activeFilter;
            set { if (_activeFilter != value) { _activeFilter = value; OnPropertyChanged(nameof(ActiveFilter)); } }
        }

        /// <summary>
        /// Each build takes the next token and applies its result only if no newer build has
        /// started. For example, an async build holding token 3 that finishes after a build with
        /// token 4 has begun returns the current FrontPage without applying its own result.
        /// </summary>
        private int _frontPageBuildToken;
        public void LoadFrontPage()
        {
            var client = PulseFeedClient.Current;
            var currentFeed = client?.Snapshot;

            currentFeed = PulseStoryRotation.Rotate(currentFeed, DeepStoryPool, StoryRotationOffset);
            var library = Snapshot(LibrarySnapshot);
            var history = Snapshot(HistorySnapshot);
            int myToken = ++_frontPageBuildToken;
            var (page, ranked) = BuildFrontPageSnapshot(_mapper, currentFeed, library, history,
                StoryRotationOffset, TopStoryRotationOffset, _dealVisitSeed);
            if (myToken != _frontPageBuildToken) return;
            ApplyFrontPageResult(page, ranked, client, currentFeed);
        }

        public async Task<PulseFrontPageSnapshot> LoadFrontPageAsync()
        {
            var client = PulseFeedClient.Current;
            var currentFeed = client?.Snapshot;
            currentFeed = PulseStoryRotation.Rotate(currentFeed, DeepStoryPool, StoryRotationOffset);

            var library = Snapshot(LibrarySnapshot);
            var history = Snapshot(HistorySnapshot);
            // Offsets, seed and feed are copied on the calling thread before Task.Run, so the
            // background build uses the values from call time.
            int rotationOffset = StoryRotationOffset;
            int topStoryOffset = TopStoryRotationOffset;
            int dealVisitSeed = _dealVisitSeed;          
            var feedForBackground = currentFeed;

            int myToken = ++_frontPageBuildToken;
            var (page, ranked) = await Task.Run(() =>
                BuildFrontPageSnapshot(_asyncMapper, feedForBackground, library, history,
                    rotationOffset, topStoryOffset, dealVisitSeed));

            if (myToken != _frontPageBuildToken) return FrontPage;
            ApplyFrontPageResult(page, ranked, client, currentFeed);
            return FrontPage;
        }

        /// <summary>
        /// Rebuilds the page in the new language, but keeps the existing free-game tiles and their
        /// claim state, reapplies the last ranking without recomputing it, and keeps the existing
        /// genre trends. Deals are reshuffled with the same seed, so they keep their order. Any
        /// exception leaves the current page in place.
        /// </summary>
        private void RepaintFrontPageForLanguageChange()
        {
            try
            {
                var client = PulseFeedClient.Current;
                var feed = client?.Snapshot;
                feed = PulseStoryRotation.Rotate(feed, DeepStoryPool, StoryRotationOffset);
                var library = Snapshot(LibrarySnapshot);
                var history = Snapshot(HistorySnapshot);
                var page = _mapper.Build(feed, library, history, StoryRotationOffset, TopStoryRotationOffset);
                page.FreeGames = _frontPage.FreeGames ?? page.FreeGames;
                if (RankedStories.Count > 0) ApplyRankingToPage(page, RankedStories);
                page.GenreTrends = _frontPage.GenreTrends ?? page.GenreTrends;
                ShuffleDeals(page, _dealVisitSeed);
                FrontPage = page;
                OnPropertyChanged(nameof(FrontPage));
                IsShowingSavedCopy = client?.IsShowingSavedCopy ?? false;
                FreshnessText = feed == null ? string.Empty : FreshnessFor(feed.ReceivedUtc);
                RepaintFreeGameTilesForLanguageChange();
            }
            catch { }
        }

        /// <summary>
        /// Order matters: ranking reorders the mapped page's Latest list and sets its genre trends,
        /// then the deals are shuffled.
        /// </summary>
        private (PulseFrontPageSnapshot page, List<PulseRelevanceScorer.Scored> ranked) BuildFrontPageSnapshot(
            PulseFrontPageMapper mapper, PulseFeedSnapshot feed, IReadOnlyList<GameData> library,
            IReadOnlyList<GameData> history, int rotationOffset, int topStoryOffset, int dealVisitSeed)
        {
            var page = mapper.Build(feed, library, history, rotationOffset, topStoryOffset);
            var ranked = ComputePersonalization(page, feed, library, history);
            ShuffleDeals(page, dealVisitSeed);
            return (page, ranked);
        }

        private void ApplyFrontPageResult(PulseFrontPageSnapshot page, List<PulseRelevanceScorer.Scored> ranked,
                                          PulseFeedClient client, PulseFeedSnapshot feed)
        {
            FrontPage = page;
            RankedStories = ranked;
            OnPropertyChanged(nameof(FrontPage));
            IsShowingSavedCopy = client?.IsShowingSavedCopy ?? false;
            FreshnessText = feed == null ? string.Empty : FreshnessFor(feed.ReceivedUtc);
            // Runs after every applied build, so wishlist entries without art can take images from
            // the new deals and free games.
            HealWishlistArt();
        }

        private int _dealVisitSeed = Environment.TickCount; 
        public void ReshuffleDealsForNewVisit(int seed)
        {
            _dealVisitSeed = seed;
            if (FrontPage == null) return;
            ApplyDealVisitOrder();
            OnPropertyChanged(nameof(FrontPage));
        }

        private void ApplyDealVisitOrder() => ShuffleDeals(FrontPage, _dealVisitSeed);

        /// <summary>
        /// Fisher–Yates shuffle driven by a seeded Random. The same seed and the same deal list
        /// always give the same order. Fewer than two deals are left alone, and the shuffled copy
        /// replaces page.Deals.
        /// </summary>
        private static void ShuffleDeals(PulseFrontPageSnapshot page, int seed)
        {
            try
            {
                if (page?.Deals == null || page.Deals.Count < 2) return;
                var list = new List<PulseDealTile>(page.Deals);
                var rng = new Random(seed);
                for (int i = list.Count - 1; i > 0; i--)
                {
                    // j is drawn from 0 to i inclusive, so an element can stay where it is.
                    int j = rng.Next(i + 1);               
                    (list[i], list[j]) = (list[j], list[i]); 
                }
                page.Deals = list;
            }
            catch { }
        }

        public string FreshnessText
        {
            get => _freshnessText;
            private set { if (_freshnessText != value) { _freshnessText = value; OnPropertyChanged(nameof(FreshnessText)); } }
        }
        private string _freshnessText = string.Empty;

        private static string FreshnessFor(DateTime receivedUtc)
        {
            // Under one minute reads as "just now", and so does a future timestamp, whose age is
            // negative. Otherwise whole minutes are rounded down with a minimum of 1, so 90
            // seconds shows 1m.
            var age = DateTime.UtcNow - receivedUtc;
            if (age.TotalMinutes < 1) return LocalizationManager.Instance["Updated just now"];
            return string.Format(LocalizationManager.Instance["Updated {0}m ago"], Math.Max(1, (int)age.TotalMinutes));
        }

        public async Task LoadAsync(IReadOnlyList<GameData> games,
                            IReadOnlyList<GameData> historicalGames)
        {
            // Null game lists are passed as empty lists, and a null result becomes an empty
            // AllItems.
            var built = await Task.Run(() => _service.GetNewsFeedAsync(games?.ToList() ?? new List<GameData>(),
                historicalGames?.ToList() ?? new List<GameData>()));

            AllItems = built ?? new List<PulseNewsItem>();
        }

        public List<PulseNewsItem> GetFiltered()
        {
            // Unknown filters, including "all", show every item except saved pages. The named
            // filters test only their own flag.
            return ActiveFilter switch
            {
                "installed"  => AllItems.Where(n => n.IsInstalled).ToList(),
                "halloffame" => AllItems.Where(n => n.IsHallOfFame).ToList(),
                "bookmarked" => AllItems.Where(n => n.IsBookmarked).ToList(),
                _            => AllItems.Where(n => !n.IsSavedPage).ToList() 
            };
        }

        public int UnreadCount(IEnumerable<PulseNewsItem> items) => _service.GetUnreadCount(items);

        public void MarkRead(PulseNewsItem item)
        {
            // Null items and items already read make no service call.
            if (item == null || item.IsRead) return;
            _service.MarkAsRead(item.ArticleId);
            item.IsRead = true; 
        }

        public bool AwardReadReward(string articleId) => _service.AwardReadReward(articleId);
        public bool HasEarnedReadReward(string articleId) => _service.HasEarnedReadReward(articleId);

        public bool ToggleBookmark(PulseNewsItem item)
        {
            if (item == null) return false;
            bool isNowBookmarked = _service.ToggleBookmark(item.ArticleId);
            item.IsBookmarked = isNowBookmarked;
            return isNowBookmarked;
        }
        public bool IsBookmarked(PulseNewsItem item) => item != null && _service.IsBookmarked(item.ArticleId);

        public bool IsPageSaved(string url) => _service.IsPageSaved(url);
        public bool SavedPageNeedsThumbnail(string url) => _service.SavedPageNeedsThumbnail(url);

        public bool ToggleItemBookmark(PulseNewsItem item)
        {
            if (item == null) return false;
            // A saved-page item toggles the saved page rather than a bookmark, and its
            // IsBookmarked mirrors whether the page is still saved.
            if (item.IsSavedPage)
            {
                bool saved = ToggleSavedPage(item.Link, item.Headline);
                item.IsBookmarked = saved;
                return saved;            }
            return ToggleBookmark(item);
        }

        public bool ToggleSavedPage(string url, string title)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            var (saved, pageItem) = _service.ToggleSavedPageItem(url, title);
            string id = PulseService.MakeSavedPageId(url);
            if (saved)
            {
                // AllItems is kept in step with the service. A newly saved page is inserted at the
                // front unless its id is already present, and unsaving removes every item with
                // that id.
                if (pageItem != null && !AllItems.Any(n => n.ArticleId == id)) AllItems.Insert(0, pageItem);
            }
            else
            {
                AllItems.RemoveAll(n => n.ArticleId == id); 
            }
            return saved;
        }

        public void SetSavedPageThumbnail(string url, string thumbPath)
        {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(thumbPath)) return;
            _service.SetSavedPageThumbnail(url, thumbPath);
            string id = PulseService.MakeSavedPageId(url);
            var item = AllItems.FirstOrDefault(n => n.IsSavedPage && n.ArticleId == id);
            if (item != null) item.HeaderImagePath = thumbPath;
        }

        public bool ShouldAutoCheck() => _service.ShouldAutoCheck();
        public bool IsCheckingForStories
        {
            get => _service.IsCheckingForStories; 
        }
        public Task<int> CheckForNewStoriesAsync(IReadOnlyList<GameData> games) => _service.CheckForNewStoriesAsync(games);

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void RepaintFreeGameTilesForLanguageChange()
        {
            var tiles = FrontPage?.FreeGames;
            // Only tiles with a recorded claim stage get new text. The rest keep what the mapper
            // produced.
            if (tiles == null || tiles.Count == 0 || _freeClaimStageByTileId.Count == 0) return;
            foreach (var tile in tiles)
            {
                if (tile == null || !_freeClaimStageByTileId.TryGetValue(tile.Id, out var stage)) continue;
                switch (stage)
                {
                    case FreeClaimStage.Opening:
                        tile.StatusText = string.Format(Tr("Opening {0}..."), tile.StoreDisplay);
                        break;
                    case FreeClaimStage.OpenFailed:
                        tile.StatusText = Tr("Couldn't open the store page.");
                        tile.ClaimButtonText = Tr("CLAIM");
                        break;
                    case FreeClaimStage.ReadyOwned:
                        tile.StatusText = Tr("Claim page ready - finish it in the window above.");
                        tile.ClaimButtonText = Tr("CLAIM"); 
                        break;
                    case FreeClaimStage.Checking:
                        tile.StatusText = Tr("Claim page ready - finish it in the window above.");
                        tile.ClaimButtonText = Tr("Checking...");
                        break;
                    case FreeClaimStage.Confirmed:
                        _freeClaimConfirmedPlatformByTileId.TryGetValue(tile.Id, out var plat);
                        tile.OwnedChipText = PulseOwnershipMatcher.OwnedChipText(plat ?? string.Empty);
                        tile.ClaimTooltip = string.Format(Tr("You already have this - claim a free copy here too if you want it on {0}."), tile.StoreDisplay);
                        tile.StatusText = Tr("In your library");
                        tile.ClaimButtonText = Tr("CLAIM");
                        break;
                    case FreeClaimStage.Unconfirmed:
                        tile.StatusText = Tr("We couldn't confirm it yet - if you finished the claim, it'll show up after the next sync.");
                        tile.ClaimButtonText = Tr("CLAIM");
                        break;
                }
            }
        }

        public event EventHandler FreeGamesChanged;

        public PulseFreeGameTile FindFreeGame(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            return FrontPage?.FreeGames?.FirstOrDefault(f => f.Id == id);
        }

        /// <summary>
        /// A claim for a given tile id runs only once at a time. It opens the store page, logs the
        /// attempt, and ends in one of several stages: the open failed; the claim page is ready and
        /// the game was already owned, so no polling happens; or it polls and ends as confirmed or
        /// unconfirmed. An exception re-enables the button and forgets the tile's stage. The
        /// finally block always releases the tile id and raises FreeGamesChanged.
        /// </summary>
        public async Task ClaimFreeGameAsync(PulseFreeGameTile tile, Func<(IReadOnlyList<GameData> library, IReadOnlyList<GameData> history)> readLibrary, Action<PulseFreeGameTile> onConfirmedToast, System.Threading.CancellationToken ct = default)
        {
            if (tile == null) return;
            if (string.IsNullOrWhiteSpace(tile.ClaimUrl)) return; 
            lock (_claimsInFlight)
            {
                // Add returns false when a claim for this tile id is already running.
                if (!_claimsInFlight.Add(tile.Id)) return; 
            }

            // Captured before the claim, because a confirmed claim sets IsOwned.
            bool ownedBefore = tile.IsOwned; 
            try
            {
                tile.IsClaimEnabled = false;
                tile.StatusText = string.Format(Tr("Opening {0}..."), tile.StoreDisplay);
                _freeClaimStageByTileId[tile.Id] = FreeClaimStage.Opening;

                var outcome = await PulseFreeGameClaimService.Instance.ClaimAsync(tile.ClaimUrl, tile.StoreToken, ct).ConfigureAwait(true);
                var claimLog = PulseClaimLog.Instance;
                var claimEntry = claimLog.Record(tile.Title, tile.StoreToken,
                    outcome == PulseClaimOutcome.Clicked ? "clicked" : "opened");

                if (outcome == PulseClaimOutcome.LaunchFailed
                    || outcome == PulseClaimOutcome.MissingUrl)
                {
                    tile.StatusText = Tr("Couldn't open the store page.");
                    tile.ClaimButtonText = Tr("CLAIM");
                    tile.IsClaimEnabled = true; 
                    _freeClaimStageByTileId[tile.Id] = FreeClaimStage.OpenFailed;
                    return;
                }
                
                tile.StatusText = Tr("Claim page ready - finish it in the window above.");
                if (ownedBefore)
                {
                    tile.ClaimButtonText = Tr("CLAIM"); 
                    tile.IsClaimEnabled = true;
                    _freeClaimStageByTileId[tile.Id] = FreeClaimStage.ReadyOwned;
                    return;
                }

                tile.ClaimButtonText = Tr("Checking...");
                _freeClaimStageByTileId[tile.Id] = FreeClaimStage.Checking;
                var (confirmed, confirmedPlatform) = await WaitForOwnershipAsync(tile, readLibrary, ct).ConfigureAwait(true);
                if (confirmed)
                {
                    tile.IsOwned = true;
                    tile.OwnedChipText = PulseOwnershipMatcher.OwnedChipText(confirmedPlatform);
                    tile.ClaimTooltip = string.Format(Tr("You already have this - claim a free copy here too if you want it on {0}."), tile.StoreDisplay);
                    tile.StatusText = Tr("In your library");
                    tile.ClaimButtonText = Tr("CLAIM");
                    _freeClaimStageByTileId[tile.Id] = FreeClaimStage.Confirmed;
                    _freeClaimConfirmedPlatformByTileId[tile.Id] = confirmedPlatform;
                    claimLog.UpdateOutcome(claimEntry, "confirmed");
                    // Savings are recorded only when the tile has a positive worth.
                    if (tile.WorthCents > 0)
                    {
                        PulseSavingsLedger.Instance.Record(tile.Title, tile.WorthCents, tile.StoreDisplay);
                    }
                    RefreshWeekStats();
                    try { onConfirmedToast?.Invoke(tile); } catch { /* toast failures never surface */ }
                }
                else
                {
                    tile.StatusText = Tr("We couldn't confirm it yet - if you finished the claim, it'll show up after the next sync.");
                    tile.ClaimButtonText = Tr("CLAIM");
                    _freeClaimStageByTileId[tile.Id] = FreeClaimStage.Unconfirmed;
                    claimLog.UpdateOutcome(claimEntry, "unconfirmed");
                }
                tile.IsClaimEnabled = true;
            }
            catch
            {
                tile.ClaimButtonText = Tr("CLAIM");
                tile.IsClaimEnabled = true;
                _freeClaimStageByTileId.Remove(tile.Id);
                _freeClaimConfirmedPlatformByTileId.Remove(tile.Id);
            }
            finally
            {
                lock (_claimsInFlight) _claimsInFlight.Remove(tile.Id);
                try { FreeGamesChanged?.Invoke(this, EventArgs.Empty); } catch { }
            }
        }

        /// <summary>
        /// Free claims poll every 6 seconds inside the 2-minute ConfirmWindow, which comes to about
        /// 20 checks. Only the first resync request is sent, because resyncEvery is zero.
        /// </summary>
        private async Task<(bool confirmed, string platformToken)> WaitForOwnershipAsync(PulseFreeGameTile tile, Func<(IReadOnlyList<GameData> library, IReadOnlyList<GameData> history)> readLibrary, System.Threading.CancellationToken ct)
            => await WaitForOwnershipAsync(tile.Title, tile.SteamAppId, readLibrary, ConfirmWindow, TimeSpan.FromSeconds(6), TimeSpan.Zero, "pulse_free_claim", ct).ConfigureAwait(true);

        /// <summary>
        /// Asks for a platform resync once, then loops until the deadline: wait, maybe ask for
        /// another resync, read the library, and match title and Steam app id on the thread pool.
        /// Cancellation returns not confirmed. Any other error skips just that poll. The deadline
        /// is checked before each wait, so the last check can finish a little after the window
        /// ends.
        /// </summary>
        private async Task<(bool confirmed, string platformToken)> WaitForOwnershipAsync(string title, string steamAppId,
            Func<(IReadOnlyList<GameData> library, IReadOnlyList<GameData> history)> readLibrary,
            TimeSpan window, TimeSpan pollInterval, TimeSpan resyncEvery, string reason,
            System.Threading.CancellationToken ct)
        {
            RequestPlatformResync(reason); 
            // A zero or negative resyncEvery sets the next resync to DateTime.MaxValue, so no
            // further resync is requested.
            DateTime nextResync = resyncEvery > TimeSpan.Zero ? DateTime.UtcNow + resyncEvery : DateTime.MaxValue;
            DateTime deadline = DateTime.UtcNow + window;

            while (DateTime.UtcNow < deadline)
            {
                try { await Task.Delay(pollInterval, ct).ConfigureAwait(true); }
                catch (OperationCanceledException) { return (false, string.Empty); }

                if (DateTime.UtcNow >= nextResync)
                {
                    RequestPlatformResync(reason);
                    nextResync = DateTime.UtcNow + resyncEvery;
                }

                try
                {
                    var (library, history) = readLibrary();
                    var found = await Task.Run(() =>
                    {
                        var m = new PulseOwnershipMatcher();
                        m.Load(library, history);
                        return m.CheckLocal(title, steamAppId);
                    }, ct).ConfigureAwait(true);
                    if (found.Owned) return (true, found.PlatformToken);
                }
                catch (OperationCanceledException) { return (false, string.Empty); }
                catch { /* a flaky read drops one poll, never ruins the loop */ }
            }
            return (false, string.Empty); 
        }

        private static void RequestPlatformResync(string reason)
        {
            try
            {
                var bridge = App.Services?.GetService<ServerAuthBridge>();
                if (bridge != null)
                {
                    var trigger = new PlatformSyncNowClient(bridge);
                    // The resync request is started without being awaited, and any failure while
                    // setting it up is ignored.
                    _ = trigger.RequestAsync(reason);
                }
            }
            catch { /* best-effort */ }
        }

        public List<PulseFreeGameTile> BuildFreeGameTiles(IEnumerable<PulseFreeGame> rows,
            IReadOnlyList<GameData> library, IReadOnlyList<GameData> history)
            => _mapper.FreeGames(rows, library, history);

        public List<PulseDealTile> BuildDealTiles(IEnumerable<PulseDeal> rows)
            => _mapper.Deals(rows);

        public async Task<IReadOnlyList<PulseDeal>> GetAllDealsAsync()
        {
            try
            {
                var client = PulseFeedClient.Current;
                if (client == null) return new List<PulseDeal>();
                return await client.GetAllDealsAsync(60).ConfigureAwait(true);
            }
            catch { return new List<PulseDeal>(); }
        }

        public async Task<IReadOnlyList<PulseFreeGame>> GetAllFreeGamesAsync()
        {
            try
            {
                var client = PulseFeedClient.Current;
                if (client == null) return new List<PulseFreeGame>();
                return await client.GetAllFreeGamesAsync().ConfigureAwait(true);
            }
            catch { return new List<PulseFreeGame>(); }
        }

        public PulseTasteProfile TasteProfile => PulseTasteProfileStore.Instance.Profile;

        public bool CanPersonalize => TasteProfile.HasEnoughToPersonalize;

        private readonly PulseRelevanceScorer _scorer = new PulseRelevanceScorer();

        public List<PulseRelevanceScorer.Scored> RankedStories { get; private set; } = new List<PulseRelevanceScorer.Scored>();

        /// <summary>
        /// Combines latest, top and hero stories, keeping the first story seen for each id. It
        /// ranks them against the taste profile and reorders the page's Latest cards. It also
        /// builds the genre trends. Any exception gives an empty ranking and skips whatever work
        /// came after it.
        /// </summary>
        private List<PulseRelevanceScorer.Scored> ComputePersonalization(PulseFrontPageSnapshot page,
            PulseFeedSnapshot feed, IReadOnlyList<GameData> library, IReadOnlyList<GameData> history)
        {
            try
            {
                var store = PulseTasteProfileStore.Instance;
                var profile = store.Refresh(library, history, force: false);
                var context = PulseProfileContextBuilder.Build(library, history, WishlistTitles(), profile,
                    id => _service.IsRead(id));

                var all = new List<PulseWireStory>();
                if (feed?.Latest != null) all.AddRange(feed.Latest);
                if (feed?.Top != null) all.AddRange(feed.Top);
                if (feed?.Hero != null) all.Add(feed.Hero);
                var deduped = all.GroupBy(s => s.Id).Select(g => g.First()).ToList();

                var ranked = _scorer.Rank(deduped, context);   
                ApplyRankingToPage(page, ranked);
                page.GenreTrends = PulseGenreTrendService.Build(profile, deduped, context.GenresByTitle);
                return ranked;
            }
            catch { return new List<PulseRelevanceScorer.Scored>(); }
        }        

        /// <summary>
        /// Each story id maps to its first index in the ranking. Cards whose id is not ranked get
        /// int.MaxValue, and OrderBy is stable, so they stay in their original order at the end.
        /// For example, ranked ids 7 then 3 turn cards [3, 9, 7] into [7, 3, 9].
        /// </summary>
        private static void ApplyRankingToPage(PulseFrontPageSnapshot page, List<PulseRelevanceScorer.Scored> ranked)
        {
            try
            {
                if (ranked.Count == 0) return;
                var rank = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < ranked.Count; i++)
                {
                    var story = ranked[i].Story;
                    if (story == null) continue;
                    // Story ids are formatted with the invariant culture so they match the string
                    // Id on the cards.
                    string key = story.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (key.Length > 0 && !rank.ContainsKey(key)) rank[key] = i;
                }
                if (rank.Count == 0) return;

                int RankOf(string id) => !string.IsNullOrEmpty(id) && rank.TryGetValue(id, out int r)
                    ? r : int.MaxValue;            
                if (page.Latest.Count > 1)
                    page.Latest = page.Latest.OrderBy(c => RankOf(c?.Id)).ToList();
            }
            catch { /* ranking is cosmetic */ }
        }

        public List<Services.Core.PulseSavedPage> SavedPages()
        {
            try { return _service.GetSavedPages(); }            
            catch { return new List<Services.Core.PulseSavedPage>(); }
        }

        private IEnumerable<string> WishlistTitles()
        {
            try
            {
                var system = App.Services?.GetService<WishlistService>();
                return system == null ? Array.Empty<string>() : system.Snapshot().Select(w => w.Title ?? string.Empty);
            }
            catch { return Array.Empty<string>(); }
        }

        public string DescribeRanking(int top = 5)
        {
            // Lists the top ranked stories with score and reasons. A story with no reasons shows
            // "server order only".
            if (RankedStories.Count == 0) return "(not ranked)";
            return string.Join(Environment.NewLine,
                RankedStories.Take(top).Select((x, i) =>
                    $"{i + 1}. [{x.Score}] {x.Story.Title} -- " +
                    (x.Reasons.Count == 0 ? "server order only" : string.Join("; ", x.Reasons))));
        }

        public event EventHandler<PulseDealTile> DealPurchaseConfirmed;

        private static readonly TimeSpan ConfirmWindow = TimeSpan.FromMinutes(2);

        /// <summary>
        /// A deal purchase is watched for 15 minutes, polling every 20 seconds and asking for a
        /// fresh platform resync every 10 minutes.
        /// </summary>
        private static readonly TimeSpan PurchaseConfirmWindow = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan PurchasePollInterval  = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan PurchaseResyncInterval = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Once this many watches are running, further calls return at once without watching.
        /// </summary>
        private const int MaxConcurrentPurchaseWatches = 6;

        /// <summary>
        /// Watches are keyed by normalized title, so two tiles for the same game share one watch. A
        /// confirmed purchase records the sale saving. For example, 2999 normal minus 999 sale
        /// saves 2000 cents, and a zero or negative difference records nothing. It then marks the
        /// tile owned, refreshes the week stats and raises DealPurchaseConfirmed.
        /// </summary>
        public async Task WatchDealPurchaseAsync(PulseDealTile tile, Func<(IReadOnlyList<GameData> library, IReadOnlyList<GameData> history)> readLibrary, System.Threading.CancellationToken ct = default)
        {
            if (tile == null) return;
            if (string.IsNullOrWhiteSpace(tile.Title)) return;
            if (tile.IsOwned) return; 

            string key = Helpers.Pulse.PulseTitleKey.Normalize(tile.Title);
            if (key.Length == 0) return;
            lock (_purchasesInFlight)
            {
                if (_purchasesInFlight.Count >= MaxConcurrentPurchaseWatches) return;
                if (!_purchasesInFlight.Add(key)) return;
            }
            try
            {
                var dealLog = PulseClaimLog.Instance;
                var dealEntry = dealLog.Record(tile.Title, tile.StoreDisplay, "opened");

                var (confirmed, confirmedPlatform) = await WaitForOwnershipAsync(
                    tile.Title, tile.SteamAppId, readLibrary,
                    PurchaseConfirmWindow, PurchasePollInterval, PurchaseResyncInterval,
                    "pulse_deal_purchase", ct
                ).ConfigureAwait(true);

                if (!confirmed)
                {
                    dealLog.UpdateOutcome(dealEntry, "unconfirmed");
                    return;
                }

                dealLog.UpdateOutcome(dealEntry, "confirmed");
                int savedCents = tile.NormalPriceCents - tile.SalePriceCents;
                if (savedCents > 0)
                {
                    PulseSavingsLedger.Instance.Record(tile.Title, savedCents, tile.StoreDisplay);
                }
                try
                {
                    tile.IsOwned = true;
                    tile.OwnedChipText = PulseOwnershipMatcher.OwnedChipText(confirmedPlatform);
                }
                catch { /* defensive */ }
                RefreshWeekStats();
                    try { DealPurchaseConfirmed?.Invoke(this, tile); } catch { /* toast failures never surface */ }
            }
            catch { /* best-effort */ }
            finally
            {
                lock (_purchasesInFlight) _purchasesInFlight.Remove(key);
            }
        }

        /// <summary>
        /// Builds the stats on the thread pool, then assigns them to FrontPage on the WPF
        /// dispatcher. The update is skipped if the build throws or there is no current
        /// Application.
        /// </summary>
        private void RefreshWeekStats()
        {
            _ = Task.Run(() =>
            {
                List<PulseWeekStatRow> rows;
                try { rows = new PulseWeekStatsService().Build(); }
                catch { return; }

                try
                {
                    var dispatcher = System.Windows.Application.Current;
                    if (dispatcher == null) return;
                    dispatcher.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { FrontPage.WeekStats = rows; } catch { /* defensive */ }
                    }));
                }
                catch { /* defensive */ }
            });
        }

        private readonly System.Collections.Generic.HashSet<string> _purchasesInFlight = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// These delegates are supplied from outside the class. Snapshot treats a null or throwing
        /// delegate as an empty list.
        /// </summary>
        public Func<IReadOnlyList<GameData>> LibrarySnapshot { get; set; }
        public Func<IReadOnlyList<GameData>> HistorySnapshot { get; set; }
        public Func<IReadOnlyList<Models.Retro.RetroGame>> RomSnapshot { get; set; }

        private readonly System.Collections.Generic.HashSet<string> _claimsInFlight = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Stage and confirmed platform are stored per tile id, so
        /// RepaintFreeGameTilesForLanguageChange can rebuild the right localized text.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, FreeClaimStage> _freeClaimStageByTileId = new System.Collections.Generic.Dictionary<string, FreeClaimStage>(System.StringComparer.Ordinal);
        private readonly System.Collections.Generic.Dictionary<string, string> _freeClaimConfirmedPlatformByTileId = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Each value matches one branch in ClaimFreeGameAsync and the text that branch sets on the
        /// tile.
        /// </summary>
        private enum FreeClaimStage
        {
            Opening,
            OpenFailed,
            ReadyOwned,
            Checking,
            Confirmed,
            Unconfirmed
        }
      }
}
