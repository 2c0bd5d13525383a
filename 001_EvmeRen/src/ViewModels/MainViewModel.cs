/*
 * Holds the bindable state behind the main window and its pages, and works out which Home surfaces
 * show from four inputs: the count of games that are not trashed, whether the signed-in account is
 * known to have server games, a timed wait for that answer, and the onboarding lock. Library
 * collection changes raise HasGames at once, then feed a 120 ms trailing DispatcherTimer, so a
 * burst of adds runs one refresh. That refresh re-checks the onboarding lock, refreshes Home or
 * marks it stale, and reports library counts to the server. RaiseHomeStateChanged is where the
 * playtime, completion and onboarding-lock services are first subscribed; it then rebuilds the
 * recently-played tiles and the activity lines. Work that can start off the UI thread goes through
 * the WPF dispatcher before it touches bound state. Service lookups go through App.Services, and
 * their failures are swallowed so a missing or failing service never breaks the UI.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.ViewModels.Social;
using System.Collections.Generic;
using System.Text.Json;
using EvmeRen.Services.Data;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.IO;
using EvmeRen.Helpers.Diagnostics;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// Single view-model shared by the main window's pages. The typical setter compares with the
    /// current value and raises PropertyChanged only when the value really changes. A derived
    /// read-only property has no notification of its own, so the setters of the fields it reads
    /// must raise its name too. A new derived property has to be added to each of those setters, or
    /// its bindings will go stale.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Subscribed to by WPF bindings. Handlers run on whatever thread OnPropertyChanged is
        /// called from, which is why the off-thread paths in this class marshal to the dispatcher
        /// first.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Central notification helper. Passing string.Empty is the WPF convention for "all
        /// properties changed": every binding on this object re-reads its source, which is how
        /// translated text is refreshed after a language switch.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Handler for the localization manager's PropertyChanged, attached in the constructor. It
        /// ignores every property except CurrentLanguage, so unrelated localization events cost one
        /// string compare.
        /// </summary>
        private void OnAppLanguageChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Helpers.Localization.LocalizationManager.CurrentLanguage)) return;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // When the event arrives on a worker thread, the refresh is posted with BeginInvoke so
            // the thread raising the event does not block. The return that follows keeps the
            // refresh from also running on the wrong thread.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // BeginInvoke can throw while the dispatcher is shutting down; that case is
                // swallowed and the refresh is simply dropped.
                try { dispatcher.BeginInvoke(new Action(RefreshAllValuesForLanguageChange)); } catch { }
                return;
            }
            RefreshAllValuesForLanguageChange();
        }

        /// <summary>
        /// Runs on the UI thread after a language change. The three steps are wrapped separately so
        /// that a failure in one still lets the others run.
        /// </summary>
        private void RefreshAllValuesForLanguageChange()
        {
            // Empty name refreshes every binding at once, including the L()-based Add Games texts
            // and HomeLibraryHeading, which translate on each read.
            OnPropertyChanged(string.Empty);
            try { RaiseHomeStateChanged(); } catch { }
            // Activity lines are turned into localized prose when they are built, so they have to
            // be rebuilt. The method is async void, so this try catches only a throw before its
            // first await; the method swallows its own later errors.
            try { RefreshHomeActivityAsync(); } catch { }
            try
            {
                // Null entries are tolerated in both collections. Each game raises its own
                // localized display change because card text bound to GameData does not listen to
                // this view-model.
                foreach (var g in Games) g?.RaiseLocalizedDisplayChanged();
                foreach (var g in PendingGames) g?.RaiseLocalizedDisplayChanged();
            }
            catch { }
        }

        // ── Speedrun affordances ──
        public bool SpeedrunAffordancesUnlocked => IsFeatureUnlocked("speedrun_page_unlocked");
        /// <summary>
        /// Read from preferences on every get and has no backing field. Its bindings update only
        /// when RaiseSpeedrunAffordancesChanged names it.
        /// </summary>
        public bool SpeedrunAffordancesEnabled => Helpers.SpeedrunPreferences.ShowSpeedrunAffordances;

        /// <summary>
        /// Attached to SpeedrunPreferences.Changed in the constructor and also called after a
        /// paywall purchase. The preference event may fire off the UI thread, so the same
        /// dispatcher hop as the language handler is used.
        /// </summary>
        public void RefreshSpeedrunAffordances()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                try { dispatcher.BeginInvoke(new Action(RaiseSpeedrunAffordancesChanged)); } catch { }
                return;
            }
            RaiseSpeedrunAffordancesChanged();
        }

        /// <summary>
        /// Raises both affordance properties together, because unlocking and enabling both feed the
        /// same visibility in the view.
        /// </summary>
        private void RaiseSpeedrunAffordancesChanged()
        {
            OnPropertyChanged(nameof(SpeedrunAffordancesUnlocked));
            OnPropertyChanged(nameof(SpeedrunAffordancesEnabled));
        }

        /// <summary>
        /// Constructor. The collections are created before any event is attached, so a handler that
        /// fires early never sees a null Games or PendingGames. Field initializers, which read
        /// settings for grouping, display mode and games filter, have already run by this point.
        /// </summary>
        public MainViewModel()
        {
            // Goes through the Games setter rather than the field, so OnGamesCollectionChanged is
            // attached to this collection from the start and early adds already trigger the
            // coalesced Home refresh.
            Games = new ObservableCollection<GameData>();
            PendingGames = new ObservableCollection<GameData>();
            CareerStats = new CareerStats();
            Helpers.SpeedrunPreferences.Changed += RefreshSpeedrunAffordances;
            Helpers.Localization.LocalizationManager.Instance.PropertyChanged += OnAppLanguageChanged;
            try
            {
                // The saved accent is parsed by WPF's ColorConverter, which accepts forms such as
                // "#RRGGBB", "#AARRGGBB" or a named colour. A blank value or a parse failure
                // leaves the field initializer's colour in place.
                var accent = Helpers.ThemeColorPreferences.Get("AnimationAccentColor", null);
                if (!string.IsNullOrWhiteSpace(accent))
                    _animationAccentColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString(accent);
            }
            catch { /* fall back to the green default */ }
            try
            {
                // When the install-state watcher is registered, its LibraryInstallStateChanged
                // event reuses the server count report. Install changes that don't add or remove
                // games therefore still update the installed counts. If the watcher is absent,
                // nothing is attached.
                var watcher = App.Services?.GetService<EvmeRen.Services.Platform.InstallStateWatcher>();
                if (watcher != null) watcher.LibraryInstallStateChanged += ReportPcLibraryCountsToSpecs;
            }
            catch { }
        }

        /// <summary>
        /// True only when three things hold: there are no games that are not trashed, the account
        /// is not known to have server games, and no server answer is being awaited. Evaluation
        /// short-circuits, so the wait is started only when the first two conditions hold. Example:
        /// signed in with an empty local library, this is false for up to 20 s; after the timeout
        /// it turns true.
        /// </summary>
        public bool ShowFirstRunHero => !HasGames && !AccountHasServerGames && !AwaitingAccountLibraryAnswer;

        // ── Signed-in account library answer ──
        // While a signed-in account's server library has not answered yet, the
        // first-run hero stays hidden; a timeout resolves the wait as "no games".
        private const int AccountAnswerTimeoutSeconds = 20;
        /// <summary>
        /// Set once the account answer arrives or the timeout fires. After that,
        /// BeginAwaitingAccountLibraryAnswer returns early and ExtendAccountLibraryWait does
        /// nothing.
        /// </summary>
        private bool _accountAnswerResolved;
        /// <summary>
        /// True between the start of the timed wait and its resolution. While true,
        /// ShowFirstRunHero is false.
        /// </summary>
        private bool _awaitingAccountAnswer;
        /// <summary>
        /// Guards the lazy start in the AwaitingAccountLibraryAnswer getter, so the wait is set up
        /// at most once per instance.
        /// </summary>
        private bool _accountAnswerWaitStarted;
        /// <summary>
        /// Background-priority timer for the wait. It is null before the wait starts and again
        /// after resolution, so calls through it use ?. .
        /// </summary>
        private DispatcherTimer _accountAnswerTimeout;
        /// <summary>
        /// In-memory cache of the server-games answer. Once true it stays true for this instance.
        /// </summary>
        private bool _accountHasServerGames;

        /// <summary>
        /// Getter with a side effect: the first read starts the timed wait. The timer therefore
        /// begins when a binding first asks for the Home state, not at construction.
        /// </summary>
        public bool AwaitingAccountLibraryAnswer
        {
            get
            {
                // The flag set inside BeginAwaitingAccountLibraryAnswer is returned directly. No
                // PropertyChanged is raised for it, because the caller is already reading the new
                // value.
                if (!_accountAnswerWaitStarted) BeginAwaitingAccountLibraryAnswer();
                return _awaitingAccountAnswer;
            }
        }

        /// <summary>
        /// Sets the started flag before any check, so the setup runs at most once even when it
        /// decides not to wait. It returns without waiting in four cases: the answer is already
        /// resolved, server games are already known, the user is not signed in, or there is no
        /// dispatcher.
        /// </summary>
        private void BeginAwaitingAccountLibraryAnswer()
        {
            _accountAnswerWaitStarted = true;
            try
            {
                if (_accountAnswerResolved) return;
                if (AccountHasServerGames) return;
                bool signedIn = false;
                // Any failure while resolving the auth bridge counts as signed out, so the hero is
                // not held back by an error.
                try { signedIn = App.Services?.GetService<EvmeRen.Services.Server.ServerAuthBridge>()?.IsSignedIn ?? false; }
                catch { }
                if (!signedIn) return;
                _awaitingAccountAnswer = true;
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                // Without a dispatcher no DispatcherTimer can tick. The flag is reset here so the
                // hero cannot stay hidden waiting for an answer that would never time out.
                if (dispatcher == null)
                {
                    _awaitingAccountAnswer = false;
                    return;
                }
                // Background priority lets the tick yield to input and rendering.
                // AccountAnswerTimeoutSeconds is 20, so an unanswered wait resolves as "no server
                // games" 20 s after it starts.
                _accountAnswerTimeout = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
                {
                    Interval = TimeSpan.FromSeconds(AccountAnswerTimeoutSeconds),
                };
                // The tick resolves as "no games". ResolveAccountLibraryAnswer stops and drops
                // this timer, so the tick fires at most once.
                _accountAnswerTimeout.Tick += (_, _) => ResolveAccountLibraryAnswer(false);
                _accountAnswerTimeout.Start();
            }
            catch
            {
                // A failure after the flag was set rolls it back, so an exception cannot leave the
                // hero hidden.
                _awaitingAccountAnswer = false;
            }
        }

        /// <summary>
        /// Restarts the countdown. On a DispatcherTimer, Stop followed by Start begins a fresh full
        /// interval, so a call 15 s into the wait moves the deadline to 35 s. Once the wait is
        /// resolved, or if it never started, the call does nothing.
        /// </summary>
        public void ExtendAccountLibraryWait()
        {
            if (_accountAnswerResolved) return;
            if (!_awaitingAccountAnswer) return;
            try
            {
                _accountAnswerTimeout?.Stop();
                _accountAnswerTimeout?.Start();
            }
            catch { }
        }

        /// <summary>
        /// Ends the wait with the server's answer. Setting _accountAnswerWaitStarted here keeps a
        /// later read of AwaitingAccountLibraryAnswer from starting a second wait after an answer
        /// that arrived before any binding asked.
        /// </summary>
        public void ResolveAccountLibraryAnswer(bool accountHasGames)
        {
            try { _accountAnswerTimeout?.Stop(); } catch { }
            _accountAnswerTimeout = null;
            _accountAnswerResolved = true;
            _accountAnswerWaitStarted = true;
            _awaitingAccountAnswer = false;
            // A true answer is handed to MarkAccountHasServerGames, which raises the full set
            // including AccountHasServerGames. If that flag is already true, Mark returns early:
            // the fields are updated above but nothing new is raised.
            if (accountHasGames)
            {
                MarkAccountHasServerGames();
            }
            else
            {
                // For a "no games" answer, only the surfaces that depend on the wait are raised.
                // If the local library is empty, ShowFirstRunHero can now become true.
                OnPropertyChanged(nameof(AwaitingAccountLibraryAnswer));
                OnPropertyChanged(nameof(ShowFirstRunHero));
                OnPropertyChanged(nameof(ShowWelcomeBackHeader));
                OnPropertyChanged(nameof(ShowDashboard));
                OnPropertyChanged(nameof(ShowAddGamesSurface));
                OnPropertyChanged(nameof(ShowHomeQuickActions));
            }
        }

        /// <summary>
        /// Once true, the getter returns immediately without calling settings again. While false,
        /// each read re-queries the persisted setting, so a value stored by another component shows
        /// up on the next binding read. A settings exception keeps the cached value.
        /// </summary>
        public bool AccountHasServerGames
        {
            get
            {
                if (_accountHasServerGames) return true;
                try { _accountHasServerGames = EvmeRen.Services.Core.SettingsService.GetAccountHasServerGames(); }
                catch { }
                return _accountHasServerGames;
            }
        }

        /// <summary>
        /// Idempotent: the first call sets the flag, cancels any pending wait, marks the answer
        /// resolved and raises every Home visibility property; later calls return at once. It
        /// changes only in-memory state and writes nothing to settings.
        /// </summary>
        public void MarkAccountHasServerGames()
        {
            if (_accountHasServerGames) return;
            _accountHasServerGames = true;
            try { _accountAnswerTimeout?.Stop(); } catch { }
            _accountAnswerTimeout = null;
            _accountAnswerResolved = true;
            _accountAnswerWaitStarted = true;
            _awaitingAccountAnswer = false;
            OnPropertyChanged(nameof(AccountHasServerGames));
            OnPropertyChanged(nameof(AwaitingAccountLibraryAnswer));
            OnPropertyChanged(nameof(ShowFirstRunHero));
            OnPropertyChanged(nameof(ShowWelcomeBackHeader));
            OnPropertyChanged(nameof(ShowDashboard));
            OnPropertyChanged(nameof(ShowAddGamesSurface));
            OnPropertyChanged(nameof(ShowHomeQuickActions));
        }

        /// <summary>
        /// ShowWelcomeBackHeader is true with local games or known server games. ShowDashboard also
        /// requires the add-games overlay to be closed. Example: five local games with the overlay
        /// open gives header true, dashboard false and ShowAddGamesSurface true.
        /// </summary>
        public bool ShowWelcomeBackHeader => HasGames || AccountHasServerGames;
        public bool ShowDashboard => (HasGames || AccountHasServerGames) && !_showAddGamesOverlay;
        private bool _showAddGamesOverlay;
        public bool ShowAddGamesOverlay => _showAddGamesOverlay;
        /// <summary>
        /// The add-games surface serves two cases: the first-run hero for an empty library, and the
        /// overlay opened on top of a non-empty one.
        /// </summary>
        public bool ShowAddGamesSurface => ShowFirstRunHero || _showAddGamesOverlay;

        /// <summary>
        /// Opening or closing the overlay. A repeat of the current state returns early. The three
        /// Add Games text properties are raised because their wording switches between first-run
        /// and "add more".
        /// </summary>
        public void SetAddGamesOverlay(bool open)
        {
            if (_showAddGamesOverlay == open) return;
            _showAddGamesOverlay = open;
            OnPropertyChanged(nameof(ShowAddGamesOverlay));
            OnPropertyChanged(nameof(ShowDashboard));
            OnPropertyChanged(nameof(ShowAddGamesSurface));
            OnPropertyChanged(nameof(ShowHomeQuickActions));
            OnPropertyChanged(nameof(AddGamesEyebrowText));
            OnPropertyChanged(nameof(AddGamesTitleText));
            OnPropertyChanged(nameof(AddGamesSubtitleText));
        }

        // ── HOME quick actions visibility: hidden while onboarding is locked ──
        // ── or while the add-games overlay is up.                              ──
        public bool ShowHomeQuickActions => !IsOnboardingLocked && !_showAddGamesOverlay;

        /// <summary>
        /// When the onboarding lock service is not registered this is true, so quick actions stay
        /// hidden until the service exists and reports unlocked.
        /// </summary>
        private static bool IsOnboardingLocked =>
            App.Services?.GetService<EvmeRen.Services.Core.OnboardingLockService>()?.IsLocked ?? true;

        private bool _onboardingLockSubscribed;
        /// <summary>
        /// Subscribes to the lock service at most once. If the service is not registered yet, it
        /// returns without setting the flag, and a later RaiseHomeStateChanged call tries again.
        /// </summary>
        private void EnsureOnboardingLockSubscription()
        {
            if (_onboardingLockSubscribed) return;
            var svc = App.Services?.GetService<EvmeRen.Services.Core.OnboardingLockService>();
            if (svc == null) return;
            _onboardingLockSubscribed = true;
            // The lock change only affects quick-action visibility, so only that property is
            // raised.
            svc.LockStateChanged += (_, _) => OnPropertyChanged(nameof(ShowHomeQuickActions));
        }

        /// <summary>Force every bound, hand-picked localized string property to
        /// re-read <c>LocalizationManager.Instance</c>. Called once after the
        /// bootstrap initializer sets the language from settings, because a view
        /// (e.g. HomeView) can construct its localized properties BEFORE that
        /// initializer runs — those values are starting snapshots and do not
        /// track an instance that changes afterwards. A follow-up raise fixes
        /// every binding still reading the old snapshot.</summary>
        public void RaiseLocalizedTextChanged()
            => OnPropertyChanged(string.Empty);

        /// <summary>
        /// L() returns the English key when no translation exists, so these texts are never empty.
        /// They are re-raised by SetAddGamesOverlay and RaiseHomeStateChanged.
        /// </summary>
        public string AddGamesEyebrowText =>
            _showAddGamesOverlay ? L("ADD TO YOUR LIBRARY") : L("WELCOME TO EVMEREN");

        /// <summary>
        /// Same overlay-versus-first-run choice as the eyebrow text; the wording is picked on each
        /// read, not cached.
        /// </summary>
        public string AddGamesTitleText =>
            _showAddGamesOverlay ? L("Add more games") : L("Let's build your library");

        /// <summary>
        /// The first-run variant explains how to start, and the overlay variant assumes games
        /// already exist. Both strings are translation keys used through L().
        /// </summary>
        public string AddGamesSubtitleText =>
            _showAddGamesOverlay
                ? L("Connect another store to import more of what you own, or add a game installed on your PC.")
                : L("You haven't added any games yet. Connect a store to import everything you already own, or add a game that's installed on your PC. It takes about a minute.");

        // HomeView bindings: tip of the day + library count.
        public string HomeProTip => EvmeRen.Helpers.HomeProTips.TipOfTheDay();
        /// <summary>
        /// Alias of LibraryGameCount, so trashed games are excluded. It has no setter and is raised
        /// only from RaiseHomeStateChanged.
        /// </summary>
        public int LibraryGamesCount => LibraryGameCount;

        // HOME completed-games count, read from CompletedGameService and
        // refreshed via DataChanged so a mark/unmark anywhere updates it.
        public int CompletedGamesCount => _completedGamesCount;
        /// <summary>
        /// Last completed count applied to the UI. Starts at 0 until the completion service is
        /// subscribed and its first read finishes.
        /// </summary>
        private int _completedGamesCount;
        /// <summary>
        /// Prevents a second DataChanged handler, which would double the refreshes on each mark or
        /// unmark.
        /// </summary>
        private bool _completedSubscribed;
        /// <summary>
        /// Same retry pattern as the other Ensure methods: a missing service leaves the flag false
        /// for the next RaiseHomeStateChanged. On success it also loads the count once immediately,
        /// so Home does not show 0 until the first DataChanged.
        /// </summary>
        private void EnsureCompletedCountSubscription()
        {
            if (_completedSubscribed) return;
            var svc = App.Services?.GetService<EvmeRen.Services.Completion.CompletedGameService>();
            if (svc == null) return;
            _completedSubscribed = true;
            svc.DataChanged += (_, _) => RefreshCompletedGamesCount();
            RefreshCompletedGamesCount();
        }
        /// <summary>
        /// async void, with errors swallowed. The count is the length of the list from GetAllAsync,
        /// or the service's cached count when that list is null. The notification is raised only
        /// when the number actually changes. The await resumes on the calling context, so the
        /// notification is raised on the thread that started the refresh.
        /// </summary>
        private async void RefreshCompletedGamesCount()
        {
            try
            {
                var svc = App.Services?.GetService<EvmeRen.Services.Completion.CompletedGameService>();
                if (svc == null) return;
                var all = await svc.GetAllAsync();
                int count = all?.Count ?? svc.CachedCompletedCount;
                if (count != _completedGamesCount)
                {
                    _completedGamesCount = count;
                    OnPropertyChanged(nameof(CompletedGamesCount));
                }
            }
            catch { }
        }

        // Locale-aware count line under the HOME title ("183 games in your
        // library"). The number is interpolated on top of the translated sentence.
        public string HomeLibraryGamesCountText
        {
            // Built on every read, so a language change re-translates it through the empty-name
            // notification.
            get
            {
                // Counts every entry in the collection, trashed ones included, whereas
                // LibraryGamesCount excludes them.
                int n = _games?.Count ?? 0;
                // The translated template must contain "{0}". Example: 183 entries with the
                // English template gives "183 games in your library".
                string tmpl = EvmeRen.Helpers.Localization.LocalizationManager.Tr("{0} games in your library");
                // An empty translation falls back to the English template rather than showing a
                // blank line.
                if (string.IsNullOrEmpty(tmpl)) tmpl = "{0} games in your library";
                // A translated template with a bad placeholder, such as "{1}", makes string.Format
                // throw. The catch then builds the English sentence by concatenation.
                try { return string.Format(tmpl, n); } catch { return n + " games in your library"; }
            }
        }

        // ── "Recently played" — RECENCY, not playtime ───────────────────────
        // Ordered by GamePlaytimeService's LastPlayedUtc stamp, newest first.
        // Falls back to PlaytimeMinutes ordering when no recency is available.
        private List<GameData> _recentlyPlayed = new();
        /// <summary>
        /// Exposed read-only, and replaced as a whole in Apply rather than changed in place, so a
        /// bound view sees a new list only together with its PropertyChanged.
        /// </summary>
        public IReadOnlyList<GameData> RecentlyPlayedGames => _recentlyPlayed;
        public bool HasRecentlyPlayed => _recentlyPlayed.Count > 0;

        // ── Home: featured widget + "More recent games" row ─────────────────
        // The most recently played game is the featured tile; the next most
        // recent titles follow in a row.
        private EvmeRen.ViewModels.Home.HomeGameTileViewModel _featuredTile;
        /// <summary>
        /// Null when no game has recency or playtime; HasFeaturedGame then hides the featured
        /// widget.
        /// </summary>
        public EvmeRen.ViewModels.Home.HomeGameTileViewModel FeaturedGameTile => _featuredTile;
        public bool HasFeaturedGame => _featuredTile != null;

        private List<EvmeRen.ViewModels.Home.HomeGameTileViewModel> _moreRecentTiles = new();
        /// <summary>
        /// Holds up to HomeActivityMax - 1 tiles, because the first ordered game becomes the
        /// featured tile.
        /// </summary>
        public IReadOnlyList<EvmeRen.ViewModels.Home.HomeGameTileViewModel> MoreRecentGameTiles => _moreRecentTiles;
        public bool HasMoreRecentGames => _moreRecentTiles.Count > 0;

        /// <summary>
        /// Shared cap of 6: one featured tile plus up to five row tiles for recently played, and up
        /// to six Home activity lines.
        /// </summary>
        private const int HomeActivityMax = 6;

        private bool _playtimeSubscribed;
        /// <summary>
        /// Attaches to the playtime service once. When the service is missing, the flag stays false
        /// so the next RaiseHomeStateChanged tries again.
        /// </summary>
        private void EnsureRecentlyPlayedSubscription()
        {
            if (_playtimeSubscribed) return;
            var svc = App.Services?.GetService<EvmeRen.Services.Career.GamePlaytimeService>();
            if (svc == null) return;
            // The flag is set before attaching, so a handler that reenters RaiseHomeStateChanged
            // cannot subscribe a second time.
            _playtimeSubscribed = true;
            // A play session just closed somewhere — refresh recency + activity
            // so the Home widgets reflect it without a relaunch.
            svc.PlaytimeUpdated += (_, _) => { RefreshRecentlyPlayed(); RefreshHomeActivityAsync(); };
        }
        /// <summary>
        /// Builds the featured tile and the row. Games are first ranked by the playtime service's
        /// last-played time, newest first. When no game has a usable time, they are ranked by
        /// platform playtime minutes instead. The result is applied on the UI thread in one step.
        /// </summary>
        private async void RefreshRecentlyPlayed()
        {
            try
            {
                // Reads the field once, so a Games swap during this method does not mix two
                // collections.
                var games = _games;
                if (games == null) return;
                // The copy is taken before the await, so collection changes during LoadAsync
                // cannot break the later loops over the snapshot.
                var snapshot = new List<GameData>(games);
                // Keys are internal ids compared case-insensitively. Two games with the same id
                // leave the later one in the map.
                var byId = new Dictionary<string, GameData>(StringComparer.OrdinalIgnoreCase);
                foreach (var g in snapshot)
                {
                    if (g == null) continue;
                    string id = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(g);
                    if (!string.IsNullOrEmpty(id)) byId[id] = g;
                }

                // Recency list FIRST (newest → oldest), then playtime.
                var ordered = new List<KeyValuePair<DateTime, GameData>>();
                // Several records can resolve to one game when their ids differ only by case. The
                // list is already sorted newest first, so only each game's newest time is kept.
                var seen = new HashSet<GameData>();
                var playtime = App.Services?.GetService<EvmeRen.Services.Career.GamePlaytimeService>();
                if (playtime != null)
                {
                    // A load failure is ignored; GetAllRecords then returns whatever the service
                    // already holds.
                    try { await playtime.LoadAsync(); } catch { }
                    var dated = new List<KeyValuePair<DateTime, GameData>>();
                    foreach (var r in playtime.GetAllRecords())
                    {
                        // Records with no time (default DateTime) or with an id not in the library
                        // are skipped, so trashed-but-present games still count when their id
                        // maps.
                        if (r == null || r.LastPlayedUtc == default) continue;
                        if (byId.TryGetValue(r.GameId, out var g))
                            dated.Add(new KeyValuePair<DateTime, GameData>(r.LastPlayedUtc, g));
                    }
                    // Descending sort. Example: A last played 10:00 and B at 12:00 gives B
                    // featured and A first in the row.
                    dated.Sort((a, b) => b.Key.CompareTo(a.Key)); // newest first
                    foreach (var kv in dated)
                    {
                        if (seen.Add(kv.Value)) ordered.Add(kv);
                        if (ordered.Count >= HomeActivityMax) break;
                    }
                }

                // Fallback used only when no dated record matched.
                if (ordered.Count == 0)
                {
                    // No recency yet (never launched, or a fresh install) — fall
                    // back to the top-by-playtime ordering so the row doesn't
                    // sit empty.
                    var byPlaytime = new List<GameData>();
                    // Games with zero minutes are left out entirely. Example: playtimes 300, 0 and
                    // 45 give the order 300, 45. Each entry's time stays default, which tiles
                    // receive as "no recency".
                    foreach (var g in snapshot)
                        if (g != null && g.PlaytimeMinutes > 0) byPlaytime.Add(g);
                    byPlaytime.Sort((a, b) => b.PlaytimeMinutes.CompareTo(a.PlaytimeMinutes));
                    foreach (var g in byPlaytime)
                    {
                        ordered.Add(new KeyValuePair<DateTime, GameData>(default, g));
                        if (ordered.Count >= HomeActivityMax) break;
                    }
                }

                // Build the widget + row tiles. The most recent title gets the
                // featured tile; the next most recent fill the row below.
                var flat = new List<GameData>();
                // Plain game list exposed as RecentlyPlayedGames, in the same order as the tiles.
                foreach (var kv in ordered) flat.Add(kv.Value);
                EvmeRen.ViewModels.Home.HomeGameTileViewModel featured = null;
                var more = new List<EvmeRen.ViewModels.Home.HomeGameTileViewModel>();
                // Index 0 becomes the featured tile together with its last-played time, so a
                // featured game from the fallback gets a default time.
                if (ordered.Count > 0) featured = new EvmeRen.ViewModels.Home.HomeGameTileViewModel(
                    ordered[0].Value, ordered[0].Key, isFeatured: true);
                for (int i = 1; i < ordered.Count; i++)
                    more.Add(new EvmeRen.ViewModels.Home.HomeGameTileViewModel(ordered[i].Value, ordered[i].Key));

                // Swaps all three fields before raising anything, so bindings never see a new
                // featured tile beside an old row.
                void Apply()
                {
                    _recentlyPlayed = flat;
                    _featuredTile = featured;
                    _moreRecentTiles = more;
                    // Load art ONLY for these tiles — never the whole library.
                    try { featured?.LoadArt(); } catch { }
                    foreach (var t in more)
                    {
                        try { t.LoadArt(); } catch { }
                    }
                    OnPropertyChanged(nameof(RecentlyPlayedGames));
                    OnPropertyChanged(nameof(HasRecentlyPlayed));
                    OnPropertyChanged(nameof(FeaturedGameTile));
                    OnPropertyChanged(nameof(HasFeaturedGame));
                    OnPropertyChanged(nameof(MoreRecentGameTiles));
                    OnPropertyChanged(nameof(HasMoreRecentGames));
                }
                var disp = System.Windows.Application.Current?.Dispatcher;
                // Invoke is synchronous, so a caller on a worker thread returns only after the UI
                // is updated. On the UI thread, Apply runs directly.
                if (disp != null && !disp.CheckAccess()) disp.Invoke(Apply);
                else Apply();
            }
            catch { /* best effort */ }
        }

        // ── "Recent activity" — HOME's "What's going on" panel ──────────────
        // Source: ActivityTracker. Reads the full log once, then
        // ActivityLineHumanizer turns each event into plain, localized prose.
        // Newest first, capped at 6.
        public System.Collections.ObjectModel.ObservableCollection<EvmeRen.Models.HomeActivityLine>
            HomeRecentActivity { get; } = new();
        /// <summary>
        /// Computed from the collection's count; ApplyActivity raises it after refilling.
        /// </summary>
        public bool HasHomeRecentActivity => HomeRecentActivity.Count > 0;

        /// <summary>
        /// Rebuilds Home's activity panel from the activity tracker's log, which is returned newest
        /// first. The first pass takes at most one line per event category. The second pass fills
        /// the remaining slots with any line whose text is new. First-pass lines come first, so the
        /// panel is not strictly in time order.
        /// </summary>
        public async void RefreshHomeActivityAsync()
        {
            try
            {
                var tracker = App.Services?.GetService<EvmeRen.Services.Career.ActivityTracker>();
                if (tracker == null) return;

                // Built once per refresh from the current library, so both passes resolve game
                // names against the same snapshot.
                var resolver = BuildGameNameResolver();
                var events = await tracker.GetAllActivitiesAsync(); // newest first

                var lines = new List<EvmeRen.Models.HomeActivityLine>();
                if (events != null)
                {
                    // First pass: one line per DISTINCT activity category so the
                    // widget shows a varied picture instead of repeating one sentence.
                    var seenText = new HashSet<string>(StringComparer.Ordinal);
                    // Category set for the first pass. Types that CategoryOf does not list share
                    // "other", so together they take one first-pass slot.
                    var seenCat = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var ev in events)
                    {
                        var line = EvmeRen.Helpers.ActivityLineHumanizer.ToLine(ev, resolver);
                        if (line == null || string.IsNullOrEmpty(line.DisplayText)) continue;
                        // The category is claimed before the text check. If the text is rejected
                        // as a duplicate, that category is still used for this pass.
                        if (!seenCat.Add(CategoryOf(ev.Type))) continue;
                        // Example: play X, play Y, achievement Z, play X. The first pass takes X
                        // and Z; the second pass adds Y and skips the repeated X text.
                        if (!seenText.Add(line.DisplayText)) continue;
                        lines.Add(line);
                        if (lines.Count >= HomeActivityMax) break;
                    }
                    // Second pass (if the log is too narrow): top up with any more
                    // distinct sentences, newest first.
                    if (lines.Count < HomeActivityMax)
                    {
                        // Runs only when the first pass produced fewer than six lines. Lines are
                        // humanized again and seenText keeps earlier picks out.
                        foreach (var ev in events)
                        {
                            var line = EvmeRen.Helpers.ActivityLineHumanizer.ToLine(ev, resolver);
                            if (line == null || string.IsNullOrEmpty(line.DisplayText)) continue;
                            if (!seenText.Add(line.DisplayText)) continue;
                            lines.Add(line);
                            if (lines.Count >= HomeActivityMax) break;
                        }
                    }
                }

                var disp = System.Windows.Application.Current?.Dispatcher;
                // The lines may have been built off the UI thread after the await. The bound
                // ObservableCollection must be changed on the dispatcher thread, hence the
                // synchronous Invoke.
                if (disp != null && !disp.CheckAccess()) disp.Invoke(() => ApplyActivity(lines));
                else ApplyActivity(lines);
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Clears and refills the bound collection, one CollectionChanged per change.
        /// HasHomeRecentActivity is raised afterwards because nothing else notifies it.
        /// </summary>
        private void ApplyActivity(List<EvmeRen.Models.HomeActivityLine> lines)
        {
            HomeRecentActivity.Clear();
            foreach (var l in lines) HomeRecentActivity.Add(l);
            OnPropertyChanged(nameof(HasHomeRecentActivity));
        }

        /// <summary>Internal id or name → display name, from the live library.
        /// Returns null when a key isn't in the library.</summary>
        private Func<string, string> BuildGameNameResolver()
        {
            // Map from internal id and from name to display name, case-insensitive. A key already
            // present is not replaced, so the first game in collection order keeps a shared key.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var games = _games;
                if (games != null)
                {
                    var snap = new List<GameData>(games);
                    foreach (var g in snap)
                    {
                        if (g == null) continue;
                        try
                        {
                            // An id that can't be computed for a game is skipped for that game
                            // only; its name entry is still added below.
                            var id = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(g);
                            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(g.Name) && !map.ContainsKey(id))
                                map[id] = g.Name;
                        }
                        catch { }
                        // Each name is also keyed to itself, so events that stored a name instead
                        // of an id still resolve.
                        if (!string.IsNullOrEmpty(g.Name) && !map.ContainsKey(g.Name)) map[g.Name] = g.Name;
                    }
                }
            }
            catch { }
            // The closure captures the map, not the live collection, so later library changes
            // don't affect lines being built. Example: a key "  portal " is trimmed and matches
            // "Portal", returning "Portal". A blank key or an unknown one returns null.
            return ctx =>
            {
                if (string.IsNullOrWhiteSpace(ctx)) return null;
                return map.TryGetValue(ctx.Trim(), out var name) ? name : null;
            };
        }

        /// <summary>Event family for the widget's variety pass.</summary>
        private static string CategoryOf(EvmeRen.Models.ActivityType t)
        {
            // Groups event types into families for the variety pass. Example: launched, replayed
            // and session-started all count as "play", so only one of them wins a first-pass slot.
            switch (t)
            {
                case EvmeRen.Models.ActivityType.GameLaunched:
                case EvmeRen.Models.ActivityType.GameReplayed:
                case EvmeRen.Models.ActivityType.GamePlaySessionStarted:
                    return "play";
                case EvmeRen.Models.ActivityType.GameCompletedHistory:
                case EvmeRen.Models.ActivityType.GameMarkedComplete:
                case EvmeRen.Models.ActivityType.GameHundredPercented:
                    return "complete";
                case EvmeRen.Models.ActivityType.AchievementUnlocked:
                    return "achievement";
                case EvmeRen.Models.ActivityType.LevelUp:
                    return "level";
                case EvmeRen.Models.ActivityType.PlatformConnected:
                    return "platform";
                case EvmeRen.Models.ActivityType.GameAdded:
                    return "added";
                case EvmeRen.Models.ActivityType.StorePurchase:
                    return "purchase";
                case EvmeRen.Models.ActivityType.DailyRewardClaimed:
                    return "daily";
                case EvmeRen.Models.ActivityType.ChallengeCompleted:
                    return "challenge";
                case EvmeRen.Models.ActivityType.WeeklyActiveBonus:
                case EvmeRen.Models.ActivityType.MonthlyActiveBonus:
                case EvmeRen.Models.ActivityType.QuarterlyActiveBonus:
                case EvmeRen.Models.ActivityType.RolloverBankPayout:
                    return "bonus";
                case EvmeRen.Models.ActivityType.SaveBackupCreated:
                    return "save";
                case EvmeRen.Models.ActivityType.ScreenshotCaptured:
                    return "screenshot";
                case EvmeRen.Models.ActivityType.JournalEntryCreated:
                case EvmeRen.Models.ActivityType.JournalEntryWritten:
                    return "journal";
                case EvmeRen.Models.ActivityType.FriendInviteAccepted:
                    return "friend";
                case EvmeRen.Models.ActivityType.LeaderboardTopTen:
                case EvmeRen.Models.ActivityType.LeaderboardTopThree:
                case EvmeRen.Models.ActivityType.LeaderboardFirstPlace:
                    return "leaderboard";
                default:
                    return "other";
            }
        }

        /// <summary>
        /// Translation with an English fallback: a null or empty result returns the key itself,
        /// which is why the keys are written as readable English.
        /// </summary>
        private static string L(string englishTextKey)
        {
            var tr = Helpers.Localization.LocalizationManager.Tr(englishTextKey);
            return string.IsNullOrEmpty(tr) ? englishTextKey : tr;
        }


        // ── Platform filter toggles ──
        private bool _hasPlatformFilters;
        /// <summary>
        /// Raises PlatformFiltersVisibility with the flag, since that Visibility is derived from
        /// it.
        /// </summary>
        public bool HasPlatformFilters
        {
            get => _hasPlatformFilters;
            set { if (_hasPlatformFilters != value) { _hasPlatformFilters = value; OnPropertyChanged(nameof(HasPlatformFilters)); OnPropertyChanged(nameof(PlatformFiltersVisibility)); } }
        }

        public ObservableCollection<EvmeRen.Models.Platform.PlatformFilterToggle> PlatformFilters { get; } = new();
        /// <summary>
        /// Collapsed rather than Hidden, so the filter row takes no layout space when there are no
        /// filters.
        /// </summary>
        public Visibility PlatformFiltersVisibility => _hasPlatformFilters ? Visibility.Visible : Visibility.Collapsed;

        public ObservableCollection<EvmeRen.Models.Platform.PlatformAccountFilterOption> PlatformAccountFilterOptions { get; } = new();

        private string _psnConsoleMenuTitle = string.Empty;
        /// <summary>
        /// Plain text property with no null coalescing; a null write is stored as null.
        /// </summary>
        public string PsnConsoleMenuTitle
        {
            get => _psnConsoleMenuTitle;
            set
            {
                if (_psnConsoleMenuTitle != value)
                {
                    _psnConsoleMenuTitle = value;
                    OnPropertyChanged(nameof(PsnConsoleMenuTitle));
                }
            }
        }

        public ObservableCollection<EvmeRen.Models.Platform.PsnConsoleFilterOption> PsnConsoleFilterOptions { get; } = new();

        private bool _hasPsnConsoleFilter;
        /// <summary>
        /// Raises PsnConsoleFilterVisibility alongside, for the same reason as HasPlatformFilters.
        /// </summary>
        public bool HasPsnConsoleFilter { get => _hasPsnConsoleFilter; set { if (_hasPsnConsoleFilter != value) { _hasPsnConsoleFilter = value; OnPropertyChanged(nameof(HasPsnConsoleFilter)); OnPropertyChanged(nameof(PsnConsoleFilterVisibility)); } } }
        public Visibility PsnConsoleFilterVisibility => _hasPsnConsoleFilter ? Visibility.Visible : Visibility.Collapsed;

        private string _platformFetchNowLabel = string.Empty;
        public string PlatformFetchNowLabel
        {
            get => _platformFetchNowLabel;
            set { if (_platformFetchNowLabel != value) { _platformFetchNowLabel = value; OnPropertyChanged(nameof(PlatformFetchNowLabel)); } }
        }

        private bool _isPlatformFetching;
        /// <summary>
        /// Raises IsPlatformFetchEnabled too, so the fetch button disables as soon as fetching
        /// starts.
        /// </summary>
        public bool IsPlatformFetching { get => _isPlatformFetching; set { if (_isPlatformFetching != value) { _isPlatformFetching = value; OnPropertyChanged(nameof(IsPlatformFetching)); OnPropertyChanged(nameof(IsPlatformFetchEnabled)); } } }
        public bool IsPlatformFetchEnabled => !_isPlatformFetching;

        private string _platformFetchLogoPack = string.Empty;
        /// <summary>
        /// A null write is stored as string.Empty, so PlatformFetchLogoVisibility can test with
        /// IsNullOrWhiteSpace.
        /// </summary>
        public string PlatformFetchLogoPack
        {
            get => _platformFetchLogoPack;
            set { if (_platformFetchLogoPack != value) { _platformFetchLogoPack = value ?? string.Empty; OnPropertyChanged(nameof(PlatformFetchLogoPack)); OnPropertyChanged(nameof(PlatformFetchLogoVisibility)); } }
        }
        public Visibility PlatformFetchLogoVisibility => string.IsNullOrWhiteSpace(_platformFetchLogoPack) ? Visibility.Collapsed : Visibility.Visible;

        private string _platformAddAccountLabel = string.Empty;
        public string PlatformAddAccountLabel
        {
            get => _platformAddAccountLabel;
            set { if (_platformAddAccountLabel != value) { _platformAddAccountLabel = value ?? string.Empty; OnPropertyChanged(nameof(PlatformAddAccountLabel)); } }
        }

        private bool _canAddPlatformAccount;
        /// <summary>
        /// Raises PlatformAddAccountVisibility, which is derived from this flag.
        /// </summary>
        public bool CanAddPlatformAccount
        {
            get => _canAddPlatformAccount;
            set { if (_canAddPlatformAccount != value) { _canAddPlatformAccount = value; OnPropertyChanged(nameof(CanAddPlatformAccount)); OnPropertyChanged(nameof(PlatformAddAccountVisibility)); } }
        }
        public Visibility PlatformAddAccountVisibility => _canAddPlatformAccount ? Visibility.Visible : Visibility.Collapsed;

        private string _platformAccountMenuTitle = string.Empty;
        public string PlatformAccountMenuTitle
        {
            get => _platformAccountMenuTitle;
            set { if (_platformAccountMenuTitle != value) { _platformAccountMenuTitle = value; OnPropertyChanged(nameof(PlatformAccountMenuTitle)); } }
        }

        private bool _hasActiveAccountFilter;
        /// <summary>
        /// Raises ActiveAccountFilterVisibility, which is derived from this flag.
        /// </summary>
        public bool HasActiveAccountFilter { get => _hasActiveAccountFilter; set { if (_hasActiveAccountFilter != value) { _hasActiveAccountFilter = value; OnPropertyChanged(nameof(HasActiveAccountFilter)); OnPropertyChanged(nameof(ActiveAccountFilterVisibility)); } } }
        public Visibility ActiveAccountFilterVisibility => _hasActiveAccountFilter ? Visibility.Visible : Visibility.Collapsed;

        private string _activeAccountFilterText = string.Empty;
        public string ActiveAccountFilterText
        {
            get => _activeAccountFilterText;
            set { if (_activeAccountFilterText != value) { _activeAccountFilterText = value; OnPropertyChanged(nameof(ActiveAccountFilterText)); } }
        }

        private string _accountFilterPlaceholderText;
        /// <summary>
        /// Also raises SearchPlaceholderText, because that getter shows this text when no platform
        /// filter is active.
        /// </summary>
        public string AccountFilterPlaceholderText
        {
            get => _accountFilterPlaceholderText;
            set { if (_accountFilterPlaceholderText != value) { _accountFilterPlaceholderText = value; OnPropertyChanged(nameof(AccountFilterPlaceholderText)); OnPropertyChanged(nameof(SearchPlaceholderText)); } }
        }

        private string _narrowingDisplayLabel;
        /// <summary>
        /// Also raises SearchPlaceholderText, because the resting placeholder built by
        /// BuildRestingSearchPlaceholder includes this label.
        /// </summary>
        public string NarrowingDisplayLabel
        {
            get => _narrowingDisplayLabel;
            set { if (_narrowingDisplayLabel != value) { _narrowingDisplayLabel = value; OnPropertyChanged(nameof(NarrowingDisplayLabel)); OnPropertyChanged(nameof(SearchPlaceholderText)); } }
        }

        /// <summary>
        /// Path to the freshly-downloaded update EXE, or null if no update is pending.
        /// Set through <see cref="ShowUpdateReady"/>.
        /// </summary>
        public string UpdateDownloadedExePath { get; private set; }
        /// <summary>
        /// Set together with the path by ShowUpdateReady; none of the update properties raise
        /// PropertyChanged.
        /// </summary>
        public string UpdateAvailableVersion { get; private set; }
        public string UpdateChangelogText { get; private set; }

        /// <summary>
        /// A blank path is ignored, leaving any earlier pending update in place. No notification is
        /// raised, so views read these values when they open rather than through bindings.
        /// </summary>
        public void ShowUpdateReady(string downloadedExePath, string version)
        {
            if (string.IsNullOrWhiteSpace(downloadedExePath)) return;
            UpdateDownloadedExePath = downloadedExePath;
            UpdateAvailableVersion = version;
        }

        /// <summary>
        /// Stored as given, null included.
        /// </summary>
        public void SetUpdateChangelog(string changelogText)
        {
            UpdateChangelogText = changelogText;
        }

        /// <summary>
        /// Handles a message from the server (JSON of <see cref="EvmeRen.Services.Server.ServerMessage"/>).
        /// "check-updates": when a newer version is out, it is downloaded and the update-ready window opens.
        /// Other contents are ignored.
        /// </summary>
        public void ProcessServerMessage(string json)
        {
            // Invalid JSON leaves the message null, which then fails the comparison below and is
            // ignored.
            EvmeRen.Services.Server.ServerMessage? message = null;
            try { message = JsonSerializer.Deserialize<EvmeRen.Services.Server.ServerMessage>(json, EvmeRen.Services.Security.EncryptionService.JsonOptions); }
            catch { }
            // Content is trimmed and compared case-insensitively. The check runs fire-and-forget:
            // its task is discarded and CheckForUpdateAsync handles its own errors.
            if (string.Equals(message?.Content?.Trim(), "check-updates", StringComparison.OrdinalIgnoreCase))
                _ = CheckForUpdateAsync();
        }

        /// <summary>
        /// Static, with a new UpdateService per call. It fetches the remote version with a 5-second
        /// timeout and stops if that version is empty or not newer. It downloads without a progress
        /// callback or cancellation, then opens the update window on the UI thread. Any exception
        /// is recorded as a crash-log breadcrumb.
        /// </summary>
        private static async Task CheckForUpdateAsync()
        {
            try
            {
                var updates = new EvmeRen.Services.Core.UpdateService();
                string version = await updates.FetchRemoteVersionAsync(TimeSpan.FromSeconds(5));
                if (string.IsNullOrEmpty(version) || !updates.IsNewerVersion(version)) return;
                string path = await updates.DownloadUpdateAsync(null, CancellationToken.None);
                if (string.IsNullOrEmpty(path)) return;
                // The dispatcher hop is needed because the awaits can resume off the UI thread. If
                // the main window is not a MainWindow, the ?. skips opening the window.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                    (Application.Current.MainWindow as MainWindow)?.ShowUpdateReadyWindow(path, version));
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("check-updates (suppressed): " + ex.Message); }
        }

        // Public properties piped from App.xaml.cs OnStartup - PlatformAccountLibraryManager
        public string EaProfileName { get => _eaProfileName; set { if (_eaProfileName != value) { _eaProfileName = value; OnPropertyChanged(nameof(EaProfileName)); } } }
        /// <summary>
        /// The store-profile block below follows one pattern: compare, store, raise the property's
        /// own name. Each string field starts as string.Empty, so bindings see empty text rather
        /// than null until a caller writes null.
        /// </summary>
        public string EaMemberSince { get => _eaMemberSince; set { if (_eaMemberSince != value) { _eaMemberSince = value; OnPropertyChanged(nameof(EaMemberSince)); } } }
        public string EaAvatarUrl { get => _eaAvatarUrl; set { if (_eaAvatarUrl != value) { _eaAvatarUrl = value; OnPropertyChanged(nameof(EaAvatarUrl)); } } }
        public bool IsEaAccountVisible { get => _isEaAccountVisible; set { if (_isEaAccountVisible != value) { _isEaAccountVisible = value; OnPropertyChanged(nameof(IsEaAccountVisible)); } } }
        /// <summary>
        /// Also raises PlatformAccountHeader and IsEvmeRenAvatarVisible, because both getters read
        /// _isRiotAvatarVisible.
        /// </summary>
        public bool IsRiotAvatarVisible
        {
            get => _isRiotAvatarVisible;
            set
            {
                if (_isRiotAvatarVisible == value) return;
                _isRiotAvatarVisible = value;
                OnPropertyChanged(nameof(IsRiotAvatarVisible));
                OnPropertyChanged(nameof(PlatformAccountHeader));
                OnPropertyChanged(nameof(IsEvmeRenAvatarVisible));
            }
        }
        public string ValdemexProfileName { get => _valdemexProfileName; set { if (_valdemexProfileName != value) { _valdemexProfileName = value; OnPropertyChanged(nameof(ValdemexProfileName)); } } }
        public string ValdemexCountryCode { get => _valdemexCountryCode; set { if (_valdemexCountryCode != value) { _valdemexCountryCode = value; OnPropertyChanged(nameof(ValdemexCountryCode)); } } }
        public string ValdemexCountryFlagUrl { get => _valdemexCountryFlagUrl; set { if (_valdemexCountryFlagUrl != value) { _valdemexCountryFlagUrl = value; OnPropertyChanged(nameof(ValdemexCountryFlagUrl)); } } }
        public string ValdemexMemberSince { get => _valdemexMemberSince; set { if (_valdemexMemberSince != value) { _valdemexMemberSince = value; OnPropertyChanged(nameof(ValdemexMemberSince)); } } }
        public string ValdemexAvatarUrl { get => _valdemexAvatarUrl; set { if (_valdemexAvatarUrl != value) { _valdemexAvatarUrl = value; OnPropertyChanged(nameof(ValdemexAvatarUrl)); } } }
        public bool IsValdemexAccountVisible { get => _isValdemexAccountVisible; set { if (_isValdemexAccountVisible != value) { _isValdemexAccountVisible = value; OnPropertyChanged(nameof(IsValdemexAccountVisible)); } } }
        public string BattlenetProfileName { get => _battlenetProfileName; set { if (_battlenetProfileName != value) { _battlenetProfileName = value; OnPropertyChanged(nameof(BattlenetProfileName)); } } }
        public string BattlenetCountryCode { get => _battlenetCountryCode; set { if (_battlenetCountryCode != value) { _battlenetCountryCode = value; OnPropertyChanged(nameof(BattlenetCountryCode)); } } }
        public string BattlenetCountryFlagUrl { get => _battlenetCountryFlagUrl; set { if (_battlenetCountryFlagUrl != value) { _battlenetCountryFlagUrl = value; OnPropertyChanged(nameof(BattlenetCountryFlagUrl)); } } }
        public string BattlenetMemberSince { get => _battlenetMemberSince; set { if (_battlenetMemberSince != value) { _battlenetMemberSince = value; OnPropertyChanged(nameof(BattlenetMemberSince)); } } }
        public string BattlenetAvatarUrl { get => _battlenetAvatarUrl; set { if (_battlenetAvatarUrl != value) { _battlenetAvatarUrl = value; OnPropertyChanged(nameof(BattlenetAvatarUrl)); } } }
        public bool IsBattlenetAccountVisible { get => _isBattlenetAccountVisible; set { if (_isBattlenetAccountVisible != value) { _isBattlenetAccountVisible = value; OnPropertyChanged(nameof(IsBattlenetAccountVisible)); } } }
        public string PsnProfileName { get => _psnProfileName; set { if (_psnProfileName != value) { _psnProfileName = value; OnPropertyChanged(nameof(PsnProfileName)); } } }
        public string PsnCountryCode { get => _psnCountryCode; set { if (_psnCountryCode != value) { _psnCountryCode = value; OnPropertyChanged(nameof(PsnCountryCode)); } } }
        public string PsnCountryFlagUrl { get => _psnCountryFlagUrl; set { if (_psnCountryFlagUrl != value) { _psnCountryFlagUrl = value; OnPropertyChanged(nameof(PsnCountryFlagUrl)); } } }
        public string PsnMemberSince { get => _psnMemberSince; set { if (_psnMemberSince != value) { _psnMemberSince = value; OnPropertyChanged(nameof(PsnMemberSince)); } } }
        public string PsnAvatarUrl { get => _psnAvatarUrl; set { if (_psnAvatarUrl != value) { _psnAvatarUrl = value; OnPropertyChanged(nameof(PsnAvatarUrl)); } } }
        public bool IsPsnAccountVisible { get => _isPsnAccountVisible; set { if (_isPsnAccountVisible != value) { _isPsnAccountVisible = value; OnPropertyChanged(nameof(IsPsnAccountVisible)); } } }
        public string XboxCountryCode { get => _xboxCountryCode; set { if (_xboxCountryCode != value) { _xboxCountryCode = value; OnPropertyChanged(nameof(XboxCountryCode)); } } }
        public string XboxCountryFlagUrl { get => _xboxCountryFlagUrl; set { if (_xboxCountryFlagUrl != value) { _xboxCountryFlagUrl = value; OnPropertyChanged(nameof(XboxCountryFlagUrl)); } } }
        /// <summary>
        /// Integer tenure for the profile card; it starts at 0, like XboxGamerscore.
        /// </summary>
        public int XboxTenureYears { get => _xboxTenureYears; set { if (_xboxTenureYears != value) { _xboxTenureYears = value; OnPropertyChanged(nameof(XboxTenureYears)); } } }
        /// <summary>
        /// Compared by reference, so assigning a new brush of the same colour still raises a
        /// change.
        /// </summary>
        public Brush CustomBackgroundBrush
        {
            get => _customBackgroundBrush;
            set
            {
                if (!ReferenceEquals(_customBackgroundBrush, value))
                {
                    _customBackgroundBrush = value;
                    OnPropertyChanged(nameof(CustomBackgroundBrush));
                }
            }
        }
        /// <summary>
        /// Raises every backdrop and visibility property that reads this flag. A new derived
        /// property that reads it must be added here.
        /// </summary>
        public bool IsCustomBackgroundActive
        {
            get => _isCustomBackgroundActive;
            set
            {
                if (_isCustomBackgroundActive != value)
                {
                    _isCustomBackgroundActive = value;
                    OnPropertyChanged(nameof(IsCustomBackgroundActive));
                    OnPropertyChanged(nameof(CustomBackgroundVisibility));
                    OnPropertyChanged(nameof(AuroraVisibility));
                    OnPropertyChanged(nameof(PcGamesBackdropBrush));
                    OnPropertyChanged(nameof(PcGamesArtVisibility));
                    OnPropertyChanged(nameof(HomeBackdropBrush));
                    OnPropertyChanged(nameof(HomeArtVisibility));
                }
            }
        }
        /// <summary>
        /// Derived from IsCustomBackgroundActive; raised by that setter.
        /// </summary>
        public Visibility CustomBackgroundVisibility => IsCustomBackgroundActive ? Visibility.Visible : Visibility.Collapsed;

        // Now-playing backdrop: while a game runs, the active page's backdrop
        // turns transparent so the game's art can show through.
        // IsNowPlayingBackdropOpaque additionally hides the page art and the
        // aurora layer. With no game running every affordance below evaluates
        // exactly as before.
        private bool _isNowPlayingBackdropShowing;
        /// <summary>
        /// Only the two backdrop brushes depend on this flag, so only those are raised with it.
        /// </summary>
        public bool IsNowPlayingBackdropShowing
        {
            get => _isNowPlayingBackdropShowing;
            set
            {
                if (_isNowPlayingBackdropShowing == value) return;
                _isNowPlayingBackdropShowing = value;
                OnPropertyChanged(nameof(IsNowPlayingBackdropShowing));
                OnPropertyChanged(nameof(HomeBackdropBrush));
                OnPropertyChanged(nameof(PcGamesBackdropBrush));
            }
        }

        private bool _isNowPlayingBackdropOpaque;
        /// <summary>
        /// Opaque mode hides the page art and the aurora layer, so those three Visibility
        /// properties are raised.
        /// </summary>
        public bool IsNowPlayingBackdropOpaque
        {
            get => _isNowPlayingBackdropOpaque;
            set
            {
                if (_isNowPlayingBackdropOpaque == value) return;
                _isNowPlayingBackdropOpaque = value;
                OnPropertyChanged(nameof(IsNowPlayingBackdropOpaque));
                OnPropertyChanged(nameof(HomeArtVisibility));
                OnPropertyChanged(nameof(PcGamesArtVisibility));
                OnPropertyChanged(nameof(AuroraVisibility));
            }
        }

        /// <summary>
        /// Transparent when a custom background or now-playing art is showing, otherwise the
        /// current page brush. Example: a custom background with no game running gives Transparent.
        /// </summary>
        public Brush HomeBackdropBrush => IsCustomBackgroundActive || IsNowPlayingBackdropShowing ? Brushes.Transparent : PageBackgroundBrush;
        // Opaque now-playing art or a custom background hides the page art.
        public Visibility HomeArtVisibility => IsCustomBackgroundActive || IsNowPlayingBackdropOpaque ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Same rule as HomeBackdropBrush, for the PC games page.
        /// </summary>
        public Brush PcGamesBackdropBrush => IsCustomBackgroundActive || IsNowPlayingBackdropShowing ? Brushes.Transparent : PageBackgroundBrush;
        /// <summary>
        /// Visible only on the PC games page, and only when neither a custom background nor opaque
        /// now-playing art covers it.
        /// </summary>
        public Visibility PcGamesArtVisibility => IsPcGamesPage(_activePage) && !IsCustomBackgroundActive && !IsNowPlayingBackdropOpaque ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Collapsed on the Home, PC games and career pages, and whenever a custom background or
        /// opaque now-playing art is up; visible on other pages.
        /// </summary>
        public Visibility AuroraVisibility => IsCustomBackgroundActive || IsNowPlayingBackdropOpaque || IsHomePage(_activePage) || IsPcGamesPage(_activePage) || IsCareerPage(_activePage) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Page names are compared case-insensitively here, unlike the exact-case checks in
        /// TrackPageView and the PCGAMES backfill kick.
        /// </summary>
        private static bool IsHomePage(string page) => string.Equals(page, "HOME", StringComparison.OrdinalIgnoreCase);
        private static bool IsPcGamesPage(string page) => string.Equals(page, "PCGAMES", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Both career page names count, so the aurora is hidden on either one.
        /// </summary>
        private static bool IsCareerPage(string page) => string.Equals(page, "Career", StringComparison.OrdinalIgnoreCase) || string.Equals(page, "CareerProfile", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Clears both custom background sources, then recomputes through UpdateThemeBackgrounds so
        /// the brush and flag follow the cleared values.
        /// </summary>
        public void ApplyDefaultBackground()
        {
            SolidColorBackground = null;
            BackgroundImagePath = string.Empty;
            UpdateThemeBackgrounds();
        }

        /// <summary>
        /// The per-store identity properties from here on use the same compare-and-raise pattern.
        /// None of them raises PlatformAccountHeader, which reads only the Is…AccountVisible flags.
        /// </summary>
        public string Steam64Id { get => _steam64Id; set { if (_steam64Id != value) { _steam64Id = value; OnPropertyChanged(nameof(Steam64Id)); } } }
        public string SteamProfileName { get => _steamProfileName; set { if (_steamProfileName != value) { _steamProfileName = value; OnPropertyChanged(nameof(SteamProfileName)); } } }
        public string SteamProfileUrl { get => _steamProfileUrl; set { if (_steamProfileUrl != value) { _steamProfileUrl = value; OnPropertyChanged(nameof(SteamProfileUrl)); } } }
        public string SteamCountryCode { get => _steamCountryCode; set { if (_steamCountryCode != value) { _steamCountryCode = value; OnPropertyChanged(nameof(SteamCountryCode)); } } }
        public string SteamMemberSince { get => _steamMemberSince; set { if (_steamMemberSince != value) { _steamMemberSince = value; OnPropertyChanged(nameof(SteamMemberSince)); } } }
        public string SteamAvatarUrl { get => _steamAvatarUrl; set { if (_steamAvatarUrl != value) { _steamAvatarUrl = value; OnPropertyChanged(nameof(SteamAvatarUrl)); } } }
        public string SteamCountryFlagUrl { get => _steamCountryFlagUrl; set { if (_steamCountryFlagUrl != value) { _steamCountryFlagUrl = value; OnPropertyChanged(nameof(SteamCountryFlagUrl)); } } }

        public string GogProfileName { get => _gogProfileName; set { if (_gogProfileName != value) { _gogProfileName = value; OnPropertyChanged(nameof(GogProfileName)); } } }
        public string GogProfileUrl { get => _gogProfileUrl; set { if (_gogProfileUrl != value) { _gogProfileUrl = value; OnPropertyChanged(nameof(GogProfileUrl)); } } }
        public string GogCountryCode { get => _gogCountryCode; set { if (_gogCountryCode != value) { _gogCountryCode = value; OnPropertyChanged(nameof(GogCountryCode)); } } }
        public string GogCountryFlagEmoji { get => _gogCountryFlagEmoji; set { if (_gogCountryFlagEmoji != value) { _gogCountryFlagEmoji = value; OnPropertyChanged(nameof(GogCountryFlagEmoji)); } } }
        public string GogMemberSince { get => _gogMemberSince; set { if (_gogMemberSince != value) { _gogMemberSince = value; OnPropertyChanged(nameof(GogMemberSince)); } } }
        public string GogCountryFlagUrl { get => _gogCountryFlagUrl; set { if (_gogCountryFlagUrl != value) { _gogCountryFlagUrl = value; OnPropertyChanged(nameof(GogCountryFlagUrl)); } } }
        public string GogAvatarUrl { get => _gogAvatarUrl; set { if (_gogAvatarUrl != value) { _gogAvatarUrl = value; OnPropertyChanged(nameof(GogAvatarUrl)); } } }

        public string EvmeRenProfileName { get => _evmeRenProfileName; set { if (_evmeRenProfileName != value) { _evmeRenProfileName = value; OnPropertyChanged(nameof(EvmeRenProfileName)); } } }
        public string EvmeRenCountryCode { get => _evmeRenCountryCode; set { if (_evmeRenCountryCode != value) { _evmeRenCountryCode = value; OnPropertyChanged(nameof(EvmeRenCountryCode)); } } }
        public string EvmeRenCountryFlagUrl { get => _evmeRenCountryFlagUrl; set { if (_evmeRenCountryFlagUrl != value) { _evmeRenCountryFlagUrl = value; OnPropertyChanged(nameof(EvmeRenCountryFlagUrl)); } } }
        public string EvmeRenMemberSince { get => _evmeRenMemberSince; set { if (_evmeRenMemberSince != value) { _evmeRenMemberSince = value; OnPropertyChanged(nameof(EvmeRenMemberSince)); } } }

        public string GogUserId { get => _gogUserId; set { if (_gogUserId != value) { _gogUserId = value; OnPropertyChanged(nameof(GogUserId)); } } }

        public string EpicDisplayName { get => _epicDisplayName; set { if (_epicDisplayName != value) { _epicDisplayName = value; OnPropertyChanged(nameof(EpicDisplayName)); } } }
        public string EpicAccountId { get => _epicAccountId; set { if (_epicAccountId != value) { _epicAccountId = value; OnPropertyChanged(nameof(EpicAccountId)); } } }
        public string EpicCountryCode { get => _epicCountryCode; set { if (_epicCountryCode != value) { _epicCountryCode = value; OnPropertyChanged(nameof(EpicCountryCode)); } } }
        public string EpicCountryFlagUrl { get => _epicCountryFlagUrl; set { if (_epicCountryFlagUrl != value) { _epicCountryFlagUrl = value; OnPropertyChanged(nameof(EpicCountryFlagUrl)); } } }

        public string EaDisplayName { get => _eaDisplayName; set { if (_eaDisplayName != value) { _eaDisplayName = value; OnPropertyChanged(nameof(EaDisplayName)); } } }
        public string EaUserId { get => _eaUserId; set { if (_eaUserId != value) { _eaUserId = value; OnPropertyChanged(nameof(EaUserId)); } } }
        public string EaCountryCode { get => _eaCountryCode; set { if (_eaCountryCode != value) { _eaCountryCode = value; OnPropertyChanged(nameof(EaCountryCode)); } } }
        public string EaCountryFlagUrl { get => _eaCountryFlagUrl; set { if (_eaCountryFlagUrl != value) { _eaCountryFlagUrl = value; OnPropertyChanged(nameof(EaCountryFlagUrl)); } } }

        public string XboxGamertag { get => _xboxGamertag; set { if (_xboxGamertag != value) { _xboxGamertag = value; OnPropertyChanged(nameof(XboxGamertag)); } } }
        public string XboxXuid { get => _xboxXuid; set { if (_xboxXuid != value) { _xboxXuid = value; OnPropertyChanged(nameof(XboxXuid)); } } }
        public string XboxGamerPicUrl { get => _xboxGamerPicUrl; set { if (_xboxGamerPicUrl != value) { _xboxGamerPicUrl = value; OnPropertyChanged(nameof(XboxGamerPicUrl)); } } }
        public int XboxGamerscore { get => _xboxGamerscore; set { if (_xboxGamerscore != value) { _xboxGamerscore = value; OnPropertyChanged(nameof(XboxGamerscore)); } } }

        /// <summary>
        /// Backing fields for the account properties above, initialized to empty strings, false or
        /// 0.
        /// </summary>
        private string _eaProfileName = string.Empty;
        private string _eaMemberSince = string.Empty;
        private string _eaAvatarUrl = string.Empty;
        private bool _isEaAccountVisible = false;
        private bool _isRiotAvatarVisible = false;

        private string _valdemexProfileName = string.Empty;
        private string _valdemexCountryCode = string.Empty;
        private string _valdemexCountryFlagUrl = string.Empty;
        private string _valdemexMemberSince = string.Empty;
        private string _valdemexAvatarUrl = string.Empty;
        private bool _isValdemexAccountVisible = false;

        private string _battlenetProfileName = string.Empty;
        private string _battlenetCountryCode = string.Empty;
        private string _battlenetCountryFlagUrl = string.Empty;
        private string _battlenetMemberSince = string.Empty;
        private string _battlenetAvatarUrl = string.Empty;
        private bool _isBattlenetAccountVisible = false;

        private string _psnProfileName = string.Empty;
        private string _psnCountryCode = string.Empty;
        private string _psnCountryFlagUrl = string.Empty;
        private string _psnMemberSince = string.Empty;
        private string _psnAvatarUrl = string.Empty;
        private bool _isPsnAccountVisible = false;

        private string _xboxCountryCode = string.Empty;
        private string _xboxCountryFlagUrl = string.Empty;
        private int _xboxTenureYears;

        private Brush _customBackgroundBrush;
        private bool _isCustomBackgroundActive;

        private string _steam64Id = string.Empty;
        private string _steamProfileName = string.Empty;
        private string _steamProfileUrl = string.Empty;
        private string _steamCountryCode = string.Empty;
        private string _steamMemberSince = string.Empty;
        private string _steamAvatarUrl = string.Empty;
        private string _steamCountryFlagUrl = string.Empty;

        private string _gogProfileName = string.Empty;
        private string _gogProfileUrl = string.Empty;
        private string _gogCountryCode = string.Empty;
        private string _gogCountryFlagEmoji = string.Empty;
        private string _gogMemberSince = string.Empty;
        private string _gogCountryFlagUrl = string.Empty;
        private string _gogAvatarUrl = string.Empty;

        private string _evmeRenProfileName = string.Empty;
        private string _evmeRenCountryCode = string.Empty;
        private string _evmeRenCountryFlagUrl = string.Empty;
        private string _evmeRenMemberSince = string.Empty;

        private string _gogUserId = string.Empty;
        private string _epicDisplayName = string.Empty;
        private string _epicAccountId = string.Empty;
        /// <summary>
        /// Backs EpicProfileName and EpicMemberSince, which are declared further down among the
        /// detail image sources.
        /// </summary>
        private string _epicProfileName = string.Empty;
        private string _epicMemberSince = string.Empty;
        private string _epicCountryCode = string.Empty;
        private string _epicCountryFlagUrl = string.Empty;

        private string _eaDisplayName = string.Empty;
        private string _eaUserId = string.Empty;
        private string _eaCountryCode = string.Empty;
        private string _eaCountryFlagUrl = string.Empty;
        private string _xboxGamertag = string.Empty;
        private string _xboxXuid = string.Empty;
        private string _xboxGamerPicUrl = string.Empty;
        private int _xboxGamerscore;
        /// <summary>
        /// Field initializer, so the grouping setting is read from settings when the object is
        /// built, before the constructor body runs.
        /// </summary>
        private bool _groupLibraryByTitle = EvmeRen.Services.Core.SettingsService.GetGroupLibraryByTitle();

        /// <summary>
        /// Backing field for Games. The setter keeps the CollectionChanged subscription on
        /// whichever collection is current.
        /// </summary>
        private ObservableCollection<GameData> _games;
        public ObservableCollection<GameData> Games
        {
            get => _games;
            // Detaches from the old collection before attaching to the new one, so a replaced
            // collection no longer drives refreshes. Only Games and HasGames are raised; Home
            // surfaces and server counts follow later collection changes or a
            // RaiseHomeStateChanged call.
            set
            {
                if (_games != null) _games.CollectionChanged -= OnGamesCollectionChanged;
                _games = value;
                if (_games != null) _games.CollectionChanged += OnGamesCollectionChanged;
                OnPropertyChanged(nameof(Games));
                OnPropertyChanged(nameof(HasGames));
            }
        }

        /// <summary>
        /// Trashed games don't count. A library holding only trashed games is treated as empty, so
        /// the first-run hero can show.
        /// </summary>
        public bool HasGames => LibraryGameCount > 0;

        /// <summary>
        /// A change is saved to settings at once, before the notification.
        /// </summary>
        public bool GroupLibraryByTitle
        {
            get => _groupLibraryByTitle;
            set
            {
                if (_groupLibraryByTitle != value)
                {
                    _groupLibraryByTitle = value;
                    EvmeRen.Services.Core.SettingsService.SetGroupLibraryByTitle(value);
                    OnPropertyChanged(nameof(GroupLibraryByTitle));
                }
            }
        }

        // Batched / coalesced library-notification refresh. A platform walk can
        // raise library-changed notifications hundreds of times; running the full
        // refresh cascade synchronously for each one saturates the UI thread.
        // Coalescing collapses a burst of them into ONE trailing refresh.
        /// <summary>
        /// Set when a library change notification is suppressed (view not visible).
        /// OnViewBecameVisible checks this flag and triggers a Home-state refresh if true.
        /// </summary>
        internal bool HomeStateIsStale { get; set; } = true; // fresh install: HomeStateObserver must see a first call so the first-run hero shows

        /// <summary>
        /// Created on first use by ScheduleGamesChangedRefresh and then reused, so there is at most
        /// one pending trailing refresh.
        /// </summary>
        private DispatcherTimer _gamesChangedCoalesce;

        /// <summary>
        /// Runs on every add, remove or reset of the current Games collection.
        /// </summary>
        private void OnGamesCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The first-run hero / welcome-back header / quick-actions / dashboard
            // visibility all flip on whether the library is empty. HasGames is
            // cheap, so re-evaluate it synchronously.
            OnPropertyChanged(nameof(HasGames));
            // Everything else stays behind the coalesced timer — it is the
            // expensive part.
            ScheduleGamesChangedRefresh();
        }

        /// <summary>
        /// Trailing debounce. Each call stops and restarts a 120 ms timer, so the expensive refresh
        /// runs once, 120 ms after the last change in a burst. Example: 300 adds 5 ms apart produce
        /// one tick about 120 ms after the last add. Off the UI thread there is no coalescing; the
        /// cascade runs on every call.
        /// </summary>
        private void ScheduleGamesChangedRefresh()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Fallback for callers off the UI thread / without a dispatcher:
            // run the cascade directly.
            if (dispatcher == null || !dispatcher.CheckAccess())
            {
                RaiseHomeStateChanged();
                ReportPcLibraryCountsToSpecs();
                return;
            }

            try
            {
                if (_gamesChangedCoalesce == null)
                {
                    // Created on the UI dispatcher at Background priority, so the tick waits
                    // behind input and layout work.
                    _gamesChangedCoalesce = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
                    {
                        Interval = TimeSpan.FromMilliseconds(120),
                    };
                    _gamesChangedCoalesce.Tick += (s, args) =>
                    {
                        // Stopping first makes the tick one-shot until the next change restarts
                        // the timer.
                        _gamesChangedCoalesce.Stop();
                        try
                        {
                            // First non-empty library: the next cold launch lands on PC GAMES.
                            try
                            {
                                // The persisted flag makes this a one-time switch: the first time
                                // the collection is non-empty, the default start page becomes
                                // PCGAMES. It counts raw entries, trashed ones included.
                                if ((_games?.Count ?? 0) > 0 && !EvmeRen.Services.Core.SettingsService.GetDefaultWindowAutoSwitched())
                                {
                                    EvmeRen.Services.Core.SettingsService.SetDefaultWindowAutoSwitched(true);
                                    EvmeRen.Services.Core.SettingsService.SetDefaultWindow("PCGAMES");
                                }
                            }
                            catch { }

                            // Onboarding lock: re-evaluate live against the library and
                            // the ROM library, and release on the first real game.
                            // Best-effort: never lets a lock hiccup break the refresh.
                            try
                            {
                                // App.Services is dereferenced without ?. here; a null provider
                                // throws inside this try and only the lock step is skipped.
                                var lockSvc = App.Services.GetService<EvmeRen.Services.Core.OnboardingLockService>();
                                int romCount = 0;
                                try { romCount = App.Services.GetService<EvmeRen.Services.Retro.IRomLibraryService>()?.Games.Count ?? 0; }
                                catch { romCount = 0; }
                                // The lock is re-evaluated from the non-trashed count and the ROM
                                // library count. A failed ROM lookup counts as 0.
                                lockSvc?.Reevaluate(LibraryGameCount, romCount);
                                // Any entry in the collection completes onboarding.
                                if ((_games?.Count ?? 0) > 0) lockSvc?.CompleteOnboarding();
                            }
                            catch { }

                            // Refresh Home state only while Home is the active page;
                            // otherwise mark it stale for a later refresh.
                            bool homeVisible = string.Equals(ActivePage, "HOME", StringComparison.OrdinalIgnoreCase);
                            // Home surfaces refresh only while Home is the active page. Otherwise
                            // HomeStateIsStale is set, and this tick does not clear it.
                            if (homeVisible) RaiseHomeStateChanged();
                            else HomeStateIsStale = true;
                            // Server counts are reported whatever page is active.
                            ReportPcLibraryCountsToSpecs();
                        }
                        catch { /* keep the refresh best-effort */ }
                    };
                }
                // Stop then Start resets the 120 ms countdown, which is what gives the
                // trailing-edge behaviour.
                _gamesChangedCoalesce.Stop();
                _gamesChangedCoalesce.Start();
            }
            catch
            {
                // Never let the coalescing plumbing hide a genuine refresh.
                RaiseHomeStateChanged();
                // If the timer setup throws, the cascade runs at once, so the coalescing code
                // cannot swallow a change.
                ReportPcLibraryCountsToSpecs();
            }
        }

        // Keeps the server's per-device PC library counts in sync whenever the
        // library changes, because a library usually grows AFTER login.
        // Best-effort and non-blocking.
        private void ReportPcLibraryCountsToSpecs()
        {
            // Reports two numbers. Example: 10 entries, 3 of them trashed, and 4 of the other 7
            // with status "INSTALLED" (case-insensitive) report total 7 and installed 4. A null
            // status does not match.
            try
            {
                int total = LibraryGameCount;
                int installed = System.Linq.Enumerable.Count(LibraryGames, g => string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase));
                App.Services?.GetService<EvmeRen.Services.Server.SystemSpecsClient>()
                    ?.ReportPcLibraryCount(total, installed);
                // Also refresh the installed-game counts, debounced.
                // Snapshot the library to a plain list on the UI thread first; the
                // debounced upload only ever sees the immutable snapshot.
                var installedSnapshot = new List<GameData>(LibraryGames);
                // The lambda returns the list copied above, so the installed-counts reporter sees
                // a fixed snapshot rather than the live collection. 5000 is passed as that
                // reporter's debounce value.
                App.Services?.GetService<EvmeRen.Services.Server.InstalledCountsReporter>()
                    ?.TriggerAsync(() => installedSnapshot, 5000);
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// The same collection instance as Games, trashed entries included.
        /// </summary>
        public ObservableCollection<GameData> HistoricalGames => Games;

        // The library = every game NOT parked in the Trash. Removal is a SOFT
        // delete (GameData.IsRemovedFromLibrary), so trashed games stay in the
        // underlying collection for Restore and must be filtered OUT here.
        public IEnumerable<GameData> LibraryGames
        {
            // Lazy iterator over the live collection, re-run on each enumeration. Changing the
            // collection during enumeration throws, so code that needs the items later copies them
            // first, as ReportPcLibraryCountsToSpecs does.
            get
            {
                var all = _games;
                if (all == null) yield break;
                foreach (var g in all)
                    if (g != null && !g.IsRemovedFromLibrary) yield return g;
            }
        }
        /// <summary>
        /// Linear count on every read. HasGames, CanRefreshLibrary, LibraryGamesCount and the
        /// VisibleGamesCount fallback all call it.
        /// </summary>
        public int LibraryGameCount
        {
            get
            {
                int n = 0;
                var all = _games;
                if (all == null) return 0;
                foreach (var g in all)
                    if (g != null && !g.IsRemovedFromLibrary) n++;
                return n;
            }
        }
        /// <summary>
        /// Settable with no notification, so bindings see a new PendingGames collection only
        /// through a wider refresh.
        /// </summary>
        public ObservableCollection<GameData> PendingGames { get; set; }

        /// <summary>
        /// Public delegate field, null until a caller assigns it.
        /// </summary>
        public Func<Task> SaveLibraryAsync;

        // Per-platform total-games-found values, set by the platform managers
        // at the end of a scan.
        public int TotalGamesFromSteam { get; set; }
        /// <summary>
        /// The platform scan totals are plain auto-properties and raise no change notification.
        /// </summary>
        public int TotalInstalledSteamGames { get; set; }
        public int TotalNotInstalledSteamGames { get; set; }
        public bool GOGNeedResume { get; set; }
        public int TotalGamesFromGOG { get; set; }
        public int TotalInstalledGOGGames { get; set; }
        public int TotalNotInstalledGOGGames { get; set; }
        public int TotalGamesFromEA { get; set; }

        // VM-backed scan-result caches used by the platform managers.
        public string[] TitleArray { get; set; } = new string[0];
        /// <summary>
        /// Scan caches start as empty arrays rather than null.
        /// </summary>
        public string[] ResumeArray { get; set; } = new string[0];

        public string[] GOGResumeArray { get; set; } = new string[0];
        public string[] ListofGOGGameNamesArray { get; set; } = new string[0];
        public long[] ListofGOGGameIDsArray { get; set; } = new long[0];
        public string[] ScannedGOGGameNames { get; set; } = new string[0];
        public string[] ScannedGOGGameIDs { get; set; } = new string[0];
        public string[] ScannedGOGdotExes { get; set; } = new string[0];
        public string[] GOGTitleArray { get; set; } = new string[0];

        // CareerStats object instance.
        public CareerStats CareerStats { get; set; }
        #region Selected Hardware State

        private GameData _selectedGame = null;
        /// <summary>
        /// Compared by reference. A usage telemetry action is sent only for a non-null new
        /// selection, and a telemetry failure cannot block the selection.
        /// </summary>
        public GameData SelectedGame
        {
            get => _selectedGame;
            set
            {
                if (!ReferenceEquals(_selectedGame, value))
                {
                    _selectedGame = value;
                    OnPropertyChanged(nameof(SelectedGame));
                    if (value != null)
                    {
                        try { EvmeRen.Services.Telemetry.UsageTelemetry.Action($"game.open {value.Platform} {value.Name}"); }
                        catch { }
                    }
                }
            }
        }
        #endregion

        #region Background State

        private string _backgroundImagePath = string.Empty;
        /// <summary>
        /// Changing the path does not rebuild the brush. UpdateThemeBackgrounds has to be called
        /// afterwards, as ApplyDefaultBackground does.
        /// </summary>
        public string BackgroundImagePath
        {
            get => _backgroundImagePath;
            set
            {
                if (_backgroundImagePath != value)
                {
                    _backgroundImagePath = value;
                    OnPropertyChanged(nameof(BackgroundImagePath));
                }
            }
        }

        private Brush _solidColorBackground = null;
        /// <summary>
        /// Compared by reference. Like the image path, it takes effect only after
        /// UpdateThemeBackgrounds.
        /// </summary>
        public Brush SolidColorBackground
        {
            get => _solidColorBackground;
            set
            {
                if (!ReferenceEquals(_solidColorBackground, value))
                {
                    _solidColorBackground = value;
                    OnPropertyChanged(nameof(SolidColorBackground));
                }
            }
        }

        /// <summary>
        /// Starts as a brush of DefaultBackgroundColor. UpdateThemeBackgrounds assigns a new brush
        /// instance on each call, so its reference check passes and notifications are raised every
        /// time.
        /// </summary>
        private Brush _pageBackgroundBrush = new SolidColorBrush(DefaultBackgroundColor);
        public Brush PageBackgroundBrush
        {
            get => _pageBackgroundBrush;
            set
            {
                if (!ReferenceEquals(_pageBackgroundBrush, value))
                {
                    _pageBackgroundBrush = value;
                    OnPropertyChanged(nameof(PageBackgroundBrush));
                    OnPropertyChanged(nameof(HomeBackdropBrush));
                    OnPropertyChanged(nameof(PcGamesBackdropBrush));
                }
            }
        }

        /// <summary>
        /// Initial accent, used when no valid saved accent is found in the constructor.
        /// </summary>
        private Color _animationAccentColor = Color.FromRgb(0, 200, 83);
        public Color AnimationAccentColor
        {
            get => _animationAccentColor;
            set
            {
                if (_animationAccentColor != value)
                {
                    _animationAccentColor = value;
                    OnPropertyChanged(nameof(AnimationAccentColor));
                }
            }
        }

        /// <summary>
        /// Rebuilds the page and custom background brushes. The page brush is reset first and the
        /// selection highlight is synced to the solid colour. A solid colour wins over an image:
        /// with both set, the solid colour is used and the image is not loaded.
        /// </summary>
        public void UpdateThemeBackgrounds()
        {
            try
            {
                PageBackgroundBrush = new SolidColorBrush(DefaultBackgroundColor);
                Helpers.SelectionHighlight.Instance.SyncFromBackground(SolidColorBackground);
                if (SolidColorBackground != null)
                {
                    CustomBackgroundBrush = SolidColorBackground;
                    IsCustomBackgroundActive = true;
                    return;
                }
                // The image path is validated before loading; a path that passes but decodes to
                // null falls through to clearing the custom background.
                if (EvmeRen.Services.Core.ThemeSettings.IsValidImagePath(BackgroundImagePath))
                {
                    var bitmap = Helpers.Imaging.GatedBitmap.FromUri(BackgroundImagePath, 0, 0);
                    if (bitmap != null)
                    {
                        var imageBrush = new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill };
                        // Freezing makes the brush read-only, which lets WPF share it across
                        // threads and skip change tracking.
                        imageBrush.Freeze();
                        CustomBackgroundBrush = imageBrush;
                        IsCustomBackgroundActive = true;
                        return;
                    }
                }
                // Neither source applied, so the custom background is cleared; an exception
                // anywhere above ends the same way.
                CustomBackgroundBrush = null;
                IsCustomBackgroundActive = false;
            }
            catch (Exception)
            {
                CustomBackgroundBrush = null;
                IsCustomBackgroundActive = false;
            }
        }
        #endregion

        #region Backlog and Feature Access

        /// <summary>
        /// Adds backlog games to the backlog view-model without removing anything. Games with no
        /// backlog type or with the backlog completed are skipped. Games already in either list are
        /// skipped, using GameData's equality. The type is matched case-insensitively against the
        /// two list names; other type values are ignored.
        /// </summary>
        public void PopulateBacklogFromGames(BacklogViewModel backlogVm)
        {
            if (Games == null) return;
            var alreadyListed = new HashSet<GameData>(backlogVm.SinglePlayerBacklogGames);
            foreach (var g in backlogVm.MultiPlayerBacklogGames) alreadyListed.Add(g);
            foreach (var game in Games)
            {
                if (string.IsNullOrEmpty(game.BacklogType) || game.BacklogCompleted) continue;
                if (alreadyListed.Contains(game)) continue;
                if (string.Equals(game.BacklogType, "SINGLE-PLAYER", StringComparison.OrdinalIgnoreCase))
                    backlogVm.SinglePlayerBacklogGames.Add(game);
                else if (string.Equals(game.BacklogType, "MULTIPLAYER", StringComparison.OrdinalIgnoreCase))
                    backlogVm.MultiPlayerBacklogGames.Add(game);
            }
        }

        /// <summary>
        /// Records page analytics. A breadcrumb is written for every page. Locked feature pages
        /// stop after the breadcrumb. The page switches below match exact case, so an unlisted
        /// spelling gets a null page key.
        /// </summary>
        private void TrackPageView(string page)
        {
            SessionLifecycleLogger.RecordBreadcrumb("Page: " + page);

            string featureId = page switch
            {
                "Backlog" => "backlog_page_unlocked",
                "History" => "history_page_unlocked",
                "Completed" => "completed_page_unlocked",
                "Journal" => "journal_page_unlocked",
                "Retro" => "retro_page_unlocked",
                _ => null,
            };
            // Pages without a feature id are tracked unconditionally; a feature page is tracked
            // only when it is owned.
            if (featureId != null && !IsFeatureUnlocked(featureId)) return;

            string pageKey = page switch
            {
                "Backlog" => "backlog",
                "Store" => "store",
                "CareerProfile" => "career",
                "Career" => "career",
                "History" => "history",
                "Completed" => "completed",
                "Journal" => "journal",
                "Retro" => "retro",
                "Pulse" => "pulse",
                "PCGAMES" => "pcgames",
                "HOME" => "home",
                "Rankings" => "rankings",
                _ => null,
            };
            // A null key skips the page-visit record, but PageDwellTracker.EnterPage is still
            // called with it.
            if (pageKey != null) EvmeRen.Services.Server.ActivityEvents.RecordPageVisit(pageKey);
            EvmeRen.Services.Telemetry.PageDwellTracker.EnterPage(pageKey);

            var tracker = App.Services.GetService<EvmeRen.Services.Career.ActivityTracker>();
            if (tracker == null) return;

            // Only three pages feed a challenge event; the others end here after the dwell update.
            EvmeRen.Models.ActivityType? challenge = page switch
            {
                "Backlog" => EvmeRen.Models.ActivityType.BacklogPageViewed,
                "Store" => EvmeRen.Models.ActivityType.StorePageViewed,
                "Career" => EvmeRen.Models.ActivityType.CareerPageViewed,
                _ => (EvmeRen.Models.ActivityType?)null,
            };
            if (challenge.HasValue) tracker.TrackChallengeOnly(challenge.Value, null);
        }

        /// <summary>
        /// Returns false (locked) when the entitlements service is missing or throws.
        /// IsNavPageLocked takes the opposite default.
        /// </summary>
        public bool IsFeatureUnlocked(string featureId)
        {
            try
            {
                var svc = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                return svc?.IsOwned(featureId) ?? false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Updates only the backlog paywall flag. If the service is missing or the check throws,
        /// the flag keeps its current value.
        /// </summary>
        public async Task UpdateBacklogButtonStatesAsync()
        {
            try
            {
                var svc = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                if (svc != null)
                {
                    bool isBacklogUnlocked = await svc.IsOwnedAsync("backlog_page_unlocked");
                    IsBacklogPaywallActive = !isBacklogUnlocked;
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the unlock flow. On purchase it clears the history, backlog, journal and retro
        /// paywall flags, refreshes nav locks and speedrun affordances, and shows a modal success
        /// dialog before returning true. A failure shows an error dialog; any outcome without a
        /// purchase returns false.
        /// </summary>
        public async Task<bool> HandlePaywallUnlockAsync(Window ownerWindow, string featureId, string storeItemId, string achievementId, string featureName)
        {
            try
            {
                bool purchased = await EvmeRen.Services.Economy.PaywallUnlockService.TryUnlockFeatureAsync(ownerWindow, featureId, storeItemId, achievementId);
                if (purchased)
                {
                    IsBacklogPaywallActive = false;
                    IsHistoryPaywallActive = false;
                    IsJournalPaywallActive = false;
                    IsRetroPaywallActive = false;
                    RefreshNavLockStates();
                    RefreshSpeedrunAffordances();
                    new EvmeRen.Views.Dialogs.ConfirmationDialog(
                        "Success",
                        () => string.Format(Helpers.Localization.LocalizationManager.Tr("{0} has been unlocked!"), featureName),
                        false) { Owner = ownerWindow }.ShowDialog();
                    return true;
                }
            }
            catch (Exception)
            {
                new EvmeRen.Views.Dialogs.ConfirmationDialog(
                    "Error",
                    () => Helpers.Localization.LocalizationManager.Tr("Failed to complete purchase. Please try again."),
                    false) { Owner = ownerWindow }.ShowDialog();
            }
            return false;
        }
        #endregion

        #region Window State Management

        private bool _needResume = false;
        /// <summary>
        /// Same compare-and-raise pattern as the other flags.
        /// </summary>
        public bool NeedResume { get => _needResume; set { if (_needResume != value) { _needResume = value; OnPropertyChanged(nameof(NeedResume)); } } }

        /// <summary>
        /// Loaded from settings by the field initializer when the object is built.
        /// </summary>
        private string _currentDisplayMode = EvmeRen.Services.Core.SettingsService.LoadDisplayModeFromSettings();

        #endregion

        #region Games View state

        /// <summary>
        /// Raises on every write, even when the value is unchanged, and does not save to settings.
        /// </summary>
        public string CurrentDisplayMode
        {
            get => _currentDisplayMode;
            set
            {
                _currentDisplayMode = value;
                OnPropertyChanged(nameof(CurrentDisplayMode));
            }
        }

        private string _currentHistoryFilter = "All";

        /// <summary>
        /// Same unconditional raise as CurrentDisplayMode; it starts at "All".
        /// </summary>
        public string CurrentHistoryFilter
        {
            get => _currentHistoryFilter;
            set
            {
                _currentHistoryFilter = value;
                OnPropertyChanged(nameof(CurrentHistoryFilter));
            }
        }

        private string _currentGamesFilter = EvmeRen.Services.Core.SettingsService.LoadGamesFilterFromSettings();
        /// <summary>
        /// Seeded from settings at construction and raised on every write.
        /// </summary>
        public string CurrentGamesFilter
        {
            get => _currentGamesFilter;
            set
            {
                _currentGamesFilter = value;
                OnPropertyChanged(nameof(CurrentGamesFilter));
            }
        }

        //Search placeholder handler

        public string GetSearchPlaceholderText()
        {
            // Returns SearchPlaceholderText when that getter produces non-empty text. While games
            // are being added it is returned even when empty. Otherwise the resting placeholder is
            // built directly.
            if (!string.IsNullOrEmpty(SearchPlaceholderText))
            {
                return SearchPlaceholderText;
            }

            if (IsAddingGames)
            {
                return SearchPlaceholderText;
            }

            return BuildRestingSearchPlaceholder();
        }

        // The visible tally follows the visible card count: VisibleGamesCount is
        // FilterService's visible count; falls back to LibraryGameCount before
        // a count is available.
        public int VisibleGamesCount
        {
            // FilterService reports a negative value before it has counted. Example: -1 returns
            // LibraryGameCount instead.
            get
            {
                int n = EvmeRen.Services.Data.FilterService.VisibleCount;
                return n >= 0 ? n : LibraryGameCount;
            }
        }

        /// <summary>
        /// The resting placeholder combines the visible count, the library total, the active
        /// platform keys, the view filter and the narrowing label.
        /// </summary>
        private string BuildRestingSearchPlaceholder() =>
            Helpers.SearchPlaceholderTextBuilder.Build(
                VisibleGamesCount,
                LibraryGameCount,
                EvmeRen.Services.Data.FilterService.ActivePlatformKeys,
                EvmeRen.Services.Data.FilterService.ActiveViewFilter,
                NarrowingDisplayLabel);

        /// <summary>
        /// Lets a caller refresh the placeholder after FilterService state changes, which this
        /// object does not observe.
        /// </summary>
        public void RefreshSearchPlaceholder() => OnPropertyChanged(nameof(SearchPlaceholderText));

        public string GetHistorySearchPlaceholderText()
        {
            // Counts HistoricalGames, which is the whole Games collection, trashed entries
            // included.
            return $"SEARCH {HistoricalGames.Count} GAMES...";
        }

        //Games Refresh Button logic
        public bool CanRefreshLibrary
        {
            // Needs at least one game that is not trashed. It has no change notification of its
            // own.
            get => LibraryGameCount >= 1;
        }
        #endregion

        #region Page Management

        /// <summary>
        /// Home is the initial page, which the Home-visibility checks in the coalesced refresh rely
        /// on.
        /// </summary>
        private string _activePage = "HOME";
        public string ActivePage
        {
            get { return _activePage; }
            set
            {
                // A real change runs, in order: diagnostic log, help context, property raises,
                // page tracking, and the video backfill kick on PCGAMES. The kick matches the page
                // name exactly, unlike IsPcGamesPage.
                if (_activePage != value)
                {
                    Helpers.NavDiag.Log($"ActivePage CHANGED '{_activePage}' -> '{value}'  | journalPaywall={_isJournalPaywallActive} historyPaywall={_isHistoryPaywallActive} retroPaywall={_isRetroPaywallActive}");
                    _activePage = value;
                    try { Helpers.Help.HelpContextProvider.SetPage(value); } catch { }
                    OnPropertyChanged(nameof(ActivePage));
                    OnPropertyChanged(nameof(IsStatusLabelVisible));
                    OnPropertyChanged(nameof(AuroraVisibility));
                    OnPropertyChanged(nameof(PcGamesArtVisibility));
                    TrackPageView(value);

                    // While the user is ON the PC GAMES page, backfill video
                    // metadata for games never probed before. The sweep stops
                    // as soon as the user leaves the page.
                    if (value == "PCGAMES")
                        TryKickVideoBackfillSweep();
                }
            }
        }

        // ── Video metadata backfill sweep ──
        private DateTime _lastVideoBackfillKickUtc = DateTime.MinValue;
        /// <summary>
        /// Minimum gap of one minute between backfill kicks.
        /// </summary>
        private static readonly TimeSpan VideoBackfillKickCooldown = TimeSpan.FromMinutes(1);

        /// <summary>
        /// The timestamp is updated before the empty-library check, so an empty library also uses
        /// up the cooldown. Example: entering at t=0 starts a sweep, returning at 40 s does
        /// nothing, returning at 70 s starts another.
        /// </summary>
        private void TryKickVideoBackfillSweep()
        {
            try
            {
                var now = DateTime.UtcNow;
                if (now - _lastVideoBackfillKickUtc < VideoBackfillKickCooldown) return;
                _lastVideoBackfillKickUtc = now;
                if (Games == null || Games.Count == 0) return;

                // Snapshot copy, so the sweep does not enumerate the live collection while it
                // changes.
                var snapshot = new System.Collections.Generic.List<EvmeRen.Models.GameData>(Games);
                // The returned task is not awaited. The last argument is a predicate that turns
                // false once the user leaves PCGAMES, which is how the sweep stops.
                EvmeRen.Services.Platform.GameVideoMetadataService.Current.RunBackfillSweepAsync(
                    snapshot,
                    VideoBackfillKickBatchSize,
                    CancellationToken.None,
                    null,
                    TimeSpan.Zero,
                    TimeSpan.FromMinutes(2.5),
                    () => ActivePage == "PCGAMES");
            }
            catch { /* sweep is best-effort — never break a page switch */ }
        }
        /// <summary>
        /// Batch size passed to each backfill kick.
        /// </summary>
        private const int VideoBackfillKickBatchSize = 60;

        private string _backlogViewMode = "list";
        /// <summary>
        /// A null or blank value is normalized to "list". IsBacklogBoardView is true only for
        /// exactly "board".
        /// </summary>
        public string BacklogViewMode
        {
            get { return _backlogViewMode; }
            set
            {
                var normalized = string.IsNullOrWhiteSpace(value) ? "list" : value;
                if (_backlogViewMode != normalized)
                {
                    _backlogViewMode = normalized;
                    OnPropertyChanged(nameof(BacklogViewMode));
                    OnPropertyChanged(nameof(IsBacklogBoardView));
                }
            }
        }
        public bool IsBacklogBoardView => _backlogViewMode == "board";

        // ── Backlog bulk ops ─────────────────────────────
        private bool _isBacklogBulkMode;
        /// <summary>
        /// Plain flag for backlog multi-select mode.
        /// </summary>
        public bool IsBacklogBulkMode
        {
            get => _isBacklogBulkMode;
            set { if (_isBacklogBulkMode != value) { _isBacklogBulkMode = value; OnPropertyChanged(nameof(IsBacklogBulkMode)); } }
        }
        private int _backlogBulkSelectedCount;
        public int BacklogBulkSelectedCount
        {
            get => _backlogBulkSelectedCount;
            // Raises BacklogBulkSelectionLabel, whose text is built from this count, e.g. 3 gives
            // "3 SELECTED".
            set { if (_backlogBulkSelectedCount != value) { _backlogBulkSelectedCount = value; OnPropertyChanged(nameof(BacklogBulkSelectedCount)); OnPropertyChanged(nameof(BacklogBulkSelectionLabel)); } }
        }
        public string BacklogBulkSelectionLabel => $"{_backlogBulkSelectedCount} SELECTED";

        //Global Methods for Adding and Launching Games
        private bool _isAddingGames = false;

        /// <summary>
        /// Raises SearchPlaceholderText and IsStatusLabelVisible, since both read this flag.
        /// </summary>
        public bool IsAddingGames
        {
            get => _isAddingGames;
            set
            {
                if (_isAddingGames != value)
                {
                    _isAddingGames = value;
                    OnPropertyChanged(nameof(IsAddingGames));
                    OnPropertyChanged(nameof(SearchPlaceholderText));
                    OnPropertyChanged(nameof(IsStatusLabelVisible));
                }
            }
        }

        // Retro scan-in-progress flag.
        private bool _isAddingRetro = false;
        /// <summary>
        /// Flag for a retro scan in progress; only its own name is raised.
        /// </summary>
        public bool IsAddingRetro
        {
            get => _isAddingRetro;
            set
            {
                if (_isAddingRetro != value)
                {
                    _isAddingRetro = value;
                    OnPropertyChanged(nameof(IsAddingRetro));
                }
            }
        }

        // True while a unified add pass is running, so a second pass cannot be
        // started mid-flight. Plain auto-property: raises no change notification.
        public bool UnifiedAddInProgress { get; set; }

        //IsStatusLabelVisible property
        public bool IsStatusLabelVisible
        {
            // True only while adding and only on the exact "PCGAMES" page. ActivePage and
            // IsAddingGames both raise it.
            get => _isAddingGames && _activePage == "PCGAMES";
        }


        //Like a Page Lock but on the Page
        private bool _isHistoryPaywallActive = false;
        /// <summary>
        /// Paywall flags start in two groups: history, backlog, journal, retro and store start
        /// false (content enabled); spotlight, speedrun, completed and crosshair start true until a
        /// caller clears them. Each setter also raises its …ContentEnabled inverse.
        /// </summary>
        public bool IsHistoryPaywallActive
        {
            get => _isHistoryPaywallActive;
            set
            {
                if (_isHistoryPaywallActive != value)
                {
                    _isHistoryPaywallActive = value;
                    OnPropertyChanged(nameof(IsHistoryPaywallActive));
                    OnPropertyChanged(nameof(IsHistoryContentEnabled));
                }
            }
        }

        public bool IsHistoryContentEnabled => !_isHistoryPaywallActive;

        private bool _isBacklogPaywallActive = false;
        public bool IsBacklogPaywallActive
        {
            get => _isBacklogPaywallActive;
            set
            {
                if (_isBacklogPaywallActive != value)
                {
                    _isBacklogPaywallActive = value;
                    OnPropertyChanged(nameof(IsBacklogPaywallActive));
                }
            }
        }

        // Share modal — full-canvas blur+scrim state.
        private bool _isShareOverlayActive = false;
        /// <summary>
        /// Drives the full-window blur and scrim behind the share modal.
        /// </summary>
        public bool IsShareOverlayActive
        {
            get => _isShareOverlayActive;
            set
            {
                if (_isShareOverlayActive != value)
                {
                    _isShareOverlayActive = value;
                    OnPropertyChanged(nameof(IsShareOverlayActive));
                }
            }
        }

        private ShareDialogViewModel _activeShareDialog;
        /// <summary>
        /// Raises on every write, with no equality check.
        /// </summary>
        public ShareDialogViewModel ActiveShareDialog
        {
            get => _activeShareDialog;
            set
            {
                _activeShareDialog = value;
                OnPropertyChanged(nameof(ActiveShareDialog));
            }
        }

        // Home-card Party Up button enabled state.
        private bool _detailPartyUpIsEnabled;
        /// <summary>
        /// Enabled state of the Party Up button; its visibility is DetailPartyUpVisibility.
        /// </summary>
        public bool DetailPartyUpIsEnabled
        {
            get => _detailPartyUpIsEnabled;
            set { if (_detailPartyUpIsEnabled != value) { _detailPartyUpIsEnabled = value; OnPropertyChanged(nameof(DetailPartyUpIsEnabled)); } }
        }

        private bool _isJournalPaywallActive = false;
        public bool IsJournalPaywallActive
        {
            get => _isJournalPaywallActive;
            set
            {
                if (_isJournalPaywallActive != value)
                {
                    _isJournalPaywallActive = value;
                    OnPropertyChanged(nameof(IsJournalPaywallActive));
                    OnPropertyChanged(nameof(IsJournalContentEnabled));
                }
            }
        }

        public bool IsJournalContentEnabled => !_isJournalPaywallActive;

        private bool _isRetroPaywallActive = false;
        public bool IsRetroPaywallActive
        {
            get => _isRetroPaywallActive;
            set
            {
                if (_isRetroPaywallActive != value)
                {
                    _isRetroPaywallActive = value;
                    OnPropertyChanged(nameof(IsRetroPaywallActive));
                    OnPropertyChanged(nameof(IsRetroContentEnabled));
                }
            }
        }

        public bool IsRetroContentEnabled => !_isRetroPaywallActive;

        private bool _isSpotlightPaywallActive = true;
        public bool IsSpotlightPaywallActive
        {
            get => _isSpotlightPaywallActive;
            set
            {
                if (_isSpotlightPaywallActive != value)
                {
                    _isSpotlightPaywallActive = value;
                    OnPropertyChanged(nameof(IsSpotlightPaywallActive));
                    OnPropertyChanged(nameof(IsSpotlightContentEnabled));
                }
            }
        }

        public bool IsSpotlightContentEnabled => !_isSpotlightPaywallActive;

        private bool _isSpeedrunPaywallActive = true;
        public bool IsSpeedrunPaywallActive
        {
            get => _isSpeedrunPaywallActive;
            set
            {
                if (_isSpeedrunPaywallActive != value)
                {
                    _isSpeedrunPaywallActive = value;
                    OnPropertyChanged(nameof(IsSpeedrunPaywallActive));
                    OnPropertyChanged(nameof(IsSpeedrunContentEnabled));
                }
            }
        }

        public bool IsSpeedrunContentEnabled => !_isSpeedrunPaywallActive;

        private bool _isStorePaywallActive = false;
        public bool IsStorePaywallActive
        {
            get => _isStorePaywallActive;
            set
            {
                if (_isStorePaywallActive != value)
                {
                    _isStorePaywallActive = value;
                    OnPropertyChanged(nameof(IsStorePaywallActive));
                    OnPropertyChanged(nameof(IsStoreContentEnabled));
                }
            }
        }

        public bool IsStoreContentEnabled => !_isStorePaywallActive;

        private bool _isCompletedPaywallActive = true;
        public bool IsCompletedPaywallActive
        {
            get => _isCompletedPaywallActive;
            set
            {
                if (_isCompletedPaywallActive != value)
                {
                    _isCompletedPaywallActive = value;
                    OnPropertyChanged(nameof(IsCompletedPaywallActive));
                    OnPropertyChanged(nameof(IsCompletedContentEnabled));
                }
            }
        }

        public bool IsCompletedContentEnabled => !_isCompletedPaywallActive;

        private bool _isCrosshairPaywallActive = true;
        public bool IsCrosshairPaywallActive
        {
            get => _isCrosshairPaywallActive;
            set
            {
                if (_isCrosshairPaywallActive != value)
                {
                    _isCrosshairPaywallActive = value;
                    OnPropertyChanged(nameof(IsCrosshairPaywallActive));
                    OnPropertyChanged(nameof(IsCrosshairContentEnabled));
                }
            }
        }

        public bool IsCrosshairContentEnabled => !_isCrosshairPaywallActive;

        /// <summary>
        /// Nav lock icons report unlocked (false) until the entitlements snapshot has loaded, or
        /// when the lookup throws. This avoids flashing locks at startup and is the opposite
        /// default to IsFeatureUnlocked.
        /// </summary>
        public bool IsHistoryNavLocked => IsNavPageLocked("history_page_unlocked");
        public bool IsBacklogNavLocked => IsNavPageLocked("backlog_page_unlocked");
        public bool IsJournalNavLocked => IsNavPageLocked("journal_page_unlocked");
        public bool IsRetroNavLocked => IsNavPageLocked("retro_page_unlocked");
        public bool IsCompletedNavLocked => IsNavPageLocked("completed_page_unlocked");
        public bool IsSpotlightNavLocked => IsNavPageLocked("spotlight_page_unlocked");
        public bool IsSpeedrunNavLocked => IsNavPageLocked("speedrun_page_unlocked");
        private static bool IsNavPageLocked(string featureId)
        {
            try
            {
                var svc = App.Services?.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                if (svc == null || !svc.IsSnapshotLoaded) return false;
                return !svc.IsOwned(featureId);
            }
            catch { return false; }
        }
        /// <summary>
        /// The nav lock properties have no backing fields, so this method is the only way their
        /// bindings re-read entitlements.
        /// </summary>
        public void RefreshNavLockStates()
        {
            OnPropertyChanged(nameof(IsHistoryNavLocked));
            OnPropertyChanged(nameof(IsBacklogNavLocked));
            OnPropertyChanged(nameof(IsJournalNavLocked));
            OnPropertyChanged(nameof(IsRetroNavLocked));
            OnPropertyChanged(nameof(IsCompletedNavLocked));
            OnPropertyChanged(nameof(IsSpotlightNavLocked));
            OnPropertyChanged(nameof(IsSpeedrunNavLocked));
        }

        private bool _isConfirmingAccess = false;
        /// <summary>
        /// Plain flag for an access check in progress.
        /// </summary>
        public bool IsConfirmingAccess
        {
            get => _isConfirmingAccess;
            set
            {
                if (_isConfirmingAccess != value)
                {
                    _isConfirmingAccess = value;
                    OnPropertyChanged(nameof(IsConfirmingAccess));
                }
            }
        }

        #region Home Page State


        // The page hero's platform label, title and subtitle while the account's games come down.
        private string _currentPlatform, _heroTitle, _heroSubtitle;
        /// <summary>
        /// Platform label, title and subtitle for the page hero; each raises only its own name.
        /// </summary>
        public string CurrentPlatform { get => _currentPlatform; set { if (_currentPlatform != value) { _currentPlatform = value; OnPropertyChanged(nameof(CurrentPlatform)); } } }
        public string HeroTitle { get => _heroTitle; set { if (_heroTitle != value) { _heroTitle = value; OnPropertyChanged(nameof(HeroTitle)); } } }
        public string HeroSubtitle { get => _heroSubtitle; set { if (_heroSubtitle != value) { _heroSubtitle = value; OnPropertyChanged(nameof(HeroSubtitle)); } } }
        // The page art follows the library, so it is re-chosen once games arrive.
        public void RefreshPageHeroArtwork() => UpdateThemeBackgrounds();

        /// <summary>
        /// Stores the English key and translates on each read, so a language switch updates it. A
        /// setter value should be an English key, not translated text.
        /// </summary>
        private string _homeLibraryHeading = "WELCOME TO EVMEREN";
        public string HomeLibraryHeading
        {
            get => Helpers.Localization.LocalizationManager.Tr(_homeLibraryHeading);
            set
            {
                if (_homeLibraryHeading != value)
                {
                    _homeLibraryHeading = value;
                    OnPropertyChanged(nameof(HomeLibraryHeading));
                }
            }
        }

        private string _homeLibraryDescription = "Point at any store below to see what EvmeRen imports from it.";
        /// <summary>
        /// Same key-then-translate approach as HomeLibraryHeading.
        /// </summary>
        public string HomeLibraryDescription
        {
            get => Helpers.Localization.LocalizationManager.Tr(_homeLibraryDescription);
            set
            {
                if (_homeLibraryDescription != value)
                {
                    _homeLibraryDescription = value;
                    OnPropertyChanged(nameof(HomeLibraryDescription));
                }
            }
        }

        private bool _isSteamLoginEnabled = true;
        /// <summary>
        /// Login buttons start enabled; callers turn them off, for example during a login.
        /// </summary>
        public bool IsSteamLoginEnabled
        {
            get => _isSteamLoginEnabled;
            set
            {
                if (_isSteamLoginEnabled != value)
                {
                    _isSteamLoginEnabled = value;
                    OnPropertyChanged(nameof(IsSteamLoginEnabled));
                }
            }
        }

        private bool _isGogLoginEnabled = true;
        public bool IsGogLoginEnabled
        {
            get => _isGogLoginEnabled;
            set
            {
                if (_isGogLoginEnabled != value)
                {
                    _isGogLoginEnabled = value;
                    OnPropertyChanged(nameof(IsGogLoginEnabled));
                }
            }
        }

        private bool _isEpicLoginEnabled = true;
        public bool IsEpicLoginEnabled
        {
            get => _isEpicLoginEnabled;
            set
            {
                if (_isEpicLoginEnabled != value)
                {
                    _isEpicLoginEnabled = value;
                    OnPropertyChanged(nameof(IsEpicLoginEnabled));
                }
            }
        }

        private bool _isXboxLoginEnabled = true;
        public bool IsXboxLoginEnabled
        {
            get => _isXboxLoginEnabled;
            set
            {
                if (_isXboxLoginEnabled != value)
                {
                    _isXboxLoginEnabled = value;
                    OnPropertyChanged(nameof(IsXboxLoginEnabled));
                }
            }
        }

        private bool _isEaLoginEnabled = true;
        public bool IsEaLoginEnabled
        {
            get => _isEaLoginEnabled;
            set
            {
                if (_isEaLoginEnabled != value)
                {
                    _isEaLoginEnabled = value;
                    OnPropertyChanged(nameof(IsEaLoginEnabled));
                }
            }
        }

        private bool _isItchLoginEnabled = true;
        public bool IsItchLoginEnabled
        {
            get => _isItchLoginEnabled;
            set
            {
                if (_isItchLoginEnabled != value)
                {
                    _isItchLoginEnabled = value;
                    OnPropertyChanged(nameof(IsItchLoginEnabled));
                }
            }
        }

        private bool _isValdemexLoginEnabled = true;
        public bool IsValdemexLoginEnabled
        {
            get => _isValdemexLoginEnabled;
            set
            {
                if (_isValdemexLoginEnabled != value)
                {
                    _isValdemexLoginEnabled = value;
                    OnPropertyChanged(nameof(IsValdemexLoginEnabled));
                }
            }
        }

        private bool _isBattleNetLoginEnabled = true;
        public bool IsBattleNetLoginEnabled
        {
            get => _isBattleNetLoginEnabled;
            set
            {
                if (_isBattleNetLoginEnabled != value)
                {
                    _isBattleNetLoginEnabled = value;
                    OnPropertyChanged(nameof(IsBattleNetLoginEnabled));
                }
            }
        }

        private bool _isMaximizeEnabled = true;
        /// <summary>
        /// Starts true.
        /// </summary>
        public bool IsMaximizeEnabled
        {
            get => _isMaximizeEnabled;
            set
            {
                if (_isMaximizeEnabled != value)
                {
                    _isMaximizeEnabled = value;
                    OnPropertyChanged(nameof(IsMaximizeEnabled));
                }
            }
        }

        private bool _isCompactMode = false;
        /// <summary>
        /// Plain flag for compact window mode.
        /// </summary>
        public bool IsCompactMode
        {
            get => _isCompactMode;
            set
            {
                if (_isCompactMode != value)
                {
                    _isCompactMode = value;
                    OnPropertyChanged(nameof(IsCompactMode));
                }
            }
        }

        /// <summary>
        /// Translated once, when the object is built. A later language switch does not re-translate
        /// this text until a caller writes it again. The same goes for DetailGameActionText and
        /// StatusLabelText.
        /// </summary>
        private string _detailBacklogButtonText = Helpers.Localization.LocalizationManager.Tr("ADD TO BACKLOG");
        public string DetailBacklogButtonText
        {
            get => _detailBacklogButtonText;
            set
            {
                if (_detailBacklogButtonText != value)
                {
                    _detailBacklogButtonText = value;
                    OnPropertyChanged(nameof(DetailBacklogButtonText));
                }
            }

        }

        private string _detailGameActionText = Helpers.Localization.LocalizationManager.Tr("PLAY");
        public string DetailGameActionText
        {
            get => _detailGameActionText;
            set
            {
                if (_detailGameActionText != value)
                {
                    _detailGameActionText = value;
                    OnPropertyChanged(nameof(DetailGameActionText));
                }
            }
        }

        // Launch/continue action visibility for HomeView's compact card.
        // Starts Visible; the view sets explicit values when a card is selected.
        private Visibility _detailGameActionVisibility = Visibility.Visible;
        /// <summary>
        /// Starts Visible, unlike DetailPartyUpVisibility, which starts Collapsed.
        /// </summary>
        public Visibility DetailGameActionVisibility
        {
            get => _detailGameActionVisibility;
            set
            {
                if (_detailGameActionVisibility != value)
                {
                    _detailGameActionVisibility = value;
                    OnPropertyChanged(nameof(DetailGameActionVisibility));
                }
            }
        }
        private Visibility _detailPartyUpVisibility = Visibility.Collapsed;
        public Visibility DetailPartyUpVisibility
        {
            get => _detailPartyUpVisibility;
            set
            {
                if (_detailPartyUpVisibility != value)
                {
                    _detailPartyUpVisibility = value;
                    OnPropertyChanged(nameof(DetailPartyUpVisibility));
                }
            }
        }


        private bool _isSteamAccountVisible = false;
        /// <summary>
        /// The account-visibility setters raise PlatformAccountHeader because its priority chain
        /// reads these flags.
        /// </summary>
        public bool IsSteamAccountVisible
        {
            get => _isSteamAccountVisible;
            set
            {
                if (_isSteamAccountVisible != value)
                {
                    _isSteamAccountVisible = value;
                    OnPropertyChanged(nameof(IsSteamAccountVisible));
                    OnPropertyChanged(nameof(PlatformAccountHeader));
                }
            }
        }

        private bool _isGogAccountVisible = false;
        public bool IsGogAccountVisible
        {
            get => _isGogAccountVisible;
            set
            {
                if (_isGogAccountVisible != value)
                {
                    _isGogAccountVisible = value;
                    OnPropertyChanged(nameof(IsGogAccountVisible));
                    OnPropertyChanged(nameof(PlatformAccountHeader));
                }
            }
        }

        private bool _isEpicAccountVisible = false;
        public bool IsEpicAccountVisible
        {
            get => _isEpicAccountVisible;
            set
            {
                if (_isEpicAccountVisible != value)
                {
                    _isEpicAccountVisible = value;
                    OnPropertyChanged(nameof(IsEpicAccountVisible));
                    OnPropertyChanged(nameof(PlatformAccountHeader));
                }
            }
        }

        private bool _isXboxAccountVisible = false;
        public bool IsXboxAccountVisible
        {
            get => _isXboxAccountVisible;
            set
            {
                if (_isXboxAccountVisible != value)
                {
                    _isXboxAccountVisible = value;
                    OnPropertyChanged(nameof(IsXboxAccountVisible));
                    OnPropertyChanged(nameof(PlatformAccountHeader));
                }
            }
        }

        private bool _isEvmeRenAccountVisible = false;
        /// <summary>
        /// Also raises IsEvmeRenAvatarVisible, which needs this flag true and the Riot flag false.
        /// </summary>
        public bool IsEvmeRenAccountVisible
        {
            get => _isEvmeRenAccountVisible;
            set
            {
                if (_isEvmeRenAccountVisible != value)
                {
                    _isEvmeRenAccountVisible = value;
                    OnPropertyChanged(nameof(IsEvmeRenAccountVisible));
                    OnPropertyChanged(nameof(PlatformAccountHeader));
                    OnPropertyChanged(nameof(IsEvmeRenAvatarVisible));
                }
            }
        }

        // EvmeRen account avatar visible = EvmeRen profile set + Riot not active.
        public bool IsEvmeRenAvatarVisible => _isEvmeRenAccountVisible && !_isRiotAvatarVisible;

        private bool _isLibraryRefreshing = false;
        /// <summary>
        /// Plain refreshing flag; the progress tile uses IsRefreshStatusVisible and
        /// RefreshProgress.
        /// </summary>
        public bool IsLibraryRefreshing
        {
            get => _isLibraryRefreshing;
            set
            {
                if (_isLibraryRefreshing != value)
                {
                    _isLibraryRefreshing = value;
                    OnPropertyChanged(nameof(IsLibraryRefreshing));
                }
            }
        }

        // ── Library refresh progress tile ──────────────
        // A deterministic progress tile in the status strip: it shows the
        // import total while a refresh runs (or a single short line for other
        // activity). IsRefreshStatusVisible toggles the tile.
        private bool _isRefreshStatusVisible = false;
        /// <summary>
        /// Shows or hides the status-strip tile; progress and text are kept separately.
        /// </summary>
        public bool IsRefreshStatusVisible
        {
            get => _isRefreshStatusVisible;
            set
            {
                if (_isRefreshStatusVisible != value)
                {
                    _isRefreshStatusVisible = value;
                    OnPropertyChanged(nameof(IsRefreshStatusVisible));
                }
            }
        }

        /// <summary>
        /// Last applied fill, kept between 0 and 1.
        /// </summary>
        private double _refreshProgress = 0.0;
        /// <summary>0..1 fill of the refresh-status tile.  Read by the
        /// RefreshStatusFillConverter.  Clamped to [0,1].</summary>
        public double RefreshProgress
        {
            get => _refreshProgress;
            private set
            {
                // Clamp: NaN becomes 0, negative values 0, and values above 1 become 1. Example:
                // 1.3 is stored as 1.
                double clamped = double.IsNaN(value) ? 0 : (value < 0 ? 0 : (value > 1 ? 1 : value));
                // Skip true no-op writes and debounce sub-0.05% changes
                // so the progress bar is not re-laid-out hundreds of times / sec
                // across a many-hundred-page platform walk.
                if (clamped > 0.0 && clamped < 1.0 && Math.Abs(_refreshProgress - clamped) < 0.0005) return;
                if (_refreshProgress == clamped) return;
                _refreshProgress = clamped;
                OnPropertyChanged(nameof(RefreshProgress));
            }
        }

        // ── Per-platform progress ────────────────
        // A new refresh claims a fresh epoch and resets the bar to 0; updates
        // from a plan belonging to an older epoch are ignored. The plan maps
        // each stage's progress onto its weighted share of the total.
        private int _refreshProgressEpoch;
        /// <summary>
        /// Each new refresh increments the epoch atomically and resets the bar to 0. The plan's
        /// callback captures its own epoch and applies values only while that epoch is current.
        /// Example: refresh A holds epoch 1; refresh B takes epoch 2, and A's later reports are
        /// ignored.
        /// </summary>
        public Helpers.RefreshProgressPlan BeginRefreshProgress(params double[] stageWeights)
        {
            int epoch = Interlocked.Increment(ref _refreshProgressEpoch);
            SetRefreshProgressValue(0.0);
            return new Helpers.RefreshProgressPlan(v =>
            {
                if (Volatile.Read(ref _refreshProgressEpoch) == epoch) SetRefreshProgressValue(v);
            }, stageWeights);
        }
        /// <summary>
        /// Not epoch-checked, so any caller can fill the bar to 1.
        /// </summary>
        public void CompleteRefreshProgress() => SetRefreshProgressValue(1.0);
        /// <summary>
        /// Writes directly on the UI thread or when there is no dispatcher. Otherwise the write is
        /// posted with BeginInvoke, and posts at the same priority run in order.
        /// </summary>
        private void SetRefreshProgressValue(double value)
        {
            try
            {
                var disp = System.Windows.Application.Current?.Dispatcher;
                if (disp == null || disp.CheckAccess()) RefreshProgress = value;
                else disp.BeginInvoke(new Action(() => { try { RefreshProgress = value; } catch { } }));
            }
            catch { /* best-effort: a late notification after shutdown must not throw */ }
        }

        /// <summary>
        /// Full status line, kept in step with the split parts below.
        /// </summary>
        private string _refreshStatusText = "";
        /// <summary>Single-line refresh status for the progress tile — the
        /// "&lt;platform&gt; - &lt;status&gt;" line while a refresh is running, or its
        /// final line.  Setting it directly also resets the split parts via
        /// SetRefreshStatusParts so all properties stay coherent.</summary>
        public string RefreshStatusText
        {
            // A direct write treats the whole text as the detail: platform token and name become
            // empty and the brand is cleared.
            get => _refreshStatusText;
            set
            {
                // Keep the split parts in lock-step with every direct write.
                string text = value ?? "";
                // Null is stored as an empty string, and the text is raised only when it changes.
                if (_refreshStatusText != text)
                {
                    _refreshStatusText = text;
                    OnPropertyChanged(nameof(RefreshStatusText));
                }
                // Runs even when the text is unchanged, so stale split parts from a platform or
                // brand write are cleared.
                SetRefreshStatusParts("", "", text);
            }
        }

        // ── Split status line: platform name + brand + rest ───
        // The refresh chip highlights ONLY the platform name / brand and leaves
        // the rest of the line on the accent colour. These source properties
        // feed that split.
        private string _refreshStatusPlatform = "";
        /// <summary>
        /// Neutral platform token from SetRefreshStatus; empty after brand or direct writes.
        /// </summary>
        public string RefreshStatusPlatform
        {
            get => _refreshStatusPlatform;
            private set { if (_refreshStatusPlatform != value) { _refreshStatusPlatform = value; OnPropertyChanged(nameof(RefreshStatusPlatform)); } }
        }
        private string _refreshStatusPlatformName = "";
        /// <summary>The highlighted prefix, e.g. "ROCKSTAR". Raised from every
        /// status write (platform, brand and direct <c>RefreshStatusText</c>
        /// writes).</summary>
        public string RefreshStatusPlatformName
        {
            // Display prefix: the converted platform name, or the brand on the brand path.
            get => _refreshStatusPlatformName;
            private set { if (_refreshStatusPlatformName != value) { _refreshStatusPlatformName = value; OnPropertyChanged(nameof(RefreshStatusPlatformName)); } }
        }
        private string _refreshStatusBrand = "";
        /// <summary>Brand registered under the platform (e.g.
        /// "ROCKSTAR LAUNCHER"); empty ⇒ untinted prefix.</summary>
        public string RefreshStatusBrand
        {
            // Non-empty only after SetRefreshStatusBrand.
            get => _refreshStatusBrand;
            private set { if (_refreshStatusBrand != value) { _refreshStatusBrand = value; OnPropertyChanged(nameof(RefreshStatusBrand)); } }
        }
        private string _refreshStatusDetail = "";
        /// <summary>
        /// Part of the line after the prefix, or the whole line on a direct write.
        /// </summary>
        public string RefreshStatusDetail
        {
            get => _refreshStatusDetail;
            private set { if (_refreshStatusDetail != value) { _refreshStatusDetail = value; OnPropertyChanged(nameof(RefreshStatusDetail)); } }
        }

        /// <summary>Set the single-line refresh status.  <paramref name="platformToken"/> is
        /// the NEUTRAL platform token (steam/gog/epic/…) translated to a display
        /// prefix by PlatformDisplayNameConverter.  Empty token ⇒ no prefix.
        /// Rebuilds the coherent RefreshStatusText too.</summary>
        public void SetRefreshStatus(string platformToken, string detail)
        {
            // Normalize the token before resolving its display name.
            string token = (platformToken ?? "").Trim();
            // The token is trimmed first. A converter failure falls back to the token itself as
            // the prefix, and an empty token gives no prefix.
            string name = "";
            if (token.Length > 0)
            {
                try { name = Helpers.PlatformDisplayNameConverter.ToDisplayName(token); }
                catch { name = token; }
            }
            // Full prefixed line only when a display name exists; otherwise the
            // plain detail.
            string line = name.Length > 0 ? name + " - " + detail : detail;
            // Example: a token that converts to "NAME" with the detail "page 3" gives "NAME - page
            // 3". With no name, the line is just the detail.
            if (_refreshStatusText != line)
            {
                _refreshStatusText = line;
                OnPropertyChanged(nameof(RefreshStatusText));
            }
            SetRefreshStatusParts(token, name, detail);
        }

        /// <summary>Status WITHOUT a platform token — the brand string
        /// (e.g. "ROCKSTAR GAMES", "PLAYSTATION") is the highlighted prefix.</summary>
        public void SetRefreshStatusBrand(string brand, string detail)
        {
            // Both the brand and the detail are null-safe. Example: ("  BRAND ", null) gives the
            // line "BRAND - ", with BRAND as both the highlighted name and the brand, and the
            // token cleared.
            string b = (brand ?? "").Trim();
            string d = detail ?? "";
            string line = b.Length > 0 ? b + " - " + d : d;
            if (_refreshStatusText != line)
            {
                _refreshStatusText = line;
                OnPropertyChanged(nameof(RefreshStatusText));
            }
            RefreshStatusPlatform = "";
            RefreshStatusPlatformName = b;
            RefreshStatusBrand = b;
            RefreshStatusDetail = d;
        }

        /// <summary>
        /// Shared by the token path and the direct-write path. The brand is cleared here, so only
        /// SetRefreshStatusBrand leaves a brand set.
        /// </summary>
        private void SetRefreshStatusParts(string token, string name, string detail)
        {
            RefreshStatusPlatform = token;
            RefreshStatusPlatformName = name;
            RefreshStatusDetail = detail;
            // Reset the brand on every full single-line write so a previous
            // refresh's brand does not tint an unrelated line; the brand path
            // (SetRefreshStatusBrand) sets it again when needed.
            RefreshStatusBrand = "";
        }

        /// <summary>
        /// The first visible flag in a fixed priority order wins. Example: store and Riot flags
        /// both set gives the store label. IsEaAccountVisible, IsBattlenetAccountVisible and
        /// IsValdemexAccountVisible are not consulted. With none set, the header is the translated
        /// generic "PLATFORM".
        /// </summary>
        public string PlatformAccountHeader
        {
            get
            {
                if (_isSteamAccountVisible) return "STEAM";
                if (_isGogAccountVisible) return "GOG";
                if (_isEpicAccountVisible) return "EPIC";
                if (_isXboxAccountVisible) return "XBOX";
                if (_isRiotAvatarVisible) return "RIOT GAMES";
                if (_isPsnAccountVisible) return "PLAYSTATION";
                if (_isEvmeRenAccountVisible) return "EVMEREN";
                return Helpers.Localization.LocalizationManager.Tr("PLATFORM");
            }
        }

        private string _xboxProfileName = string.Empty;
        /// <summary>
        /// Plain profile text, initialized empty.
        /// </summary>
        public string XboxProfileName
        {
            get => _xboxProfileName;
            set
            {
                if (_xboxProfileName != value)
                {
                    _xboxProfileName = value;
                    OnPropertyChanged(nameof(XboxProfileName));
                }
            }
        }

        private string _xboxAvatarUrl = string.Empty;
        public string XboxAvatarUrl
        {
            get => _xboxAvatarUrl;
            set
            {
                if (_xboxAvatarUrl != value)
                {
                    _xboxAvatarUrl = value;
                    OnPropertyChanged(nameof(XboxAvatarUrl));
                }
            }
        }

        private bool _isDetailGameArtVisible = false;
        /// <summary>
        /// Art and its fallback start opposite: art hidden, fallback shown, until a game's art is
        /// loaded.
        /// </summary>
        public bool IsDetailGameArtVisible
        {
            get => _isDetailGameArtVisible;
            set
            {
                if (_isDetailGameArtVisible != value)
                {
                    _isDetailGameArtVisible = value;
                    OnPropertyChanged(nameof(IsDetailGameArtVisible));
                }
            }
        }

        private bool _isDetailGameArtFallbackVisible = true;
        /// <summary>
        /// Starts true, so the panel shows the fallback until art is loaded.
        /// </summary>
        public bool IsDetailGameArtFallbackVisible
        {
            get => _isDetailGameArtFallbackVisible;
            set
            {
                if (_isDetailGameArtFallbackVisible != value)
                {
                    _isDetailGameArtFallbackVisible = value;
                    OnPropertyChanged(nameof(IsDetailGameArtFallbackVisible));
                }
            }
        }

        private bool _isDetailLogoVisible = false;
        /// <summary>
        /// Starts hidden.
        /// </summary>
        public bool IsDetailLogoVisible
        {
            get => _isDetailLogoVisible;
            set
            {
                if (_isDetailLogoVisible != value)
                {
                    _isDetailLogoVisible = value;
                    OnPropertyChanged(nameof(IsDetailLogoVisible));
                }
            }
        }

        private bool _isPieChartPercentageVisible = false;
        /// <summary>
        /// Starts hidden.
        /// </summary>
        public bool IsPieChartPercentageVisible
        {
            get => _isPieChartPercentageVisible;
            set
            {
                if (_isPieChartPercentageVisible != value)
                {
                    _isPieChartPercentageVisible = value;
                    OnPropertyChanged(nameof(IsPieChartPercentageVisible));
                }
            }
        }
        private bool _isBacklogDetailContentVisible = false;
        /// <summary>
        /// The backlog detail starts on the placeholder; content and placeholder are toggled as a
        /// pair by callers.
        /// </summary>
        public bool IsBacklogDetailContentVisible
        {
            get => _isBacklogDetailContentVisible;
            set
            {
                if (_isBacklogDetailContentVisible != value)
                {
                    _isBacklogDetailContentVisible = value;
                    OnPropertyChanged(nameof(IsBacklogDetailContentVisible));
                }
            }
        }

        private bool _isBacklogDetailPlaceholderVisible = true;
        public bool IsBacklogDetailPlaceholderVisible
        {
            get => _isBacklogDetailPlaceholderVisible;
            set
            {
                if (_isBacklogDetailPlaceholderVisible != value)
                {
                    _isBacklogDetailPlaceholderVisible = value;
                    OnPropertyChanged(nameof(IsBacklogDetailPlaceholderVisible));
                }
            }
        }

        private bool _isContinueButtonVisible = false;
        public bool IsContinueButtonVisible
        {
            get => _isContinueButtonVisible;
            set
            {
                if (_isContinueButtonVisible != value)
                {
                    _isContinueButtonVisible = value;
                    OnPropertyChanged(nameof(IsContinueButtonVisible));
                }
            }
        }

        private bool _isSearchPlaceholderVisible = true;
        /// <summary>
        /// Starts visible.
        /// </summary>
        public bool IsSearchPlaceholderVisible
        {
            get => _isSearchPlaceholderVisible;
            set
            {
                if (_isSearchPlaceholderVisible != value)
                {
                    _isSearchPlaceholderVisible = value;
                    OnPropertyChanged(nameof(IsSearchPlaceholderVisible));
                }
            }
        }
        private bool _isNotificationVisible = false;
        /// <summary>
        /// Starts hidden.
        /// </summary>
        public bool IsNotificationVisible
        {
            get => _isNotificationVisible;
            set
            {
                if (_isNotificationVisible != value)
                {
                    _isNotificationVisible = value;
                    OnPropertyChanged(nameof(IsNotificationVisible));
                }
            }
        }
        private bool _isGamesListVisible = true;
        /// <summary>
        /// Starts visible.
        /// </summary>
        public bool IsGamesListVisible
        {
            get => _isGamesListVisible;
            set
            {
                if (_isGamesListVisible != value)
                {
                    _isGamesListVisible = value;
                    OnPropertyChanged(nameof(IsGamesListVisible));
                }
            }
        }

        private bool _isLaunchOverlayVisible = false;
        /// <summary>
        /// Starts hidden.
        /// </summary>
        public bool IsLaunchOverlayVisible
        {
            get => _isLaunchOverlayVisible;
            set
            {
                if (_isLaunchOverlayVisible != value)
                {
                    _isLaunchOverlayVisible = value;
                    OnPropertyChanged(nameof(IsLaunchOverlayVisible));
                }
            }
        }
        private bool _isNoGameSelectedVisible = true;
        /// <summary>
        /// Starts visible, matching the detail panel starting hidden.
        /// </summary>
        public bool IsNoGameSelectedVisible
        {
            get => _isNoGameSelectedVisible;
            set
            {
                if (_isNoGameSelectedVisible != value)
                {
                    _isNoGameSelectedVisible = value;
                    OnPropertyChanged(nameof(IsNoGameSelectedVisible));
                }
            }
        }

        private bool _isGameDetailPanelVisible = false;
        public bool IsGameDetailPanelVisible
        {
            get => _isGameDetailPanelVisible;
            set
            {
                if (_isGameDetailPanelVisible != value)
                {
                    _isGameDetailPanelVisible = value;
                    OnPropertyChanged(nameof(IsGameDetailPanelVisible));
                }
            }
        }

        private string _detailDeveloper = "";
        /// <summary>
        /// The detail-panel strings below start empty and raise only their own names; they carry
        /// display text, not raw values.
        /// </summary>
        public string DetailDeveloper
        {
            get => _detailDeveloper;
            set
            {
                if (_detailDeveloper != value)
                {
                    _detailDeveloper = value;
                    OnPropertyChanged(nameof(DetailDeveloper));
                }
            }
        }

        private string _detailPublisher = "";
        public string DetailPublisher
        {
            get => _detailPublisher;
            set
            {
                if (_detailPublisher != value)
                {
                    _detailPublisher = value;
                    OnPropertyChanged(nameof(DetailPublisher));
                }
            }
        }

        private string _detailGenre = "";
        public string DetailGenre
        {
            get => _detailGenre;
            set
            {
                if (_detailGenre != value)
                {
                    _detailGenre = value;
                    OnPropertyChanged(nameof(DetailGenre));
                }
            }
        }

        private string _detailReleaseDate = "";
        public string DetailReleaseDate
        {
            get => _detailReleaseDate;
            set
            {
                if (_detailReleaseDate != value)
                {
                    _detailReleaseDate = value;
                    OnPropertyChanged(nameof(DetailReleaseDate));
                }
            }
        }

        private string _detailGameSize = "";
        public string DetailGameSize
        {
            get => _detailGameSize;
            set
            {
                if (_detailGameSize != value)
                {
                    _detailGameSize = value;
                    OnPropertyChanged(nameof(DetailGameSize));
                }
            }
        }

        private string _detailLaunches = "0";
        /// <summary>
        /// Starts as the text "0" rather than empty, so the launches field shows a number before
        /// the first selection.
        /// </summary>
        public string DetailLaunches
        {
            get => _detailLaunches;
            set
            {
                if (_detailLaunches != value)
                {
                    _detailLaunches = value;
                    OnPropertyChanged(nameof(DetailLaunches));
                }
            }
        }

        private int _detailYourRatingValue;
        /// <summary>
        /// Integer rating that starts at 0; there is no range check here.
        /// </summary>
        public int DetailYourRatingValue
        {
            get => _detailYourRatingValue;
            set
            {
                if (_detailYourRatingValue != value)
                {
                    _detailYourRatingValue = value;
                    OnPropertyChanged(nameof(DetailYourRatingValue));
                }
            }
        }

        private string _detailAchievementCount = "";
        public string DetailAchievementCount
        {
            get => _detailAchievementCount;
            set
            {
                if (_detailAchievementCount != value)
                {
                    _detailAchievementCount = value;
                    OnPropertyChanged(nameof(DetailAchievementCount));
                }
            }
        }

        private string _detailAchievementPercentage = "";
        public string DetailAchievementPercentage
        {
            get => _detailAchievementPercentage;
            set
            {
                if (_detailAchievementPercentage != value)
                {
                    _detailAchievementPercentage = value;
                    OnPropertyChanged(nameof(DetailAchievementPercentage));
                }
            }
        }

        private string _detailMetacriticScore = "";
        public string DetailMetacriticScore
        {
            get => _detailMetacriticScore;
            set
            {
                if (_detailMetacriticScore != value)
                {
                    _detailMetacriticScore = value;
                    OnPropertyChanged(nameof(DetailMetacriticScore));
                }
            }
        }

        private bool _hasDetailMetacriticLink;
        /// <summary>
        /// Link availability flags, separate from the link text, so the view can hide the link
        /// control.
        /// </summary>
        public bool HasDetailMetacriticLink
        {
            get => _hasDetailMetacriticLink;
            set
            {
                if (_hasDetailMetacriticLink != value)
                {
                    _hasDetailMetacriticLink = value;
                    OnPropertyChanged(nameof(HasDetailMetacriticLink));
                }
            }
        }

        private bool _hasDetailWebsiteLink;
        public bool HasDetailWebsiteLink
        {
            get => _hasDetailWebsiteLink;
            set
            {
                if (_hasDetailWebsiteLink != value)
                {
                    _hasDetailWebsiteLink = value;
                    OnPropertyChanged(nameof(HasDetailWebsiteLink));
                }
            }
        }

        private string _detailPlaytimePercentage = "";
        public string DetailPlaytimePercentage
        {
            get => _detailPlaytimePercentage;
            set
            {
                if (_detailPlaytimePercentage != value)
                {
                    _detailPlaytimePercentage = value;
                    OnPropertyChanged(nameof(DetailPlaytimePercentage));
                }
            }
        }

        private string _detailPlaytimeSubtext = "";
        public string DetailPlaytimeSubtext
        {
            get => _detailPlaytimeSubtext;
            set
            {
                if (_detailPlaytimeSubtext != value)
                {
                    _detailPlaytimeSubtext = value;
                    OnPropertyChanged(nameof(DetailPlaytimeSubtext));
                }
            }
        }

        private string _detailPieChartPercentage = "";
        public string DetailPieChartPercentage
        {
            get => _detailPieChartPercentage;
            set
            {
                if (_detailPieChartPercentage != value)
                {
                    _detailPieChartPercentage = value;
                    OnPropertyChanged(nameof(DetailPieChartPercentage));
                }
            }
        }

        private string _detailTotalHours = "";
        public string DetailTotalHours
        {
            get => _detailTotalHours;
            set
            {
                if (_detailTotalHours != value)
                {
                    _detailTotalHours = value;
                    OnPropertyChanged(nameof(DetailTotalHours));
                }
            }
        }

        private string _detailThisGameHours = "";
        public string DetailThisGameHours
        {
            get => _detailThisGameHours;
            set
            {
                if (_detailThisGameHours != value)
                {
                    _detailThisGameHours = value;
                    OnPropertyChanged(nameof(DetailThisGameHours));
                }
            }
        }

        private string _detailSteamVsEvmeRen = "STEAM n/a | EVMEREN n/a";
        /// <summary>
        /// Default text shown before ComputeSteamVsEvmeRen produces a line for a game.
        /// </summary>
        public string DetailSteamVsEvmeRen
        {
            get => _detailSteamVsEvmeRen;
            set
            {
                if (_detailSteamVsEvmeRen != value)
                {
                    _detailSteamVsEvmeRen = value;
                    OnPropertyChanged(nameof(DetailSteamVsEvmeRen));
                }
            }
        }

        /// <summary>
        /// Builds the platform-vs-EvmeRen playtime compare line for the
        /// selected game: the game's OWN platform first (its platform playtime
        /// minutes), then the EVMEREN tracked time from
        /// <see cref="Helpers.PlaytimeDisplayResolver.AppTrackedMinutes"/>.
        /// Non-platform games (empty / EvmeRen platform) show the EvmeRen
        /// time alone. The two values stay on separate sources.
        /// </summary>
        public string ComputeSteamVsEvmeRen(GameData game)
        {
            // A null game gives an empty string rather than a placeholder line.
            if (game == null) return string.Empty;

            // The EvmeRen-tracked time, resolved through the shared resolver.
            string evmeRenFormatted;
            // The app-tracked minutes come from the shared resolver. Any failure there turns only
            // this side into "n/a", and the platform side is still built.
            try
            {
                double minutes = Helpers.PlaytimeDisplayResolver.AppTrackedMinutes(game);
                evmeRenFormatted = Helpers.PlaytimeDisplayResolver.FormatSmart(minutes);
            }
            catch
            {
                // Any resolver failure shows "n/a" for the EvmeRen side only. The platform side
                // is still computed.
                evmeRenFormatted = "n/a";
            }

            // Trimmed platform, so "  steam " and "steam" take the same branch.
            string platform = (game.Platform ?? string.Empty).Trim();

            // Non-platform game: show the EVMEREN time directly.
            if (platform.Length == 0 ||
                string.Equals(platform, "EvmeRen", StringComparison.OrdinalIgnoreCase))
            {
                // Games with no platform or the app's own platform show a single translated "{0}
                // {1}" line with the tracked time.
                return string.Format(Helpers.Localization.LocalizationManager.Tr("{0} {1}"), "EVMEREN", evmeRenFormatted);
            }

            // The game's own platform playtime.
            string platformFormatted = game.PlaytimeMinutes > 0
                ? Helpers.PlaytimeDisplayResolver.FormatSmart(game.PlaytimeMinutes)
                : "n/a";
            // Example: platform "steam" with 90 platform minutes and 30 tracked minutes gives
            // "STEAM", the formatted 90 and the formatted 30 in the translated template. Zero
            // platform minutes show "n/a" on that side.
            return string.Format(
                Helpers.Localization.LocalizationManager.Tr("{0} {1} | EVMEREN {2}"),
                PlatformPlaytimeLabel(platform), platformFormatted, evmeRenFormatted);
        }

        /// <summary>
        /// Known platform keys are matched case-insensitively after trimming. An unknown key is
        /// trimmed and upper-cased as its own label; for example "  retro " gives "RETRO".
        /// </summary>
        private static string PlatformPlaytimeLabel(string platform)
        {
            switch ((platform ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "steam": return "STEAM";
                case "valdemex": return "VALDEMEX";
                case "gog": return "GOG";
                case "epic": return "EPIC";
                case "xbox": return "XBOX";
                case "ea": return "EA";
                case "itch": return "ITCH.IO";
                case "psn": return "PLAYSTATION";
                case "evmeren": return "EVMEREN";
                default: return (platform ?? string.Empty).Trim().ToUpperInvariant();
            }
        }

        private string _detailGamePrice = "";
        /// <summary>
        /// The remaining detail fields, up to the image sources, use the same string pattern and
        /// start empty.
        /// </summary>
        public string DetailGamePrice
        {
            get => _detailGamePrice;
            set
            {
                if (_detailGamePrice != value)
                {
                    _detailGamePrice = value;
                    OnPropertyChanged(nameof(DetailGamePrice));
                }
            }
        }

        private string _detailCompletionTime = "";
        public string DetailCompletionTime
        {
            get => _detailCompletionTime;
            set
            {
                if (_detailCompletionTime != value)
                {
                    _detailCompletionTime = value;
                    OnPropertyChanged(nameof(DetailCompletionTime));
                }
            }
        }

        private string _detailGameMode = "";
        public string DetailGameMode
        {
            get => _detailGameMode;
            set
            {
                if (_detailGameMode != value)
                {
                    _detailGameMode = value;
                    OnPropertyChanged(nameof(DetailGameMode));
                }
            }
        }

        private string _detailSteamCloud = "";
        public string DetailSteamCloud
        {
            get => _detailSteamCloud;
            set
            {
                if (_detailSteamCloud != value)
                {
                    _detailSteamCloud = value;
                    OnPropertyChanged(nameof(DetailSteamCloud));
                }
            }
        }

        private string _detailControllerSupport = "";
        public string DetailControllerSupport
        {
            get => _detailControllerSupport;
            set
            {
                if (_detailControllerSupport != value)
                {
                    _detailControllerSupport = value;
                    OnPropertyChanged(nameof(DetailControllerSupport));
                }
            }
        }

        private string _detailVac = "";
        public string DetailVac
        {
            get => _detailVac;
            set
            {
                if (_detailVac != value)
                {
                    _detailVac = value;
                    OnPropertyChanged(nameof(DetailVac));
                }
            }
        }

        private string _detailWebsite = "";
        public string DetailWebsite
        {
            get => _detailWebsite;
            set
            {
                if (_detailWebsite != value)
                {
                    _detailWebsite = value;
                    OnPropertyChanged(nameof(DetailWebsite));
                }
            }
        }

        private string _detailThisWeekHours = "";
        public string DetailThisWeekHours
        {
            get => _detailThisWeekHours;
            set
            {
                if (_detailThisWeekHours != value)
                {
                    _detailThisWeekHours = value;
                    OnPropertyChanged(nameof(DetailThisWeekHours));
                }
            }
        }

        private string _detailThisMonthHours = "";
        public string DetailThisMonthHours
        {
            get => _detailThisMonthHours;
            set
            {
                if (_detailThisMonthHours != value)
                {
                    _detailThisMonthHours = value;
                    OnPropertyChanged(nameof(DetailThisMonthHours));
                }
            }
        }

        private string _detailThisYearHours = "";
        public string DetailThisYearHours
        {
            get => _detailThisYearHours;
            set
            {
                if (_detailThisYearHours != value)
                {
                    _detailThisYearHours = value;
                    OnPropertyChanged(nameof(DetailThisYearHours));
                }
            }
        }

        private string _backlogGameName = "";
        /// <summary>
        /// Backlog detail fields; like the detail fields, they hold display text and start empty.
        /// </summary>
        public string BacklogGameName
        {
            get => _backlogGameName;
            set
            {
                if (_backlogGameName != value)
                {
                    _backlogGameName = value;
                    OnPropertyChanged(nameof(BacklogGameName));
                }
            }
        }

        private string _backlogDescription = "";
        public string BacklogDescription
        {
            get => _backlogDescription;
            set
            {
                if (_backlogDescription != value)
                {
                    _backlogDescription = value;
                    OnPropertyChanged(nameof(BacklogDescription));
                }
            }
        }

        private string _backlogGenre = "";
        public string BacklogGenre
        {
            get => _backlogGenre;
            set
            {
                if (_backlogGenre != value)
                {
                    _backlogGenre = value;
                    OnPropertyChanged(nameof(BacklogGenre));
                }
            }
        }

        private string _backlogMode = "";
        public string BacklogMode
        {
            get => _backlogMode;
            set
            {
                if (_backlogMode != value)
                {
                    _backlogMode = value;
                    OnPropertyChanged(nameof(BacklogMode));
                }
            }
        }

        private string _backlogPlatform = "";
        public string BacklogPlatform
        {
            get => _backlogPlatform;
            set
            {
                if (_backlogPlatform != value)
                {
                    _backlogPlatform = value;
                    OnPropertyChanged(nameof(BacklogPlatform));
                }
            }
        }

        private string _backlogPriority = "";
        public string BacklogPriority
        {
            get => _backlogPriority;
            set
            {
                if (_backlogPriority != value)
                {
                    _backlogPriority = value;
                    OnPropertyChanged(nameof(BacklogPriority));
                }
            }
        }

        private string _backlogStatus = "";
        public string BacklogStatus
        {
            get => _backlogStatus;
            set
            {
                if (_backlogStatus != value)
                {
                    _backlogStatus = value;
                    OnPropertyChanged(nameof(BacklogStatus));
                }
            }
        }

        private string _backlogNotes = "";
        public string BacklogNotes
        {
            get => _backlogNotes;
            set
            {
                if (_backlogNotes != value)
                {
                    _backlogNotes = value;
                    OnPropertyChanged(nameof(BacklogNotes));
                }
            }
        }

        private string _backlogEstimatedHours = "";
        public string BacklogEstimatedHours
        {
            get => _backlogEstimatedHours;
            set
            {
                if (_backlogEstimatedHours != value)
                {
                    _backlogEstimatedHours = value;
                    OnPropertyChanged(nameof(BacklogEstimatedHours));
                }
            }
        }

        private string _backlogAvgAge = "";
        public string BacklogAvgAge
        {
            get => _backlogAvgAge;
            set
            {
                if (_backlogAvgAge != value)
                {
                    _backlogAvgAge = value;
                    OnPropertyChanged(nameof(BacklogAvgAge));
                }
            }
        }

        private string _backlogHealthScore = "";
        public string BacklogHealthScore
        {
            get => _backlogHealthScore;
            set
            {
                if (_backlogHealthScore != value)
                {
                    _backlogHealthScore = value;
                    OnPropertyChanged(nameof(BacklogHealthScore));
                }
            }
        }

        private string _detailDescription = "";
        public string DetailDescription
        {
            get => _detailDescription;
            set
            {
                if (_detailDescription != value)
                {
                    _detailDescription = value;
                    OnPropertyChanged(nameof(DetailDescription));
                }
            }
        }

        private string _detailNewsHeadline = "";
        public string DetailNewsHeadline
        {
            get => _detailNewsHeadline;
            set
            {
                if (_detailNewsHeadline != value)
                {
                    _detailNewsHeadline = value;
                    OnPropertyChanged(nameof(DetailNewsHeadline));
                }
            }
        }

        private string _detailNewsDescription = "";
        public string DetailNewsDescription
        {
            get => _detailNewsDescription;
            set
            {
                if (_detailNewsDescription != value)
                {
                    _detailNewsDescription = value;
                    OnPropertyChanged(nameof(DetailNewsDescription));
                }
            }
        }

        private string _detailArticleHeadline = "";
        public string DetailArticleHeadline
        {
            get => _detailArticleHeadline;
            set
            {
                if (_detailArticleHeadline != value)
                {
                    _detailArticleHeadline = value;
                    OnPropertyChanged(nameof(DetailArticleHeadline));
                }
            }
        }

        private string _detailArticleDescription = "";
        public string DetailArticleDescription
        {
            get => _detailArticleDescription;
            set
            {
                if (_detailArticleDescription != value)
                {
                    _detailArticleDescription = value;
                    OnPropertyChanged(nameof(DetailArticleDescription));
                }
            }
        }

        private ImageSource _detailGameArtSource;
        /// <summary>
        /// Image sources are compared by reference, so a new instance of the same image still
        /// raises.
        /// </summary>
        public ImageSource DetailGameArtSource
        {
            get => _detailGameArtSource;
            set
            {
                if (!ReferenceEquals(_detailGameArtSource, value))
                {
                    _detailGameArtSource = value;
                    OnPropertyChanged(nameof(DetailGameArtSource));
                }
            }
        }

        private ImageSource _detailLogoSource;
        public ImageSource DetailLogoSource
        {
            get => _detailLogoSource;
            set
            {
                if (!ReferenceEquals(_detailLogoSource, value))
                {
                    _detailLogoSource = value;
                    OnPropertyChanged(nameof(DetailLogoSource));
                }
            }
        }

        private ImageSource _detailPlatformLogoSource;
        public ImageSource DetailPlatformLogoSource
        {
            get => _detailPlatformLogoSource;
            set
            {
                if (!ReferenceEquals(_detailPlatformLogoSource, value))
                {
                    _detailPlatformLogoSource = value;
                    OnPropertyChanged(nameof(DetailPlatformLogoSource));
                }
            }
        }

        private ImageSource _homePlatformLogoSource;
        public ImageSource HomePlatformLogoSource
        {
            get => _homePlatformLogoSource;
            set
            {
                if (!ReferenceEquals(_homePlatformLogoSource, value))
                {
                    _homePlatformLogoSource = value;
                    OnPropertyChanged(nameof(HomePlatformLogoSource));
                }
            }
        }

        private ImageSource _backlogDetailBgSource;
        public ImageSource BacklogDetailBgSource
        {
            get => _backlogDetailBgSource;
            set
            {
                if (!ReferenceEquals(_backlogDetailBgSource, value))
                {
                    _backlogDetailBgSource = value;
                    OnPropertyChanged(nameof(BacklogDetailBgSource));
                }
            }
        }

        private ImageSource _epicAvatarSource;
        public ImageSource EpicAvatarSource
        {
            get => _epicAvatarSource;
            set
            {
                if (!ReferenceEquals(_epicAvatarSource, value))
                {
                    _epicAvatarSource = value;
                    OnPropertyChanged(nameof(EpicAvatarSource));
                }
            }
        }

        /// <summary>
        /// Backed by fields declared with the other store-profile fields near the top of the class.
        /// </summary>
        public string EpicProfileName { get => _epicProfileName; set { if (_epicProfileName != value) { _epicProfileName = value; OnPropertyChanged(nameof(EpicProfileName)); } } }
        public string EpicMemberSince { get => _epicMemberSince; set { if (_epicMemberSince != value) { _epicMemberSince = value; OnPropertyChanged(nameof(EpicMemberSince)); } } }

        private ImageSource _backlogDetailLogoSource;
        public ImageSource BacklogDetailLogoSource
        {
            get => _backlogDetailLogoSource;
            set
            {
                if (!ReferenceEquals(_backlogDetailLogoSource, value))
                {
                    _backlogDetailLogoSource = value;
                    OnPropertyChanged(nameof(BacklogDetailLogoSource));
                }
            }
        }

        private string _maximizeButtonIcon = "□";
        /// <summary>
        /// Glyph text for the maximize button; callers swap it when the window state changes.
        /// </summary>
        public string MaximizeButtonIcon
        {
            get => _maximizeButtonIcon;
            set
            {
                if (_maximizeButtonIcon != value)
                {
                    _maximizeButtonIcon = value;
                    OnPropertyChanged(nameof(MaximizeButtonIcon));
                }
            }
        }

        private string _statusMessageText = string.Empty;
        /// <summary>
        /// Plain status text, initialized empty.
        /// </summary>
        public string StatusMessageText
        {
            get => _statusMessageText;
            set
            {
                if (_statusMessageText != value)
                {
                    _statusMessageText = value;
                    OnPropertyChanged(nameof(StatusMessageText));
                }
            }
        }

        private string _statusLabelText = Helpers.Localization.LocalizationManager.Tr("ADDING GAMES...");
        /// <summary>
        /// Translated once at construction, like DetailBacklogButtonText.
        /// </summary>
        public string StatusLabelText
        {
            get => _statusLabelText;
            set
            {
                if (_statusLabelText != value)
                {
                    _statusLabelText = value;
                    OnPropertyChanged(nameof(StatusLabelText));
                }
            }
        }

        //Better Game Adding UX with progress
        private int _gamesAddedCount = 0;
        /// <summary>
        /// Raises every derived progress and placeholder text, since each reads this count.
        /// </summary>
        public int GamesAddedCount
        {
            get => _gamesAddedCount;
            set
            {
                if (_gamesAddedCount != value)
                {
                    _gamesAddedCount = value;
                    OnPropertyChanged(nameof(GamesAddedCount));
                    OnPropertyChanged(nameof(ProgressPercentage));
                    OnPropertyChanged(nameof(ProgressPercentageText));
                    OnPropertyChanged(nameof(SearchPlaceholderText));
                    OnPropertyChanged(nameof(AddingProgressText));
                }
            }
        }

        private int _totalGamesToAdd = 0;
        /// <summary>
        /// Raises the derived values like GamesAddedCount, except ProgressPercentageText.
        /// </summary>
        public int TotalGamesToAdd
        {
            get => _totalGamesToAdd;
            set
            {
                if (_totalGamesToAdd != value)
                {
                    _totalGamesToAdd = value;
                    OnPropertyChanged(nameof(TotalGamesToAdd));
                    OnPropertyChanged(nameof(ProgressPercentage));
                    OnPropertyChanged(nameof(SearchPlaceholderText));
                    OnPropertyChanged(nameof(AddingProgressText));
                }
            }
        }

        /// <summary>
        /// Ratio of added to total, with 0 when the total is 0. It is not clamped, so 12 of 10
        /// gives 1.2.
        /// </summary>
        public double ProgressPercentage
        {
            get
            {
                if (TotalGamesToAdd > 0)
                {
                    return (double)GamesAddedCount / TotalGamesToAdd;
                }
                return 0.0;
            }
        }

        public string ProgressPercentageText
        {
            get
            {
                // The int cast truncates. Example: 37 of 200 is 0.185, which shows as "18%".
                int percentage = (int)(ProgressPercentage * 100);
                return $"{percentage}%";
            }
        }
        /// <summary>
        /// Label used while adding is paused; see SearchPlaceholderText.
        /// </summary>
        private string _pausedAddDisplayLabel; // raw build string — paused state label
        /// <summary>
        /// Raises on every write and also raises SearchPlaceholderText, which prefers this label
        /// while adding.
        /// </summary>
        public string PausedAddDisplayLabel
        {
            get => _pausedAddDisplayLabel;
            set { _pausedAddDisplayLabel = value; OnPropertyChanged(nameof(PausedAddDisplayLabel)); OnPropertyChanged(nameof(SearchPlaceholderText)); }
        }

        private string _customSearchPlaceholderText;

        /// <summary>
        /// Chooses the search placeholder in priority order: the paused label or the live "added X
        /// of Y" count while adding, then the account filter text, then the resting tally.
        /// </summary>
        public string SearchPlaceholderText
        {
            get
            {
                if (IsAddingGames)
                {
                    // Paused: use the stored paused-state label, not live progress counts
                    if (!string.IsNullOrEmpty(_pausedAddDisplayLabel))
                        return _pausedAddDisplayLabel;
                    // Example: 12 added of 40 with the English template gives "ADDED 12 OF 40
                    // GAMES".
                    return string.Format(Helpers.Localization.LocalizationManager.Tr("ADDED {0} OF {1} GAMES"), GamesAddedCount, TotalGamesToAdd);
                }
                // A platform account filter text is used only while no platform
                // filter is active; otherwise the resting tally is shown.
                var onlyPlatforms = EvmeRen.Services.Data.FilterService.ActivePlatformKeys;
                // Any active platform key counts as a platform filter.
                bool platformFilterActive = onlyPlatforms != null && onlyPlatforms.Count > 0;
                // The account filter text shows only when no platform filter is active.
                if (!string.IsNullOrEmpty(AccountFilterPlaceholderText) && !platformFilterActive)
                    return AccountFilterPlaceholderText;

                // Resting tally from BuildRestingSearchPlaceholder.
                return BuildRestingSearchPlaceholder();
            }
            set
            {
                _customSearchPlaceholderText = value;
                OnPropertyChanged(nameof(SearchPlaceholderText));
            }
        }

        /// <summary>
        /// Fixed English format built on each read, raised by GamesAddedCount and TotalGamesToAdd.
        /// </summary>
        public string AddingProgressText
        {
            get => $"ADDED {GamesAddedCount} OF {TotalGamesToAdd} GAMES";
        }
        #endregion
        #endregion

        #region Animation Properties
        // Default page background colour.
        internal static readonly System.Windows.Media.Color DefaultBackgroundColor = System.Windows.Media.Color.FromRgb(17, 17, 17); // #111111
        #endregion

        // Re-evaluate every HOME surface against the CURRENT empty/non-empty
        // library and refresh the Home widgets.
        internal void RaiseHomeStateChanged()
        {
            // Raises every Home surface and text against the current library, then sets up and
            // refreshes the widgets. The coalesced timer calls this when Home is visible, and a
            // language change calls it too.
            OnPropertyChanged(nameof(ShowFirstRunHero));
            OnPropertyChanged(nameof(ShowWelcomeBackHeader));
            OnPropertyChanged(nameof(ShowDashboard));
            OnPropertyChanged(nameof(ShowAddGamesSurface));
            OnPropertyChanged(nameof(ShowHomeQuickActions));
            OnPropertyChanged(nameof(AddGamesEyebrowText));
            OnPropertyChanged(nameof(AddGamesTitleText));
            OnPropertyChanged(nameof(AddGamesSubtitleText));
            OnPropertyChanged(nameof(HomeLibraryGamesCountText));
            OnPropertyChanged(nameof(LibraryGamesCount));
            OnPropertyChanged(nameof(HomeProTip));
            // Each Ensure call is guarded by its own flag, so repeated Home refreshes subscribe
            // only once and retry when a service was not registered the first time.
            EnsureRecentlyPlayedSubscription();
            // async void and not awaited: the tiles appear when its dispatcher Apply runs, after
            // this method returns.
            RefreshRecentlyPlayed();
            EnsureCompletedCountSubscription();
            EnsureOnboardingLockSubscription();
            // Also fire-and-forget; activity lines update asynchronously once the tracker log has
            // been read.
            RefreshHomeActivityAsync();
        }
    }
}
