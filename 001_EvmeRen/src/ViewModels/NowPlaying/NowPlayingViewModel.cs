/*
 * Mirrors the session coordinator's spotlight game into bindable properties: its elapsed and
 * active time, idle state, records and earnings. It also shows a console session taken from the
 * PSN or Xbox presence trackers. Coordinator events, point awards, remote config, privacy and
 * language changes all end in RefreshFromCoordinator, RefreshConsoleFromTracker or targeted Raise
 * calls, and OnUi moves that work onto the UI thread. A one-second DispatcherTimer drives OnTick,
 * which advances the clocks, retries tracker attachment and resyncs when the coordinator reports
 * nothing running while a game is still shown. Visibility and text properties are computed each
 * time they are read from shared fields, so every state change must be followed by raising each
 * dependent name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services;
using EvmeRen.Services.Career;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Psn;
using EvmeRen.Services.Platform.Xbox;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.NowPlaying;

public sealed class NowPlayingViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly GameSessionCoordinator _coordinator;
    private readonly GamePlaytimeService _playtime;
    /// <summary>
    /// Optional services: both are resolved from App.Services and stay null when not registered, so
    /// every use below is null-guarded.
    /// </summary>
    private readonly L6DB2Cache? _cache;
    private readonly IRemoteConfigProvider? _remoteConfig;
    private readonly DispatcherTimer _tick;
    /// <summary>
    /// Supplies the game list that ResolveGame scans. It stays null until SetGamesProvider is
    /// called, and until then non-retro games resolve to null.
    /// </summary>
    private Func<IEnumerable<GameData>>? _gamesProvider;

    private readonly PointsGatekeeperService? _gatekeeper;
    private readonly Services.Economy.GameEarningsService? _gameEarnings;
    /// <summary>
    /// Filled per spotlight game in RefreshFromCoordinator, from the playtime record or, for retro
    /// games, from the retro entry. SessionBestSeconds and LifetimeEvmeRenSeconds add the live
    /// session on top of these.
    /// </summary>
    private long _storedBestSeconds;
    private long _storedLifetimeSeconds;
    private int  _storedLaunchCount;

    /// <summary>
    /// Shown in place of every earnings figure while AccountPreferences.PrivacyActive is true.
    /// </summary>
    private const string PrivacyMask = "••••";

    /// <summary>
    /// Per-game all-time totals. They are reloaded from the earnings service when the spotlight
    /// changes and raised locally in OnPointsAwarded, so the display does not wait for a reload.
    /// </summary>
    private long _allTimeCr;
    private long _allTimeGs;
    private long _allTimeXp;

    public string NextMilestoneText { get; private set; } = string.Empty;

    private PsnConsoleSessionTracker? _psnTracker;
    /// <summary>
    /// Attachment is retried once per tick until it succeeds. After MaxPsnAttachAttempts tries this
    /// flag stops further tries; with the one-second timer, 600 attempts is about ten minutes.
    /// </summary>
    private bool _psnAttachAttemptedTooLong;
    private int  _psnAttachAttempts;
    private const int MaxPsnAttachAttempts = 600;
    /// <summary>
    /// Console display state written by whichever tracker wins in RefreshConsoleFromTracker; the
    /// Console* properties read these fields directly.
    /// </summary>
    private bool _consoleActive;
    private bool _consoleUnknown;
    /// <summary>
    /// Kept so that disposal removes the ReconnectRequired handler from the same presence instance
    /// it was added to.
    /// </summary>
    private PsnPresenceService? _psnPresenceForUnhook;
    private string _consoleTitle   = string.Empty;
    private string _consoleBadge   = string.Empty;
    private string _consoleName    = string.Empty;
    private string _consoleIconUrl = string.Empty;
    private string _consoleElapsedText = string.Empty;

    private XboxConsoleSessionTracker? _xboxTracker;
    private bool _xboxAttachAttemptedTooLong;
    private int  _xboxAttachAttempts;
    private const int MaxXboxAttachAttempts = 600;
    private XboxPresenceService? _xboxPresenceForUnhook;

    /// <summary>
    /// Holds at most eight rows of merged PSN and Xbox history, newest first; RebuildConsoleHistory
    /// rebuilds it in full.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<PsnConsoleSessionRowViewModel> ConsoleHistory { get; } = new();

    public NowPlayingViewModel(
        GameSessionCoordinator coordinator,
        GamePlaytimeService playtimeService)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _playtime    = playtimeService ?? throw new ArgumentNullException(nameof(playtimeService));
        _cache        = App.Services?.GetService<L6DB2Cache>();
        _remoteConfig = App.Services?.GetService<IRemoteConfigProvider>();

        // Fire-and-forget: the playtime store loads in the background, and RefreshFromCoordinator
        // runs once the load finishes, whether or not it threw.
        try { _ = WarmPlaytimeThenRefreshAsync(); } catch { }

        _coordinator.NowPlayingChanged   += OnNowPlayingChanged;
        _coordinator.SessionStarted      += OnSessionStarted;
        _coordinator.SessionEnded        += OnSessionEnded;
        _coordinator.IdleStateChanged    += OnIdleStateChanged;
        if (_cache  is not null) _cache.SnapshotChanged  += OnSnapshotChanged;
        if (_remoteConfig is not null) _remoteConfig.ConfigChanged += OnConfigChanged;

        // AccountPreferences.Changed is a static event, so it keeps this instance reachable until
        // Dispose unsubscribes.
        AccountPreferences.Changed += OnPrivacyChanged;
        Helpers.Localization.LocalizationManager.Instance.PropertyChanged += OnAppLanguageChanged;

        _gatekeeper   = App.Services?.GetService<PointsGatekeeperService>();
        if (_gatekeeper is not null) _gatekeeper.PointsAwarded += OnPointsAwarded;

        _gameEarnings = App.Services?.GetService<Services.Economy.GameEarningsService>();
        // LoadAsync is started but not awaited; the try only covers exceptions thrown before the
        // call returns its task.
        try { _gameEarnings?.LoadAsync(); } catch { }

        // Created before InitializePsnConsole, which subscribes to its PropertyChanged.
        GoalCoach = new EvmeRen.ViewModels.Career.GoalCoachingViewModel();

        // Falls back to the current thread's dispatcher when no Application exists.
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        // This DispatcherTimer constructor starts the timer at once, so OnTick fires every second
        // from construction onwards.
        _tick = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, OnTick, dispatcher);

        // Sharing is offered only while a spotlight game is resolved.
        ShareCommand = new Commands.RelayCommand(_ => ShareSession(), _ => CurrentGame != null);

        // Runs last so the trackers' first refresh sees every field above already set.
        InitializePsnConsole();
    }

    public System.Windows.Input.ICommand ShareCommand { get; }

    /// <summary>
    /// Builds a session share card from the current game and the session counters and hands it to
    /// the share service when one is registered. It does nothing when there is no current game.
    /// </summary>
    private void ShareSession()
    {
        var g = CurrentGame;
        if (g == null) return;
        var ci = System.Globalization.CultureInfo.CurrentCulture;
        var card = new Models.Social.ShareContent
        {
            Kind = Models.Social.ShareCardKind.Session,
            Title = g.Name ?? string.Empty,
            Subtitle = LocShare("Share_Subtitle_NowPlaying"),
            ImagePath = string.IsNullOrWhiteSpace(g.CoverImagePath) ? null : g.CoverImagePath,
            AccentColorHex = "#00C853",
            CaptionKey = "Share_Caption_Session",
        };
        card.CaptionArgs.Add(g.Name ?? string.Empty);
        // Numbers use the current culture's N0 format; for example, 12345 becomes "12,345" under
        // en-US.
        card.CaptionArgs.Add(SessionEarningsCr.ToString("N0", ci));
        card.Stats.Add(new Models.Social.ShareStatLine(LocShare("NowPlayingOverlay_Playtime"), ElapsedTotalText));
        card.Stats.Add(new Models.Social.ShareStatLine("CR", SessionEarningsCr.ToString("N0", ci)));
        card.Stats.Add(new Models.Social.ShareStatLine("GS", SessionEarningsGs.ToString("N0", ci)));
        card.Stats.Add(new Models.Social.ShareStatLine("XP", SessionEarningsXp.ToString("N0", ci)));
        App.Services?.GetService<Services.Social.ShareService>()?.RequestShare(card);
    }

    /// <summary>
    /// Takes effect on the next ResolveGame call; the game already shown is not re-resolved here.
    /// </summary>
    public void SetGamesProvider(Func<IEnumerable<GameData>> provider) => _gamesProvider = provider;

    public Career.GoalCoachingViewModel GoalCoach { get; }

    public GameData? CurrentGame { get; private set; }
    public bool IsAnyGameRunning => CurrentGame != null;

    public int RunningCount { get; private set; }

    /// <summary>
    /// Counts the games beyond the spotlight one: with three running games the text is the
    /// translated "+{0} more" filled with 2.
    /// </summary>
    public string MoreCountText => RunningCount > 1
        ? string.Format(Helpers.Localization.LocalizationManager.Tr("+{0} more"), RunningCount - 1)
        : string.Empty;

    public bool IsIdle { get; private set; }
    public string LiveStateText => IsIdle
        ? Helpers.Localization.LocalizationManager.Tr("IDLE")
        : Helpers.Localization.LocalizationManager.Tr("LIVE");

    private bool _ambientAnimationsActive = true;
    public bool AmbientAnimationsActive
    {
        get => _ambientAnimationsActive;
        set
        {
            if (_ambientAnimationsActive == value) return;
            _ambientAnimationsActive = value;
            Raise();
        }
    }

    /// <summary>
    /// Both are reloaded from the coordinator when the spotlight changes and refreshed every tick
    /// in OnTick.
    /// </summary>
    public long ElapsedTotalSeconds { get; private set; }
    public long ElapsedActiveSeconds { get; private set; }

    public string ElapsedTotalText => FormatDuration(ElapsedTotalSeconds);
    public string ElapsedActiveText => FormatDuration(ElapsedActiveSeconds);

    public string PlatformText => CurrentGame == null ? string.Empty : CurrentGame.PlatformPillLabel;

    /// <summary>
    /// Live best: with a stored best of 3600 and a running session at 4000 seconds this reads 4000;
    /// with no game running only the stored value counts.
    /// </summary>
    public long SessionBestSeconds => Math.Max(_storedBestSeconds, IsAnyGameRunning ? ElapsedTotalSeconds : 0);
    public string SessionBestText  => FormatHoursMinutes(SessionBestSeconds);

    /// <summary>
    /// Adds the coordinator's not-yet-committed seconds for the spotlight game to the stored
    /// lifetime. The total therefore grows during a session before the record itself is updated.
    /// </summary>
    public long LifetimeEvmeRenSeconds =>
        _storedLifetimeSeconds
        + (IsAnyGameRunning && !string.IsNullOrEmpty(_spotlightGameId)
            ? _coordinator.GetUncommittedSeconds(_spotlightGameId)
            : 0L);
    public string LifetimeEvmeRenText => FormatHoursMinutes(LifetimeEvmeRenSeconds);

    public int LaunchCount => _storedLaunchCount;

    public double SteamPlaytimeMinutes => CurrentGame?.PlaytimeMinutes ?? 0;

    /// <summary>
    /// Only the "Steam" platform string, compared case-insensitively, offers a playtime comparison.
    /// </summary>
    public bool PlatformCompareAvailable =>
        CurrentGame != null
        && string.Equals(CurrentGame.Platform, "Steam", StringComparison.OrdinalIgnoreCase);

    public Visibility PlatformCompareRowVisible =>
        (PlatformCompareAvailable && SteamPlaytimeMinutes > 0) ? Visibility.Visible : Visibility.Collapsed;

    public string PlatformCompareText
    {
        get
        {
            // Converts minutes to hours with one optional decimal: 90 minutes gives "1.5", 120
            // gives "2".
            if (PlatformCompareAvailable)
            {
                var hours = SteamPlaytimeMinutes / 60.0;
                return string.Format(Helpers.Localization.LocalizationManager.Tr("Steam: {0}h"), hours.ToString("0.#"));
            }
            // Without a comparison, the text names the game's platform when it has one and uses a
            // generic message otherwise.
            return string.IsNullOrEmpty(PlatformText)
                ? Helpers.Localization.LocalizationManager.Tr("n/a — no platform playtime")
                : string.Format(Helpers.Localization.LocalizationManager.Tr("n/a — {0} doesn't report playtime"), PlatformText);
        }
    }

    public long SessionEarningsCr { get; private set; }
    /// <summary>
    /// Each earnings text checks the privacy flag every time it is read, which is why
    /// OnPrivacyChanged only needs to re-raise the names.
    /// </summary>
    public string SessionEarningsText =>
        AccountPreferences.PrivacyActive ? PrivacyMask : $"{SessionEarningsCr:N0} CR";

    public long SessionEarningsGs { get; private set; }
    public string SessionEarningsGsText =>
        AccountPreferences.PrivacyActive ? PrivacyMask : $"{SessionEarningsGs:N0} GS";

    public Visibility SessionGsVisibility => Visibility.Visible;

    public long SessionEarningsXp { get; private set; }
    public string SessionEarningsXpText =>
        AccountPreferences.PrivacyActive ? PrivacyMask : $"{SessionEarningsXp:N0} XP";

    public Visibility SessionXpVisibility => Visibility.Visible;

    public string AllTimeCrText => AccountPreferences.PrivacyActive ? PrivacyMask : _allTimeCr.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    public string AllTimeGsText => AccountPreferences.PrivacyActive ? PrivacyMask : _allTimeGs.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    public string AllTimeXpText => AccountPreferences.PrivacyActive ? PrivacyMask : _allTimeXp.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    public double NextMilestoneProgress { get; private set; }

    /// <summary>
    /// When the remote config or the key is missing, every overlay block defaults to enabled.
    /// </summary>
    private bool OverlayBlockEnabled(string key) =>
        _remoteConfig?.GetBool(key, true) ?? true;

    /// <summary>
    /// Each block shows only while a PC game runs and its config key is not switched off.
    /// </summary>
    public Visibility TimerBlockVisible          => IsAnyGameRunning && OverlayBlockEnabled("nowplaying.overlay.timer")          ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RecordsBlockVisible        => IsAnyGameRunning && OverlayBlockEnabled("nowplaying.overlay.records")        ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PlatformCompareBlockVisible=> IsAnyGameRunning && OverlayBlockEnabled("nowplaying.overlay.platform_compare")? Visibility.Visible : Visibility.Collapsed;
    public Visibility EarningsBlockVisible       => IsAnyGameRunning && OverlayBlockEnabled("nowplaying.overlay.earnings")       ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AllTimeBlockVisible        => IsAnyGameRunning && OverlayBlockEnabled("nowplaying.overlay.alltime")        ? Visibility.Visible : Visibility.Collapsed;

    public bool IsNowPlayingFeatureEnabled =>
        _remoteConfig?.GetBool("feature.now_playing", true) ?? true;

    public string IndicatorStyle
    {
        get
        {
            // Any value outside the four known styles, including a missing one, falls back to
            // "account_strip". Exactly one of the four Active flags below is therefore true.
            var raw = _remoteConfig?.GetString("nowplaying.indicator_style", "account_strip") ?? "account_strip";
            return raw is "top_strip" or "account_strip" or "hud_pill" or "rail_card" ? raw : "account_strip";
        }
    }

    public bool TopStripActive    => string.Equals(IndicatorStyle, "top_strip",     StringComparison.Ordinal);
    public bool AccountStripActive => string.Equals(IndicatorStyle, "account_strip", StringComparison.Ordinal);
    public bool HudPillActive     => string.Equals(IndicatorStyle, "hud_pill",      StringComparison.Ordinal);
    public bool RailCardActive    => string.Equals(IndicatorStyle, "rail_card",     StringComparison.Ordinal);

    public bool SpotlightIsRetro => SessionDisplayResolver.IsRetro(_spotlightGameId);

    private string _activePage = string.Empty;

    private bool SuppressNowPlayingForPage => false;

    /// <summary>
    /// Normalises null to empty and ignores repeats that differ only in case. On a real change it
    /// re-raises the indicator visibilities on the UI thread.
    /// </summary>
    public void SetActivePage(string page)
    {
        var normalized = page ?? string.Empty;
        if (string.Equals(_activePage, normalized, StringComparison.OrdinalIgnoreCase)) return;
        _activePage = normalized;
        OnUi(() =>
        {
            Raise(nameof(StripVisibility));
            Raise(nameof(AccountStripVisibility));
            Raise(nameof(AccountStripConsoleVisibility));
            Raise(nameof(AccountStripDividerVisibility));
            Raise(nameof(HudPillVisibility));
            Raise(nameof(RailCardVisibility));
            Raise(nameof(HeroCardVisibility));
        });
    }

    /// <summary>
    /// The top strip, HUD pill and rail card show for a PC game or a console session. The account
    /// strip is split into a PC part and a console part.
    /// </summary>
    public Visibility StripVisibility =>
        IsNowPlayingFeatureEnabled && !SuppressNowPlayingForPage && TopStripActive && (IsAnyGameRunning || IsConsoleSessionActive) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AccountStripVisibility =>
        AccountStripActive && IsAnyGameRunning && IsNowPlayingFeatureEnabled && !SuppressNowPlayingForPage ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AccountStripConsoleVisibility =>
        AccountStripActive && IsConsoleSessionActive && IsNowPlayingFeatureEnabled && !SuppressNowPlayingForPage ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The divider appears only when both account-strip halves are visible.
    /// </summary>
    public Visibility AccountStripDividerVisibility =>
        (AccountStripVisibility == Visibility.Visible && AccountStripConsoleVisibility == Visibility.Visible)
            ? Visibility.Visible
            : Visibility.Collapsed;
    public Visibility HudPillVisibility =>
        HudPillActive && (IsAnyGameRunning || IsConsoleSessionActive) && IsNowPlayingFeatureEnabled && !SuppressNowPlayingForPage ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RailCardVisibility =>
        RailCardActive && (IsAnyGameRunning || IsConsoleSessionActive) && IsNowPlayingFeatureEnabled && !SuppressNowPlayingForPage ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Mirrors the PC half of the account strip.
    /// </summary>
    public Visibility HeroCardVisibility => AccountStripVisibility;

    /// <summary>
    /// _spotlightGameId is the id on display, and _lastSpotlightId is the previous refresh's id,
    /// used to detect a change. RefreshFromCoordinator writes both together.
    /// </summary>
    private string _spotlightGameId = string.Empty;
    private string _lastSpotlightId = string.Empty;
    /// <summary>
    /// Retro GameData is built once per id, using case-insensitive keys, and reused across
    /// refreshes.
    /// </summary>
    private readonly Dictionary<string, GameData> _retroGameCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Coordinator events may be raised on any thread, so each handler goes through OnUi.
    /// </summary>
    private void OnNowPlayingChanged() => OnUi(RefreshFromCoordinator);
    private void OnSessionStarted(GamePlaySession session) => OnUi(() =>
    {
        RefreshFromCoordinator();
    });
    private void OnSessionEnded(GamePlaySession session) => OnUi(RefreshFromCoordinator);
    /// <summary>
    /// Only the spotlight game's idle flag affects the display; idle changes for other running
    /// games are ignored.
    /// </summary>
    private void OnIdleStateChanged(string gameId, bool isIdle) => OnUi(() =>
    {
        if (string.Equals(gameId, _spotlightGameId, StringComparison.OrdinalIgnoreCase))
        {
            IsIdle = isIdle;
            Raise(nameof(IsIdle));
            Raise(nameof(LiveStateText));
        }
    });
    private void OnSnapshotChanged(L6DB2Cache.Snapshot snap) { }
    /// <summary>
    /// Adds awarded CR, GS and XP to the session counters, to the coordinator's per-game session
    /// totals and to the all-time figures. Only the positive parts of an award are applied.
    /// </summary>
    private void OnPointsAwarded(object? sender, PointsAwardedEventArgs e) => OnUi(() =>
    {
        if (e is null) return;
        // Purchases, and awards that arrive while no game runs, are not counted towards the
        // session.
        if (!IsAnyGameRunning || e.IsPurchase) return;
        if (e.WalletAwarded > 0)
        {
            SessionEarningsCr += e.WalletAwarded;
            Raise(nameof(SessionEarningsCr));
            Raise(nameof(SessionEarningsText));
        }
        if (e.GameScoreAwarded > 0)
        {
            SessionEarningsGs += e.GameScoreAwarded;
            Raise(nameof(SessionEarningsGs));
            Raise(nameof(SessionEarningsGsText));
            Raise(nameof(SessionGsVisibility));
        }
        if (e.XPAwarded > 0)
        {
            SessionEarningsXp += e.XPAwarded;
            Raise(nameof(SessionEarningsXp));
            Raise(nameof(SessionEarningsXpText));
            Raise(nameof(SessionXpVisibility));
        }

        // The coordinator keeps its own per-game session totals, which RefreshFromCoordinator
        // reads back when the spotlight moves to this game again.
        if (!string.IsNullOrEmpty(_spotlightGameId) &&
            ((e.WalletAwarded > 0 || e.GameScoreAwarded > 0) || e.XPAwarded > 0))
            _coordinator.AddSessionEarnings(
                _spotlightGameId,
                e.WalletAwarded,
                e.GameScoreAwarded,
                e.XPAwarded);

        // Held CR alone also reaches the earnings service. With WalletAwarded 0 and HeldCr 5, the
        // session counters and the coordinator are untouched, but AddAsync still receives the 5
        // held.
        if (!string.IsNullOrEmpty(_spotlightGameId) &&
            ((e.WalletAwarded > 0 || e.GameScoreAwarded > 0 || e.XPAwarded > 0) || e.HeldCr > 0))
        {
            if (e.WalletAwarded > 0) { _allTimeCr += e.WalletAwarded; Raise(nameof(AllTimeCrText)); }
            if (e.GameScoreAwarded > 0) { _allTimeGs += e.GameScoreAwarded; Raise(nameof(AllTimeGsText)); }
            if (e.XPAwarded        > 0) { _allTimeXp += e.XPAwarded;        Raise(nameof(AllTimeXpText)); }
            _gameEarnings?.AddAsync(_spotlightGameId, e.WalletAwarded, e.GameScoreAwarded, e.XPAwarded, e.HeldCr);
        }
    });
    /// <summary>
    /// Remote config can change any block flag, the feature switch or the indicator style, so every
    /// dependent visibility is re-raised.
    /// </summary>
    private void OnConfigChanged() => OnUi(() =>
    {
        Raise(nameof(TimerBlockVisible));
        Raise(nameof(RecordsBlockVisible));
        Raise(nameof(PlatformCompareBlockVisible));
        Raise(nameof(EarningsBlockVisible));
        Raise(nameof(AllTimeBlockVisible));
        Raise(nameof(IsNowPlayingFeatureEnabled));
        Raise(nameof(IndicatorStyle));
        Raise(nameof(TopStripActive));
        Raise(nameof(AccountStripActive));
        Raise(nameof(HudPillActive));
        Raise(nameof(RailCardActive));
        Raise(nameof(StripVisibility));
        Raise(nameof(AccountStripVisibility));
        Raise(nameof(AccountStripConsoleVisibility));
        Raise(nameof(AccountStripDividerVisibility));
        Raise(nameof(HudPillVisibility));
        Raise(nameof(RailCardVisibility));
        Raise(nameof(HeroCardVisibility));
        Raise(nameof(ConsoleSectionVisibility));
        Raise(nameof(StripPcSectionVisibility));
    });

    private void OnTick(object? sender, EventArgs e)
    {
        try
        {
            // Console state is checked first, so it keeps updating even when no PC game runs.
            TickConsole();

            // The coordinator reports nothing running while a game is still shown; a full refresh
            // clears the display.
            if (CurrentGame is not null && _coordinator.RunningCount == 0)
            {
                RefreshFromCoordinator();
                return;
            }

            if (!IsAnyGameRunning) return;

            // The local one-second steps keep the clock moving. When a spotlight id exists, the
            // coordinator's figures below replace them.
            ElapsedTotalSeconds += 1;
            if (!IsIdle) ElapsedActiveSeconds += 1;

            if (!string.IsNullOrEmpty(_spotlightGameId))
            {
                var coordinatorTotal  = _coordinator.GetTotalSeconds(_spotlightGameId);
                var coordinatorActive = _coordinator.GetActiveSeconds(_spotlightGameId);
                // Total is overwritten only when the coordinator has a positive value, while
                // active seconds are always taken from it, so a zero from the coordinator resets
                // the active clock.
                if (coordinatorTotal > 0)  ElapsedTotalSeconds  = coordinatorTotal;
                ElapsedActiveSeconds = coordinatorActive;
            }

            Raise(nameof(ElapsedTotalSeconds));
            Raise(nameof(ElapsedActiveSeconds));
            Raise(nameof(ElapsedTotalText));
            Raise(nameof(ElapsedActiveText));
            Raise(nameof(SessionBestSeconds));
            Raise(nameof(SessionBestText));
            Raise(nameof(LifetimeEvmeRenSeconds));
            Raise(nameof(LifetimeEvmeRenText));

            // Lets the goal coach advance its own progress on the same one-second beat.
            GoalCoach?.TickRefresh();
        }
        catch (Exception ex) { CrashLogger.Breadcrumb($"NowPlayingViewModel.OnTick (suppressed): {ex.Message}"); }
    }

    /// <summary>
    /// Refreshes only after the playtime records are loaded, so the first display reads real stored
    /// values rather than zeros.
    /// </summary>
    private async System.Threading.Tasks.Task WarmPlaytimeThenRefreshAsync()
    {
        try { await _playtime.LoadAsync(); } catch { }
        OnUi(RefreshFromCoordinator);
    }

    /// <summary>
    /// Pulls the spotlight id and running count from the coordinator, resolves the game, reloads
    /// the clocks and earnings when the spotlight changed, and reloads the stored records. It then
    /// re-raises every dependent property.
    /// </summary>
    private void RefreshFromCoordinator()
    {
        var spotlightId = _coordinator.SpotlightGameId ?? string.Empty;
        var count       = _coordinator.RunningCount;

        // The comparison ignores case, so an id that differs only in case counts as the same game.
        var spotlightChanged = !string.Equals(spotlightId, _lastSpotlightId, StringComparison.OrdinalIgnoreCase);
        _spotlightGameId = spotlightId;
        _lastSpotlightId = spotlightId;

        // Re-resolves when the spotlight changes, or when a game is running but an earlier resolve
        // came back null, for example before a games provider was set.
        if (spotlightChanged || (CurrentGame is null && count > 0 && !string.IsNullOrEmpty(spotlightId)))
            CurrentGame = ResolveGame(spotlightId);

        RunningCount   = count;
        // Zero running games clears the game even if the coordinator still reports a spotlight id.
        if (count == 0) CurrentGame = null;
        IsIdle = !string.IsNullOrEmpty(spotlightId) && _coordinator.IsIdle(spotlightId);

        EnsureCoverLoaded(CurrentGame);

        try { GoalCoach?.FocusOn(spotlightId); } catch { }

        // Clocks and earnings are reloaded only on a spotlight change; otherwise OnTick and
        // OnPointsAwarded keep them current.
        if (spotlightChanged)
        {
            ElapsedTotalSeconds  = string.IsNullOrEmpty(spotlightId) ? 0 : _coordinator.GetTotalSeconds(spotlightId);
            ElapsedActiveSeconds = string.IsNullOrEmpty(spotlightId) ? 0 : _coordinator.GetActiveSeconds(spotlightId);

            // Without an earnings service the all-time totals reset to zero.
            var (cr, gs, xp) = _gameEarnings?.GetEarnings(spotlightId) ?? (0L, 0L, 0L);
            _allTimeCr = cr; _allTimeGs = gs; _allTimeXp = xp;

            var (sessionCr, sessionGs, sessionXp) = string.IsNullOrEmpty(spotlightId)
                ? (0L, 0L, 0L)
                : _coordinator.GetSessionEarnings(spotlightId);
            SessionEarningsCr = sessionCr;
            SessionEarningsGs = sessionGs;
            SessionEarningsXp = sessionXp;
        }

        // Retro games take their records from the retro library entry instead of the playtime
        // service.
        if (SpotlightIsRetro && !string.IsNullOrEmpty(spotlightId))
        {
            var cached = SessionDisplayResolver.ResolveRetroGame(spotlightId);
            // Retro entries store minutes and the cast truncates: 2.51 minutes gives 150 seconds.
            _storedLifetimeSeconds = cached is null ? 0L : (long)(cached.TotalPlaytimeMinutes * 60d);
            _storedLaunchCount     = cached?.PlayCount ?? 0;
            _storedBestSeconds     = cached is null ? 0L : (long)(cached.BestSessionMinutes * 60d);
        }
        else
        {
            // PC games read the playtime record; a missing record or an empty id leaves all three
            // values at zero.
            var rec = string.IsNullOrEmpty(spotlightId) ? null : _playtime.GetRecord(spotlightId);
            _storedBestSeconds     = rec?.BestSessionSeconds ?? 0;
            _storedLifetimeSeconds = rec?.TotalSeconds ?? 0;
            _storedLaunchCount     = rec?.LaunchCount ?? 0;
        }

        // Must follow the stored-lifetime update above, since the milestone is computed from
        // LifetimeEvmeRenSeconds.
        RecomputeMilestone();

        // Every property that can depend on the fields changed above is re-raised, because the
        // getters compute their values when read.
        Raise(nameof(CurrentGame));
        Raise(nameof(IsAnyGameRunning));
        Raise(nameof(StripVisibility));
        Raise(nameof(AccountStripVisibility));
        Raise(nameof(AccountStripConsoleVisibility));
        Raise(nameof(AccountStripDividerVisibility));
        Raise(nameof(HudPillVisibility));
        Raise(nameof(RailCardVisibility));
        Raise(nameof(HeroCardVisibility));
        Raise(nameof(RunningCount));
        Raise(nameof(MoreCountText));
        Raise(nameof(IsIdle));
        Raise(nameof(LiveStateText));
        Raise(nameof(ElapsedTotalSeconds));
        Raise(nameof(ElapsedActiveSeconds));
        Raise(nameof(ElapsedTotalText));
        Raise(nameof(ElapsedActiveText));
        Raise(nameof(PlatformText));
        Raise(nameof(SessionBestSeconds));
        Raise(nameof(SessionBestText));
        Raise(nameof(LifetimeEvmeRenSeconds));
        Raise(nameof(LifetimeEvmeRenText));
        Raise(nameof(LaunchCount));
        Raise(nameof(SteamPlaytimeMinutes));
        Raise(nameof(PlatformCompareAvailable));
        Raise(nameof(PlatformCompareText));
        Raise(nameof(PlatformCompareRowVisible));
        Raise(nameof(NextMilestoneText));
        Raise(nameof(NextMilestoneProgress));
        Raise(nameof(AllTimeCrText));
        Raise(nameof(AllTimeGsText));
        Raise(nameof(AllTimeXpText));
        Raise(nameof(AllTimeBlockVisible));
        Raise(nameof(SessionEarningsCr));
        Raise(nameof(SessionEarningsText));
        Raise(nameof(SessionEarningsGs));
        Raise(nameof(SessionEarningsGsText));
        Raise(nameof(SessionGsVisibility));
        Raise(nameof(SessionEarningsXp));
        Raise(nameof(SessionEarningsXpText));
        Raise(nameof(SessionXpVisibility));
        Raise(nameof(TimerBlockVisible));
        Raise(nameof(RecordsBlockVisible));
        Raise(nameof(PlatformCompareBlockVisible));
        Raise(nameof(EarningsBlockVisible));
        Raise(nameof(GoalBlockVisible));
        Raise(nameof(StripPcSectionVisibility));
        Raise(nameof(PcSectionVisibility));
        Raise(nameof(ConsoleHeaderVisibility));
        Raise(nameof(StripDividerVisibility));
        Raise(nameof(PcConsoleDividerVisibility));
    }

    private GameData? ResolveGame(string gameId)
    {
        if (string.IsNullOrEmpty(gameId)) return null;
        // Retro ids skip the games provider and are built from the retro library.
        if (SessionDisplayResolver.IsRetro(gameId)) return ResolveRetroGameData(gameId);

        var provider = _gamesProvider;
        if (provider is null) return null;
        IEnumerable<GameData>? games;
        // A throwing or null provider counts as "not found".
        try { games = provider(); } catch { return null; }
        if (games is null) return null;
        foreach (var g in games)
        {
            if (g is null) continue;
            // Games are matched by their computed internal id, ignoring case; the first match
            // wins.
            if (string.Equals(InternalIdHelper.ComputeInternalId(g), gameId, StringComparison.OrdinalIgnoreCase))
                return g;
        }
        return null;
    }

    private GameData? ResolveRetroGameData(string gameId)
    {
        if (_retroGameCache.TryGetValue(gameId, out var cached)) return cached;

        var entry = SessionDisplayResolver.ResolveRetroGame(gameId);
        // A missing entry returns null and is not cached, so the lookup is repeated on the next
        // resolve.
        if (entry is null) return null;

        // Falls back to "Retro" when the platform catalog is absent, lacks the id or has no name
        // for it.
        var platformName = "Retro";
        try
        {
            var platforms = App.Services?.GetService<Services.Retro.RetroPlatformCatalog>();
            var plat = platforms?.GetById(entry.PlatformId);
            if (plat is not null && !string.IsNullOrEmpty(plat.Name))
                platformName = plat.Name;
        }
        catch { }

        var game = new GameData
        {
            Name                  = string.IsNullOrEmpty(entry.Title)
                                       ? SessionDisplayResolver.StripRetroPrefix(gameId)
                                       : entry.Title,
            Platform              = platformName,
            CoverImagePath        = SessionDisplayResolver.ResolveThumbnail(gameId),
            PlaytimeMinutes       = entry.TotalPlaytimeMinutes,
            IsRetro               = true,
            RetroId               = entry.Id,
        };

        // Artwork is copied only when the entry has media; any failure here leaves the game
        // without those images rather than failing the resolve.
        try
        {
            var media = entry.Media;
            if (media is not null)
            {
                game.CustomBackgroundImagePath = entry.CustomBackgroundImagePath;
                game.BackgroundImagePath = media.Fanart;
                game.HeroImagePath       = media.GameplaySnap;
                game.HeaderImagePath     = media.TitleSnap;
                game.CapsuleImagePath    = media.Box3DRender;
                game.LogoImagePath       = media.ClearLogo;
            }
        }
        catch { }

        _retroGameCache[gameId] = game;
        return game;
    }

    private static void EnsureCoverLoaded(GameData? game)
    {
        // Skips games whose cover is already loaded and runs without a dispatcher. Otherwise the
        // image load is queued at Background priority, so it never runs inside the refresh.
        if (game is null || game.Cover is not null) return;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        dispatcher.InvokeAsync(() =>
        {
            try { Services.Platform.ImageDownloadService.LoadAllImagesForGame(game); }
            catch { }
        }, DispatcherPriority.Background);
    }

    private void RecomputeMilestone()
    {
        // Works in hours from the live lifetime: 5400 seconds gives 1.5 hours, which is passed to
        // NextTier and ProgressFraction.
        var hours = LifetimeEvmeRenSeconds / 3600.0;
        var next  = Helpers.PlaytimeMilestones.NextTier(hours);
        NextMilestoneText     = string.Format(Helpers.Localization.LocalizationManager.Tr("{0}h milestone"), next);
        NextMilestoneProgress = Helpers.PlaytimeMilestones.ProgressFraction(hours);
    }

    /// <summary>
    /// Re-raises every masked earnings text, inline when already on the UI thread or when no
    /// dispatcher exists, otherwise queued to the dispatcher.
    /// </summary>
    private void OnPrivacyChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        Action apply = () =>
        {
            Raise(nameof(SessionEarningsText));
            Raise(nameof(SessionEarningsGsText));
            Raise(nameof(SessionEarningsXpText));
            Raise(nameof(AllTimeCrText));
            Raise(nameof(AllTimeGsText));
            Raise(nameof(AllTimeXpText));
        };
        if (dispatcher is null || dispatcher.CheckAccess()) apply();
        else dispatcher.BeginInvoke(apply);
    }

    /// <summary>
    /// Stops the timer and detaches every handler added in the constructor and console setup. Each
    /// step has its own try, so one failure does not skip the others.
    /// </summary>
    public void Dispose()
    {
        try { _tick.Stop(); _tick.Tick -= OnTick; } catch { }
        try { AccountPreferences.Changed -= OnPrivacyChanged; } catch { }
        try
        {
            _coordinator.NowPlayingChanged   -= OnNowPlayingChanged;
            _coordinator.SessionStarted      -= OnSessionStarted;
            _coordinator.SessionEnded        -= OnSessionEnded;
            _coordinator.IdleStateChanged    -= OnIdleStateChanged;
        } catch { }
        try
        {
            if (_cache  is not null) _cache.SnapshotChanged  -= OnSnapshotChanged;
        } catch { }
        try
        {
            if (_gatekeeper    is not null) _gatekeeper.PointsAwarded    -= OnPointsAwarded;
        } catch { }
        try
        {
            if (_remoteConfig  is not null) _remoteConfig.ConfigChanged   -= OnConfigChanged;
        } catch { }
        try { Helpers.Localization.LocalizationManager.Instance.PropertyChanged -= OnAppLanguageChanged; } catch { }
        DisposePsnConsole();
    }

    private void OnAppLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of CurrentLanguage matters; other LocalizationManager property changes are
        // ignored.
        if (e.PropertyName != nameof(Helpers.Localization.LocalizationManager.CurrentLanguage)) return;

        Raise(nameof(LiveStateText));
        Raise(nameof(MoreCountText));
        Raise(nameof(PlatformCompareText));
        Raise(nameof(NextMilestoneText));
        Raise(nameof(ConsoleStateText));
        Raise(nameof(ConsoleNoEarningsNote));
        Raise(nameof(ConsoleBadgeText));
        Raise(nameof(ConsoleNameText));
        // Console title fallbacks are translated strings stored in fields, so the tracker state is
        // read again to rebuild them in the new language.
        OnUi(RefreshConsoleFromTracker);
    }

    /// <summary>
    /// Clock-style text: 3725 seconds gives h 1, m 2, s 5, so "1:02:05"; 125 seconds has no hour
    /// part and gives "02:05". Negative input shows as zero.
    /// </summary>
    private static string FormatDuration(long seconds)
    {
        if (seconds < 0) seconds = 0;
        var h = seconds / 3600;
        var m = (seconds % 3600) / 60;
        var s = seconds % 60;
        return h > 0
            ? $"{h}:{m:D2}:{s:D2}"
            : $"{m:D2}:{s:D2}";
    }

    /// <summary>
    /// Record-style text: 3725 seconds gives "1h 2m", 300 gives "5m", and seconds are dropped.
    /// </summary>
    private static string FormatHoursMinutes(long seconds)
    {
        if (seconds < 0) seconds = 0;
        var h = seconds / 3600;
        var m = (seconds % 3600) / 60;
        return h > 0 ? $"{h}h {m}m" : $"{m}m";
    }

    /// <summary>
    /// Runs inline when on the UI thread or when no Application exists; otherwise queues the action
    /// with BeginInvoke, so it runs later rather than before returning.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(action);
        else
            action();
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed, as in the
    /// AmbientAnimationsActive setter.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    private void InitializePsnConsole()
    {
        // The goal block's visibility depends on the coach, so its changes are forwarded as
        // GoalBlockVisible.
        try { GoalCoach.PropertyChanged += OnGoalCoachChangedForConsole; } catch { }

        TryAttachPsn();
        TryAttachXbox();
    }

    private void OnGoalCoachChangedForConsole(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e is null) return;
        // An empty property name means all properties changed, so it is handled like a goal
        // visibility change.
        if (e.PropertyName == nameof(EvmeRen.ViewModels.Career.GoalCoachingViewModel.OverlayGoalVisibility)
            || string.IsNullOrEmpty(e.PropertyName))
        {
            Raise(nameof(GoalBlockVisible));
        }
    }

    private bool TryAttachPsn()
    {
        // Returns true once attached; after the attempt cap is hit it returns false without trying
        // again.
        if (_psnTracker is not null) return true;
        if (_psnAttachAttemptedTooLong) return false;

        try
        {
            // Attempts are counted before the services are looked up, so failures from missing
            // services also use up the 600.
            if (++_psnAttachAttempts > MaxPsnAttachAttempts)
            {
                _psnAttachAttemptedTooLong = true;
                return false;
            }
            var presence = App.Services?.GetService<PsnPresenceService>();
            if (presence is null) return false;
            var fileSvc = App.Services?.GetService<EvmeRen.Services.Core.SecureFileService>();
            if (fileSvc is null) return false;

            // Each tracker gets its own store, built with a distinct key argument.
            var store = new PsnConsoleSessionStore(fileSvc, "PZQ4M");

            var tracker = new PsnConsoleSessionTracker(presence, store);
            tracker.Changed += OnConsoleSessionChanged;
            _psnTracker = tracker;
            presence.ReconnectRequired += OnPsnReconnectRequired;
            _psnPresenceForUnhook = presence;
            // Refreshes at once so a console session already running shows without waiting for the
            // tracker's Changed event.
            RefreshConsoleFromTracker();
            return true;
        }
        catch { return false; }
    }

    private void DisposePsnConsole()
    {
        // Runs in the opposite order to setup: goal coach handler, Xbox tracker, then the PSN
        // tracker and its presence hook.
        try { GoalCoach.PropertyChanged -= OnGoalCoachChangedForConsole; } catch { }
        try { DisposeXboxConsole(); } catch { }
        try
        {
            if (_psnTracker is not null)
            {
                _psnTracker.Changed -= OnConsoleSessionChanged;
                _psnTracker.Dispose();
                _psnTracker = null;
            }
        }
        catch { }
        try
        {
            if (_psnPresenceForUnhook is not null)
            {
                _psnPresenceForUnhook.ReconnectRequired -= OnPsnReconnectRequired;
                _psnPresenceForUnhook = null;
            }
        }
        catch { }
    }

    private void OnPsnReconnectRequired() => Helpers.Psn.PsnReconnectPrompt.ShowOnce();

    private void OnConsoleSessionChanged() => OnUi(RefreshConsoleFromTracker);

    private void RefreshConsoleFromTracker()
    {
        var tracker     = _psnTracker;
        var wasActive   = _consoleActive;
        var psnActive   = tracker?.IsSessionActive ?? false;
        var xboxActive  = XboxConsoleActive;
        // PSN wins while it is active. When neither console is active but a PSN tracker exists,
        // its inactive state is used. The Xbox branch runs only while Xbox is active and PSN is
        // not.
        if (psnActive || (!xboxActive && tracker is not null))
        {
            _consoleActive       = psnActive;
            // _consoleUnknown comes only from the PSN tracker; the Xbox branch always clears it.
            _consoleUnknown      = tracker!.IsUnknown;
            _consoleTitle        = string.IsNullOrWhiteSpace(tracker.TitleName)
                                       ? (_consoleActive ? LocPsn("A PlayStation game") : string.Empty)
                                       : tracker.TitleName;
            _consoleBadge        = Helpers.Psn.PsnConsoleNames.ShortBadge(tracker.ConsolePlatform);
            _consoleName         = Helpers.Psn.PsnConsoleNames.Friendly(tracker.ConsolePlatform);
            _consoleIconUrl      = tracker.IconUrl ?? string.Empty;
            _consoleElapsedText  = FormatDuration(tracker.ElapsedSeconds);
        }
        else if (xboxActive)
        {
            var (t, b, n, s) = XboxConsoleSnapshot();
            _consoleActive       = true;
            _consoleUnknown      = false;
            _consoleTitle        = t;
            _consoleBadge        = b;
            _consoleName         = n;
            _consoleIconUrl      = string.Empty;
            _consoleElapsedText  = FormatDuration(s);
        }
        else
        {
            _consoleActive       = false;
            _consoleUnknown      = false;
            _consoleTitle        = string.Empty;
            _consoleBadge        = string.Empty;
            _consoleName         = string.Empty;
            _consoleIconUrl      = string.Empty;
            _consoleElapsedText  = string.Empty;
        }

        RebuildConsoleHistory(tracker);
        RaiseConsoleProperties();

        // The layout visibilities that mix PC and console state are raised only when the active
        // flag flips.
        if (wasActive != _consoleActive)
        {
            Raise(nameof(StripVisibility));
            Raise(nameof(HudPillVisibility));
            Raise(nameof(RailCardVisibility));
            Raise(nameof(StripPcSectionVisibility));
            Raise(nameof(PcSectionVisibility));
            Raise(nameof(AccountStripConsoleVisibility));
            Raise(nameof(AccountStripDividerVisibility));
        }
    }

    private void RebuildConsoleHistory(PsnConsoleSessionTracker? tracker)
    {
        try
        {
            var combined = new List<Models.Psn.PsnConsoleSession>();
            // Each source is read under its own try, so one failing tracker still leaves the
            // other's sessions.
            try { if (tracker is not null) combined.AddRange(tracker.RecentSessions()); } catch { }
            try { combined.AddRange(XboxRecentSessions()); } catch { }

            // Newest first by EndedUtc; a null session sorts as if it ended at DateTime.MinValue,
            // so it goes last.
            combined.Sort((a, b) => (b?.EndedUtc ?? DateTime.MinValue).CompareTo(a?.EndedUtc ?? DateTime.MinValue));

            ConsoleHistory.Clear();
            var added = 0;
            foreach (var s in combined)
            {
                if (s is null) continue;
                // The post-increment check lets rows one to eight through and breaks on the ninth.
                // Null sessions are skipped without counting.
                if (added++ >= 8) break;
                ConsoleHistory.Add(new PsnConsoleSessionRowViewModel(s));
            }
        }
        catch { }
    }

    private void TickConsole()
    {
        try
        {
            // Keeps retrying attachment each tick until the trackers exist or their attempt caps
            // are reached.
            if (_psnTracker is null) TryAttachPsn();
            TryAttachXbox();
            var psnTracker  = _psnTracker;
            var psnActive   = psnTracker?.IsSessionActive ?? false;
            var xboxActive  = XboxConsoleActive;
            var active      = psnActive || xboxActive;
            // A flip in the combined active flag needs the full refresh; otherwise only the
            // elapsed text can change.
            if (active != _consoleActive) { RefreshConsoleFromTracker(); return; }
            if (!active) return;
            // The elapsed time comes from PSN while it is active and from Xbox otherwise, matching
            // the branch priority in RefreshConsoleFromTracker.
            var elapsed = psnActive ? psnTracker?.ElapsedSeconds ?? 0
                                    : XboxConsoleSnapshot().Seconds;
            var text = FormatDuration(elapsed);
            // Raises only when the formatted text differs from the shown one.
            if (!string.Equals(text, _consoleElapsedText, StringComparison.Ordinal))
            {
                _consoleElapsedText = text;
                Raise(nameof(ConsoleElapsedText));
            }
        }
        catch { }
    }

    private void RaiseConsoleProperties()
    {
        Raise(nameof(IsConsoleSessionActive));
        Raise(nameof(ConsoleSectionVisibility));
        Raise(nameof(ConsoleHeaderVisibility));
        Raise(nameof(ConsoleTitleText));
        Raise(nameof(ConsoleBadgeText));
        Raise(nameof(ConsoleNameText));
        Raise(nameof(ConsoleIconUrl));
        Raise(nameof(ConsoleElapsedText));
        Raise(nameof(ConsoleStateText));
        Raise(nameof(ConsoleHistoryBlockVisibility));
        Raise(nameof(ConsoleHistoryVisibility));
        Raise(nameof(ConsoleHistoryEmptyVisibility));
        Raise(nameof(ConsoleNoEarningsNote));
        Raise(nameof(StripDividerVisibility));
        Raise(nameof(PcConsoleDividerVisibility));
    }

    public bool IsConsoleSessionActive => _consoleActive;

    public Visibility ConsoleSectionVisibility =>
        _consoleActive && IsNowPlayingFeatureEnabled ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The console header shows only when no PC game is running, so the console section has a title
    /// of its own.
    /// </summary>
    public Visibility ConsoleHeaderVisibility =>
        !IsAnyGameRunning && _consoleActive ? Visibility.Visible : Visibility.Collapsed;

    public string ConsoleTitleText => _consoleTitle;
    public string ConsoleBadgeText => _consoleBadge;
    public string ConsoleNameText => _consoleName;
    public string ConsoleIconUrl => _consoleIconUrl;
    public string ConsoleElapsedText => _consoleElapsedText;

    public string ConsoleStateText => _consoleUnknown
        ? LocPsn("PRESENCE HIDDEN")
        : LocPsn("ON CONSOLE");

    public string ConsoleNoEarningsNote =>
        LocPsn("Console play time earns CR once Sony reports it, shortly after you play.");

    /// <summary>
    /// The history block stays visible after a session ends as long as any history rows exist.
    /// </summary>
    public Visibility ConsoleHistoryBlockVisibility =>
        IsNowPlayingFeatureEnabled &&
        (_consoleActive || ConsoleHistory.Count > 0)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility ConsoleHistoryVisibility => ConsoleHistory.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ConsoleHistoryEmptyVisibility => ConsoleHistory.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

    public Visibility StripPcSectionVisibility =>
        TopStripActive && IsAnyGameRunning && IsNowPlayingFeatureEnabled && !SuppressNowPlayingForPage ? Visibility.Visible : Visibility.Collapsed;

    public Visibility PcSectionVisibility => IsAnyGameRunning ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Dividers appear only when the PC part and the console part are both visible.
    /// </summary>
    public Visibility StripDividerVisibility =>
        (StripPcSectionVisibility == Visibility.Visible && ConsoleSectionVisibility == Visibility.Visible)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility PcConsoleDividerVisibility =>
        (PcSectionVisibility == Visibility.Visible && ConsoleSectionVisibility == Visibility.Visible)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Requires a running PC game as well as the coach's own overlay goal visibility.
    /// </summary>
    public Visibility GoalBlockVisible =>
        (IsAnyGameRunning && GoalCoach?.OverlayGoalVisibility == Visibility.Visible)
            ? Visibility.Visible
            : Visibility.Collapsed;

    private static string LocPsn(string englishText) =>
        Helpers.Localization.LocalizationManager.Tr(englishText);

    /// <summary>
    /// Uses the same retry scheme as TryAttachPsn, with its own counter and cap. It runs no console
    /// refresh after attaching; TickConsole notices the active-state difference on the next tick.
    /// </summary>
    private bool TryAttachXbox()
    {
        if (_xboxTracker is not null) return true;
        if (_xboxAttachAttemptedTooLong) return false;
        try
        {
            if (++_xboxAttachAttempts > MaxXboxAttachAttempts) { _xboxAttachAttemptedTooLong = true; return false; }
            var presence = App.Services?.GetService<XboxPresenceService>();
            if (presence is null) return false;
            var fileSvc = App.Services?.GetService<EvmeRen.Services.Core.SecureFileService>();
            if (fileSvc is null) return false;
            var store = new PsnConsoleSessionStore(fileSvc, "K7WQ2");
            var tracker = new XboxConsoleSessionTracker(presence, store);
            tracker.Changed += OnConsoleSessionChanged;
            // Finished Xbox sessions are passed to XboxConsolePlaytimeAccumulator.Record, and any
            // exception there is swallowed.
            tracker.SessionFinished += OnXboxConsoleSessionFinished;
            _xboxTracker = tracker;
            presence.ReconnectRequired += OnXboxReconnectRequired;
            _xboxPresenceForUnhook = presence;
            return true;
        }
        catch { return false; }
    }

    private void OnXboxConsoleSessionFinished(Models.Psn.PsnConsoleSession session)
    {
        try {
            EvmeRen.Services.Platform.Xbox.XboxConsolePlaytimeAccumulator.Record(session);
        } catch { }
    }

    private void DisposeXboxConsole()
    {
        try
        {
            if (_xboxTracker is not null)
            {
                _xboxTracker.Changed -= OnConsoleSessionChanged;
                _xboxTracker.SessionFinished -= OnXboxConsoleSessionFinished;
                _xboxTracker.Dispose();
                _xboxTracker = null;
            }
        }
        catch { }
        try
        {
            if (_xboxPresenceForUnhook is not null)
            {
                _xboxPresenceForUnhook.ReconnectRequired -= OnXboxReconnectRequired;
                _xboxPresenceForUnhook = null;
            }
        }
        catch { }
    }

    private void OnXboxReconnectRequired() => Helpers.Xbox.XboxReconnectPrompt.ShowOnce();

    private bool XboxConsoleActive
    {
        get
        {
            // A missing or throwing tracker reads as inactive.
            try { return _xboxTracker?.IsSessionActive ?? false; }
            catch { return false; }
        }
    }

    private (string Title, string Badge, string Friendly, long Seconds) XboxConsoleSnapshot()
    {
        var tracker = _xboxTracker;
        // With no tracker it returns empty strings and zero seconds; a blank title becomes the
        // translated placeholder.
        if (tracker is null) return (string.Empty, string.Empty, string.Empty, 0);

        var title = string.IsNullOrWhiteSpace(tracker.TitleName)
            ? LocXbox("An Xbox game")
            : tracker.TitleName;
        return (
            title,
            Helpers.Xbox.XboxConsoleNames.ShortBadge(tracker.ConsolePlatform),
            Helpers.Xbox.XboxConsoleNames.Friendly(tracker.ConsolePlatform),
            tracker.ElapsedSeconds);
    }

    private IReadOnlyList<Models.Psn.PsnConsoleSession> XboxRecentSessions()
    {
        // Returns an empty list instead of null or an exception, so callers can add the result
        // directly.
        try { return _xboxTracker?.RecentSessions() ?? Array.Empty<Models.Psn.PsnConsoleSession>(); }
        catch { return Array.Empty<Models.Psn.PsnConsoleSession>(); }
    }

    private static string LocXbox(string englishText) =>
        Helpers.Localization.LocalizationManager.Tr(englishText);

    internal static string LocShare(string k) => Helpers.Localization.LocalizationManager.Tr(k);
}
