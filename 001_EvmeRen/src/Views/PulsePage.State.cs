using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Core;
using EvmeRen.Services.Pulse;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Views;

/// <summary>
/// The page's state: the view model, the shared brushes and fonts (built in the static
/// constructor), the filter tokens, the timing constants and the flags the page's parts share.
/// </summary>
public partial class PulsePage
{
    private readonly PulseViewModel _vm;

    // ----- filter tokens (the header pills' tags) and tabs --------------------------------
    private const string TokenForYou = "foryou";
    private const string TokenTopNews = "topnews";
    private const string TokenDeals = "deals";
    private const string TokenFreeGames = "freegames";
    private const string TokenYourGames = "yourgames";
    private const string TokenReviews = "reviews";
    private const string TokenGuides = "guides";
    private const string TokenSaved = "saved";
    private static readonly string[] AllSectionTokens;
    private static readonly string[] PlatformTokens;

    /// <summary>Open tabs at most, the pinned front page included; the oldest inactive tab makes room.</summary>
    private const int MaxTabs = 8;

    /// <summary>x:Name of the game focus panel, found by name for the board's occupant.</summary>
    private const string GameFocusPanelName = "GameFocusPanel";

    // ----- timing ----------------------------------------------------------------------------
    private static readonly TimeSpan WiderDealsMaxAge;
    private static readonly TimeSpan FocusScrollDuration;
    private static readonly TimeSpan FocusReadyTimeout;
    private static readonly TimeSpan FocusReadyInterval;
    private static readonly TimeSpan MinimumRefreshFeedback;
    private static readonly TimeSpan RefreshBubbleHold;
    private static readonly TimeSpan WideCandidatesTtl;
    private static readonly TimeSpan RefreshEvery;
    private static readonly TimeSpan ArrivalRefreshFloor;
    private static readonly TimeSpan PlateHoldAtFinish;
    private static readonly TimeSpan StoryRefreshPollInterval;
    private static readonly TimeSpan StoryRefreshMinimumVisible;
    private static readonly TimeSpan StoryRefreshTimeout;
    private static readonly TimeSpan FeaturedRotationEvery;

    // ----- shared brushes and fonts (frozen) --------------------------------------------------
    private static readonly FontFamily SegoeMdl2;
    private static readonly FontFamily SegoeUI;
    private static readonly SolidColorBrush BrushBg050, BrushCard0A, BrushCard0D, BrushBorder1E, BrushBorder2A,
        BrushGreen, BrushGreenDim, BrushWhite, BrushRead, BrushGold, BrushMeta5A, BrushMeta3A,
        BrushDesc8A, BrushDescB0, BrushPlaceholder;

    // ----- reader scripts ----------------------------------------------------------------------

    /// <summary>The message the reader page posts once the story has been read.</summary>
    private const string ReadGateMessage = "evmeren-pulse-read";

    /// <summary>
    /// Runs on every reader document: posts <see cref="ReadGateMessage"/> once the reader has
    /// stayed on the page for 20 seconds and scrolled through at least half of it (or the page is
    /// too short to scroll).
    /// </summary>
    private const string ReadRewardGateJs = @"(function () {
  if (window.__evmerenReadGate) return; window.__evmerenReadGate = true;
  var started = Date.now(), sent = false;
  function check() {
    if (sent || !window.chrome || !window.chrome.webview) return;
    var doc = document.documentElement, body = document.body;
    var height = Math.max(doc ? doc.scrollHeight : 0, body ? body.scrollHeight : 0);
    var seen = (window.scrollY || 0) + window.innerHeight;
    var scrolled = height <= window.innerHeight * 1.2 || seen >= height * 0.5;
    if (scrolled && Date.now() - started >= 20000) { sent = true; window.chrome.webview.postMessage('evmeren-pulse-read'); }
  }
  window.addEventListener('scroll', check, { passive: true });
  setInterval(check, 2000);
})();";

    /// <summary>Dark reading: a style that inverts the page and turns images back.</summary>
    private const string DarkModeApplyJs = @"(function () {
  if (document.getElementById('evmeren-reader-dark')) return;
  var s = document.createElement('style'); s.id = 'evmeren-reader-dark';
  s.textContent = 'html{background:#111 !important;filter:invert(0.92) hue-rotate(180deg) !important;}' +
    'img,video,picture,canvas,iframe,svg,[style*=""background-image""]{filter:invert(1) hue-rotate(180deg) !important;}';
  (document.head || document.documentElement).appendChild(s);
})();";

    private const string DarkModeRemoveJs = @"(function () {
  var s = document.getElementById('evmeren-reader-dark'); if (s) s.remove();
})();";

    // ----- state shared between the page's parts ---------------------------------------------
    private PulseNewsItem? _currentArticleItem;
    private bool _isLoaded;
    private bool _isRefreshing;
    private bool _initialFeedRenderDone;
    private bool _loadingMoreStories;
    private int _currentPageIndex;
    private double _frontPageScrollOffset;
    private bool _suppressSearchFromUrlBox;
    private int _checkBusyDepth;
    private DispatcherTimer? _feedTimer;
    private bool _feedHooked;
    private DispatcherTimer? _featuredRotationTimer;

    // Deals strip
    private bool _showingAllDeals;
    private List<PulseDealTile>? _collapsedDeals;
    private List<PulseDeal>? _widerDeals;
    private DateTime _widerDealsFetchedUtc;
    private bool _pageOwnsDealItems;
    private Task? _fillDealRowTask;
    private bool _manualDealsRefreshing;

    // Free games strip
    private bool _manualFreeGamesRefreshing;
    private bool _freeDiscoveryHooked;
    private int _freeDiscoveryToken;

    // Recommendations and similar games
    private int _recommendToken;
    private List<PulseRecommendationService.Candidate>? _wideCandidatesCache;
    private PulseSimilarGamesService _similarGamesService;
    private int _similarGamesToken;
    private bool _similarGamesEventsHooked;
    private bool _similarGamesWishlistHooked;

    // Story rails
    private bool _topStoriesDeepFetchRunning;
    private bool _yourGamesDeepFetchRunning;

    // Refresh everything
    private bool _refreshingEverything;
    private CancellationTokenSource? _refreshEverythingCts;

    // Board layout
    private bool _boardOrderRecheckedOnShow;
    private bool _syncedLayoutPrimeAttempted;
    private bool _priceAlertsHooked;

    // Game sheet and focus panel
    private int _gameSheetNewsTicket;
    private CancellationTokenSource? _gameSheetNewsSteamCts;
    private bool _gameSheetHiddenForReader;
    private int _gameFocusNewsTicket;
    private CancellationTokenSource? _gameFocusNewsSteamCts;
    private bool _gameFocusDirectModeOn;
    private bool _gameFocusLayoutInitialized;
    private UIElement? _gameFocusOccupant;
    private PulseGameOffersFinder? _gameFocusOffersFinder;

    // Reader and tabs
    private bool _webViewInitialized;
    private Task? _webViewInitTask;
    private bool _readerAnimating;
    private bool _readerDarkMode;
    private bool _pendingLoadReveal;
    private bool _pendingDarkReveal;
    private DispatcherTimer? _readerWarmupTimer;
    private bool _earlyPrewarmTriggered;
    private bool _switchingTab;
    private bool _tabStillOnFirstPage;
    private bool _resetHistoryAfterLoad;
    private bool _chasingFreshTabRedirects;
    private int _freshTabHopCount;

    /// <summary>Localized text for the strips' transient labels; the phrase itself when there is no translation.</summary>
    private static string TrFree(string english)
    {
        string r = Helpers.Localization.LocalizationManager.Tr(english);
        return string.IsNullOrEmpty(r) ? english : r;
    }
}
