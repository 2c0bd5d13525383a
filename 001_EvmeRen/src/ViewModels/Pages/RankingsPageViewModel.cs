/*
 * Backs the rankings page by loading a board catalog from the leaderboards client, ordering and
 * grouping the board tiles, then fetching the selected board's rows, the viewer's rank, the season
 * header and per-board ranks, and pushing them into bound collections on the UI dispatcher. Board,
 * period and scope changes each restart the board load. Separate cancellation sources for board,
 * profile, player-rank and player-search requests make sure only the newest result of each kind is
 * applied. Picking a row or search hit loads a public profile card, and its setter drives the rig
 * photo and friend-action state. The search box filters the board rail and fills a dropdown from
 * local rows plus a debounced server search.
 */
using EvmeRen.Commands;
using EvmeRen.Models;
using EvmeRen.Services.Server;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace EvmeRen.ViewModels.Pages
{
    public sealed class RankingsPageViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Forwards to LocalizationManager.Tr. Head builds on it and upper-cases the translated
        /// text with the current culture, which is what the three extras column headers show.
        /// </summary>
        private static string Tr(string key) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(key);

        private static string Head(string key) =>
            Tr(key).ToUpper(System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// Same lookup as Tr, exposed internally; ShareRank uses it for the percentile stat label.
        /// </summary>
        internal static string Localize(string key) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(key);

        /// <summary>
        /// Takes the kind from the first top row that carries Extras, and falls back to the first
        /// such nearby row when that kind is null or empty. Either list may be null. Example: no
        /// top row has Extras and nearby row 2 has Kind "wealth", so the result is "wealth". An
        /// empty result means no extra columns, because ShowBoardExtraColumns only tests the
        /// length.
        /// </summary>
        private static string FindExtrasKind(IReadOnlyList<LeaderboardRow> top,
                                             IReadOnlyList<LeaderboardRow> nearby)
        {
            string kind = top?.FirstOrDefault(r => r?.Extras != null)?.Extras?.Kind;
            if (string.IsNullOrEmpty(kind))
                kind = nearby?.FirstOrDefault(r => r?.Extras != null)?.Extras?.Kind;
            return kind ?? string.Empty;
        }

        /// <summary>
        /// Never null, since ApplyExtrasKind normalises null to empty; the three header switches
        /// and ShowBoardExtraColumns read it directly.
        /// </summary>
        private string _extrasKind = string.Empty;

        private void ApplyExtrasKind(string kind)
        {
            // An unchanged kind returns early, so reloading a board of the same kind does not
            // re-raise the four header bindings.
            if (string.Equals(kind, _extrasKind, StringComparison.Ordinal)) return;
            _extrasKind = kind ?? string.Empty;
            OnChanged(nameof(ShowBoardExtraColumns));
            OnChanged(nameof(ExtraAHeader));
            OnChanged(nameof(ExtraBHeader));
            OnChanged(nameof(ExtraCHeader));
        }

        public bool ShowBoardExtraColumns => _extrasKind.Length > 0;

        /// <summary>
        /// All three headers switch on the same kind and each yields a fixed label. For "wealth"
        /// the columns read EARNED, SPENT and SPENT %, and an unknown kind gives empty headers.
        /// </summary>
        public string ExtraAHeader => _extrasKind switch
        {
            "library" => Head("PC Games"),
            "completion" => Head("LAST FINISHED"),
            "progression" => Head("XP"),
            "wealth" => Head("EARNED"),
            "playtime" => Head("THIS WEEK"),
            "retro" => Head("POINTS"),
            _ => string.Empty
        };

        public string ExtraBHeader => _extrasKind switch
        {
            "library" => Head("RETRO"),
            "completion" => Head("100%"),
            "progression" => Head("PRESTIGE"),
            "wealth" => Head("SPENT"),
            "playtime" => Head("This Month"),
            "retro" => Head("Hardcore"),
            _ => string.Empty
        };

        public string ExtraCHeader => _extrasKind switch
        {
            "library" => Head("INSTALLED"),
            "completion" => Head("HOURS"),
            "progression" => Head("MEMBER SINCE"),
            "wealth" => Head("SPENT %"),
            "playtime" => Head("LAST 30 DAYS"),
            "retro" => Head("Games Played"),
            _ => string.Empty
        };

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// When a setter calls this with no argument, CallerMemberName supplies the property name,
        /// as RigParts and RigPhoto rely on. The language handler passes an empty string, which
        /// tells WPF bindings that every property changed.
        /// </summary>
        private void OnChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // Privacy mode hides the viewer's own values behind a mask.
        public bool PrivacyActive => EvmeRen.Helpers.AccountPreferences.PrivacyActive;
        /// <summary>
        /// The two visibilities are exact complements, so a real value and its mask are never
        /// visible together.
        /// </summary>
        public Visibility RealValuesVisible => PrivacyActive ? Visibility.Collapsed : Visibility.Visible;
        public Visibility MaskVisible => PrivacyActive ? Visibility.Visible : Visibility.Collapsed;
        public string MaskText => "••••";

        /// <summary>
        /// AccountPreferences.Changed may be raised on any thread. The notifications run inline
        /// when there is no application dispatcher or the caller is already on it; otherwise they
        /// are queued with BeginInvoke, so the raising thread does not wait.
        /// </summary>
        private void OnPrivacyChanged()
        {
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            Action raise = () =>
            {
                OnChanged(nameof(PrivacyActive));
                OnChanged(nameof(RealValuesVisible));
                OnChanged(nameof(MaskVisible));
                OnChanged(nameof(LeaderboardScore));
                OnChanged(nameof(YourRankDisplay));
                OnChanged(nameof(YourValueDisplay));
                OnChanged(nameof(YourPercentileDisplay));
            };
            if (dispatcher == null || dispatcher.CheckAccess()) raise();
            else dispatcher.BeginInvoke(raise);
        }

        // The dispatcher this view-model was constructed on (the UI thread); every continuation
        // marshals back through it.
        private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

        /// <summary>
        /// The three service fields are resolved once in the constructor and may each be null. Most
        /// public entry points return early when _client is null.
        /// </summary>
        private readonly LeaderboardsClient? _client;
        private readonly L6DB2Cache? _l6;
        private readonly PublicProfileClient? _profileClient;
        /// <summary>
        /// Each source is cancelled and replaced on every new request of its kind. Continuations
        /// test their own captured token rather than this field, so a later replacement cannot be
        /// mistaken for the current request.
        /// </summary>
        private CancellationTokenSource? _profileCts;
        private CancellationTokenSource? _boardCts;
        /// <summary>
        /// Holds BuildBoardSignature of the last snapshot applied to the UI; an auto-refresh whose
        /// signature matches it returns without touching the rows.
        /// </summary>
        private string? _lastBoardSignature;
        // Board requested before the page loads; applied once on the next catalog load, then cleared.
        private string? _pendingBoardKey;

        // True when the viewer has a rank on this board but is not in the returned top rows,
        // so the pinned "your rank" row is shown.
        private bool _isViewerOutsideTop;
        public bool IsViewerOutsideTop
        {
            get => _isViewerOutsideTop;
            private set { _isViewerOutsideTop = value; OnChanged(nameof(IsViewerOutsideTop)); }
        }

        // Bumped once per fresh (non-auto-refresh) board load.
        private int _boardContentToken;
        /// <summary>
        /// Incremented only when LoadSelectedBoardAsync runs with isAutoRefresh false, so a change
        /// signals a fresh load rather than a background repaint.
        /// </summary>
        public int BoardContentToken
        {
            get => _boardContentToken;
            private set { _boardContentToken = value; OnChanged(nameof(BoardContentToken)); }
        }

        private RankingsTabItem? _selectedBoard;
        private long _leaderboardScore;
        private long? _yourRank;
        // True once a board has finished loading at least once; until then a null YourRank
        // does not mean the viewer is unranked.
        private bool _boardLoadedOnce;
        /// <summary>
        /// A null value makes YourDisplayName fall back to the localized "You".
        /// </summary>
        private string? _yourDisplayNameRaw;

        // Set once the viewer's own profile card has been auto-selected, so later board switches
        // keep the user's selection.
        private bool _ownProfileDefaulted;
        private string? _yourValueDisplay;
        private double? _yourPercentile;
        private LeaderboardRow? _yourRow;
        private PublicProfile? _selectedProfile;
        private bool _isProfileLoading;
        private string? _profilePublicId;
        private long? _selectedRowRank;
        private string? _selectedRowValueDisplay;
        /// <summary>
        /// _seasonEndsIn is only read through SeasonEndsDisplay, which SetSeasonNumber raises, so
        /// it must be assigned before SetSeasonNumber is called.
        /// </summary>
        private int _seasonNumber;
        private TimeSpan _seasonEndsIn;
        private bool _isLoading;
        private bool _isEmpty;
        private LeaderboardRow? _podiumFirst;
        private LeaderboardRow? _podiumSecond;
        private LeaderboardRow? _podiumThird;
        private long _topValue;
        private long _bottomValue;
        private bool _lowerIsBetter;

        // The metal brush of the selected board's value column, resolved when the board changes.
        private Brush _valueMetalBrush = Brushes.White;
        public Brush ValueMetalBrush
        {
            get => _valueMetalBrush;
            private set { _valueMetalBrush = value; OnChanged(nameof(ValueMetalBrush)); OnChanged(nameof(YourValueBrush)); }
        }

        /// <summary>
        /// Runs whenever _selectedBoard is replaced, both in the setter and in LoadAsync, so the
        /// board brush is current before any row is stamped.
        /// </summary>
        private void UpdateValueMetalBrush() =>
            ValueMetalBrush = ResolveBrush(MetalBrushKeyForBoard(_selectedBoard?.Key));

        // Level and XP boards colour their values with the level metal ladder; every other board
        // uses its board metal.
        private void StampValueBrush(LeaderboardRow row)
        {
            // Called for every top and nearby row before it is added to its collection, so the
            // value colour is fixed per row rather than resolved by a binding.
            if (row == null) return;
            // On the level board the row's numeric value is taken as the level when it lies in
            // 1..int.MaxValue; for example Value 42 gives level 42. A zero, negative or oversized
            // value makes it parse the level out of ValueDisplay instead.
            if (IsLevelBoard(_selectedBoard?.Key))
            {
                int level = row.Value > 0 && row.Value <= int.MaxValue
                    ? (int)row.Value
                    : EvmeRen.Resources.Converters.LevelMetalBrushConverter.LevelFromText(row.ValueDisplay ?? string.Empty);
                row.ValueBrush = EvmeRen.Resources.Converters.LevelMetalBrushConverter.BrushForLevel(level, false);
            }
            else if (IsXpBoard(_selectedBoard?.Key))
            {
                // On the XP board the colour comes from the row's own Level field, not from its XP
                // value.
                row.ValueBrush = EvmeRen.Resources.Converters.LevelMetalBrushConverter.BrushForLevel(row.Level, false);
            }
            else
            {
                // All other boards share one brush, the same resource UpdateValueMetalBrush
                // resolved for the header.
                row.ValueBrush = ResolveBrush(MetalBrushKeyForBoard(_selectedBoard?.Key));
            }
        }

        /// <summary>
        /// Key tests trim and ignore case, so " Level " still counts as the level board, while a
        /// null key matches nothing.
        /// </summary>
        private static bool IsLevelBoard(string? key) =>
            string.Equals((key ?? string.Empty).Trim(), "level", StringComparison.OrdinalIgnoreCase);

        private static bool IsXpBoard(string? key) =>
            string.Equals((key ?? string.Empty).Trim(), "xp", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The level board parses the viewer's level back out of YourValueDisplay. The XP board
        /// chooses between two fixed levels depending on PrestigeMetalTheme.IsGold. Every other
        /// board reuses ValueMetalBrush. The setters of YourValueDisplay and ValueMetalBrush both
        /// raise this property.
        /// </summary>
        public Brush YourValueBrush =>
            IsLevelBoard(_selectedBoard?.Key)
                ? EvmeRen.Resources.Converters.LevelMetalBrushConverter.BrushForLevel(
                    EvmeRen.Resources.Converters.LevelMetalBrushConverter.LevelFromText(
                        YourValueDisplay ?? string.Empty), false)
                : IsXpBoard(_selectedBoard?.Key)
                    ? EvmeRen.Resources.Converters.LevelMetalBrushConverter.BrushForLevel(
                        EvmeRen.Helpers.PrestigeMetalTheme.IsGold ? 56 : 1, false)
                    : ValueMetalBrush;

        /// <summary>
        /// Maps a trimmed, lower-cased board key to an application brush resource name. Unmatched
        /// keys, the speedrun keys among them, use CareerProfileFg.
        /// </summary>
        private static string MetalBrushKeyForBoard(string? key)
        {
            switch ((key ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "gs_alltime":
                case "gs_seasonal":
                case "master":
                    return "GsMetalGoldTextBrush";
                case "cr_current":
                case "cr_earned":
                case "cr_spent":
                    return "CrMetalGreenTextBrush";
                case "xp":
                case "level":
                    return "XpMetalTealFixedBrush";
                default:
                    return "CareerProfileFg";
            }
        }

        /// <summary>
        /// Looks the key up through Application.Current and returns white when there is no
        /// application or no brush under that key.
        /// </summary>
        private static Brush ResolveBrush(string resourceKey)
        {
            if (Application.Current?.TryFindResource(resourceKey) is Brush brush)
                return brush;
            Brush fb = Brushes.White;
            return fb;
        }

        /// <summary>
        /// A null or empty value resets to "all". A real change starts a board reload that is not
        /// awaited; LoadSelectedBoardAsync catches its own failures.
        /// </summary>
        private string _selectedPeriod = "all";
        public string SelectedPeriod
        {
            get => _selectedPeriod;
            set
            {
                string next = string.IsNullOrEmpty(value) ? "all" : value;
                if (_selectedPeriod == next) return;
                _selectedPeriod = next;
                OnChanged(nameof(SelectedPeriod));
                _ = LoadSelectedBoardAsync();
            }
        }

        /// <summary>
        /// Same rule as SelectedPeriod, with "global" as the default for null or empty.
        /// </summary>
        private string _selectedScope = "global";
        public string SelectedScope
        {
            get => _selectedScope;
            set
            {
                string next = string.IsNullOrEmpty(value) ? "global" : value;
                if (_selectedScope == next) return;
                _selectedScope = next;
                OnChanged(nameof(SelectedScope));
                _ = LoadSelectedBoardAsync();
            }
        }

        /// <summary>
        /// With no board selected, both lists fall back to one default entry. The Has* flags need
        /// at least two entries on the selected board and report false when none is selected.
        /// </summary>
        public IReadOnlyList<string> AvailablePeriods => _selectedBoard?.Periods ?? new[] { "all" };
        public IReadOnlyList<string> AvailableScopes => _selectedBoard?.Scopes ?? new[] { "global" };
        public bool HasMultiplePeriods => (_selectedBoard?.Periods?.Count ?? 0) > 1;
        public bool HasMultipleScopes => (_selectedBoard?.Scopes?.Count ?? 0) > 1;

        /// <summary>
        /// Commands and the search, social and viewed-rank helpers are wired first, then the
        /// services are resolved. The SnapshotChanged and AccountPreferences.Changed handlers
        /// attached here are removed again in Dispose.
        /// </summary>
        public RankingsPageViewModel()
        {
            MetricTabs = new ObservableCollection<RankingsTabItem>();
            BoardGroups = new ObservableCollection<RankingsBoardGroup>();
            Rows = new ObservableCollection<LeaderboardRow>();
            Nearby = new ObservableCollection<LeaderboardRow>();
            SelectBoardCommand = new RelayCommand(p => SelectBoard(p));
            // The period and scope commands ignore non-string or empty parameters, so such a
            // parameter leaves the current choice unchanged.
            SetPeriodCommand = new RelayCommand(p => { if (p is string s && !string.IsNullOrEmpty(s)) SelectedPeriod = s; });
            SetScopeCommand = new RelayCommand(p => { if (p is string s && !string.IsNullOrEmpty(s)) SelectedScope = s; });
            // Refresh reruns the whole catalog load, which also reselects a board, rather than
            // reloading only the current board.
            RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
            // Blank ids are ignored. The returned task is not awaited, and LoadProfileAsync
            // handles its own cancellation and failures.
            SelectProfileCommand = new RelayCommand(p => { if (p is string pid && !string.IsNullOrWhiteSpace(pid)) LoadProfileAsync(pid); });
            SetDesignCommand = new RelayCommand(p => SetDesign(p));
            // Composes a share card from the viewer's own rank state and hands it to the share service.
            ShareRankCommand = new RelayCommand(_ => ShareRank());
            InitSocialCommands();
            InitSearch();
            InitViewedPlayerRanks();
            EvmeRen.Helpers.Localization.LanguageChangeListener.Attach(this, () =>
            {
                // Country names are cached per language, so drop them before re-resolving.
                ClearCountryNameCache();
                // An empty property name makes WPF bindings re-read every property, which
                // re-localizes all computed strings.
                OnChanged(string.Empty);
            });

            // Any of these lookups may return null. Without a client the constructor shows the
            // NoClient notice below, and the loaders return early.
            _client = App.Services?.GetService<LeaderboardsClient>();
            _profileClient = App.Services?.GetService<PublicProfileClient>();
            _l6 = App.Services?.GetService<L6DB2Cache>();
            if (_l6 != null) _l6.SnapshotChanged += OnSnapshotChanged;
            EvmeRen.Helpers.AccountPreferences.Changed += OnPrivacyChanged;
            // Seeds YourDisplayName from whatever snapshot is already available, before any board
            // has loaded.
            RefreshYourDisplayName();

            if (_client == null)
            {
                IsLoading = false;
                IsEmpty = true;
                // No server client: show a notice instead of a board.
                SetEmptyMessage(EmptyReasonKind.NoClient);
            }
        }

        /// <summary>
        /// Each call runs a full LoadAsync, which re-fetches the catalog and resets the selection
        /// to a pending board or the first tile.
        /// </summary>
        public void ReloadOnShow()
        {
            if (_client == null) return;
            _ = LoadAsync();
        }

        /// <summary>
        /// The key waits until the next LoadAsync and is cleared there whether or not it matched. A
        /// blank key clears any pending request, and a key not in the catalog leaves the first tile
        /// selected.
        /// </summary>
        public void RequestBoardOnLoad(string boardKey) =>
            _pendingBoardKey = string.IsNullOrWhiteSpace(boardKey) ? null : boardKey;

        public ObservableCollection<RankingsTabItem> MetricTabs { get; }
        public ObservableCollection<RankingsBoardGroup> BoardGroups { get; }
        public ObservableCollection<LeaderboardRow> Rows { get; }
        public ObservableCollection<LeaderboardRow> Nearby { get; }

        /// <summary>
        /// Without a board this falls back to the localized "Rankings" text; category and
        /// description fall back to empty strings.
        /// </summary>
        public string SelectedBoardTitle => RankingsLoc.L(_selectedBoard?.Title ?? EvmeRen.Helpers.Localization.LocalizationManager.Tr("Rankings"));
        public string SelectedBoardCategory => RankingsLoc.L(_selectedBoard?.Category ?? "");
        public string SelectedBoardDescription => RankingsLoc.L(_selectedBoard?.Description ?? "");
        public bool HasSelectedBoardDescription => !string.IsNullOrWhiteSpace(_selectedBoard?.Description);

        // Platform glyph for the selected board header; null for unscoped boards.
        public System.Windows.Media.Imaging.BitmapImage? SelectedBoardPlatformLogo => _selectedBoard?.PlatformLogo;
        public bool HasSelectedBoardPlatformLogo => _selectedBoard?.PlatformLogo != null;

        /// <summary>
        /// IsSelectedBoardSelfReported is false with no board, while the note text is still built
        /// from a null key.
        /// </summary>
        public bool IsSelectedBoardSelfReported => _selectedBoard?.IsSelfReported ?? false;
        public string SelectedBoardSelfReportedNote =>
            EvmeRen.Helpers.LeaderboardTrust.SelfReportedNote(_selectedBoard?.Key);

        public RankingsTabItem? SelectedBoard
        {
            get => _selectedBoard;
            set
            {
                // Compares by reference: reselecting the same tab object does nothing, but an
                // equal tab object from a rebuilt catalog counts as a change and reloads.
                if (ReferenceEquals(_selectedBoard, value)) return;
                _selectedBoard = value; UpdateValueMetalBrush(); OnChanged(nameof(SelectedBoard)); OnChanged(nameof(SelectedBoardTitle)); OnChanged(nameof(SelectedBoardCategory)); OnChanged(nameof(SelectedBoardDescription)); OnChanged(nameof(HasSelectedBoardDescription)); OnChanged(nameof(SelectedBoardPlatformLogo)); OnChanged(nameof(HasSelectedBoardPlatformLogo)); OnChanged(nameof(IsSelectedBoardSelfReported)); OnChanged(nameof(SelectedBoardSelfReportedNote));
                // Clamping before the Available* notifications and the load makes the fetch use a
                // period and scope the new board offers. It writes backing fields, so it starts no
                // loads of its own.
                ClampPeriodScopeToBoard();
                OnChanged(nameof(AvailablePeriods));
                OnChanged(nameof(AvailableScopes));
                OnChanged(nameof(HasMultiplePeriods));
                OnChanged(nameof(HasMultipleScopes));
                _ = LoadSelectedBoardAsync();
            }
        }

        private static bool IsMasterBoard(string? key) =>
            string.Equals((key ?? string.Empty).Trim(), "master", StringComparison.OrdinalIgnoreCase);

        public bool ShowRigSpecColumns => IsRigBoard(_selectedBoard?.Key);

        private static bool IsRigBoard(string? key) =>
            string.Equals((key ?? string.Empty).Trim(), "best_rig", StringComparison.OrdinalIgnoreCase);

        // Every board shows a value column except the master board.
        public bool ShowValueColumn => !IsMasterBoard(_selectedBoard?.Key);

        public long LeaderboardScore { get => _leaderboardScore; private set { _leaderboardScore = value; OnChanged(nameof(LeaderboardScore)); } }
        /// <summary>
        /// YourRank drives four bindings, including the display string and both ranked and unranked
        /// flags.
        /// </summary>
        public long? YourRank { get => _yourRank; private set { _yourRank = value; OnChanged(nameof(YourRank)); OnChanged(nameof(IsYouRanked)); OnChanged(nameof(IsYouUnranked)); OnChanged(nameof(YourRankDisplay)); } }
        public bool IsYouRanked => _yourRank.HasValue;

        /// <summary>
        /// Separates "not loaded yet" from "no rank": this stays false without a client and until a
        /// board has loaded once, so the unranked state cannot show during the first fetch.
        /// </summary>
        public bool IsYouUnranked => _client != null && _boardLoadedOnce && !_yourRank.HasValue;
        /// <summary>
        /// Example: rank 1234 under an en-US culture gives "#1,234"; with no rank it shows an em
        /// dash.
        /// </summary>
        public string YourRankDisplay => _yourRank.HasValue ? "#" + _yourRank.Value.ToString("N0", CultureInfo.CurrentCulture) : "—";
        public string YourDisplayName => _yourDisplayNameRaw ?? EvmeRen.Helpers.Localization.LocalizationManager.Tr("You");

        private void OnSnapshotChanged(L6DB2Cache.Snapshot snap)
        {
            // The snapshot may arrive off the UI thread; refresh the name on the UI dispatcher.
            try
            {
                // BeginInvoke queues the refresh rather than waiting for it; any exception from
                // queuing is swallowed so the cache's event is not disturbed.
                _ui.BeginInvoke(new Action(RefreshYourDisplayName));
            }
            catch { }
        }

        // Resolve YourDisplayName: the live snapshot first, then the leaderboard viewer row,
        // falling back to the generic "You". UI thread only.
        private void RefreshYourDisplayName()
        {
            // Order of sources: the snapshot's DisplayName, then its Username, then the viewer's
            // board row. Whitespace-only names count as missing, and the change is raised every
            // time.
            string? name = _l6?.Current?.DisplayName;
            if (string.IsNullOrWhiteSpace(name)) name = _l6?.Current?.Username;
            if (string.IsNullOrWhiteSpace(name)) name = _yourRow?.DisplayName;
            _yourDisplayNameRaw = string.IsNullOrWhiteSpace(name) ? null : name;
            OnChanged(nameof(YourDisplayName));
        }

        // The viewer's own public id: live snapshot -> YourRow -> the viewer row in Rows.
        private string? ResolveOwnPublicId()
        {
            // Any exception yields null. Callers treat null as "own id unknown": ShowSocialActions
            // then offers the actions, and the profile pre-select falls back to the top row.
            try
            {
                string? pid = _l6?.Current?.PublicId;
                if (string.IsNullOrWhiteSpace(pid)) pid = _yourRow?.PublicId;
                if (string.IsNullOrWhiteSpace(pid))
                    pid = Rows.FirstOrDefault(r => r.IsYou)?.PublicId;
                return string.IsNullOrWhiteSpace(pid) ? null : pid;
            }
            catch { return null; }
        }

        public string? YourValueDisplay { get => _yourValueDisplay; private set { _yourValueDisplay = value; OnChanged(nameof(YourValueDisplay)); OnChanged(nameof(YourValueBrush)); } }
        public double? YourPercentile { get => _yourPercentile; private set { _yourPercentile = value; OnChanged(nameof(YourPercentile)); OnChanged(nameof(YourPercentileDisplay)); } }
        /// <summary>
        /// Example: a percentile of 12.34 is formatted with "0.#" in the invariant culture to
        /// "12.3" and placed into the localized "Top {0}%" template. Null hides the text.
        /// </summary>
        public string? YourPercentileDisplay => _yourPercentile.HasValue ? string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Top {0}%"), _yourPercentile.Value.ToString("0.#", CultureInfo.InvariantCulture)) : null;
        public LeaderboardRow? YourRow { get => _yourRow; private set { _yourRow = value; OnChanged(nameof(YourRow)); OnChanged(nameof(HasYourRow)); } }
        public bool HasYourRow => _yourRow != null;

        /// <summary>
        /// Every assignment, even to null or to the same profile, resets friend-request state,
        /// restarts the rig load and raises all dependent flags. LoadProfileAsync is the only
        /// writer.
        /// </summary>
        public PublicProfile? SelectedProfile
        {
            get => _selectedProfile;
            private set
            {
                _selectedProfile = value;
                ResetSocialStateForNewProfile();
                LoadRigForProfile(value);
                OnChanged(nameof(SelectedProfile)); OnChanged(nameof(HasSelectedProfile));
                OnChanged(nameof(ShowProfileCard)); OnChanged(nameof(ShowProfileOptedOut)); OnChanged(nameof(SelectedProfileLimitedNote));
                OnChanged(nameof(ShowProfilePlaceholder)); OnChanged(nameof(ShowProfileLoadingShimmer));
                OnChanged(nameof(HasLegacyAwards)); OnChanged(nameof(NoLegacyAwards)); OnChanged(nameof(SelectedProfileRankDisplay));
                RaiseSocialState();
            }
        }

        public bool HasSelectedProfile => _selectedProfile != null;

        /// <summary>
        /// Uses the profile's own leaderboard rank, not the selected row's rank. For example 57
        /// gives "GLOBAL RANK #57" through the localized template, and null gives UNRANKED.
        /// </summary>
        public string SelectedProfileRankDisplay
        {
            get { long? rank = _selectedProfile?.LeaderboardRank; return rank.HasValue ? string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("GLOBAL RANK #{0}"), rank.Value.ToString("N0", CultureInfo.CurrentCulture)) : EvmeRen.Helpers.Localization.LocalizationManager.Tr("UNRANKED"); }
        }

        public bool HasLegacyAwards => (_selectedProfile?.Legacy?.Count ?? 0) > 0;
        /// <summary>
        /// Unlike HasLegacyAwards, this is true only for a fully visible profile with no awards, so
        /// a limited card shows neither the awards nor the empty-awards state.
        /// </summary>
        public bool NoLegacyAwards => _selectedProfile != null && !_selectedProfile.OptedOut && !_selectedProfile.Restricted && (_selectedProfile.Legacy?.Count ?? 0) == 0;
        public bool IsProfileLoading { get => _isProfileLoading; private set { _isProfileLoading = value; OnChanged(nameof(IsProfileLoading)); OnChanged(nameof(ShowProfilePlaceholder)); OnChanged(nameof(ShowProfileLoadingShimmer)); } }
        public string? ProfilePublicId { get => _profilePublicId; private set { _profilePublicId = value; OnChanged(nameof(ProfilePublicId)); } }
        public long? SelectedRowRank { get => _selectedRowRank; private set { _selectedRowRank = value; OnChanged(nameof(SelectedRowRank)); OnChanged(nameof(SelectedRowRankDisplay)); } }
        public string SelectedRowRankDisplay => _selectedRowRank.HasValue ? "#" + _selectedRowRank.Value.ToString("N0", CultureInfo.CurrentCulture) : "—";
        public string? SelectedRowValueDisplay { get => _selectedRowValueDisplay; private set { _selectedRowValueDisplay = value; OnChanged(nameof(SelectedRowValueDisplay)); } }

        // Restricted or opted-out profiles show a limited card with an explanatory note.
        public bool ShowProfileCard => _selectedProfile != null && !_selectedProfile.OptedOut && !_selectedProfile.Restricted;
        public bool ShowProfileOptedOut => _selectedProfile != null && (_selectedProfile.OptedOut || _selectedProfile.Restricted);

        /// <summary>
        /// Restricted takes precedence over opted-out. A restricted profile gets the friends-only
        /// or the private text depending on RestrictedReason, and an opted-out one gets the
        /// RankingsPage_PrivateStats string.
        /// </summary>
        public string SelectedProfileLimitedNote
        {
            get
            {
                if (_selectedProfile == null) return string.Empty;
                if (_selectedProfile.Restricted)
                {
                    return string.Equals(_selectedProfile.RestrictedReason, "friends_only", StringComparison.OrdinalIgnoreCase)
                        ? EvmeRen.Helpers.Localization.LocalizationManager.Tr("This player only shares their profile with friends. Add them to see more.")
                        : EvmeRen.Helpers.Localization.LocalizationManager.Tr("This player has set their profile to private. Only their name and picture are shown here.");
                }
                return EvmeRen.Helpers.Localization.LocalizationManager.Tr("RankingsPage_PrivateStats");
            }
        }

        /// <summary>
        /// With no profile exactly one of these two is true, chosen by IsProfileLoading. Once a
        /// profile is set both are false, even while a newer profile is loading.
        /// </summary>
        public bool ShowProfilePlaceholder => !_isProfileLoading && _selectedProfile == null;
        public bool ShowProfileLoadingShimmer => _isProfileLoading && _selectedProfile == null;

        // SeasonNumber <= 0 means no active season; the chip is hidden.
        public string? SeasonName => _seasonNumber > 0 ? string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("SEASON {0}"), _seasonNumber.ToString(CultureInfo.InvariantCulture)) : null;
        private void SetSeasonNumber(int number)
        {
            _seasonNumber = number;
            OnChanged(nameof(SeasonName));
            OnChanged(nameof(HasSeason));
            OnChanged(nameof(SeasonEndsDisplay));
        }
        /// <summary>
        /// Null while no season is active; otherwise the remaining time is formatted on each read
        /// by FormatSeasonEndsIn.
        /// </summary>
        public string? SeasonEndsDisplay => _seasonNumber > 0 ? FormatSeasonEndsIn(_seasonEndsIn) : null;
        public bool HasSeason => _seasonNumber > 0;

        public bool IsLoading { get => _isLoading; private set { _isLoading = value; OnChanged(nameof(IsLoading)); } }
        public bool IsEmpty { get => _isEmpty; private set { _isEmpty = value; OnChanged(nameof(IsEmpty)); } }

        /// <summary>
        /// Computed from the stored reason on every read, so a language change re-localizes it. The
        /// Scope reason also depends on SelectedScope at read time.
        /// </summary>
        public string EmptyMessage
        {
            get
            {
                return _emptyReasonKind switch
                {
                    EmptyReasonKind.NoClient => EvmeRen.Helpers.Localization.LocalizationManager.Tr("Rankings are not available yet."),
                    EmptyReasonKind.NoBoards => EvmeRen.Helpers.Localization.LocalizationManager.Tr("Rankings are not available yet."),
                    EmptyReasonKind.Scope => EmptyMessageForScope(SelectedScope),
                    _ => EvmeRen.Helpers.Localization.LocalizationManager.Tr("Leaderboard not yet available."),
                };
            }
        }
        private EmptyReasonKind _emptyReasonKind = EmptyReasonKind.None;
        private void SetEmptyMessage(EmptyReasonKind kind) { _emptyReasonKind = kind; OnChanged(nameof(EmptyMessage)); }

        // Board layout design, 1..5, persisted.
        private int _leaderboardDesign = EvmeRen.Helpers.RankingsDesignStore.GetDesign();
        /// <summary>
        /// Out-of-range values clamp, so 0 becomes 1 and 9 becomes 5. Only a real change is written
        /// to RankingsDesignStore and raised.
        /// </summary>
        public int LeaderboardDesign
        {
            get => _leaderboardDesign;
            set { var v = value < 1 ? 1 : value > 5 ? 5 : value; if (_leaderboardDesign == v) return; _leaderboardDesign = v; EvmeRen.Helpers.RankingsDesignStore.SetDesign(v); OnChanged(nameof(LeaderboardDesign)); }
        }
        /// <summary>
        /// Accepts a boxed int or any object whose ToString parses as one, such as the string "3".
        /// Anything else is ignored.
        /// </summary>
        private void SetDesign(object? p)
        {
            if (p is int i) LeaderboardDesign = i; else if (p != null && int.TryParse(p.ToString(), out var j)) LeaderboardDesign = j;
        }
        public LeaderboardRow? PodiumFirst { get => _podiumFirst; private set { _podiumFirst = value; OnChanged(nameof(PodiumFirst)); OnChanged(nameof(HasPodiumFirst)); } }
        public LeaderboardRow? PodiumSecond { get => _podiumSecond; private set { _podiumSecond = value; OnChanged(nameof(PodiumSecond)); OnChanged(nameof(HasPodiumSecond)); } }
        public LeaderboardRow? PodiumThird { get => _podiumThird; private set { _podiumThird = value; OnChanged(nameof(PodiumThird)); OnChanged(nameof(HasPodiumThird)); } }
        public bool HasPodiumFirst => _podiumFirst != null;
        public bool HasPodiumSecond => _podiumSecond != null;
        public bool HasPodiumThird => _podiumThird != null;
        public long TopValue { get => _topValue; private set { _topValue = value; OnChanged(nameof(TopValue)); } }
        public long BottomValue { get => _bottomValue; private set { _bottomValue = value; OnChanged(nameof(BottomValue)); } }
        public bool LowerIsBetter { get => _lowerIsBetter; private set { _lowerIsBetter = value; OnChanged(nameof(LowerIsBetter)); } }

        // Boards where a lower value is better (speedrun times).
        private static bool IsLowerBetterBoardKey(string? key)
        {
            // Exact, case-insensitive key comparison without trimming; only the two speedrun keys
            // listed qualify.
            if (string.IsNullOrEmpty(key)) return false;
            return string.Equals(key, "speedrun:fastest", StringComparison.OrdinalIgnoreCase) || string.Equals(key, "speedrun:pb", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The podium slots are the first three rows in server order and are not re-sorted.
        /// TopValue and BottomValue scan every row, so values 900, 500 and 700 give 900 and 500.
        /// The maximum starts at 0 and cannot go below it, and an empty board reports 0 for both
        /// instead of the long.MaxValue seed.
        /// </summary>
        private void RecomputeDesignProjections()
        {
            PodiumFirst = Rows.Count > 0 ? Rows[0] : null;
            PodiumSecond = Rows.Count > 1 ? Rows[1] : null;
            PodiumThird = Rows.Count > 2 ? Rows[2] : null;
            long top = 0; long bottom = long.MaxValue;
            foreach (var r in Rows) { if (r.Value > top) top = r.Value; if (r.Value < bottom) bottom = r.Value; }
            TopValue = top;
            BottomValue = Rows.Count > 0 ? bottom : 0;
            LowerIsBetter = IsLowerBetterBoardKey(_selectedBoard?.Key);
        }

        public ICommand SelectBoardCommand { get; }
        public ICommand SetPeriodCommand { get; }
        public ICommand SetScopeCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand SelectProfileCommand { get; }
        public ICommand SetDesignCommand { get; }
        public ICommand ShareRankCommand { get; }

        /// <summary>
        /// The card is built from the current display strings. The caption receives the rank and
        /// board title as its two arguments, and the value and percentile stat lines are added only
        /// when present. With no ShareService registered, nothing is shared.
        /// </summary>
        private void ShareRank()
        {
            string? avatar = Helpers.Social.ShareAvatarResolver.ResolveSelfAvatar(null, _l6?.Current?.AvatarPath);
            var c = new EvmeRen.Models.Social.ShareContent
            {
                Kind = EvmeRen.Models.Social.ShareCardKind.LeaderboardRank,
                Title = YourRankDisplay,
                Subtitle = SelectedBoardTitle,
                ImagePath = avatar,
                PlayerName = string.IsNullOrWhiteSpace(YourDisplayName) ? null : YourDisplayName,
                AccentColorHex = "#00C853",
                CaptionKey = "Share_Caption_LeaderboardRank"
            };
            c.CaptionArgs.Add(YourRankDisplay);
            c.CaptionArgs.Add(SelectedBoardTitle);

            if (!string.IsNullOrWhiteSpace(YourValueDisplay))
                c.Stats.Add(new EvmeRen.Models.Social.ShareStatLine(SelectedBoardTitle, YourValueDisplay!));
            if (YourPercentile.HasValue && !string.IsNullOrWhiteSpace(YourPercentileDisplay))
                c.Stats.Add(new EvmeRen.Models.Social.ShareStatLine(Localize("CareerLeaderboardsTab_Percentile"), YourPercentileDisplay!));

            App.Services?.GetService<EvmeRen.Services.Social.ShareService>()?.RequestShare(c);
        }

        /// <summary>
        /// Client-side tiles for the speedrun boards. All are enabled and offer only the "all"
        /// period and the "global" scope, and the two arrays are shared by all six entries.
        /// LoadAsync drops the catalog's own SPEEDRUN category and appends these instead.
        /// </summary>
        private static IEnumerable<LeaderboardCatalogEntry> SpeedrunBoardTiles()
        {
            string[] all = { "all" };
            string[] global = { "global" };
            yield return new LeaderboardCatalogEntry("speedrun:score", "Speedrun_Lb_Board_Score", "Speedrun_Lb_RankingsCategory", true, all, global);
            yield return new LeaderboardCatalogEntry("speedrun:wr", "Speedrun_Lb_Board_Wr", "Speedrun_Lb_RankingsCategory", true, all, global);
            yield return new LeaderboardCatalogEntry("speedrun:golds", "Speedrun_Lb_Board_Golds", "Speedrun_Lb_RankingsCategory", true, all, global);
            yield return new LeaderboardCatalogEntry("speedrun:categories", "Speedrun_Lb_Board_Breadth", "Speedrun_Lb_RankingsCategory", true, all, global);
            yield return new LeaderboardCatalogEntry("speedrun:active", "Speedrun_Lb_Board_Active", "Speedrun_Lb_RankingsCategory", true, all, global);
            yield return new LeaderboardCatalogEntry("speedrun:fastest", "Speedrun_Lb_Board_FastestAggregate", "Speedrun_Lb_RankingsCategory", true, all, global);
        }

        /// <summary>
        /// The catalog's "master" entry is filtered out and this tile is appended instead, so the
        /// rail holds exactly one master tile.
        /// </summary>
        private static LeaderboardCatalogEntry TopGamerBoardTile() =>
            new LeaderboardCatalogEntry("master", "Top Gamer", "Overall", true, new[] { "all" }, new[] { "global" });

        /// <summary>
        /// Accepts a tab object or a board key matched case-insensitively. An unknown key or any
        /// other parameter type leaves the selection unchanged.
        /// </summary>
        private void SelectBoard(object? p)
        {
            var tab = p as RankingsTabItem
                      ?? (p is string key ? MetricTabs.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase)) : null);
            if (tab != null) SelectedBoard = tab;
        }

        public async Task LoadAsync()
        {
            if (_client == null) return;
            try
            {
                IsLoading = true;

                // A catalog failure aborts the whole load and ends in the catch at the bottom.
                var catalog = await _client.FetchCatalogAsync();
                // Disabled boards, the SPEEDRUN category and the server's master entry are dropped
                // here and replaced by the client tiles appended next.
                var enabled = catalog.Where(c =>
                        c.Enabled &&
                        !string.Equals(c.Category, "SPEEDRUN", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(c.Key, "master", StringComparison.OrdinalIgnoreCase))
                    .Select(c => new RankingsTabItem(c))
                    .ToList();
                enabled.AddRange(SpeedrunBoardTiles().Select(s => new RankingsTabItem(s)));
                enabled.Add(new RankingsTabItem(TopGamerBoardTile()));

                // The master board is always the first tile.
                int masterIdx = enabled.FindIndex(t => string.Equals(t.Key, "master", StringComparison.OrdinalIgnoreCase));
                // The master tile is always appended last, so it is moved to the front unless it
                // is already the only tile.
                if (masterIdx > 0)
                {
                    var masterTab = enabled[masterIdx];
                    enabled.RemoveAt(masterIdx);
                    enabled.Insert(0, masterTab);
                }
                // The rig board comes second.
                int rigIdx = enabled.FindIndex(t => string.Equals(t.Key, "best_rig", StringComparison.OrdinalIgnoreCase));
                // A rig tile already at index 1 is left alone, and a missing rig board (-1) is
                // skipped.
                if (rigIdx > 1)
                {
                    var rigTab = enabled[rigIdx];
                    enabled.RemoveAt(rigIdx);
                    enabled.Insert(1, rigTab);
                }
                // The PC storage board comes third.
                int storageIdx = enabled.FindIndex(t => string.Equals(t.Key, "pc_storage", StringComparison.OrdinalIgnoreCase));
                // Unlike the rig rule, this moves the storage tile from any other index, including
                // 0 or 1. Example: [master, best_rig, a, b, pc_storage] becomes [master, best_rig,
                // pc_storage, a, b].
                if (storageIdx >= 0 && storageIdx != 2)
                {
                    var storageTab = enabled[storageIdx];
                    enabled.RemoveAt(storageIdx);
                    enabled.Insert(2, storageTab);
                }

                // GroupBy keeps categories in order of first appearance, so the reordered head
                // tiles decide which groups come first. Blank categories are grouped under OTHER.
                var groups = enabled
                    .GroupBy(t => string.IsNullOrWhiteSpace(t.Category) ? "OTHER" : t.Category!)
                    .Select(g => new RankingsBoardGroup(g.Key, g.ToList()))
                    .ToList();

                // Dispatcher.Invoke waits until the UI thread has run this block, so the selected
                // board and clamped period and scope are in place before the concurrent fetches
                // below read them.
                _ui.Invoke(() =>
                {
                    MetricTabs.Clear();
                    foreach (var t in enabled)
                    {
                        MetricTabs.Add(t);
                    }
                    // Drop any viewed-player overlay before the rail is repopulated.
                    ClearPlayerRanks();
                    _allBoardGroups = groups;
                    ApplyBoardFilter();
                    // A pending board request wins over the first tile.
                    var board = MetricTabs.FirstOrDefault();
                    // The pending key is consumed here whether or not it matched a tab.
                    if (!string.IsNullOrWhiteSpace(_pendingBoardKey))
                    {
                        var pending = MetricTabs.FirstOrDefault(
                            t => string.Equals(t.Key, _pendingBoardKey, StringComparison.OrdinalIgnoreCase));
                        if (pending != null) board = pending;
                        _pendingBoardKey = null;
                    }
                    // Writes the backing field instead of using SelectedBoard, because the setter
                    // would start its own board load while this method starts exactly one below.
                    // As a result, every catalog reload resets the selection.
                    _selectedBoard = board; UpdateValueMetalBrush();
                    OnChanged(nameof(SelectedBoard));
                    OnChanged(nameof(SelectedBoardTitle));
                    OnChanged(nameof(SelectedBoardCategory));
                    OnChanged(nameof(SelectedBoardDescription));
                    OnChanged(nameof(HasSelectedBoardDescription));
                    OnChanged(nameof(SelectedBoardPlatformLogo));
                    OnChanged(nameof(HasSelectedBoardPlatformLogo));
                    OnChanged(nameof(IsSelectedBoardSelfReported));
                    OnChanged(nameof(SelectedBoardSelfReportedNote));
                    ClampPeriodScopeToBoard();
                    OnChanged(nameof(AvailablePeriods));
                    OnChanged(nameof(AvailableScopes));
                    OnChanged(nameof(HasMultiplePeriods));
                    OnChanged(nameof(HasMultipleScopes));
                });

                if (MetricTabs.Count == 0)
                {
                    _ui.Invoke(() =>
                    {
                        Rows.Clear();
                        Nearby.Clear();
                        RecomputeDesignProjections();
                        IsEmpty = true;
                        SetEmptyMessage(EmptyReasonKind.NoBoards);
                        IsLoading = false;
                    });
                    return;
                }

                // The header score, the season chip, the viewer's per-board ranks and the selected
                // board are fetched concurrently; each failure degrades to its fallback.
                var masterTask = Guarded(_client.MasterAsync(SelectedPeriod, SelectedScope),
                    new LeaderboardSnapshot("master", "master", Array.Empty<LeaderboardRow>(), null, null, null, null, "all", "global", "", null, null));
                // Like the master fetch, each of these degrades independently: a failed season
                // header becomes null and hides the chip, and failed ranks become an empty map, so
                // every tab rank becomes null.
                var seasonTask = Guarded(_client.SeasonHeaderAsync(), (SeasonHeader?)null);
                var myRanksTask = Guarded(_client.FetchMyRanksAsync(), (IReadOnlyDictionary<string, long>)new Dictionary<string, long>());
                // The board load starts together with the header fetches but is awaited only after
                // their values are applied. Guarded swallows anything that escapes it.
                var boardTask = Guarded(LoadSelectedBoardAsync());
                await Task.WhenAll(masterTask, seasonTask, myRanksTask);

                var master = masterTask.Result;
                var season = seasonTask.Result;
                var myRanks = myRanksTask.Result;
                _ui.Invoke(() =>
                {
                    LeaderboardScore = master.YourLeaderboardScore ?? 0;
                    // EndsIn is stored before SetSeasonNumber raises SeasonEndsDisplay. A missing
                    // header or a non-positive number stores zero and hides the chip.
                    if (season != null && season.Number > 0) { _seasonEndsIn = season.EndsIn; SetSeasonNumber(season.Number); }
                    else { _seasonEndsIn = TimeSpan.Zero; SetSeasonNumber(0); }
                });
                _ui.Invoke(() =>
                {
                    // Boards absent from the map get a null rank. For example, a map holding only
                    // "xp" to 12 leaves every other tab unranked.
                    foreach (var tab in MetricTabs)
                        tab.Rank = myRanks.TryGetValue(tab.Key, out var r) ? (long?)r : null;
                });

                // Awaited last so the board's own failures stay inside Guarded and never reach
                // this method's catch.
                await boardTask;
            }
            catch
            {
                // Reached mainly when the catalog fetch fails. The empty flag follows what is
                // already on screen, so rows from an earlier load stay visible.
                _ui.Invoke(() => { IsLoading = false; IsEmpty = MetricTabs.Count == 0 || Rows.Count == 0; });
            }
        }

        // Degrades a single fetch to its fallback instead of failing the whole page load.
        private static async Task<T> Guarded<T>(Task<T> task, T fallback)
        {
            try { return await task; } catch { return fallback; }
        }

        /// <summary>
        /// Non-generic variant for the board load, which has no fallback value.
        /// </summary>
        private static async Task Guarded(Task task)
        {
            try { await task; } catch { }
        }

        /// <summary>
        /// Three callers: the period, scope and board setters (fire-and-forget), LoadAsync
        /// (concurrently with header fetches) and AutoRefresh. isAutoRefresh changes only whether
        /// unchanged data is skipped and whether the profile pre-select and content token run.
        /// </summary>
        public async Task LoadSelectedBoardAsync(bool isAutoRefresh = false)
        {
            if (_client == null) return;
            // The board is captured once, so a selection change during the fetch cannot change
            // which board these rows are stamped for.
            var board = _selectedBoard;
            if (board == null) return;

            // Cancel any prior in-flight board load: only the latest selection's result is applied.
            _boardCts?.Cancel();
            var cts = new CancellationTokenSource();
            _boardCts = cts;
            var ct = cts.Token;

            try
            {
                // Only an empty board shows the loading state. A reload keeps the old rows on
                // screen until the new ones replace them.
                _ui.Invoke(() => { if (Rows.Count == 0) IsLoading = true; });

                // Regional scope narrows the board to the viewer's country.
                string? regionCountry = string.Equals(SelectedScope, "regional", StringComparison.OrdinalIgnoreCase)
                    ? _l6?.Current?.CountryCode : null;
                // There are three fetch paths. Speedrun keys drop the "speedrun:" prefix and
                // always ask for the global scope and 50 rows, ignoring the selected period and
                // scope. The master key goes through MasterAsync. Every other board passes the
                // period, the scope, 50 rows and the regional country.
                var snap = board.Key.StartsWith("speedrun:", StringComparison.Ordinal)
                    ? await _client.FetchSpeedrunRunnerBoardAsync(board.Key.Substring("speedrun:".Length), "global", "", 50, ct)
                    : string.Equals(board.Key, "master", StringComparison.OrdinalIgnoreCase)
                        ? await _client.MasterAsync(SelectedPeriod, SelectedScope, ct)
                        : await _client.FetchBoardAsync(board.Key, SelectedPeriod, SelectedScope, 50, regionCountry, ct);
                // A newer selection has cancelled this token, so this result must not overwrite
                // the newer board.
                if (ct.IsCancellationRequested) return;

                var signature = BuildBoardSignature(snap);
                // An auto-refresh with an identical signature returns before touching the UI, so
                // an unchanged board keeps its row objects and the content token stays put.
                if (isAutoRefresh && signature == _lastBoardSignature) return;

                _ui.Invoke(() =>
                {
                    // Checked again on the UI thread, because a newer load may have cancelled this
                    // one between the fetch and this dispatch.
                    if (ct.IsCancellationRequested) return;

                    var topRows = snap.Top ?? System.Array.Empty<LeaderboardRow>();

                    Rows.Clear();
                    var rigBoard = IsRigBoard(board.Key);
                    var showValueColumn = !IsMasterBoard(board.Key);
                    // The extras kind is found before stamping so every row gets the same
                    // ShowBoardExtras flag as the headers.
                    string extrasKind = FindExtrasKind(topRows, snap.Nearby);
                    bool showExtras = extrasKind.Length > 0;
                    for (int i = 0; i < topRows.Count; i++)
                    {
                        // Stripes alternate by index: 1, 3, 5 and so on are alt rows, and the
                        // nearby list restarts its own count at 0.
                        topRows[i].IsAltRow = (i % 2 == 1);
                        topRows[i].ShowRigSpecs = rigBoard;
                        topRows[i].ShowBoardExtras = showExtras;
                        topRows[i].ShowValueColumn = showValueColumn;
                        StampValueBrush(topRows[i]);
                        Rows.Add(topRows[i]);
                    }

                    Nearby.Clear();
                    for (int i = 0; i < snap.Nearby.Count; i++)
                    {
                        snap.Nearby[i].IsAltRow = (i % 2 == 1);
                        snap.Nearby[i].ShowRigSpecs = rigBoard;
                        snap.Nearby[i].ShowBoardExtras = showExtras;
                        snap.Nearby[i].ShowValueColumn = showValueColumn;
                        StampValueBrush(snap.Nearby[i]);
                        Nearby.Add(snap.Nearby[i]);
                    }
                    // Raised after every row is stamped, so headers and row cells switch together.
                    ApplyExtrasKind(extrasKind);

                    OnChanged(nameof(ShowRigSpecColumns));
                    OnChanged(nameof(ShowValueColumn));
                    RecomputeDesignProjections();
                    YourRank = snap.YourRank;
                    YourValueDisplay = snap.YourValueDisplay;
                    YourPercentile = snap.YourPercentile;
                    // The viewer's row is looked up in the top rows first, then in nearby; it also
                    // serves as the last name source in RefreshYourDisplayName.
                    var you = topRows.FirstOrDefault(r => r.IsYou) ?? snap.Nearby.FirstOrDefault(r => r.IsYou);
                    YourRow = you;
                    RefreshYourDisplayName();
                    // From here on a null YourRank means the viewer is unranked.
                    if (!_boardLoadedOnce)
                    {
                        // Set only once, so later loads do not re-raise IsYouUnranked through this
                        // path; YourRank's own setter already raises it.
                        _boardLoadedOnce = true;
                        OnChanged(nameof(IsYouUnranked));
                    }
                    // The pinned viewer row shows only when the viewer is ranked but not in the top rows.
                    IsViewerOutsideTop = YourRank.HasValue && !topRows.Any(r => r.IsYou) && Nearby.Count > 0;
                    IsEmpty = topRows.Count == 0;
                    // The Scope reason makes the empty text depend on the selected scope:
                    // regional, friends or general wording.
                    SetEmptyMessage(EmptyReasonKind.Scope);
                    IsLoading = false;

                    // Stored for both fresh and automatic loads, so the next auto-refresh compares
                    // against what is actually on screen.
                    _lastBoardSignature = signature;
                    if (!isAutoRefresh) BoardContentToken++;

                    // Pre-select a profile card: the viewer's own once per session, otherwise the
                    // top row. Skipped on background auto-refresh.
                    if (!isAutoRefresh && topRows.Count > 0)
                    {
                        // The own id is looked up only until it has been found once. After that,
                        // and whenever it cannot be resolved, the top row's profile is loaded
                        // instead.
                        var selfPid = _ownProfileDefaulted ? null : ResolveOwnPublicId();
                        if (selfPid != null) _ownProfileDefaulted = true;
                        LoadProfileAsync(selfPid ?? topRows[0].PublicId);
                    }
                });
            }
            catch (OperationCanceledException) { /* superseded by a newer board selection — ignore */ }
            catch
            {
                // Other failures clear the loading state unless a newer load owns the UI; rows
                // from a previous board stay in place.
                if (!ct.IsCancellationRequested)
                    _ui.Invoke(() => { IsLoading = false; IsEmpty = Rows.Count == 0; });
            }
        }

        /// <summary>Refreshes the viewer's ranks and the selected board in the background.</summary>
        public async Task AutoRefresh()
        {
            // Without a selected board there is nothing to refresh, so even the tab ranks are left
            // alone.
            if (_client == null || _selectedBoard == null) return;

            try
            {
                // A failure here skips the board refresh as well, because it jumps straight to the
                // catch.
                var myRanks = await _client.FetchMyRanksAsync();
                _ui.Invoke(() =>
                {
                    foreach (var tab in MetricTabs)
                        tab.Rank = myRanks.TryGetValue(tab.Key, out var r) ? r : null;
                    // The header score comes from the live snapshot, not the server. A missing or
                    // zero value leaves the current score in place.
                    var liveScore = _l6?.Current?.LeaderboardScore;
                    var score = liveScore.GetValueOrDefault();
                    if (score > 0) LeaderboardScore = score;
                });

                // As an auto-refresh, this skips the rebuild when nothing changed, leaves
                // BoardContentToken alone and does not pre-select a profile.
                await LoadSelectedBoardAsync(isAutoRefresh: true);
            }
            catch { /* background refresh must never crash the page */ }
        }

        /// <summary>
        /// Serializes the fields auto-refresh compares. Each top row contributes rank, id, value
        /// and score, so rank 1, id "p1", value 500 and score 20 give "1:p1:500:20|". Then come the
        /// viewer's rank and value text, then nearby rows prefixed with n and without a score.
        /// Fields left out, such as names or avatars, do not affect the comparison.
        /// </summary>
        private static string BuildBoardSignature(LeaderboardSnapshot snap)
        {
            var sb = new System.Text.StringBuilder(256);

            if (snap.Top != null)
            {
                foreach (var row in snap.Top)
                    sb.Append(row.Rank).Append(':').Append(row.PublicId).Append(':').Append(row.Value).Append(':').Append(row.LeaderboardScore).Append('|');
            }

            sb.Append("you=").Append(snap.YourRank?.ToString() ?? "-").Append(':').Append(snap.YourValueDisplay ?? "-").Append('|');

            if (snap.Nearby != null)
            {
                foreach (var row in snap.Nearby)
                    sb.Append('n').Append(row.Rank).Append(':').Append(row.PublicId).Append(':').Append(row.Value).Append('|');
            }

            return sb.ToString();
        }

        public async Task LoadProfileAsync(string publicId)
        {
            // Without the profile client or with a blank id nothing happens, and the current card
            // stays.
            if (_profileClient == null || string.IsNullOrWhiteSpace(publicId)) return;

            _profileCts?.Cancel();
            var cts = new CancellationTokenSource();
            _profileCts = cts;
            var ct = cts.Token;

            // The row is looked up before awaiting, in Rows and then Nearby. The rank and value
            // shown beside the card are therefore those of the row on screen when the request
            // started. A player found only through server search has no row and shows a dash.
            var row = Rows.FirstOrDefault(r => string.Equals(r.PublicId, publicId, StringComparison.OrdinalIgnoreCase))
                      ?? Nearby.FirstOrDefault(r => string.Equals(r.PublicId, publicId, StringComparison.OrdinalIgnoreCase));

            // The id and loading flag switch at once, while SelectedProfile keeps the old card
            // until the fetch lands.
            ProfilePublicId = publicId;
            IsProfileLoading = true;
            try
            {
                var profile = await _profileClient.FetchAsync(publicId, ct);
                // A newer selection cancelled this request, so its profile is dropped.
                if (ct.IsCancellationRequested) return;
                _ui.Invoke(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    SelectedRowRank = row?.Rank;
                    SelectedRowValueDisplay = row?.ValueDisplay;
                    SelectedProfile = profile;
                    IsProfileLoading = false;
                });
            }
            catch (OperationCanceledException) { /* superseded by a newer selection */ }
            catch
            {
                // A failed fetch clears the card, which through the setter also clears the rig
                // area and friend actions.
                if (!ct.IsCancellationRequested)
                    _ui.Invoke(() => { SelectedProfile = null; IsProfileLoading = false; });
            }
        }

        /// <summary>
        /// Examples: 2 days 5 hours gives "ends in 2d 5h"; 1 hour 30 minutes gives "ends in 1h
        /// 30m"; 45 seconds has 0 minutes and is raised to "ends in 1m"; zero or negative gives
        /// "ending soon".
        /// </summary>
        private static string? FormatSeasonEndsIn(TimeSpan t)
        {
            if (t <= TimeSpan.Zero) return EvmeRen.Helpers.Localization.LocalizationManager.Tr("ending soon");
            if (t.TotalDays >= 1) return string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ends in {0}d {1}h"), (int)t.TotalDays, t.Hours);
            if (t.TotalHours >= 1) return string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ends in {0}h {1}m"), (int)t.TotalHours, t.Minutes);
            return string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ends in {0}m"), Math.Max(1, t.Minutes));
        }

        /// <summary>
        /// Backing fields are written directly so no extra load starts; callers reload afterwards.
        /// A board offering only periods A and B while "all" is selected switches to A. If "all"
        /// were offered it would win, and an empty list leaves the selection as it is.
        /// </summary>
        private void ClampPeriodScopeToBoard()
        {
            var b = _selectedBoard;
            if (b == null) return;

            if (b.Periods.Count > 0 && !b.Periods.Contains(_selectedPeriod))
            {
                _selectedPeriod = b.Periods.Contains("all") ? "all" : b.Periods.First();
                OnChanged(nameof(SelectedPeriod));
            }
            if (b.Scopes.Count > 0 && !b.Scopes.Contains(_selectedScope))
            {
                _selectedScope = b.Scopes.Contains("global") ? "global" : b.Scopes.First();
                OnChanged(nameof(SelectedScope));
            }
        }

        /// <summary>
        /// Regional wording depends on whether the snapshot has a country code. The no-country text
        /// names the Career settings tab through two localization keys.
        /// </summary>
        private string EmptyMessageForScope(string scope)
        {
            if (string.Equals(scope, "regional", StringComparison.OrdinalIgnoreCase))
            {
                var country = _l6?.Current?.CountryCode;
                return string.IsNullOrWhiteSpace(country)
                    ? string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Set your country in {0} → {1} to appear on regional leaderboards."), EvmeRen.Helpers.Localization.LocalizationManager.Instance["Nav_Career"], EvmeRen.Helpers.Localization.LocalizationManager.Instance["CareerProfilePage_TabSettings"])
                    : EvmeRen.Helpers.Localization.LocalizationManager.Tr("No one from your region has ranked on this board yet — be the first!");
            }
            if (string.Equals(scope, "friends", StringComparison.OrdinalIgnoreCase))
                return EvmeRen.Helpers.Localization.LocalizationManager.Tr("Add friends to see how you rank against them.");
            return EvmeRen.Helpers.Localization.LocalizationManager.Tr("No one has qualified for this board yet — be the first to rank!");
        }

        /// <summary>
        /// Detaches the snapshot, preference and friends-graph handlers, so those sources no longer
        /// hold a reference to this page or call into it.
        /// </summary>
        public void Dispose()
        {
            try { if (_l6 != null) _l6.SnapshotChanged -= OnSnapshotChanged; } catch { }
            try { EvmeRen.Helpers.AccountPreferences.Changed -= OnPrivacyChanged; } catch { }
            DisposeSocial();
        }

        #region Player search (server)

        /// <summary>
        /// Below two trimmed characters no server search runs, and at most eight server hits are
        /// appended per search.
        /// </summary>
        private const int ServerSearchMinChars = 2;
        private const int ServerSearchMaxResults = 8;

        /// <summary>
        /// Resolved on first use and cached. If the lookup returns null, ??= tries again on the
        /// next search.
        /// </summary>
        private EvmeRen.Services.Social.ISocialApiClient? _socialApi;
        private EvmeRen.Services.Social.ISocialApiClient? SocialApi =>
            _socialApi ??= App.Services?.GetService<EvmeRen.Services.Social.ISocialApiClient>();

        private void CancelPlayerSearch()
        {
            try { _playerSearchCts?.Cancel(); } catch { }
        }

        /// <summary>
        /// Every call cancels the previous search, so after the debounce only the last query
        /// reaches the server. A short query also clears the searching flag.
        /// </summary>
        private void KickPlayerSearchAsync(string query)
        {
            CancelPlayerSearch();
            var q = (query ?? string.Empty).Trim();
            if (q.Length < ServerSearchMinChars)
            {
                IsSearchingPlayers = false;
                return;
            }

            var cts = new CancellationTokenSource();
            _playerSearchCts = cts;
            IsSearchingPlayers = true;
            _ = RunPlayerSearchAsync(q, cts.Token);
        }

        private async Task RunPlayerSearchAsync(string query, CancellationToken ct)
        {
            try
            {
                // The 300 ms delay is the debounce: a newer keystroke cancels this token, the
                // delay throws, and this run ends quietly.
                try { await Task.Delay(ServerSearchDebounce, ct); }
                catch (TaskCanceledException) { return; }
                if (ct.IsCancellationRequested) return;

                var api = SocialApi;
                IReadOnlyList<EvmeRen.Models.Social.FriendSearchResult> hits;
                if (api == null)
                {
                    hits = System.Array.Empty<EvmeRen.Models.Social.FriendSearchResult>();
                }
                else
                {
                    // Server failures count as zero hits, so the dropdown still settles with its
                    // local results.
                    try { hits = await api.SearchAsync(query, ct); }
                    catch { hits = System.Array.Empty<EvmeRen.Models.Social.FriendSearchResult>(); }
                }
                if (ct.IsCancellationRequested) return;

                // Appends server hits not already present from the board rows.
                void append()
                {
                    if (ct.IsCancellationRequested) return;

                    // present is seeded from PlayerResults, which already holds the local board
                    // matches, so a player on the board keeps the on-board entry with rank and
                    // value.
                    var present = new HashSet<string>(
                        PlayerResults.Select(r => r.PublicId), StringComparer.OrdinalIgnoreCase);
                    int appended = 0;
                    foreach (var hit in hits)
                    {
                        // The cap counts only newly appended hits; skipped duplicates do not use
                        // it up.
                        if (appended >= ServerSearchMaxResults) break;
                        if (string.IsNullOrWhiteSpace(hit.PublicId) || present.Contains(hit.PublicId)) continue;
                        PlayerResults.Add(new RankingsSearchResult
                        {
                            PublicId = hit.PublicId,
                            DisplayName = hit.DisplayName,
                            AvatarPath = hit.AvatarPath,
                            CountryCode = hit.CountryCode,
                            IsOnThisBoard = false,
                            Level = hit.Level,
                            Prestige = hit.Prestige,
                            IsPro = hit.IsPro,
                            IsFounder = hit.IsFounder,
                            IsAdmin = hit.IsAdmin,
                            IsModerator = hit.IsModerator
                        });
                        present.Add(hit.PublicId);
                        appended++;
                    }

                    IsSearchingPlayers = false;
                    RebuildSearchResultsCombined();
                    ClearSearchSelection();
                    // allowOpen false means server results refresh an open dropdown but never
                    // reopen one that was closed.
                    RecomputeSearchOpen("server results landed", allowOpen: false);
                }
                // Runs inline when the continuation is already on the UI thread, otherwise
                // marshals synchronously.
                if (_ui.CheckAccess()) append(); else _ui.Invoke(append);
            }
            catch (OperationCanceledException) { }
            catch
            {
                try
                {
                    if (_ui.CheckAccess()) { if (!ct.IsCancellationRequested) IsSearchingPlayers = false; }
                    else _ui.Invoke(() => { if (!ct.IsCancellationRequested) IsSearchingPlayers = false; });
                }
                catch { }
            }
        }

        #endregion

        #region Rig -- the public PC of the profile's player

        private IReadOnlyList<ProfileRigPart> _rigParts = Array.Empty<ProfileRigPart>();
        /// <summary>
        /// Null is normalised to an empty list, so HasRigParts and NoRigParts never see null.
        /// </summary>
        public IReadOnlyList<ProfileRigPart> RigParts
        {
            get => _rigParts;
            private set
            {
                _rigParts = value ?? Array.Empty<ProfileRigPart>();
                OnChanged();
                OnChanged(nameof(HasRigParts));
                OnChanged(nameof(NoRigParts));
            }
        }
        public bool HasRigParts => _rigParts.Count > 0;
        public bool NoRigParts => _rigParts.Count == 0;

        private ImageSource? _rigPhoto;
        /// <summary>
        /// Assigning the photo raises both visibility flags as well.
        /// </summary>
        public ImageSource? RigPhoto
        {
            get => _rigPhoto;
            private set { _rigPhoto = value; OnChanged(); OnChanged(nameof(HasRigPhoto)); OnChanged(nameof(NoRigPhoto)); }
        }
        public bool HasRigPhoto => _rigPhoto != null;
        public bool NoRigPhoto => _rigPhoto == null;

        // The photo area's state is stored as an enum and localized on read, so a language
        // switch re-renders it.
        private RigMessageKind _rigPhotoMessageKind = RigMessageKind.None;
        public string RigPhotoMessage
        {
            get => _rigPhotoMessageKind switch
            {
                RigMessageKind.NoPhoto => EvmeRen.Helpers.Localization.LocalizationManager.Tr("This player has not shared a photo of their PC."),
                RigMessageKind.Loading => EvmeRen.Helpers.Localization.LocalizationManager.Tr("Loading the photo..."),
                RigMessageKind.Offline => EvmeRen.Helpers.Localization.LocalizationManager.Tr("This person is offline right now. Please check back later."),
                _ => string.Empty,
            };
        }
        /// <summary>
        /// Only the kind is stored, and RigPhotoMessage localizes it on each read.
        /// </summary>
        private void SetRigPhotoMessage(RigMessageKind kind) { _rigPhotoMessageKind = kind; OnChanged(nameof(RigPhotoMessage)); }

        // Stale downloads must never paint over the player that is now on screen.
        private int _rigLoadToken;
        internal void LoadRigForProfile(PublicProfile? profile)
        {
            // Every call bumps the token, including those that clear the area, so a download still
            // running for an earlier profile is discarded when it finishes.
            var token = Interlocked.Increment(ref _rigLoadToken);
            // Opted-out or restricted profiles show no rig at all, not even a notice.
            if (profile == null || profile.OptedOut || profile.Restricted)
            {
                RigPhoto = null;
                SetRigPhotoMessage(RigMessageKind.None);
                RigParts = Array.Empty<ProfileRigPart>();
                return;
            }
            RigParts = profile.Rig?.Parts ?? Array.Empty<ProfileRigPart>();
            var photoUrl = profile.Rig?.PhotoPath;
            if (string.IsNullOrWhiteSpace(photoUrl))
            {
                RigPhoto = null;
                SetRigPhotoMessage(RigMessageKind.NoPhoto);
                return;
            }
            var displayName = profile.DisplayName ?? string.Empty;
            // A cached file for this name and URL is shown at once without downloading. Otherwise
            // the photo is cleared and the loading notice shows while the download runs.
            var cached = Helpers.Rig.RigPhotoDownloadCache.TryGetCurrent(displayName, photoUrl);
            RigPhoto = cached != null ? Helpers.Imaging.GatedBitmap.FromFile(cached) : null;
            // Without a cached photo, show the loading notice while the download runs.
            SetRigPhotoMessage(RigPhoto != null ? RigMessageKind.None : RigMessageKind.Loading);
            if (cached == null) _ = LoadRigPhotoAsync(displayName, photoUrl, token);
        }

        private async Task LoadRigPhotoAsync(string userName, string url, int token)
        {
            try
            {
                var path = await Helpers.Rig.RigPhotoDownloadCache
                    .ResolveAsync(userName, url, null);
                // The token is checked before decoding and again on the UI thread, because the
                // profile can change at either point.
                if (Volatile.Read(ref _rigLoadToken) != token) return;
                ImageSource? img = path != null ? Helpers.Imaging.GatedBitmap.FromFile(path) : null;
                _ui.Invoke(() =>
                {
                    if (Volatile.Read(ref _rigLoadToken) != token) return;
                    // A downloaded image replaces any photo. A failed download shows the offline
                    // notice only when no photo is on screen.
                    if (img != null)
                    {
                        RigPhoto = img;
                        SetRigPhotoMessage(RigMessageKind.None);
                    }
                    else if (RigPhoto == null)
                    {
                        SetRigPhotoMessage(RigMessageKind.Offline);
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// None clears the notice; every other kind maps to a sentence in RigPhotoMessage.
        /// </summary>
        private enum RigMessageKind { None, NoPhoto, Loading, Offline }

        #endregion

        #region Search (predictive dropdown over boards and players)

        private static readonly TimeSpan ServerSearchDebounce = TimeSpan.FromMilliseconds(300);
        private const int BoardResultsMax = 8;

        /// <summary>
        /// Static and shared by every instance, keyed case-insensitively by country code and
        /// guarded by locking the dictionary itself. The language handler empties it, so names are
        /// rebuilt in the new language.
        /// </summary>
        private static readonly Dictionary<string, string[]> _countryNameCache =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        private CancellationTokenSource? _playerSearchCts;
        private ICollectionView? _searchResultsView;
        private bool _isSearchOpen;
        private bool _isSearchingPlayers;
        private object? _selectedSearchResult;
        private string _searchText = "";
        /// <summary>
        /// Parsed from _searchText on each change. Its IsEmpty decides HasSearch and the path of
        /// every search method.
        /// </summary>
        private EvmeRen.Helpers.SearchTerms _searchTerms = EvmeRen.Helpers.SearchTerms.Empty;
        /// <summary>
        /// The unfiltered grouping from the last catalog load; BoardGroups holds the filtered view
        /// of it.
        /// </summary>
        private List<RankingsBoardGroup> _allBoardGroups = new List<RankingsBoardGroup>();
        /// <summary>
        /// Diagnostic reason logged by the IsSearchOpen setter. SetIsSearchOpen sets it around
        /// internal writes and the setter resets it, so writes coming back from the popup binding
        /// log the default.
        /// </summary>
        private string _searchOpenChangeReason = "external (popup write-back)";

        public ObservableCollection<RankingsSearchResult> PlayerResults { get; } = new ObservableCollection<RankingsSearchResult>();
        public ObservableCollection<RankingsTabItem> BoardResults { get; } = new ObservableCollection<RankingsTabItem>();
        public ObservableCollection<RankingsSearchRow> SearchResults { get; } = new ObservableCollection<RankingsSearchRow>();

        public ICommand PickPlayerCommand { get; private set; } = null!;
        public ICommand PickBoardCommand { get; private set; } = null!;

        /// <summary>
        /// Raised with the board row of a picked local player. Server-only hits have no source row
        /// and raise nothing.
        /// </summary>
        public event Action<LeaderboardRow>? ScrollToRowRequested;

        public string SearchText
        {
            get => _searchText;
            // Each change reparses the terms, refilters the board rail, rebuilds the dropdown
            // (which may start a server search) and reports the text to SearchActivityReporter.
            // Null is treated as empty.
            set
            {
                value ??= "";
                if (_searchText == value) return;
                _searchText = value;
                _searchTerms = EvmeRen.Helpers.SearchTerms.Parse(_searchText);
                OnChanged(nameof(SearchText));
                OnChanged(nameof(HasSearch));
                ApplyBoardFilter();
                RebuildDropdownResults("SearchText changed");
                EvmeRen.Services.Career.SearchActivityReporter.Report("rankings", _searchText);
            }
        }

        public bool HasSearch => !_searchTerms.IsEmpty;

        public void ClearSearch() => SearchText = "";

        public void CloseSearchResults() => SetIsSearchOpen(false, "CloseSearchResults");

        /// <summary>
        /// Reopening rebuilds the results from scratch rather than restoring the last list.
        /// </summary>
        public void ReopenSearchResults()
        {
            EvmeRen.Helpers.RankingsSearchDiag.Log($"ReopenSearchResults called, searchTerms.IsEmpty={_searchTerms.IsEmpty}");
            if (_searchTerms.IsEmpty) return;
            RebuildDropdownResults("reopen");
        }

        /// <summary>
        /// Built lazily over SearchResults and grouped by the rows' Section property.
        /// GetDefaultView returns the shared default view of the collection.
        /// </summary>
        public ICollectionView SearchResultsView => _searchResultsView ??= BuildSearchResultsView();

        private ICollectionView BuildSearchResultsView()
        {
            var view = CollectionViewSource.GetDefaultView(SearchResults);
            view.GroupDescriptions?.Add(new PropertyGroupDescription("Section"));
            return view;
        }

        /// <summary>
        /// Players always come before boards, and MoveSearchSelection walks the list in this order.
        /// </summary>
        private void RebuildSearchResultsCombined()
        {
            SearchResults.Clear();
            foreach (var player in PlayerResults) SearchResults.Add(new RankingsSearchRow(player));
            foreach (var board in BoardResults) SearchResults.Add(new RankingsSearchRow(board));
        }

        public bool IsSearchOpen
        {
            get => _isSearchOpen;
            // Closing always clears the keyboard highlight, whichever side closed it.
            set
            {
                if (_isSearchOpen == value) return;
                bool old = _isSearchOpen;
                _isSearchOpen = value;
                OnChanged(nameof(IsSearchOpen));
                EvmeRen.Helpers.RankingsSearchDiag.Log($"IsSearchOpen {old} -> {value} (reason: {_searchOpenChangeReason})");
                _searchOpenChangeReason = "external (popup write-back)";
                if (!value) ClearSearchSelection();
            }
        }

        private void SetIsSearchOpen(bool value, string reason)
        {
            _searchOpenChangeReason = reason;
            IsSearchOpen = value;
            _searchOpenChangeReason = "external (popup write-back)";
        }

        /// <summary>
        /// Also raises ShowNoResults, since that flag excludes a running search.
        /// </summary>
        public bool IsSearchingPlayers
        {
            get => _isSearchingPlayers;
            private set
            {
                if (_isSearchingPlayers == value) return;
                _isSearchingPlayers = value;
                OnChanged(nameof(IsSearchingPlayers));
                OnChanged(nameof(ShowNoResults));
            }
        }

        public bool HasPlayerResults => PlayerResults.Count > 0;
        public bool HasBoardResults => BoardResults.Count > 0;
        public bool HasSearchResults => HasPlayerResults || HasBoardResults;
        /// <summary>
        /// The no-results state waits for the server search to finish, so it does not appear while
        /// hits may still arrive.
        /// </summary>
        public bool ShowNoResults => HasSearch && !_isSearchingPlayers && PlayerResults.Count == 0 && BoardResults.Count == 0;

        private void InitSearch()
        {
            PickPlayerCommand = new RelayCommand(p => PickPlayer(p as RankingsSearchResult));
            PickBoardCommand = new RelayCommand(p => PickBoard(p as RankingsTabItem));
        }

        /// <summary>
        /// Loads the card and, at the same time, the player's per-board ranks for the rail. Both
        /// run unawaited with their own cancellation.
        /// </summary>
        private void PickPlayer(RankingsSearchResult? result)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.PublicId)) return;
            _ = LoadProfileAsync(result.PublicId);
            _ = ShowPlayerRanksAsync(result.PublicId, result.DisplayName, result.AvatarPath);
            if (result.SourceRow != null) ScrollToRowRequested?.Invoke(result.SourceRow);
            SetIsSearchOpen(false, "PickPlayer");
        }

        /// <summary>
        /// Clearing the text afterwards goes through the SearchText setter, which restores the full
        /// rail and closes the dropdown.
        /// </summary>
        private void PickBoard(RankingsTabItem? item)
        {
            if (item == null) return;
            SelectedBoard = item;
            SearchText = "";
        }

        // Filters the board strip by the search terms; with no match the full list stays.
        private void ApplyBoardFilter()
        {
            try
            {
                List<RankingsBoardGroup> filtered;
                if (_searchTerms.IsEmpty)
                {
                    filtered = _allBoardGroups;
                }
                else
                {
                    filtered = new List<RankingsBoardGroup>();
                    foreach (var group in _allBoardGroups)
                    {
                        List<RankingsTabItem>? matches = null;
                        foreach (var item in group.Items)
                        {
                            // A board matches on its localized or raw title, its localized or raw
                            // category, or its key.
                            if (!_searchTerms.Matches(RankingsLoc.L(item.Title), item.Title, RankingsLoc.L(item.Category), item.Category, item.Key)) continue;
                            (matches ??= new List<RankingsTabItem>()).Add(item);
                        }
                        if (matches != null) filtered.Add(new RankingsBoardGroup(group.Category, matches));
                    }
                    if (filtered.Count == 0) filtered = _allBoardGroups;
                }

                void apply()
                {
                    // Identical results skip the Clear and re-add, so typing does not reset
                    // BoardGroups when the visible groups stay the same.
                    if (BoardGroupsMatch(filtered)) return;
                    BoardGroups.Clear();
                    foreach (var group in filtered) BoardGroups.Add(group);
                }
                // Runs inline on the UI thread, otherwise marshals synchronously.
                if (_ui.CheckAccess()) apply(); else _ui.Invoke(apply);
            }
            catch { }
        }

        /// <summary>
        /// Two groups match when they are the same object, or when their categories are ordinally
        /// equal and they hold the same tab objects in the same order. Any exception counts as a
        /// mismatch.
        /// </summary>
        private bool BoardGroupsMatch(List<RankingsBoardGroup> candidate)
        {
            try
            {
                if (candidate.Count != BoardGroups.Count) return false;
                for (int i = 0; i < candidate.Count; i++)
                {
                    var a = candidate[i];
                    var b = BoardGroups[i];
                    if (ReferenceEquals(a, b)) continue;
                    if (a == null || b == null) return false;
                    if (!string.Equals(a.Category, b.Category, StringComparison.Ordinal)) return false;
                    if (a.Items.Count != b.Items.Count) return false;
                    for (int j = 0; j < a.Items.Count; j++)
                        if (!ReferenceEquals(a.Items[j], b.Items[j])) return false;
                }
                return true;
            }
            catch { return false; }
        }

        private void RebuildDropdownResults(string reason)
        {
            try
            {
                ClearSearchSelection();
                // Empty terms reset the dropdown entirely: all results are cleared, any server
                // search is cancelled and the popup closes.
                if (_searchTerms.IsEmpty)
                {
                    PlayerResults.Clear();
                    BoardResults.Clear();
                    SearchResults.Clear();
                    CancelPlayerSearch();
                    IsSearchingPlayers = false;
                    RaiseResultFlags();
                    SetIsSearchOpen(false, reason);
                    return;
                }

                // seen spans both Rows and Nearby, so a player listed in both appears once, taken
                // from Rows.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var local = new List<RankingsSearchResult>();
                AppendLocalMatches(Rows, seen, local);
                AppendLocalMatches(Nearby, seen, local);
                PlayerResults.Clear();
                foreach (var result in local) PlayerResults.Add(result);

                BoardResults.Clear();
                foreach (var group in _allBoardGroups)
                {
                    foreach (var item in group.Items)
                    {
                        // Board hits are capped at eight across all groups; the outer break stops
                        // scanning further groups once the cap is reached.
                        if (BoardResults.Count >= BoardResultsMax) break;
                        if (_searchTerms.Matches(RankingsLoc.L(item.Title), item.Title, RankingsLoc.L(item.Category), item.Category, item.Key))
                            BoardResults.Add(item);
                    }
                    if (BoardResults.Count >= BoardResultsMax) break;
                }

                RebuildSearchResultsCombined();
                // Local results are in place first; the server search appends to them after the
                // debounce.
                KickPlayerSearchAsync(_searchText);
                // allowOpen true lets typing open the dropdown when there is anything to show,
                // including the searching or no-results state.
                RecomputeSearchOpen(reason, true);
            }
            catch { }
        }

        internal static void ClearCountryNameCache()
        {
            lock (_countryNameCache)
            {
                _countryNameCache.Clear();
            }
        }

        // English and localized country names for a two-letter code, cached.
        private static string[] CountryDisplayNames(string? countryCode)
        {
            // Only two-letter codes are looked up. RegionInfo throws for codes it does not know,
            // and that case caches an empty list so the lookup is not retried.
            if (string.IsNullOrWhiteSpace(countryCode) || countryCode.Length != 2) return Array.Empty<string>();
            lock (_countryNameCache)
            {
                if (_countryNameCache.TryGetValue(countryCode, out var cached)) return cached;
                string[] names = Array.Empty<string>();
                try
                {
                    // Example: "fr" gives the English name "France". It is localized via
                    // Tr("FRANCE"), and if the result equals "France" ignoring case only the
                    // English name is kept, otherwise both names.
                    string english = new RegionInfo(countryCode.ToUpperInvariant()).EnglishName;
                    if (!string.IsNullOrWhiteSpace(english))
                    {
                        string localized = EvmeRen.Helpers.Localization.LocalizationManager.Tr(english.ToUpperInvariant());
                        names = string.Equals(localized, english, StringComparison.OrdinalIgnoreCase)
                            ? new[] { english }
                            : new[] { english, localized };
                    }
                }
                catch { }
                _countryNameCache[countryCode] = names;
                return names;
            }
        }

        /// <summary>
        /// Feeds candidate strings into a match state one at a time and returns as soon as Add
        /// reports a match. If none does, Matched gives the combined result. Any exception counts
        /// as no match.
        /// </summary>
        private bool RowMatchesQuery(LeaderboardRow row)
        {
            try
            {
                if (_searchTerms.IsEmpty) return true;
                var state = _searchTerms.Begin();
                if (state.Add(row.DisplayName)) return true;
                if (state.Add(row.PublicId)) return true;
                if (state.Add(row.EquippedTitle)) return true;
                if (state.Add(row.CountryCode)) return true;
                foreach (var name in CountryDisplayNames(row.CountryCode))
                    if (state.Add(name)) return true;
                // The rank is offered bare and with a leading hash, so rank 7 adds "7" and "#7".
                if (state.Add(row.Rank.ToString(CultureInfo.InvariantCulture))) return true;
                if (state.Add("#" + row.Rank.ToString(CultureInfo.InvariantCulture))) return true;
                // Badge words are candidates only for rows that carry that badge.
                if (row.IsAdmin && state.Add("admin")) return true;
                if (row.IsModerator && state.Add("moderator")) return true;
                if (row.IsPro && state.Add("pro")) return true;
                if (row.IsFounder && state.Add("founder")) return true;
                return state.Matched;
            }
            catch { return false; }
        }

        private void AppendLocalMatches(IEnumerable<LeaderboardRow> source, HashSet<string> seen, List<RankingsSearchResult> into)
        {
            foreach (var row in source)
            {
                if (row == null || string.IsNullOrWhiteSpace(row.PublicId)) continue;
                // The id is marked seen before the match test, so a top row that does not match
                // also hides its duplicate in Nearby. Rows without an id are skipped.
                if (!seen.Add(row.PublicId)) continue;
                if (!RowMatchesQuery(row)) continue;
                into.Add(new RankingsSearchResult
                {
                    PublicId = row.PublicId,
                    DisplayName = row.DisplayName,
                    AvatarPath = row.AvatarPath,
                    CountryCode = row.CountryCode,
                    IsOnThisBoard = true,
                    Rank = row.Rank,
                    ValueDisplay = row.ValueDisplay,
                    Level = row.Level,
                    Prestige = row.Prestige,
                    IsPro = row.IsPro,
                    IsFounder = row.IsFounder,
                    IsAdmin = row.IsAdmin,
                    IsModerator = row.IsModerator,
                    SourceRow = row
                });
            }
        }

        private void RecomputeSearchOpen(string reason, bool allowOpen = true)
        {
            RaiseResultFlags();
            // Without allowOpen a closed dropdown stays closed, but an open one is still
            // recomputed and may close.
            if (!allowOpen && !_isSearchOpen)
            {
                EvmeRen.Helpers.RankingsSearchDiag.Log("RecomputeSearchOpen suppressed (closed, allowOpen=false) reason: " + reason);
                return;
            }
            // Opens when there are search terms and anything to show: hits, a running server
            // search, or the no-results state.
            bool open = HasSearch && (HasPlayerResults || HasBoardResults || IsSearchingPlayers || ShowNoResults);
            EvmeRen.Helpers.RankingsSearchDiag.Log($"RecomputeSearchOpen({reason}) -> {open} [hasSearch={HasSearch} text='{_searchText}' " +
                $"players={PlayerResults.Count} boards={BoardResults.Count} searching={IsSearchingPlayers} noResults={ShowNoResults}]");
            SetIsSearchOpen(open, reason);
        }

        private void RaiseResultFlags()
        {
            OnChanged(nameof(HasPlayerResults));
            OnChanged(nameof(HasBoardResults));
            OnChanged(nameof(HasSearchResults));
            OnChanged(nameof(ShowNoResults));
        }

        public object? SelectedSearchResult
        {
            get => _selectedSearchResult;
            set
            {
                if (_selectedSearchResult == value) return;
                _selectedSearchResult = value;
                OnChanged(nameof(SelectedSearchResult));
                EvmeRen.Helpers.RankingsSearchDiag.Log("SelectedSearchResult -> " + EvmeRen.Helpers.RankingsSearchDiag.Describe(value));
            }
        }

        public void MoveSearchSelection(int delta)
        {
            int count = SearchResults.Count;
            int from = _selectedSearchResult is RankingsSearchRow current ? SearchResults.IndexOf(current) : -1;
            EvmeRen.Helpers.RankingsSearchDiag.Log($"MoveSearchSelection(delta={delta}) count={count} from index {from} ({EvmeRen.Helpers.RankingsSearchDiag.Describe(_selectedSearchResult)})");
            if (count == 0)
            {
                SelectedSearchResult = null;
                return;
            }
            // With no highlight, a positive delta starts at the first row and any other delta
            // starts at the last. Otherwise the index wraps both ways: count 5, from 0, delta -1
            // gives ((0 - 1) % 5 + 5) % 5 = 4, and from 4 with delta 1 gives 0.
            int next = from < 0 ? (delta > 0 ? 0 : count - 1) : ((from + delta) % count + count) % count;
            SelectedSearchResult = SearchResults[next];
            EvmeRen.Helpers.RankingsSearchDiag.Log($"MoveSearchSelection -> index {next} ({EvmeRen.Helpers.RankingsSearchDiag.Describe(SelectedSearchResult)})");
        }

        public void ActivateSelectedSearchResult()
        {
            // With nothing highlighted, the first row is activated. Player rows go through
            // PickPlayerCommand and board rows through PickBoardCommand, each only when CanExecute
            // allows it.
            var row = _selectedSearchResult as RankingsSearchRow ?? (SearchResults.Count > 0 ? SearchResults[0] : null);
            if (row == null)
            {
                EvmeRen.Helpers.RankingsSearchDiag.Log("ActivateSelectedSearchResult: nothing to activate");
            }
            else if (row.IsPlayer && row.Player != null)
            {
                EvmeRen.Helpers.RankingsSearchDiag.Log("ActivateSelectedSearchResult -> PickPlayerCommand for " + row.Player.DisplayName);
                if (PickPlayerCommand.CanExecute(row.Player)) PickPlayerCommand.Execute(row.Player);
            }
            else if (row.IsBoard && row.Board != null)
            {
                EvmeRen.Helpers.RankingsSearchDiag.Log("ActivateSelectedSearchResult -> PickBoardCommand for " + row.Board.Title);
                if (PickBoardCommand.CanExecute(row.Board)) PickBoardCommand.Execute(row.Board);
            }
        }

        public void ClearSearchSelection() => SelectedSearchResult = null;

        #endregion

        #region Social actions

        private EvmeRen.Services.Social.IFriendService? _friends;
        /// <summary>
        /// _requestJustSent keeps the button in its sent state after a successful send, and
        /// _requestSending blocks a second send while one is in flight. Both reset when a new
        /// profile is selected.
        /// </summary>
        private bool _requestJustSent;
        private bool _requestSending;

        public ICommand SendFriendRequestCommand { get; private set; } = null!;
        public ICommand OpenDirectMessageCommand { get; private set; } = null!;

        private void InitSocialCommands()
        {
            _friends = App.Services?.GetService<EvmeRen.Services.Social.IFriendService>();
            // These CanExecute predicates are re-queried by RaiseSocialState whenever relationship
            // state changes.
            SendFriendRequestCommand = new RelayCommand(_ => _ = SendFriendRequestAsync(), _ => CanSendFriendRequest);
            OpenDirectMessageCommand = new RelayCommand(_ => OpenDirectMessage(), _ => CanMessage);
            if (_friends != null) _friends.FriendsChanged += OnFriendsGraphChanged;
        }

        private void OnFriendsGraphChanged()
        {
            try
            {
                // Marshalled synchronously to the UI thread before relationship state is read.
                _ui.Invoke(() =>
                {
                    // Once the graph lists the player as neither pending nor a friend, the local
                    // sent flag is dropped and the button returns to ADD FRIEND.
                    if (_requestJustSent && !IsRequestPending && !IsAlreadyFriend) _requestJustSent = false;
                    RaiseSocialState();
                });
            }
            catch { }
        }

        /// <summary>
        /// Refreshes the friend graph on the thread pool without awaiting and ignores failures. The
        /// page re-reads relationship state only when OnFriendsGraphChanged runs.
        /// </summary>
        private void RefreshFriendGraphForSelection()
        {
            var friends = _friends;
            if (friends == null) return;
            _ = Task.Run(async () =>
            {
                try { await friends.RefreshAsync().ConfigureAwait(false); }
                catch { }
            });
        }

        private void RaiseSocialState()
        {
            OnChanged(nameof(ShowSocialActions));
            OnChanged(nameof(CanSendFriendRequest));
            OnChanged(nameof(CanMessage));
            OnChanged(nameof(FriendRequestLabel));
            (SendFriendRequestCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (OpenDirectMessageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        private void ResetSocialStateForNewProfile()
        {
            _requestJustSent = false;
            _requestSending = false;
            RefreshFriendGraphForSelection();
        }

        // Social actions are offered for any selected player other than the viewer.
        public bool ShowSocialActions
        {
            // Hidden without a selected id or a friend service, and hidden for the viewer's own
            // profile. An unresolvable own id still shows the actions.
            get
            {
                string? pid = SelectedProfile?.PublicId;
                if (string.IsNullOrWhiteSpace(pid)) return false;
                if (_friends == null) return false;
                string? own = ResolveOwnPublicId();
                return string.IsNullOrWhiteSpace(own) || !string.Equals(own, pid, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Read on every access of the friend flags, so each label or CanExecute query asks the
        /// friend service again; a throwing lookup counts as no relationship.
        /// </summary>
        private EvmeRen.Models.Social.FriendEntry? SelectedRelationship
        {
            get
            {
                string? pid = SelectedProfile?.PublicId;
                if (string.IsNullOrWhiteSpace(pid) || _friends == null) return null;
                try { return _friends.TryGet(pid); }
                catch { return null; }
            }
        }

        private bool IsAlreadyFriend =>
            string.Equals(SelectedRelationship?.Status, "accepted", StringComparison.OrdinalIgnoreCase);

        private bool IsRequestPending
        {
            get
            {
                var relationship = SelectedRelationship;
                return relationship != null && string.Equals(relationship.Status, "pending", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Sending needs social actions to be available, no send in flight, no local sent flag, and
        /// the graph to show neither a friendship nor a pending request.
        /// </summary>
        public bool CanSendFriendRequest => ShowSocialActions && !_requestSending && !_requestJustSent && !IsAlreadyFriend && !IsRequestPending;

        public bool CanMessage => ShowSocialActions;

        /// <summary>
        /// Order of precedence: FRIENDS, then REQUEST SENT for a local or pending request, then ADD
        /// FRIEND.
        /// </summary>
        public string FriendRequestLabel
        {
            get
            {
                if (IsAlreadyFriend) return Tr("FRIENDS");
                if (_requestJustSent || IsRequestPending) return Tr("REQUEST SENT");
                return Tr("ADD FRIEND");
            }
        }

        private async Task SendFriendRequestAsync()
        {
            string? pid = SelectedProfile?.PublicId;
            // CanSendFriendRequest is re-checked, so a repeated invoke during a send returns here.
            if (string.IsNullOrWhiteSpace(pid) || _friends == null || !CanSendFriendRequest) return;
            _requestSending = true;
            RaiseSocialState();
            EvmeRen.Models.Social.SocialActionResult result;
            try
            {
                // An exception resets the sending flag and shows a connection message, while an
                // unsuccessful result is handled by its error text below.
                result = await _friends.SendRequestAsync(pid);
            }
            catch
            {
                _requestSending = false;
                RaiseSocialState();
                EvmeRen.Views.Dialogs.DarkMessageBox.Show(Tr("The friend request could not be sent. Please check your connection."), Tr("ADD FRIEND"), MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            _requestSending = false;
            if (!result.Ok)
            {
                // An "already requested" error is treated like a successful send for the button
                // state, without any message box.
                if (EvmeRen.ViewModels.Social.FriendsPageViewModel.IsAlreadyRequested(result.Error))
                {
                    _requestJustSent = true;
                    RaiseSocialState();
                    return;
                }
                RaiseSocialState();
                // The server's error text is shown when present, otherwise a generic retry
                // message.
                EvmeRen.Views.Dialogs.DarkMessageBox.Show(string.IsNullOrWhiteSpace(result.Error) ? Tr("The friend request could not be sent. Please try again.") : result.Error, Tr("ADD FRIEND"), MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            _requestJustSent = true;
            RaiseSocialState();
            ShowRequestSentToast();
        }

        /// <summary>
        /// Uses the public id when the display name is blank. The toast's action opens the friends
        /// page on its Requests tab. Any failure is only logged as a breadcrumb.
        /// </summary>
        private void ShowRequestSentToast()
        {
            try
            {
                var profile = SelectedProfile;
                if (profile == null) return;
                string name = string.IsNullOrWhiteSpace(profile.DisplayName) ? profile.PublicId : profile.DisplayName;
                var host = (Application.Current?.MainWindow as MainWindow)?.MainContentGrid;
                if (host == null) return;
                string avatar = profile.AvatarPath ?? string.Empty;
                // Only http or https avatars are passed as an image argument; otherwise that
                // argument is empty and a fixed text argument is passed instead.
                bool isRemoteAvatar = avatar.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || avatar.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                EvmeRen.Controls.AchievementToast.ShowActionableToast(
                    host,
                    "👋",
                    string.Format(Tr("Friend request sent to {0}"), name),
                    Tr("They'll see it in their friend requests."),
                    "#C9A84C",
                    Tr("FRIEND REQUEST"),
                    () => (Application.Current?.MainWindow as MainWindow)?.OpenFriendsPage(null, "Requests"),
                    isRemoteAvatar ? avatar : string.Empty,
                    isRemoteAvatar ? string.Empty : "EVMEREN",
                    6,
                    "Social");
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("RankingsPage ShowRequestSentToast (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the friends page for this player's id and passes no tab name, unlike the toast
        /// action.
        /// </summary>
        private void OpenDirectMessage()
        {
            string? pid = SelectedProfile?.PublicId;
            if (string.IsNullOrWhiteSpace(pid)) return;
            try
            {
                (Application.Current?.MainWindow as MainWindow)?.OpenFriendsPage(pid, null);
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("RankingsPage OpenDirectMessage (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Only the friends-graph handler is detached here; the other handlers are removed in
        /// Dispose itself.
        /// </summary>
        private void DisposeSocial()
        {
            try { if (_friends != null) _friends.FriendsChanged -= OnFriendsGraphChanged; } catch { }
        }

        #endregion

        #region Viewed player ranks

        // While a searched player is picked, the board rail shows that player's per-board ranks.
        private CancellationTokenSource? _viewedRanksCts;
        private bool _isViewingPlayerRanks;
        private string? _viewedPlayerName;
        private string? _viewedPlayerAvatarPath;
        private string? _viewedPlayerPublicId;

        public ICommand ClearPlayerRanksCommand { get; private set; } = null!;

        public bool IsViewingPlayerRanks
        {
            get => _isViewingPlayerRanks;
            private set
            {
                if (_isViewingPlayerRanks == value) return;
                _isViewingPlayerRanks = value;
                OnChanged(nameof(IsViewingPlayerRanks));
            }
        }

        public string? ViewedPlayerName { get => _viewedPlayerName; private set { _viewedPlayerName = value; OnChanged(nameof(ViewedPlayerName)); } }
        public string? ViewedPlayerAvatarPath { get => _viewedPlayerAvatarPath; private set { _viewedPlayerAvatarPath = value; OnChanged(nameof(ViewedPlayerAvatarPath)); } }
        public string? ViewedPlayerPublicId { get => _viewedPlayerPublicId; private set { _viewedPlayerPublicId = value; OnChanged(nameof(ViewedPlayerPublicId)); } }

        private void InitViewedPlayerRanks()
        {
            ClearPlayerRanksCommand = new RelayCommand(_ => ClearPlayerRanks());
        }

        /// <summary>
        /// Cancels any earlier request. A failed fetch or a private result logs and leaves the rail
        /// on the viewer's own ranks, and a cancelled one returns silently.
        /// </summary>
        public async Task ShowPlayerRanksAsync(string publicId, string? displayName, string? avatarPath)
        {
            if (_client == null || string.IsNullOrWhiteSpace(publicId)) return;
            _viewedRanksCts?.Cancel();
            var cts = new CancellationTokenSource();
            _viewedRanksCts = cts;
            var ct = cts.Token;
            EvmeRen.Helpers.RankingsSearchDiag.Log("ShowPlayerRanksAsync: ranks requested for " + displayName);

            PlayerRanksResult? result;
            try
            {
                result = await _client.FetchPlayerRanksAsync(publicId, ct);
            }
            catch (OperationCanceledException) { return; }
            catch { result = null; }

            // A newer pick or ClearPlayerRanks cancelled this request, so its ranks must not
            // reappear.
            if (ct.IsCancellationRequested) return;
            if (result == null)
            {
                EvmeRen.Helpers.RankingsSearchDiag.Log("ShowPlayerRanksAsync: fetch failed for " + displayName + " -- rail left on your own ranks");
                return;
            }
            if (result.Private)
            {
                EvmeRen.Helpers.RankingsSearchDiag.Log("ShowPlayerRanksAsync: " + displayName + " keeps their rankings private -- rail left on your own ranks");
                return;
            }

            var ranks = result;
            // Every tab switches to the viewed rank, null where the player is unranked. The
            // server's name and avatar take precedence over those from the search result.
            _ui.Invoke(() =>
            {
                if (ct.IsCancellationRequested) return;
                foreach (var tab in MetricTabs)
                {
                    tab.ViewedRank = ranks.Ranks.TryGetValue(tab.Key, out var r) ? (long?)r : null;
                    tab.ShowingViewedRank = true;
                }
                ViewedPlayerPublicId = publicId;
                ViewedPlayerName = string.IsNullOrWhiteSpace(ranks.DisplayName) ? displayName : ranks.DisplayName;
                ViewedPlayerAvatarPath = string.IsNullOrWhiteSpace(ranks.AvatarPath) ? avatarPath : ranks.AvatarPath;
                IsViewingPlayerRanks = true;
            });
            EvmeRen.Helpers.RankingsSearchDiag.Log($"ShowPlayerRanksAsync: applied for {displayName}, {ranks.Ranks.Count} board(s) ranked");
        }

        /// <summary>
        /// Also called by LoadAsync before the rail is rebuilt. Cancelling first stops an in-flight
        /// fetch from re-applying its overlay after the clear, because that fetch checks its token
        /// on the UI thread.
        /// </summary>
        public void ClearPlayerRanks()
        {
            _viewedRanksCts?.Cancel();
            _viewedRanksCts = null;
            foreach (var tab in MetricTabs)
            {
                tab.ShowingViewedRank = false;
                tab.ViewedRank = null;
            }
            ViewedPlayerPublicId = null;
            ViewedPlayerName = null;
            ViewedPlayerAvatarPath = null;
            IsViewingPlayerRanks = false;
            EvmeRen.Helpers.RankingsSearchDiag.Log("ClearPlayerRanks: cleared, rail back to your own ranks");
        }

        #endregion

        /// <summary>
        /// Stored instead of message text so EmptyMessage can re-localize; None falls through to
        /// the generic "not yet available" text.
        /// </summary>
        private enum EmptyReasonKind { None, NoClient, NoBoards, Scope }
    }
}
