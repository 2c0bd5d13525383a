/*
 * Builds the page view model. It keeps the snapshot cache and a UI dispatcher, subscribes to
 * app-wide events, creates every collection and command, and then starts the section loads. Events
 * that may fire off the UI thread are marshalled through _ui: BeginInvoke queues the work and
 * returns, while Invoke blocks the caller until the work has run. Handlers that will have to be
 * detached later are stored in fields instead of being passed inline. The order of steps matters:
 * collections and commands exist before the current snapshot is first applied. Optional services
 * are resolved inside try blocks, so a missing service or container only leaves that one feature
 * unwired.
 */
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using Services = EvmeRen.Services;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Platform;
using EvmeRen.Views.Dialogs;
using EvmeRen.Services.Career;
using EvmeRen.Services.Server;
using EvmeRen.Models.Career;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class CareerProfilePageViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The hero background starts in "default" mode with a green accent of RGB 0, 200, 83 and a
        /// dim factor of 0.35.
        /// </summary>
        private string _heroBgMode = "default";
        private System.Windows.Media.Color _heroBgAccent = System.Windows.Media.Color.FromRgb(0x00, 0xC8, 0x53);
        private double _heroBgDim = 0.35;

        /// <summary>
        /// Created at its declaration, so it already exists when the constructor body runs.
        /// </summary>
        public ObservableCollection<PlatformCard> HeroPlatforms { get; } = new ObservableCollection<PlatformCard>();

        // ---- Persisted "Customize" controls ----
        private bool _heroShowPlatforms = EvmeRen.Helpers.HeroCustomizePreferences.GetShowPlatforms();
        private bool _heroOnlyConnectedPlatforms = EvmeRen.Helpers.HeroCustomizePreferences.GetOnlyConnected();
        /// <summary>
        /// Each stat visibility flag is looked up by its own string key. These initializers run
        /// before the constructor body, so the saved choices are in place before the first Apply.
        /// </summary>
        private bool _heroShowGames = EvmeRen.Helpers.HeroCustomizePreferences.GetStatVisible("HeroShowGames");
        private bool _heroShowCompleted = EvmeRen.Helpers.HeroCustomizePreferences.GetStatVisible("HeroShowCompleted");
        private bool _heroShowAchievements = EvmeRen.Helpers.HeroCustomizePreferences.GetStatVisible("HeroShowAchievements");
        private bool _heroShowHoursPlayed = EvmeRen.Helpers.HeroCustomizePreferences.GetStatVisible("HeroShowHoursPlayed");
        private bool _heroShowPerfectGames = EvmeRen.Helpers.HeroCustomizePreferences.GetStatVisible("HeroShowPerfectGames");
        private bool _heroShowLaunches = EvmeRen.Helpers.HeroCustomizePreferences.GetStatVisible("HeroShowLaunches");
        private bool _heroShowCrEarnings = EvmeRen.Helpers.HeroCustomizePreferences.GetStatVisible("HeroShowCrEarnings");
        private bool _heroShowTimeInApp = EvmeRen.Helpers.HeroCustomizePreferences.GetStatVisible("HeroShowTimeInApp");

        /// <summary>
        /// The cache supplies the profile snapshot that Apply renders, both now and each time
        /// SnapshotChanged fires.
        /// </summary>
        public CareerProfilePageViewModel(L6DB2Cache cache)
        {
            _cache = cache;
            // Falls back to the current thread's dispatcher when no WPF Application exists. Every
            // later BeginInvoke and Invoke goes through this one dispatcher.
            _ui = System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // Both account name events use the same handler, so a name change on either platform
            // refreshes the same state.
            SteamAccountNameCache.NamesUpdated += OnPlatformAccountNamesUpdated;
            EvmeRen.Services.Platform.Riot.RiotAccountIdentity.NameUpdated += OnPlatformAccountNamesUpdated;
            InitQuestHint();
            // BeginInvoke queues the armory refresh on the UI thread and returns at once, so the
            // ownership service does not wait for the refresh. The delegate is kept in a field so
            // it can be unsubscribed later.
            _ownershipChangedHandler = (_, _) => _ui.BeginInvoke(new Action(RefreshArmoryFromServer));
            ArtifactOwnershipService.Instance.OwnershipChanged += _ownershipChangedHandler;

            // On a language change, the block inside BeginInvoke runs later on the UI thread and
            // re-raises the text properties so they can take the new language.
            EvmeRen.Helpers.Localization.LanguageChangeListener.Attach(this, () =>
            {
                _ui.BeginInvoke(new Action(() =>
                {
                    // The cached sets are cleared before ArmorySets is raised, so the value read
                    // after the notification is not the old one.
                    _armorySets = null;
                    OnChanged("ArmorySets");
                    OnChanged("ActiveRoomCountText");
                    OnChanged("ActiveRoomSetsText");
                    RefreshRoomDoors();
                    OnChanged("TrophyTotalCountText");
                    OnChanged("TrophyRemainingText");
                    OnChanged("HasArtifactsWaiting");
                    OnChanged("ArtifactQueueText");
                    // By the INotifyPropertyChanged convention, an empty property name means every
                    // property changed, so all bindings read their values again.
                    OnChanged(string.Empty);
                    try
                    {
                        // Running Apply on the current snapshot again rebuilds the text it
                        // produced. Any exception is swallowed so the challenge refresh below
                        // still runs.
                        Apply(_cache.Current);
                    }
                    catch
                    {
                    }
                    RefreshChallengeCollectionsForLanguageSwitch();
                }));
                // This call sits outside the queued block, so it runs on the listener's thread
                // right away, before the queued work.
                RaiseDetailDerived();
            });

            // These get-only collections have to exist before the commands, Apply and the load
            // calls below, because all of those fill or read them.
            Platforms = new ObservableCollection<PlatformCard>();
            ActivityEntries = new ObservableCollection<ActivityEntry>();
            RecentActivityEntries = new ObservableCollection<ActivityEntry>();
            FilteredActivityEntries = new ObservableCollection<ActivityEntry>();
            TopAchievements = new ObservableCollection<AchievementTile>();
            Achievements = new ObservableCollection<AchievementTile>();
            Challenges = new ObservableCollection<DailyChallenge>();
            WeeklyChallenges = new ObservableCollection<DailyChallenge>();
            DailyChallengeGroups = new ObservableCollection<ChallengeTabGroup>();
            WeeklyChallengeGroups = new ObservableCollection<ChallengeTabGroup>();
            CurateChallenges = new ObservableCollection<DailyChallenge>();
            ClosestTo100 = new ObservableCollection<CloseToCompletionGame>();
            PlatinumGames = new ObservableCollection<CloseToCompletionGame>();
            PlaytimeByPlatform = new ObservableCollection<PlaytimeBarRow>();
            PlaytimeByGenre = new ObservableCollection<PlaytimeBarRow>();
            EarnedByReason = new ObservableCollection<BreakdownRow>();
            SpentByReason = new ObservableCollection<BreakdownRow>();

            // Both filters start at "All", which matches the default values of their fields.
            AchievementFilter = "All";
            ActivityFilter = "All";

            CopyPublicIdCommand = new RelayCommand(_ => CopyPublicIdToClipboard());
            // The save command is enabled only while ProfileIsDirty is true.
            SaveProfileCommand = new RelayCommand(async _ => await SaveProfileAsync(), _ => ProfileIsDirty);
            OpenChangePasswordCommand = new RelayCommand(_ => OpenChangePasswordDialog());
            // The discard assignment starts the async operation without awaiting it, so the
            // command returns right away.
            RevokeAllSessionsCommand = new RelayCommand(_ => _ = RevokeAllSessionsAsync());
            ClaimAchievementCommand = new RelayCommand(p => _ = ClaimAchievementAsync(p));
            ClaimChallengeCommand = new RelayCommand(p => _ = ClaimChallengeAsync(p));
            ClaimPermanentChallengeCommand = new RelayCommand(p => _ = ClaimPermanentChallengeAsync(p));
            LinkPlatformCommand = new RelayCommand(p => _ = LinkPlatformAsync(p));
            UnlinkPlatformCommand = new RelayCommand(p => _ = UnlinkPlatformAsync(p));
            NotifyPlatformCommand = new RelayCommand(p => NotifyPlatform(p));
            // Null, non-string and empty parameters are ignored, so the view mode never becomes
            // empty through this command.
            SetPlatformsViewModeCommand = new RelayCommand(p => { if (p is string m && !string.IsNullOrEmpty(m)) PlatformsViewMode = m; });
            // Takes either a card or a key string. For a key, the first card whose Key matches is
            // chosen, and SelectedPlatformCard becomes null when none matches.
            SelectPlatformCommand = new RelayCommand(p =>
            {
                if (p is PlatformCard c) SelectedPlatformCard = c;
                else if (p is string k) SelectedPlatformCard = Platforms.FirstOrDefault(x => x.Key == k);
            });
            LoadOlderActivityCommand = new RelayCommand(_ => _ = LoadOlderActivityAsync());
            ExportActivityCsvCommand = new RelayCommand(_ => ExportActivityCsv());
            OpenYearInReviewCommand = new RelayCommand(_ => OpenYearInReviewDialog());
            OpenLeaderboardProfileCommand = new RelayCommand(p => OpenLeaderboardProfile(p));
            SetFilterCommand = new RelayCommand(p => SetAchievementFilter(p?.ToString()));
            SetActivityFilterCommand = new RelayCommand(p => SetActivityFilter(p?.ToString()));
            // The year is clamped between 2020 and the current UTC year. For example, at 2020 the
            // previous-year command computes Max(2020, 2019), which is 2020, and still starts a
            // refresh.
            YirPrevYearCommand = new RelayCommand(_ => { YirYear = Math.Max(2020, YirYear - 1); _ = RefreshYirAsync(); });
            YirNextYearCommand = new RelayCommand(_ => { YirYear = Math.Min(DateTime.UtcNow.Year, YirYear + 1); _ = RefreshYirAsync(); });
            OpenDeleteAccountCommand = new RelayCommand(_ => OpenDeleteAccountDialog());
            SignOutCommand = new RelayCommand(_ => SignOut());
            // Prestige is enabled only while CanPrestige is true.
            PrestigeCommand = new RelayCommand(_ => _ = DoPrestigeAsync(), _ => CanPrestige);

            // These calls set up the remaining section commands and state after the basic commands
            // exist.
            InitSettingsCommands();
            InitAchievementDetail();
            InitEmblem();
            RefreshPrestigeShowcase();
            InitTheme();
            InitShareCommands();
            InitChangeEmailCommands();
            ReloadHeroBackground();

            // The handler is subscribed first and then the current snapshot, if there is one, is
            // applied. A snapshot that is already loaded shows at once, and later ones arrive
            // through the event.
            _cache.SnapshotChanged += OnSnapshotChanged;
            if (_cache.Current != null) Apply(_cache.Current);

            try
            {
                // GetService returns null when the container has no such service, so the skin
                // view-as hook is then skipped.
                _viewAsForSkin = App.Services?.GetService<EvmeRen.Services.Economy.ViewAsService>();
                if (_viewAsForSkin != null) _viewAsForSkin.Changed += OnViewAsChangedForSkin;
            }
            catch
            {
            }

            EvmeRen.Helpers.AccountPreferences.Changed += OnAccountPrefsChanged;

            try
            {
                _achievementEngine = App.Services?.GetService<AchievementEngine>();
                if (_achievementEngine != null)
                {
                    // Each unlocked achievement reloads the achievement catalog. The handler is
                    // kept in a field for unsubscribing, and any exception it throws is swallowed.
                    _achievementUnlockedHandler = (s, e) =>
                    {
                        try
                        {
                            LoadAchievementCatalogAsync();
                        }
                        catch
                        {
                        }
                    };
                    _achievementEngine.AchievementUnlocked += _achievementUnlockedHandler;
                }
            }
            catch
            {
            }

            TryWireLibraryDirtyWatch();

            try
            {
                _raServiceForCard = App.Services?.GetService<EvmeRen.Services.Retro.IRetroAchievementsService>();
                if (_raServiceForCard != null)
                {
                    _raSessionChangedHandler = (s, e) =>
                    {
                        try
                        {
                            // Invoke blocks the session event's thread until the platform load has
                            // been started on the UI thread.
                            _ui.Invoke(() => { LoadPlatformsAsync(); });
                        }
                        catch
                        {
                        }
                    };
                    _raServiceForCard.SessionChanged += _raSessionChangedHandler;
                }
            }
            catch
            {
            }

            // Clears the remembered avatar path before reloading, so the next LoadAvatarAsync does
            // not start from the previous path.
            _accountAvatarChangedHandler = (s, e) =>
            {
                try
                {
                    _lastAvatarLoadPath = null;
                    LoadAvatarAsync();
                }
                catch
                {
                }
            };
            EvmeRenAccountAvatar.Changed += _accountAvatarChangedHandler;

            // None of these loads is awaited; each one is started in turn while the constructor
            // goes on.
            LoadAvatarAsync();
            LoadActivityAsync(null);
            LoadRecentActivityAsync();
            LoadAnalyticsAsync();
            LoadAchievementCatalogAsync();
            LoadPlatformsAsync();
            InitCompletedCount();
            LoadRecommendationsAsync();
            EnsureLeaderboardsLoadedAsync();
            LoadLegacyAsync();
            LoadChallengesAsync();
            ReloadPermanentChallengesAsync();

            // The handler is stored even when the service is missing; in that case it is simply
            // never subscribed.
            var challengeService = App.Services?.GetService<ChallengeService>();
            // The handler is kept in a field so Dispose can remove it.
            _challengeProgressChangedHandler = () => LoadChallengesAsync();
            if (challengeService != null) challengeService.ProgressChanged += _challengeProgressChangedHandler;

            SubscribePermanentChallengeProgress();

            try
            {
                // Live counters are wired only when the main window is a MainWindow whose view
                // model has CareerStats; otherwise they are left alone.
                var mainWin = System.Windows.Application.Current?.MainWindow as MainWindow;
                if (mainWin?.ViewModel?.CareerStats != null)
                {
                    // The main window's career stats update the live counters. The handler and
                    // the stats object are kept so Dispose can unsubscribe it.
                    _careerStatsForLive = mainWin.ViewModel.CareerStats;
                    _careerStatsChangedHandler = (s, e) =>
                    {
                        // Only two property names are handled: time in app re-raises
                        // TimeInAppText, and games launched copies the new count.
                        if (e.PropertyName == "TimeSpentInAppSeconds")
                        {
                            _ui.Invoke(() => OnChanged("TimeInAppText"));
                        }
                        else if (e.PropertyName == "GamesLaunched")
                        {
                            // The count is read on the raising thread, defaulting to 0 when any
                            // link in the chain is null, and is then assigned on the UI thread.
                            int live = mainWin.ViewModel?.CareerStats?.GamesLaunched ?? 0;
                            _ui.Invoke(() =>
                            {
                                GamesLaunched = live;
                                OnChanged("GamesLaunched");
                            });
                        }
                    };
                    _careerStatsForLive.PropertyChanged += _careerStatsChangedHandler;
                }
            }
            catch
            {
            }

            // The countdown ticker is started last, after the challenge loads have been started.
            RefreshGameLibraryStats();
            EnsureTrackedPlaytimeThenRefreshStatsAsync();
            SubscribePlaytimeUpdates();
            RefreshYirAsync();
            RefreshServerSnapshot();
            StartChallengeCountdown();
        }
    }
}
