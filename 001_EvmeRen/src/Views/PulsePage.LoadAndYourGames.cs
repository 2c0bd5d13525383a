/*
 * Loads the Pulse news feed into this page, opens articles and typed addresses in on-page browser
 * tabs, keeps the bookmark star in step with the view model, and builds the "Your games" front
 * page from stories about the user's own games. The constructor runs the setup routines and hooks
 * a language-change refresh, and the first Loaded event schedules LoadAndRenderAsync at background
 * priority plus a one-shot reader prewarm five seconds later. LoadAndRenderAsync copies the main
 * window's library lists, loads them into the view model and reapplies the filter.
 * BuildYourGamesPage weights every identity key of the library and history games, keeps feed
 * stories whose headline names a weighted tag, and ranks them by last played, play time and add
 * time. The hero and rail ages it records are repainted on a language switch, and the band's
 * "More" link merges a deeper fetch into the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Windows.Threading;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Views
{
    public partial class PulsePage : UserControl, IPulseClaimBrowser
    {
        // ── On-page browser tabs ──
        private readonly System.Collections.ObjectModel.ObservableCollection<PulseBrowserTab> _tabs = new();
        private string _tabFirstPageUrl = string.Empty;
        /// <summary>URL of the page currently displayed in the browser.</summary>
        private string _currentArticleUrl = string.Empty;
        /// <summary>Reader panel visibility saved while a modal hides the browser.</summary>
        private Visibility _browserVisibilityBeforeModal = Visibility.Collapsed;
        /// <summary>Current filtered articles list.</summary>
        private List<EvmeRen.Services.Core.PulseNewsItem> _currentFiltered = new();
        private readonly Dictionary<EvmeRen.Services.Core.PulseNewsItem, TextBlock> _bookmarkIconByItem = new();
        /// <summary>
        /// Maps each rendered article to its headline TextBlock so opening the article can recolor
        /// that headline as read without rebuilding the grid.
        /// </summary>
        private readonly Dictionary<EvmeRen.Services.Core.PulseNewsItem, TextBlock> _headlineByItem = new();
        private List<EvmeRen.Services.Core.PulseNewsItem> _gridList = new();
        private readonly Dictionary<string, bool> _sectionOn = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<Button> _pillsHooked = new();
        private string _soloToken = string.Empty;                  // pill token dimmed-solo'd, or empty
        private HashSet<string> _preSoloOffTokens = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, CancellationTokenSource> _freeClaimWatches = new();
        private readonly List<PulseStoryCard> _extraCards = new();   // appended by “See more stories”
        private readonly PulseRecommendationService _recommender = new();
        /// <summary>
        /// Seeded from Environment.TickCount, so each page instance starts from a value that
        /// depends on how long the system has been running.
        /// </summary>
        private int _pulseVisitSeed = Environment.TickCount;
        private DateTime _wideCandidatesFetchedUtc = DateTime.MinValue;
        private string _resultsShownForQuery = string.Empty;
        private int _similarGamesVisitSeed = Environment.TickCount;
        /// <summary>Category and publish time of the Your games stories whose ages are shown, by story id.</summary>
        private readonly Dictionary<string, (string Category, DateTime PublishedUtc)> _yourGamesTimeSourceById = new(StringComparer.Ordinal);

        public PulsePage()
        {
            // Runs before InitializeComponent, so whatever it sets up is already in place while
            // the XAML loads.
            EvmeRen.Helpers.Pulse.PulseThemeManager.Initialize();
            InitializeComponent();
            // Created after InitializeComponent, so the named XAML elements exist when the hooks
            // are installed.
            _similarGamesService = CreateSimilarGamesServiceAndInstallHooks();
            InstallSimilarGamesWishlistHook();
            PulseHeader.UpdatePageThemeButton();
            // Falls back to a PulseService built with null when App.Services is null or has no
            // registration, so the view model always gets a service.
            var pulseSvc = App.Services?.GetService<Services.Core.PulseService>() ?? new Services.Core.PulseService(null);
            _vm = new PulseViewModel(pulseSvc);
            DataContext = _vm;

            // Reader theme persists across app sessions via SettingsService.
            _readerDarkMode = Services.Core.SettingsService.GetPulseReaderDarkMode();
            UpdateReaderThemeButton();

            // These setup routines run once per page instance, after DataContext is set.
            InitializeFrontPage();
            InitializeLayout();
            InitializeYourGamesMore();
            PinLeadRowColumnHeights();
            InitializeTopStoryRotation();
            InitializeAirspace();

            IsVisibleChanged += PulsePage_IsVisibleChanged;

            // Re-translate the page's transient strings on a live language switch.
            Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () =>
            {
                RepaintCheckButtonText();
                UpdateUnreadBadge();
                RepaintPinnedTabTitle();
                ApplyPersonalizationLabels();
                RefreshFreeGamesCountLine();
                RepaintDealsSeeAllLabel();
                UpdateReaderThemeButton();
                RepaintHeroCardForLanguage();
                RepaintYourGamesRailAgeForLanguage();
                if (ReaderPanel != null && ReaderPanel.Visibility == Visibility.Visible)
                    UpdateFavoriteStar();       // tooltip isn't an f:Localized XAML binding
            });
        }

        private static string Tr(string s) => Helpers.Localization.LocalizationManager.Tr(s);

        /// <summary>Opens the article in a new browser tab and switches to it.</summary>
        private async void OpenArticleInReader(EvmeRen.Services.Core.PulseNewsItem item)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(item.Link) || _readerAnimating) return;
                _vm.MarkRead(item);
                if (_headlineByItem.TryGetValue(item, out var hl))
                    hl.Foreground = BrushRead;
                UpdateUnreadBadge();

                // Prefixes the game name when there is one. For example, game "Star Drift" and
                // headline "Patch notes" give the tab title "Star Drift — Patch notes".
                string title = string.IsNullOrWhiteSpace(item.GameName)
                    ? item.Headline
                    : item.GameName + " — " + item.Headline;

                OpenInNewTab(item.Link, title);

                // Tag the new tab for the read reward.
                StampTabForReadReward(item.ArticleId, item.Source, item.Link);

                // Set after the tab opens so the star below reflects this article's bookmark state
                // rather than a plain page.
                _currentArticleItem = item;
                UpdateFavoriteStar();

                // The method has no real awaited work; any exception from the steps above is
                // swallowed by the catch.
                await Task.CompletedTask;
            }
            catch { }
        }

        /// <summary>Opens a URL in a new browser tab.</summary>
        public async void NavigateToUrl(string url, string title = "")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url) || _readerAnimating) return;
                OpenInNewTab(url, title);
                await Task.CompletedTask;
            }
            catch { }
        }

        /// <summary>
        /// Article items toggle their own bookmark, while plain page tabs toggle a saved page keyed
        /// by the current URL.
        /// </summary>
        private void FavoriteStar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_currentArticleItem != null)
                {
                    _vm.ToggleItemBookmark(_currentArticleItem);
                }
                else
                {
                    // Page tab — the raw URL is the key; the saved page's title comes from the tab.
                    var url = _currentArticleUrl;
                    if (string.IsNullOrWhiteSpace(url)) return;
                    _vm.ToggleSavedPage(url, CurrentReaderTitle());
                    // Saved → snapshot the page as its list thumbnail.
                    if (_vm.IsPageSaved(url)) CaptureAndAttachThumbnailAsync(url);
                }
                UpdateFavoriteStar();
                // If the Bookmarked filter is active, refresh the grid so the newly added/removed item appears/disappears immediately.
                if (_vm.ActiveFilter == "bookmarked")
                    ApplyFilter();
            }
            catch { }
        }

        /// <summary>Updates the star icon and tooltip to reflect bookmark state.</summary>
        private void UpdateFavoriteStar()
        {
            try
            {
                if (FavStarIcon == null || FavoriteStarBtn == null) return;
                bool isBookmarked;
                // An article item takes precedence over the raw URL; a blank URL with no item
                // always shows the outline star.
                if (_currentArticleItem != null)
                    // Saved articles key on their URL; fresh ones on the computed bookmark key.
                    isBookmarked = _currentArticleItem.IsSavedPage
                        ? _vm.IsPageSaved(_currentArticleItem.Link)
                        : _vm.IsBookmarked(_currentArticleItem);
                else
                    isBookmarked = !string.IsNullOrWhiteSpace(_currentArticleUrl)
                                   && _vm.IsPageSaved(_currentArticleUrl);
                FavStarIcon.Text = isBookmarked ? "\uE735" : "\uE734"; // Filled vs outline star
                FavoriteStarBtn.ToolTip = isBookmarked
                    ? Tr("Saved to your bookmarks. Click to remove.")
                    : Tr("Save this page to your bookmarks.");
            }
            catch { }
        }

        // Sets the address box text programmatically without triggering the search overlay.
        private void SetUrlBoxText(string url)
        {
            try
            {
                if (UrlBox == null) return;
                // Keep the typed query visible while the user is typing.
                if (UrlBox.IsKeyboardFocused) return;
                _suppressSearchFromUrlBox = true;
                try { UrlBox.Text = url ?? string.Empty; } finally { _suppressSearchFromUrlBox = false; }
            }
            catch { }
        }

        /// <summary>
        /// Only Enter submits. The text is trimmed, turned into a URL or a search, recorded as a
        /// typed entry, and then opened in a new tab.
        /// </summary>
        private void UrlBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Return) return;
            // Marked handled before the blank check, so Enter on an empty box is consumed without
            // navigating.
            e.Handled = true;
            var raw = UrlBox?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw)) return;
            var destination = BuildNavigationUrl(raw);
            EvmeRen.Services.Server.ActivityEvents.RecordPulseTypedEntry(raw, destination);
            // Close the suggestion overlay before navigating.
            Keyboard.ClearFocus();
            NavigateToUrl(destination);
        }

        private void UrlBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                UrlBox?.SelectAll();
                e.Handled = true;
            }
            catch { }
        }

        private static string BuildNavigationUrl(string raw)
        {
            var trimmed = raw.Trim();
            if (PulseAddressDetector.IsWebAddress(trimmed))
                return PulseAddressDetector.ToUrl(trimmed);
            return "https://www.google.com/search?q=" + Uri.EscapeDataString(trimmed);
        }

        /// <summary>
        /// WPF can raise Loaded more than once, for example when the page re-enters the visual
        /// tree, so _isLoaded limits the feed build and warmup timer to the first time.
        /// </summary>
        private void PulsePage_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isLoaded) return;
            _isLoaded = true;

            // Build the feed after the page shell has painted.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { _ = LoadAndRenderAsync(); }));

            // Reader warmup: a few seconds after the first paint, pre-create the reader WebView.
            _readerWarmupTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // One-shot: the timer stops on its first tick before starting the prewarm.
            _readerWarmupTimer.Tick += (timerSender, timerArgs) =>
            {
                _readerWarmupTimer?.Stop();
                _ = PrewarmReaderAsync();
            };
            _readerWarmupTimer.Start();

            InitializeEarlyReaderPrewarmTriggers();
        }

        /// <summary>
        /// Pre-creates the reader WebView so the first article open doesn't wait on its initialization.
        /// </summary>
        private async Task PrewarmReaderAsync()
        {
            try
            {
                // Failures are ignored here, and a later reader open calls the same initialization
                // again.
                await EnsureWebViewInitializedAsync();
            }
            catch { /* best-effort; later reader opens re-attempt */ }
        }

        /// <summary>
        /// A no-op until the first Loaded has run. Calls made while a load is in progress return at
        /// the _isRefreshing check.
        /// </summary>
        public async void RefreshFeed()
        {
            if (!_isLoaded) return;
            await LoadAndRenderAsync();
        }

        private async Task LoadAndRenderAsync()
        {
            // The flag stops overlapping loads and is cleared in the finally block, so a failed
            // load does not block the next refresh.
            if (_isRefreshing) return; _isRefreshing = true;
            try
            {
                var app = Application.Current.MainWindow as MainWindow;
                if (app != null)
                {
                    // Both lists are copied before the await, so changes to the library during
                    // loading do not alter what the view model receives. When Games is null, both
                    // copies are empty.
                    var libGames = app.ViewModel.Games;
                    var gamesCopy = libGames == null
                        ? new List<GameData>()
                        : new List<GameData>(app.ViewModel.LibraryGames);
                    var historicalGamesCopy = libGames == null
                        ? new List<GameData>()
                        : libGames.ToList();
                    await _vm.LoadAsync(gamesCopy, historicalGamesCopy);
                    ApplyFilter();
                    MaybeAutoCheckForNewStoriesAsync();
                }
            }
            catch (Exception) { }
            finally { _isRefreshing = false; _initialFeedRenderDone = true; }
        }

        private static bool HeadlineNamesGame(string headline, string tag) =>
            PulseHeadlineMatch.NamesGame(headline, tag);

        /// <summary>
        /// Returns no hero and empty lists when there are no weighted games, no feed snapshot, or
        /// no story that names a library game.
        /// </summary>
        private (PulseHeroStory? hero, List<PulseTopStory> top, List<PulseStoryCard> rows) BuildYourGamesPage()
        {
            var (library, history) = ReadLibrarySnapshots();
            var weights = BuildYourGamesWeights(library, history);
            if (weights.Count == 0) return (null, new List<PulseTopStory>(), new List<PulseStoryCard>());

            var snapshot = PulseFeedClient.Current?.Snapshot;
            if (snapshot == null) return (null, new List<PulseTopStory>(), new List<PulseStoryCard>());
            var byId = new Dictionary<string, PulseWireStory>(StringComparer.Ordinal);
            // Latest is collected before Top, and the collector keeps the first story per id, so a
            // story in both lists keeps its Latest copy.
            CollectYourGamesStories(snapshot.Latest, byId);
            CollectYourGamesStories(snapshot.Top, byId);

            var ranked = new List<(PulseWireStory story, YourGamesMatch match)>();
            foreach (var story in byId.Values)
            {
                if (story?.GameTags == null || story.GameTags.Count == 0) continue;
                var titleKey = PulseTitleKey.Normalize(story.Title);
                // The 'any' flag marks whether 'best' holds a real match, because the default
                // value is only a placeholder.
                YourGamesMatch best = default;
                // Walk every tag: the highest-weighted library game actually named in the headline wins.
                bool any = false;
                foreach (var tagId in story.GameTags)
                {
                    if (string.IsNullOrWhiteSpace(tagId) || !weights.TryGetValue(tagId, out var match)) continue;
                    // A tag only counts when the headline names that game.
                    if (!HeadlineNamesGame(titleKey, tagId)) continue;
                    // A negative result means this match ranks ahead of the current best, so among
                    // matching tags the best-ranked game wins.
                    if (!any || CompareWeightsDescending(match.Weight, best.Weight) < 0)
                    {
                        best = match;
                        any = true;
                    }
                }
                if (any) ranked.Add((story, best));
            }

            if (ranked.Count == 0) return (null, new List<PulseTopStory>(), new List<PulseStoryCard>());
            // List.Sort is not stable, so stories with equal weights may end up in any order.
            ranked.Sort((x, y) => CompareWeightsDescending(x.match.Weight, y.match.Weight));

            var hero = YourGamesHero(ranked[0].story, ranked[0].match.DisplayName);
            var top = new List<PulseTopStory>();
            int rank = 1;
            // The rail starts after the hero and stops at six entries, with ranks numbered from 1.
            for (int i = 1; i < ranked.Count && top.Count < 6; i++)
                top.Add(YourGamesTopStory(ranked[i].story, rank++));
            // The card rows include every ranked story, the hero among them.
            var rows = PulseFrontPageMapper.Cards(ranked.Select(s => s.story)).ToList();
            // Remember the publish times of the hero and the rail stories so their ages
            // can be re-rendered on a language switch.
            _yourGamesTimeSourceById.Clear();
            // Records the hero plus each rail story. For example, 10 ranked stories give 6 rail
            // entries, so 7 are recorded. With 3 ranked stories there are 2 rail entries, so 3 are
            // recorded.
            var capture = Math.Min(ranked.Count, top.Count + 1);
            for (int i = 0; i < capture; i++)
                _yourGamesTimeSourceById[ranked[i].story.Id.ToString(CultureInfo.InvariantCulture)] =
                    (ranked[i].story.Category, ranked[i].story.PublishedUtc);
            return (hero, top, rows);
        }

        /// <summary>
        /// Re-renders the published ages of the Your games rail cards in the current language.
        /// </summary>
        internal void RepaintYourGamesRailAgeForLanguage()
        {
            // Only cards whose id was recorded by BuildYourGamesPage are updated, and the bound
            // text is refreshed only when at least one card changed.
            try
            {
                var existing = TopStoriesRail?.Items;
                if (existing == null) return;
                bool changed = false;
                foreach (var card in existing)
                {
                    if (card == null || string.IsNullOrEmpty(card.Id)) continue;
                    if (!_yourGamesTimeSourceById.TryGetValue(card.Id, out var source)) continue;
                    card.AgeText = YourGamesAge(source.PublishedUtc);
                    changed = true;
                }
                if (changed) RepaintBoundTextBlocks(TopStoriesRail, new[] { "AgeText" });
            }
            catch { }
        }

        /// <summary>
        /// Every identity reference of the library and history games, keyed by label,
        /// each mapped to the highest-weighted game that carries it.
        /// </summary>
        private static Dictionary<string, YourGamesMatch> BuildYourGamesWeights(
            IReadOnlyList<GameData> library, IReadOnlyList<GameData> history)
        {
            // Library games are considered before history. Add replaces an entry only on a
            // strictly better weight, so on a tie the library entry stays.
            var byKey = new Dictionary<string, YourGamesMatch>(StringComparer.Ordinal);
            Consider(library);
            Consider(history);
            return byKey;

            void Consider(IReadOnlyList<GameData> games)
            {
                for (int index = 0; index < games.Count; index++)
                {
                    var game = games[index];
                    if (game == null || string.IsNullOrWhiteSpace(game.Name)) continue;
                    // No stored timestamp, no "your games" claim: the oldest add sorts coolest.
                    double addedDays = game.PulseAddedUtc is DateTime added
                        ? Math.Max(0d, (DateTime.UtcNow - added).TotalDays)
                        : 44d;
                    // LastPlayed holds Unix seconds; zero or less means never played and leaves
                    // the date null.
                    var lastPlayedUtc = game.LastPlayed > 0
                        ? DateTimeOffset.FromUnixTimeSeconds(game.LastPlayed).UtcDateTime
                        : (DateTime?)null;
                    double effectiveMinutes = PulseRecommendationService.EffectiveMinutes(game.TotalTimePlayed);
                    double coolness = PulseRecommendationService.CoolnessScore(addedDays, effectiveMinutes);
                    var entry = new YourGamesMatch(index, game.Name.Trim(), lastPlayedUtc,
                        game.PulseAddedUtc, effectiveMinutes, coolness);
                    // The same entry is registered under every key that can identify the game: its
                    // reference id, its encoded app id, its preferred name, and each
                    // equivalence-group member.
                    Add(EligibilityReferenceResolver.GameReferenceId(game), entry);
                    Add(PulseWireTagCodec.Encode(game.AppId), entry);
                    Add(game.PreferredGameName, entry);
                    if (game.EquivalenceGroupMemberIds != null)
                        foreach (var member in game.EquivalenceGroupMemberIds)
                            Add(member, entry);
                }
            }

            // Blank keys are skipped, so a game missing an identifier still registers under the
            // keys it does have.
            void Add(string? key, YourGamesMatch match)
            {
                if (string.IsNullOrWhiteSpace(key)) return;
                if (!byKey.TryGetValue(key, out var current) || CompareWeightsDescending(match.Weight, current.Weight) < 0)
                    byKey[key] = match;
            }
        }

        /// <summary>
        /// Null stories are skipped, and the first story seen for an id wins.
        /// </summary>
        private static void CollectYourGamesStories(IEnumerable<PulseWireStory>? source, Dictionary<string, PulseWireStory> byId)
        {
            if (source == null) return;
            foreach (var story in source)
            {
                if (story == null) continue;
                var key = story.Id.ToString(CultureInfo.InvariantCulture);
                if (!byId.ContainsKey(key)) byId[key] = story;
            }
        }


        /// <summary>Your Games ranking — most recent first: last played time, then total
        /// play time, then the time the game was added.</summary>
        private static int CompareWeightsDescending(YourGamesWeight x, YourGamesWeight y)
        {
            // Latest engagement first; a game WITHOUT a date sorts after one with.
            int byPlayed = CompareNullableDescending(x.LastPlayedUtc, y.LastPlayedUtc);
            if (byPlayed != 0) return byPlayed;

            // Total play time second.
            int byTime = y.EffectiveMinutes.CompareTo(x.EffectiveMinutes);
            if (byTime != 0) return byTime;

            // Most recently added as the final tiebreak.
            return CompareNullableDescending(x.AddedUtc, y.AddedUtc);
        }

        /// <summary>
        /// Orders two dates newest first with a missing date last. For example, 3 May vs 1 May
        /// gives -1, 1 May vs null gives -1, and null vs null gives 0.
        /// </summary>
        private static int CompareNullableDescending(DateTime? a, DateTime? b)
        {
            if (a.HasValue && b.HasValue) return b.Value.CompareTo(a.Value);
            if (a.HasValue) return -1;   // a real date beats no date
            if (b.HasValue) return 1;
            return 0;
        }

        /// <summary>
        /// The art title falls back to the story title when no game name is given. The star prefix
        /// is added only when the reward text is non-empty.
        /// </summary>
        private static PulseHeroStory YourGamesHero(PulseWireStory s, string gameName)
        {
            var id = s.Id.ToString(CultureInfo.InvariantCulture);
            var reward = PulseReadRewardCalculator.ChipText(id);
            return new PulseHeroStory
            {
                Id = id,
                Title = s.Title ?? string.Empty,
                Standfirst = s.Summary ?? string.Empty,
                ImagePath = s.ImageUrl ?? string.Empty,
                ArtTitle = string.IsNullOrWhiteSpace(gameName) ? s.Title ?? string.Empty : gameName,
                ArtIndex = PulseArtPalette.IndexForTitle(gameName),
                LeadChipLabel = Tr("Lead story"),
                SecondChipLabel = YourGamesCategoryLabel(s.Category),
                IsInYourLibrary = true,
                BylineInitials = YourGamesInitials(s.SourceName),
                BylineName = s.SourceName ?? string.Empty,
                AgeText = YourGamesAge(s.PublishedUtc),
                ReadTimeText = PulseReadTimeFormatter.FormatWireStory(s.ReadMinutes,s.Title, s.Summary),
                RewardChipText = reward.Length == 0 ? string.Empty : "★ " + reward,
                RewardPaysCr = PulseReadRewardCalculator.PaysCr(id),
                Link = s.Link ?? string.Empty,
                // Language-switch repaint inputs (RepaintHeroCardForLanguage).
                LeadChipToken = "Lead story",
                CategoryToken = PulseFrontPageMapper.RawCategoryToken(s.Category),
                RawReadMinutes = s.ReadMinutes,
                PublishedUtc = s.PublishedUtc,
                HasLiveLocalizedText = true,
            };
        }

        /// <summary>Rail entry for a Your games story; the source name stands in for the platform.</summary>
        private static PulseTopStory YourGamesTopStory(PulseWireStory s, int rank)
        {
            // The platform token is left empty and the display slot shows the source name instead.
            var id = s.Id.ToString(CultureInfo.InvariantCulture);
            return new PulseTopStory
            {
                Id = id,
                Rank = rank,
                Title = s.Title ?? string.Empty,
                PlatformToken = string.Empty,
                PlatformDisplay = s.SourceName ?? string.Empty,
                AgeText = YourGamesAge(s.PublishedUtc),
                ReadTimeText = PulseReadTimeFormatter.FormatWireStory(s.ReadMinutes,s.Title, s.Summary),
                RewardChipText = PulseReadRewardCalculator.ChipText(id),
                RewardPaysCr = PulseReadRewardCalculator.PaysCr(id),
                Link = s.Link ?? string.Empty,
            };
        }

        // Category chip label, translated through this page's own Tr().
        private static string YourGamesCategoryLabel(string category) =>
            (category ?? "news").ToLowerInvariant() switch
            {
                "review" => Tr("Review"),
                "guide" => Tr("Guide"),
                "deal" => Tr("Price drop"),
                "free" => Tr("Free weekend"),
                "update" => Tr("Update"),
                _ => Tr("News"),
            };

        /// <summary>
        /// Gives "?" for a blank name. A single word gives its first two letters in upper case,
        /// e.g. "quest" → "QU". Several words give the first letters of the first two, e.g. "Daily
        /// Quest Wire" → "DQ".
        /// </summary>
        private static string YourGamesInitials(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "?";
            var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1) return parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
            return (parts[0][0].ToString() + (parts.Length > 1 ? parts[1][0].ToString() : string.Empty)).ToUpperInvariant();
        }

        /// <summary>
        /// Under 2 minutes shows "just now", including publish times in the future. For example, 90
        /// minutes gives TotalHours 1.5, which shows as "1h ago", and 30 hours shows as "1d ago".
        /// </summary>
        private static string YourGamesAge(DateTime publishedUtc)
        {
            var age = DateTime.UtcNow - publishedUtc;
            if (age.TotalMinutes < 2) return Tr("just now");
            if (age.TotalMinutes < 60) return string.Format(Tr("{0} minutes ago"), (int)age.TotalMinutes);
            if (age.TotalHours < 24) return string.Format(Tr("{0}h ago"), (int)age.TotalHours);
            return string.Format(Tr("{0}d ago"), Math.Max(1, (int)age.TotalDays));
        }

        // ═══ "Your games" band's own "More" / "View less" links.
        private void InitializeYourGamesMore()
        {
            try
            {
                if (YourGamesList != null)
                {
                    YourGamesList.MoreStoriesRequested += OnYourGamesMoreStoriesRequested;
                    YourGamesList.ViewLessRequested += OnYourGamesViewLessRequested;
                }
                // Band height offered to the list.
                if (LeadYourGamesScroller != null)
                    LeadYourGamesScroller.SizeChanged += OnYourGamesBandSizeChanged;
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("Pulse your-games more link (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Passes the band's new height to the list as its available height.
        /// </summary>
        private void OnYourGamesBandSizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (YourGamesList != null) YourGamesList.AvailableHeight = e.NewSize.Height;
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("Pulse your-games band size (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Ignores clicks while a fetch is running. It fetches up to 60 deeper stories and matches
        /// them against the library, then appends only cards whose ids are not already listed,
        /// keeping the existing cards first.
        /// </summary>
        private async void OnYourGamesMoreStoriesRequested(object sender, EventArgs e)
        {
            if (_yourGamesDeepFetchRunning) return;
            _yourGamesDeepFetchRunning = true;
            // Set only when the list accepted the expansion; otherwise the pending expand is cancelled.
            bool confirmed = false;
            try
            {
                var client = PulseFeedClient.Current;
                if (client == null) return;
                var deeper = await client.GetMoreStoriesAsync(60).ConfigureAwait(true);
                if (deeper == null || deeper.Count == 0) return;
                // Match the deeper stories against the user's library.
                var (library, history) = ReadLibrarySnapshots();
                var matcher = new PulseLibraryStoryMatcher();
                // Returns when the matcher yields nothing, and the finally block then cancels the
                // pending expand.
                var rows = matcher.Match(deeper, library, history, 0);
                if (rows == null || rows.Count == 0) return;
                var currentIds = new HashSet<string>(StringComparer.Ordinal);
                if (YourGamesList?.Items != null)
                    foreach (var existing in YourGamesList.Items)
                        if (!string.IsNullOrEmpty(existing?.Id)) currentIds.Add(existing.Id);
                var merged = new List<PulseStoryCard>();
                if (YourGamesList?.Items != null) merged.AddRange(YourGamesList.Items);
                int addedCount = 0;
                foreach (var row in rows)
                {
                    if (row == null || string.IsNullOrEmpty(row.Id)) continue;
                    if (currentIds.Contains(row.Id)) continue;
                    currentIds.Add(row.Id);
                    merged.Add(row);
                    addedCount++;
                }
                // An empty merge returns here and is cancelled, so the list never expands to show
                // the same cards.
                if (addedCount == 0) return;
                // Hand the merged list to the control only when it adds at least one new card.
                if (YourGamesList != null && YourGamesList.ConfirmMoreStoriesExpanded(merged))
                    confirmed = true;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("Pulse your-games deep fetch (suppressed): " + ex.Message);
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, so the running flag
                // never stays set and an unconfirmed expand is always cancelled.
                _yourGamesDeepFetchRunning = false;
                // Every exit that did not confirm an expansion lets the pending expand go.
                if (!confirmed)
                {
                    try { YourGamesList?.CancelMoreStoriesExpand(); }
                    catch { }
                }
            }
        }

        /// <summary>"View less": resets the band's list back to the front page's Your games entries.</summary>
        private void OnYourGamesViewLessRequested(object sender, EventArgs e)
        {
            try
            {
                // Restores the front page's Your games entries, dropping any cards appended by
                // "More"; a null FrontPage passes null to the list.
                if (YourGamesList != null) YourGamesList.Items = _vm.FrontPage?.YourGames;
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("Pulse your-games view less (suppressed): " + ex.Message); }
        }
    }
}
