/*
 * Drives a speedrun dashboard for one game target at a time. LoadAsync picks the target, resets
 * the live state and selects a category; RecomputeStats then builds the stat strings, recent
 * attempts, PB chart and segment table from the data store's splits and attempts. Timer engine,
 * recording, stream and container events can arrive on other threads, so their handlers go through
 * RunOnUi before touching bound properties. Launch, go-live, recording and submission flows share
 * the target, category and container state, plus flags such as _goLiveBusy, _recordArmed and
 * _streamConnecting that keep overlapping requests from starting twice. Dialogs and toasts are not
 * shown here; they are raised as events for the host window to handle.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using LiveChartsCore.Defaults;
using EvmeRen.Commands;
using EvmeRen.Helpers.Charts;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Retro;
using EvmeRen.Models.Speedrun;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;

namespace EvmeRen.ViewModels.Speedrun;

/// <summary>
/// Only the two stores passed to the constructor are required; the other services come from
/// App.Services and are null-checked where used, so the dashboard still builds and binds when some
/// of them are not registered.
/// </summary>
public sealed class SpeedrunDashboardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Returns the text for key k from the LocalizationManager instance indexer; used for hotkey,
    /// stream, recording and submission messages.
    /// </summary>
    private static string L(string k) => EvmeRen.Helpers.Localization.LocalizationManager.Instance[k];

    /// <summary>
    /// Forwards key k to LocalizationManager.Tr; SharePb uses it for the share card's subtitle and
    /// stat labels.
    /// </summary>
    internal static string Tr(string k) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(k);

    /// <summary>Asks the host to start its New Splits flow.</summary>
    public event System.Action? NewSplitsRequested;

    /// <summary>Asks the host window to open the stream settings, with a title and a message.</summary>
    public event System.Action<string, string>? ConnectStreamSettingsRequested;

    /// <summary>
    /// The data store supplies categories, splits and attempts to RecomputeStats,
    /// LaunchAndArmAsync, the VOD handler and submission; it is the one source for stats shown
    /// here.
    /// </summary>
    private readonly EvmeRen.Services.Speedrun.SpeedrunDataStore _dataStore;
    private readonly EvmeRen.Services.Speedrun.SpeedrunLaunchService _launchService;
    /// <summary>
    /// The fields from here to _stateService are nullable because the constructor resolves them
    /// from App.Services, and the code checks each one for null before use.
    /// </summary>
    private readonly EvmeRen.Services.Speedrun.SpeedrunTimerEngine? _engine;
    private readonly EvmeRen.Services.Speedrun.SpeedrunRunController? _controller;
    private readonly EvmeRen.Services.Speedrun.SpeedrunOverlayController? _overlayController;
    private readonly EvmeRen.Services.Speedrun.SpeedrunStageController? _stageController;
    private readonly EvmeRen.Services.Speedrun.SpeedrunContainerController? _containerController;
    private readonly EvmeRen.Services.Speedrun.SpeedrunInjectedOverlayService? _injectedOverlay;
    private readonly EvmeRen.Services.Speedrun.SpeedrunRecordingService? _recording;
    private readonly EvmeRen.Services.Speedrun.SpeedrunStreamService? _streamService;
    private readonly EvmeRen.Services.Speedrun.SpeedrunStreamStore? _streamStore;
    private readonly EvmeRen.Services.Speedrun.TwitchStreamAuth? _twitchStreamAuth;
    private readonly EvmeRen.Services.Speedrun.YouTubeStreamAuth? _youTubeStreamAuth;
    private readonly EvmeRen.Services.Speedrun.SpeedrunSubmissionService? _submissionService;
    private readonly EvmeRen.Services.Speedrun.SpeedrunStateService? _stateService;

    /// <summary>
    /// Null until LoadAsync runs; most command CanExecute checks test it, so those buttons stay
    /// disabled until a target is loaded.
    /// </summary>
    private EvmeRen.Models.Speedrun.SpeedrunTarget? _target;
    private SpeedrunCategory? _selectedCategory;
    private bool _isArmed;
    private BitmapImage? _portraitImage;
    // Hero/cover banner — the same image the preview strip shows, reused here.
    private BitmapImage? _heroImage;
    private bool _imagesReleased;   // G5: the VM holds full-res art; releasable on hide, restorable on show.
    /// <summary>
    /// Set from the engine's phase in OnEngineStateChanged (true only in the Finished phase) and
    /// cleared by LoadAsync.
    /// </summary>
    private bool _hasFinishedRun;
    /// <summary>
    /// Last completed, non-reset attempt reported by the engine; RequestSubmitLatestAsync prefers
    /// it when its target and category match the current ones.
    /// </summary>
    private EvmeRen.Models.Speedrun.SpeedrunAttempt? _lastFinishedAttempt;
    /// <summary>
    /// Backing field for IsLive; the constructor seeds it from the stream service, after which
    /// OnLiveStateChanged and GoLiveToggleAsync change it.
    /// </summary>
    private bool _isLive;
    private bool _isRecording;
    // Set when the user asks to record before the container is open; the capture starts once it opens.
    private bool _recordArmed;
    /// <summary>
    /// True while StartArmedRecordingAsync is in flight, so a second container Opened event cannot
    /// start a second capture.
    /// </summary>
    private bool _recordStarting;
    /// <summary>
    /// True while GoLiveToggleAsync is resolving windows and calling the stream service;
    /// CanUseGoLiveButton disables both Go Live buttons while it is set and the stream is not live.
    /// </summary>
    private bool _goLiveBusy;
    /// <summary>
    /// The provider whose button shows the end-stream label; the IsLive setter puts it back to None
    /// when the stream ends.
    /// </summary>
    private StreamProvider _liveProvider = StreamProvider.None;
    /// <summary>
    /// Blocks a second ConnectThenGoLiveAsync while one auth flow is open.
    /// </summary>
    private bool _streamConnecting;
    /// <summary>
    /// Last split count and current index from the engine, read by LiveSplitLabel.
    /// </summary>
    private int _lastSplitCount;
    private int _lastCurrentSplitIndex;
    private bool _hasLiveDelta;
    private bool _liveIsGold;
    private string _liveTimerDisplay = "0:00.000";
    /// <summary>
    /// Last engine phase, read by RunPhaseLabel.
    /// </summary>
    private SpeedrunRunPhase _lastPhase = SpeedrunRunPhase.Idle;
    /// <summary>
    /// 0 no comparison, 1 ahead, 2 behind, 3 gold, as set in OnEngineStateChanged.
    /// </summary>
    private int _liveDeltaColorState;
    /// <summary>
    /// Highest gold-split count seen so far in the current run; OnEngineStateChanged compares
    /// against it to toast once per new gold.
    /// </summary>
    private int _goldLockedCount;

    /// <summary>Fires once each time a new gold segment is reached during a run.</summary>
    public event System.Action? GoldAchieved;

    /// <summary>
    /// Builds a running-minimum series: attempts are walked oldest first and a point is added only
    /// when a time is strictly lower than the best so far. Example: valid times of 300000, 310000
    /// and 290000 ms in that order give points 300.0 and 290.0; the 310000 run and any tie are
    /// skipped.
    /// </summary>
    private void BuildPbChart(System.Collections.Generic.IReadOnlyList<EvmeRen.Models.Speedrun.SpeedrunAttempt> attempts)
    {
        // The chart is rebuilt from scratch on every RecomputeStats, so old points are cleared
        // first.
        PbChartPoints.Clear();
        // Personal-best progression: one point per cleared attempt that beat the previous best.
        long? best = null;
        // Sorting by start time keeps the running minimum chronological, so each point marks when
        // that best was set.
        foreach (var a in attempts.OrderBy(x => x.StartedUtc))
        {
            // Unfinished, reset and integrity-flagged attempts never count toward the PB line.
            if (!a.Completed || a.Reset || a.IsIntegrityFlagged) continue;
            // The effective real-time value can be null, for example when no finish time is
            // available; those attempts are skipped.
            var t = EvmeRen.Services.Speedrun.SpeedrunStatsCalculator.EffectiveRtaMs(a);
            if (t is null) continue;
            if (best is null || t.Value < best.Value)
            {
                best = t.Value;
                // Values are stored in seconds rounded to one decimal; 300149 ms becomes 300.1.
                PbChartPoints.Add(new EvmeRen.Helpers.Charts.ChartBar
                {
                    Label = EvmeRen.Helpers.DateDisplayHelper.DayMonth(a.StartedUtc.ToLocalTime()),
                    Value = System.Math.Round(t.Value / 1000.0, 1),
                });
            }
        }
        // Re-announces the collection property after the rebuild, in addition to the collection's
        // own change notifications.
        OnPropertyChanged(nameof(PbChartPoints));
    }

    /// <summary>
    /// Builds one row per split: the PB segment taken from consecutive cumulative PB split times,
    /// the average and best segment, and the possible time save; rows are then ordered by possible
    /// save, largest first.
    /// </summary>
    private void BuildSegmentTable(
        System.Collections.Generic.IReadOnlyList<EvmeRen.Models.Speedrun.SpeedrunSplit> splits,
        System.Collections.Generic.IReadOnlyList<EvmeRen.Models.Speedrun.SpeedrunAttempt> attempts)
    {
        var rows = new System.Collections.Generic.List<SpeedrunSegmentRowViewModel>();
        for (int i = 0; i < splits.Count; i++)
        {
            // PbSplitMs is cumulative, so a segment length is this split's PB minus the previous
            // one; example: 60000 and 150000 give a 90000 ms second segment.
            long? personalSplit = null;
            if (splits[i].PbSplitMs.HasValue)
            {
                long previousCumulative = i > 0 ? splits[i - 1].PbSplitMs ?? 0 : 0;
                // If the previous split has no PB time the difference would be measured from zero
                // and overstate the segment, so the segment is left blank instead.
                if (i == 0 || splits[i - 1].PbSplitMs.HasValue)
                {
                    long diff = splits[i].PbSplitMs!.Value - previousCumulative;
                    // A zero or negative difference (for example 150000 after 160000) is left
                    // blank rather than shown.
                    if (diff > 0) personalSplit = diff;
                }
            }

            // Values computed from the attempts win; the split's stored average or best segment is
            // the fallback only when the calculator returns null.
            long? average = EvmeRen.Services.Speedrun.SpeedrunStatsCalculator.AverageSegmentMs(attempts, i) ?? splits[i].AverageSegmentMs;
            long? best = EvmeRen.Services.Speedrun.SpeedrunStatsCalculator.BestSegmentMs(attempts, i) ?? splits[i].BestSegmentMs;
            // The raw possible save is also passed to the row, which uses it as its sort key.
            long? possible = EvmeRen.Services.Speedrun.SpeedrunStatsCalculator.PossibleTimeSaveMs(splits, attempts, i);

            rows.Add(new SpeedrunSegmentRowViewModel(
                splits[i].Name,
                EvmeRen.Helpers.SpeedrunTimeFormat.Format(personalSplit),
                EvmeRen.Helpers.SpeedrunTimeFormat.Format(average),
                EvmeRen.Helpers.SpeedrunTimeFormat.Format(best),
                EvmeRen.Helpers.SpeedrunTimeFormat.Format(possible),
                possible));
        }

        // The full row list is built before the visible collection is cleared, so the table is
        // refilled in one pass.
        SegmentRows.Clear();
        foreach (var row in rows.OrderByDescending(r => r.PossibleSaveSort))
            SegmentRows.Add(row);
        // These two flags are computed from SegmentRows and have no setters, so they need explicit
        // notification after the refill.
        OnPropertyChanged(nameof(HasSegmentRows));
        OnPropertyChanged(nameof(HasNoSegmentRows));
    }

    /// <summary>
    /// Placeholders shown until RecomputeStats has a target and category to compute from.
    /// </summary>
    private string _pbDisplay = "—";
    private string _sobDisplay = "—";
    private string _completedDisplay = "0";
    private string _attemptsDisplay = "0";
    private string _finishRateDisplay = "—";
    private string _possibleSaveDisplay = "—";

    /// <summary>
    /// Filled by InitializePerGameLayoutsAsync and bound to the layout combos; SelectedSplitsLayout
    /// and SelectedStreamLayout select from them.
    /// </summary>
    public ObservableCollection<EvmeRen.Models.Speedrun.StageThemePreset> SplitsLayoutOptions { get; } = new();
    public ObservableCollection<EvmeRen.Models.Speedrun.SpeedrunStreamLayout> StreamLayoutOptions { get; } = new();

    /// <summary>
    /// Stores the two required stores, resolves the optional services, subscribes to their events,
    /// creates the collections and commands, and seeds the recording, live and hotkey-hint state.
    /// </summary>
    public SpeedrunDashboardViewModel(
        EvmeRen.Services.Speedrun.SpeedrunDataStore dataStore,
        EvmeRen.Services.Speedrun.SpeedrunLaunchService launchService)
    {
        _dataStore = dataStore;
        _launchService = launchService;
        _engine = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunTimerEngine>();
        _controller = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunRunController>();
        _overlayController = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunOverlayController>();
        _stageController = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunStageController>();
        // The stage controller is subscribed to only for its unavailable notice; its open and
        // close are driven from commands.
        if (_stageController != null)
            _stageController.StageUnavailable += OnStageUnavailable;
        _containerController = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunContainerController>();
        if (_containerController != null)
        {
            // Container events refresh the launch label, window handles and command states; Opened
            // also starts an armed recording and Closed tears the run down.
            _containerController.Closed += OnContainerControllerClosed;
            _containerController.Opened += OnContainerControllerOpened;
        }
        _injectedOverlay = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunInjectedOverlayService>();
        _recording = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunRecordingService>();
        _streamService = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunStreamService>();
        _streamStore = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunStreamStore>();
        _twitchStreamAuth = App.Services.GetService<EvmeRen.Services.Speedrun.TwitchStreamAuth>();
        _youTubeStreamAuth = App.Services.GetService<EvmeRen.Services.Speedrun.YouTubeStreamAuth>();
        _submissionService = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunSubmissionService>();
        _stateService = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunStateService>();

        // An empty property name tells WPF bindings that all properties changed, so every
        // localized label re-reads; HotkeyHint is a stored string and is rebuilt explicitly.
        LanguageChangeListener.Attach(this, () => { OnPropertyChanged(string.Empty); HotkeyHint = BuildHotkeyHint(); });

        // Collections exist before any command or event can call RecomputeStats, which writes to
        // them.
        Categories = new ObservableCollection<SpeedrunCategory>();
        RecentAttempts = new ObservableCollection<Speedrun.SpeedrunRecentAttemptViewModel>();
        PbChartPoints = new ObservableCollection<ChartBar>();
        SegmentRows = new ObservableCollection<SpeedrunSegmentRowViewModel>();

        // Wired to LaunchOrCloseGameAsync, which picks launch vs close.
        LaunchAndArmCommand = new AsyncRelayCommand(_ => LaunchOrCloseGameAsync(), _ => _target is not null);
        // The command parameter is passed through as the mode; the string "Overlay" selects the
        // floating overlay and anything else the stage path.
        StartOverlayCommand = new AsyncRelayCommand(p => StartOverlayAsync(p), _ => _target is not null);
        // Raises NewSplitsRequested for the host to handle; nothing here creates splits.
        NewSplitsCommand = new RelayCommand(_ => NewSplitsRequested?.Invoke(), _ => _target is not null);
        ManualRecordCommand = new AsyncRelayCommand(_ => ManualRecordToggleAsync(),
            _ => _target is not null || _recording?.IsRecording == true);  // kept enabled while recording so the user can stop mid-run
        // Has no CanExecute, so it is enabled even before a target is loaded.
        ViewRecordingsCommand = new RelayCommand(_ => OpenRecordingsFolder());
        // Both Go Live commands share one toggle; CanUseGoLiveButton decides which buttons are
        // enabled while streaming or busy.
        GoLiveTwitchCommand = new AsyncRelayCommand(_ => GoLiveToggleAsync(StreamProvider.Twitch),
            _ => CanUseGoLiveButton(StreamProvider.Twitch));
        GoLiveYouTubeCommand = new AsyncRelayCommand(_ => GoLiveToggleAsync(StreamProvider.YouTube),
            _ => CanUseGoLiveButton(StreamProvider.YouTube));
        // Opens the submission review for the latest clear. If not signed in, asks for sign-in instead.
        SubmitRunCommand = new AsyncRelayCommand(_ => RequestSubmitLatestAsync(), _ => _target is not null);
        // Runs the same submission flow as SubmitRunCommand under a second command name.
        FinishAndSubmitCommand = new AsyncRelayCommand(_ => RequestSubmitLatestAsync(), _ => _target is not null);
        ShareCommand = new RelayCommand(_ => SharePb(), _ => _target is not null);
        // Enabled only while the container is open; the container event handlers call
        // InvalidateRequerySuggested so this re-evaluates.
        GoFullscreenCommand = new RelayCommand(_ => _containerController?.GoFullscreen(),
            _ => _containerController?.IsOpen == true);

        // Engine events feed the live timer display and the stats refresh after each recorded
        // attempt.
        if (_engine is not null)
        {
            _engine.StateChanged += OnEngineStateChanged;
            _engine.AttemptRecorded += OnAttemptRecorded;
        }
        if (_controller is not null)
        {
            // The run controller reports resets, hotkey conflicts and integrity notices, each
            // forwarded to the host as an event or toast.
            _controller.ResetRequested += OnResetRequested;
            _controller.HotkeyRegistrationFailed += OnHotkeyRegistrationFailed;
            _controller.IntegrityNoticeRequested += OnIntegrityNotice;
        }
        if (_recording is not null)
        {
            _recording.RecordingStateChanged += OnRecordingStateChanged;
            _recording.RecordingUnavailable += OnRecordingUnavailable;
            // Seeds the backing field from the service's current state so the toggle label is
            // right if a recording is already running; no notification is needed before bindings
            // attach.
            _isRecording = _recording.IsRecording;
        }
        if (_streamService is not null)
        {
            _streamService.LiveStateChanged += OnLiveStateChanged;
            _streamService.TwitchVodCaptured += OnTwitchVodCaptured;
            _streamService.TwitchVodUnavailable += OnTwitchVodUnavailable;
            // Same seeding for the live state, written to the field directly so the IsLive
            // setter's side effects do not run.
            _isLive = _streamService.IsLive;
        }

        // Written to the backing field because no binding exists yet.
        _hotkeyHint = BuildHotkeyHint();
    }

    /// <summary>Fires when the run controller asks what to do with a reset attempt. The host
    /// window subscribes and pops the Save-vs-Discard dialog.</summary>
    public event System.Action? ResetPromptRequested;

    /// <summary>Posts a global notification toast. The host window shows it; the
    /// dashboard stays UI-framework agnostic by raising this event.</summary>
    public event System.Action<string, string>? NotificationRequested;

    /// <summary>
    /// Switches the dashboard to a target: a repeat load of the same target while armed only
    /// refreshes stats; otherwise running overlays, container and hotkeys are stopped, live and
    /// image state are cleared, categories are loaded (creating a default if none exist), and
    /// per-game layouts are filled in without waiting.
    /// </summary>
    public async System.Threading.Tasks.Task LoadAsync(EvmeRen.Models.Speedrun.SpeedrunTarget target)
    {
        // P14 (H13): keep the live timer on "Go live" re-open. A same-target LoadAsync
        // while the timer is armed was wiping it, diverging the dashboard clock from the
        // engine. Lazy re-entry into another game's workspace still wipes.
        if (IsArmed && _target is not null && string.Equals(target.Id, _target.Id, System.StringComparison.OrdinalIgnoreCase))
        {
            RecomputeStats();               // refresh stats, leave the clock alone
            return;
        }

        _target = target;
        // G5: release the previous target's full-res art and load the new one lazily.
        _heroImage = null;
        _portraitImage = null;
        _imagesReleased = false;
        // Everything still tied to the previous target is disarmed or closed before the new one is
        // shown, so no overlay or hotkey keeps running against the old game.
        _controller?.Disarm();
        _overlayController?.Close();
        _stageController?.Close();
        _containerController?.Close();
        _injectedOverlay?.Stop();
        IsArmed = false;
        // Resets the live read-outs to their idle values; the engine's next state event overwrites
        // them.
        LiveTimerDisplay = "0:00.000";
        _lastPhase = SpeedrunRunPhase.Idle;
        _lastSplitCount = 0;
        OnPropertyChanged(nameof(RunPhaseLabel));
        OnPropertyChanged(nameof(LiveSplitLabel));
        LiveDeltaDisplay = string.Empty;
        HasLiveDelta = false;
        LiveDeltaColorState = 0;
        // Clearing the gold counter lets the first gold of the next run raise GoldAchieved.
        _goldLockedCount = 0;
        HasFinishedRun = false;
        _lastFinishedAttempt = null;

        // The cached images were cleared above, so announcing HeroImage and PortraitImage makes
        // bindings reload art for the new target.
        OnPropertyChanged(nameof(TargetTitle));
        OnPropertyChanged(nameof(PlatformKey));
        OnPropertyChanged(nameof(HeroPath));
        OnPropertyChanged(nameof(CoverPath));
        OnPropertyChanged(nameof(HasArt));
        OnPropertyChanged(nameof(PortraitPath));
        OnPropertyChanged(nameof(HasPortrait));
        OnPropertyChanged(nameof(HeroImage));
        OnPropertyChanged(nameof(PortraitImage));

        // ConfigureAwait(true) resumes on the UI context, which the Categories collection changes
        // below rely on.
        await _dataStore.EnsureLoadedAsync().ConfigureAwait(true);
        var cats = _dataStore.GetCategories(target.Id).ToList();
        // A target with no categories gets a default real-time category, saved before it is listed
        // so it exists in the store for later splits and attempts.
        if (cats.Count == 0)
        {
            var defaultCat = new SpeedrunCategory
            {
                Id = Guid.NewGuid().ToString("N"),
                TargetId = target.Id,
                Name = "Any%",
                TimingMethod = SpeedrunTimingMethod.Rta,
                ComparisonKey = "PersonalBest",
            };
            await _dataStore.SaveCategoryAsync(defaultCat).ConfigureAwait(true);
            cats.Add(defaultCat);
        }
        Categories.Clear();
        foreach (var c in cats) Categories.Add(c);
        // The SelectedCategory setter recomputes stats and raises CurrentCategoryChanged.
        SelectedCategory = cats[0];
        // Not awaited; the method catches its own exceptions, so LoadAsync finishes without
        // waiting for layout lists.
        InitializePerGameLayoutsAsync(); // fire-and-forget
    }

    public string TargetTitle => _target?.Title ?? string.Empty;
    public string PlatformKey => _target?.PlatformKey ?? string.Empty;

    // Wide hero/cover banner (the game's art — same source as the preview hero).
    public string? HeroPath => string.IsNullOrEmpty(_target?.HeroPath) ? _target?.CoverPath : _target?.HeroPath;
    /// <summary>
    /// CoverPath is raw; HeroPath above falls back to it when no hero path is set.
    /// </summary>
    public string? CoverPath => _target?.CoverPath;
    /// <summary>
    /// Reports whether real hero art exists for the target, as judged by the image loader's hero
    /// slot.
    /// </summary>
    public bool HasArt => EvmeRen.Helpers.Speedrun.SpeedrunArtImageLoader.HasRealArt(_target, EvmeRen.Helpers.Speedrun.SpeedrunArtSlot.Hero);

    // Portrait art (header + category row)
    public string? PortraitPath => !string.IsNullOrEmpty(_target?.CoverPath) ? _target!.CoverPath
                                 : !string.IsNullOrEmpty(_target?.HeroPath) ? _target!.HeroPath
                                 : _target?.LogoPath;
    /// <summary>
    /// PortraitPath tries the cover, then the hero, then the logo; this is false only when all
    /// three are empty.
    /// </summary>
    public bool HasPortrait => !string.IsNullOrEmpty(PortraitPath);

    /// <summary>
    /// Decoded lazily on first read at 1280 and cached; LoadAsync and ReleaseImages drop the cache
    /// so the next read decodes again.
    /// </summary>
    public BitmapImage? HeroImage
    {
        get
        {
            if (_imagesReleased) return null;   // G5 retain/release
            // Same decode-path policy as the library/preview hero strip (1280px).
            return _heroImage ??= EvmeRen.Helpers.Speedrun.SpeedrunArtImageLoader.Load(_target,
                EvmeRen.Helpers.Speedrun.SpeedrunArtSlot.Hero, 1280);
        }
    }
    /// <summary>
    /// Same lazy cache as HeroImage, using the portrait slot at 400.
    /// </summary>
    public BitmapImage? PortraitImage
    {
        get
        {
            if (_imagesReleased) return null;   // G5 retain/release
            return _portraitImage ??= EvmeRen.Helpers.Speedrun.SpeedrunArtImageLoader.Load(_target, EvmeRen.Helpers.Speedrun.SpeedrunArtSlot.Portrait, 400);
        }
    }

    /// <summary>G5: drops the dashboard's full-res art when its view is not live. The ViewModel
    /// lives on the window for the session, so the decoded hero/portrait frames would otherwise
    /// stay resident across all views. Released images are rebuilt lazily on demand.</summary>
    public void ReleaseImages()
    {
        // The flag is set before notifying, so the getters return null when bindings re-read and
        // the decoded frames can be freed.
        _imagesReleased = true;
        _heroImage = null;
        _portraitImage = null;
        OnPropertyChanged(nameof(HeroImage));
        OnPropertyChanged(nameof(PortraitImage));
    }

    /// <summary>G5: re-announces the images (they recreate lazily) when the view is live again.</summary>
    public void RestoreImages()
    {
        // A restore without a prior release returns early and raises no notifications.
        if (!_imagesReleased) return;
        // Clearing the flag first lets the getters decode fresh images when the bindings re-read
        // them.
        _imagesReleased = false;
        OnPropertyChanged(nameof(HeroImage));
        OnPropertyChanged(nameof(PortraitImage));
    }

    public ObservableCollection<SpeedrunCategory> Categories { get; }

    /// <summary>
    /// Selecting a category recomputes stats for it and tells listeners which category is now
    /// current.
    /// </summary>
    public SpeedrunCategory? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // Compared by reference, so re-selecting the same instance is a no-op, while an
            // equal-looking but different instance triggers a full recompute.
            if (ReferenceEquals(_selectedCategory, value)) return;
            _selectedCategory = value;
            OnPropertyChanged(nameof(SelectedCategory));
            RecomputeStats();
            // Raised after RecomputeStats, so subscribers reading the display properties see the
            // new category's numbers.
            CurrentCategoryChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// Raised from the SelectedCategory setter, including with null.
    /// </summary>
    public event System.Action<EvmeRen.Models.Speedrun.SpeedrunCategory?>? CurrentCategoryChanged;

    /// <summary>
    /// These setters notify on every write, even when the text is unchanged, so every
    /// RecomputeStats refreshes all stat bindings.
    /// </summary>
    public string PbDisplay { get => _pbDisplay; private set { _pbDisplay = value; OnPropertyChanged(nameof(PbDisplay)); } }
    public string SobDisplay { get => _sobDisplay; private set { _sobDisplay = value; OnPropertyChanged(nameof(SobDisplay)); } }
    public string CompletedDisplay { get => _completedDisplay; private set { _completedDisplay = value; OnPropertyChanged(nameof(CompletedDisplay)); } }
    public string AttemptsDisplay { get => _attemptsDisplay; private set { _attemptsDisplay = value; OnPropertyChanged(nameof(AttemptsDisplay)); } }
    public string FinishRateDisplay { get => _finishRateDisplay; private set { _finishRateDisplay = value; OnPropertyChanged(nameof(FinishRateDisplay)); } }
    public string PossibleSaveDisplay { get => _possibleSaveDisplay; private set { _possibleSaveDisplay = value; OnPropertyChanged(nameof(PossibleSaveDisplay)); } }

    public ObservableCollection<SpeedrunRecentAttemptViewModel> RecentAttempts { get; }
    /// <summary>
    /// Computed from the collection count; RecomputeStats raises change notifications for both
    /// flags after it rewrites RecentAttempts.
    /// </summary>
    public bool HasRecentAttempts => RecentAttempts.Count > 0;
    public bool HasNoRecentAttempts => RecentAttempts.Count == 0;

    public ObservableCollection<ChartBar> PbChartPoints { get; }
    public ObservableCollection<SpeedrunSegmentRowViewModel> SegmentRows { get; }
    public bool HasSegmentRows => SegmentRows.Count > 0;
    public bool HasNoSegmentRows => SegmentRows.Count == 0;

    /// <summary>
    /// Setting the flag also mirrors it into the state service as IsSpeedrunningNow, so other parts
    /// of the app can see a run is armed.
    /// </summary>
    public bool IsArmed
    {
        get => _isArmed;
        private set
        {
            if (_isArmed == value) return;
            _isArmed = value;
            if (_stateService is not null) _stateService.IsSpeedrunningNow = value;
            OnPropertyChanged(nameof(IsArmed));
        }
    }

    /// <summary>
    /// Reads the container state on each get; callers raise its change notification after opening
    /// or closing the container.
    /// </summary>
    public string LaunchAndArmLabel
        => (_containerController?.IsOpen ?? false)
            ? LocalizationManager.Instance["Speedrun_CloseGame"]
            : LocalizationManager.Instance["Speedrun_LaunchAndArm"];

    public ICommand LaunchAndArmCommand { get; }
    public ICommand StartOverlayCommand { get; }
    public ICommand NewSplitsCommand { get; }
    public ICommand ManualRecordCommand { get; }
    public ICommand ViewRecordingsCommand { get; }
    public ICommand GoLiveTwitchCommand { get; }
    public ICommand GoLiveYouTubeCommand { get; }
    public ICommand SubmitRunCommand { get; }
    public ICommand FinishAndSubmitCommand { get; }
    public ICommand ShareCommand { get; }
    public ICommand GoFullscreenCommand { get; }

    public bool IsContainerOpen => _containerController?.IsOpen ?? false;
    /// <summary>
    /// Zero when there is no container controller.
    /// </summary>
    public nint ContainerWindowHandle => _containerController?.ContainerWindowHandle ?? IntPtr.Zero;
    /// <summary>
    /// Prefers the container's game window and falls back to the stage's, or zero when neither has
    /// one.
    /// </summary>
    public nint GameWindowHandle => _containerController?.GameWindowHandle is nint h && h != IntPtr.Zero
        ? _containerController.GameWindowHandle
        : (_stageController?.GameWindowHandle ?? IntPtr.Zero);

    /// <summary>
    /// Builds a PB share card from the current display strings (PB, sum of best, attempts) and
    /// hands it to the share service; without a target it does nothing.
    /// </summary>
    private void SharePb()
    {
        if (_target is null) return;
        var req = new ShareContent
        {
            Kind = ShareCardKind.SpeedrunPb,
            Title = TargetTitle,
            Subtitle = Tr("Share_Subtitle_SpeedrunPb"),
            ImagePath = string.IsNullOrWhiteSpace(HeroPath) ? CoverPath : HeroPath,
            AccentColorHex = "#00C853",
            CaptionKey = "Share_Caption_SpeedrunPb",
        };
        // The caption is filled from these arguments in this order: title, then PB time.
        req.CaptionArgs.Add(TargetTitle);
        req.CaptionArgs.Add(PbDisplay);
        req.Stats.Add(new ShareStatLine(Tr("Speedrun_StatPb"), PbDisplay));
        req.Stats.Add(new ShareStatLine(Tr("Speedrun_StatSumOfBest"), SobDisplay));
        req.Stats.Add(new ShareStatLine(Tr("Speedrun_StatAttempts"), AttemptsDisplay));
        // Both the service provider and ShareService are null-checked, so a missing service drops
        // the request without an error.
        App.Services?.GetService<ShareService>()?.RequestShare(req);
    }

    /// <summary>
    /// Driven by engine phase in OnEngineStateChanged; the equality check avoids a notification on
    /// every timer tick.
    /// </summary>
    public bool HasFinishedRun
    {
        get => _hasFinishedRun;
        private set
        {
            if (_hasFinishedRun == value) return;
            _hasFinishedRun = value;
            OnPropertyChanged(nameof(HasFinishedRun));
        }
    }

    public EvmeRen.Models.Speedrun.SpeedrunTarget? CurrentTarget => _target;
    public EvmeRen.Models.Speedrun.SpeedrunCategory? CurrentCategory => _selectedCategory;
    /// <summary>
    /// Raised with a review view model once the submission package is assembled; the host shows the
    /// dialog.
    /// </summary>
    public event System.Action<SubmissionReviewViewModel>? SubmitDialogRequested;
    public event System.Action? SubmitSignInRequested;

    /// <summary>
    /// Turning live off also clears the provider; either way the button labels, the platform text
    /// and the command states are refreshed.
    /// </summary>
    public bool IsLive
    {
        get => _isLive;
        private set
        {
            if (_isLive == value) return;
            _isLive = value;
            if (!value) _liveProvider = StreamProvider.None;
            OnPropertyChanged(nameof(IsLive));
            RefreshGoLiveButtons();
        }
    }

    /// <summary>
    /// The label switches to the end-stream text only for the provider that is live; the other
    /// button keeps its Go Live text.
    /// </summary>
    public string GoLiveTwitchLabel => IsLive && _liveProvider == StreamProvider.Twitch
        ? LocalizationManager.Instance["END STREAM"]
        : LocalizationManager.Instance["Speedrun_GoLive"] + "!";

    public string GoLiveYouTubeLabel => IsLive && _liveProvider == StreamProvider.YouTube
        ? LocalizationManager.Instance["END STREAM"]
        : LocalizationManager.Instance["Speedrun_GoLive"] + "!";

    /// <summary>
    /// Empty when not live or when the provider is unknown.
    /// </summary>
    public string LivePlatformText
    {
        get
        {
            if (!IsLive) return string.Empty;
            return _liveProvider switch
            {
                StreamProvider.Twitch => string.Format(LocalizationManager.Instance["LIVE ON {0}"], "TWITCH"),
                StreamProvider.YouTube => string.Format(LocalizationManager.Instance["LIVE ON {0}"], "YOUTUBE"),
                _ => string.Empty,
            };
        }
    }

    /// <summary>
    /// While live, only the active provider's button is enabled so it can stop the stream (both
    /// are, if the provider is unknown); when not live, both need a target and no Go Live in
    /// progress. Example: live on Twitch enables Twitch and disables YouTube.
    /// </summary>
    private bool CanUseGoLiveButton(StreamProvider provider)
    {
        if (IsLive) return _liveProvider == provider || _liveProvider == StreamProvider.None;
        return _target is not null && !_goLiveBusy;
    }

    /// <summary>
    /// InvalidateRequerySuggested makes WPF call CanExecute again, which is how the Go Live buttons
    /// pick up busy and live changes.
    /// </summary>
    private void RefreshGoLiveButtons()
    {
        OnPropertyChanged(nameof(GoLiveTwitchLabel));
        OnPropertyChanged(nameof(GoLiveYouTubeLabel));
        OnPropertyChanged(nameof(LivePlatformText));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Notifies the toggle label too, since RecordToggleLabel is computed from this flag.
    /// </summary>
    public bool IsRecording
    {
        get => _isRecording;
        private set
        {
            if (_isRecording == value) return;
            _isRecording = value;
            OnPropertyChanged(nameof(IsRecording));
            OnPropertyChanged(nameof(RecordToggleLabel));
        }
    }

    public string RecordToggleLabel
        => IsRecording ? LocalizationManager.Instance["Speedrun_Rec_Toggle_Stop"] : LocalizationManager.Instance["Speedrun_Rec_Toggle_Start"];

    /// <summary>Called by the host window after the user picks Save or Discard on the reset prompt.</summary>
    public void ConfirmReset(bool saveAttempt)
    {
        // Hands the user's Save or Discard choice back to the run controller; a missing controller
        // ignores it.
        _controller?.ResolveReset(saveAttempt);
    }

    /// <summary>
    /// Remembers the attempt for submission only if it finished without a reset, then recomputes
    /// stats on the UI thread since the engine may call from elsewhere.
    /// </summary>
    private void OnAttemptRecorded(EvmeRen.Models.Speedrun.SpeedrunAttempt attempt)
    {
        if (attempt is not null && attempt.Completed && !attempt.Reset)
            _lastFinishedAttempt = attempt;
        RunOnUi(RecomputeStats);
    }

    /// <summary>
    /// The reset prompt is raised on the UI thread so the host can show a dialog directly.
    /// </summary>
    private void OnResetRequested() => RunOnUi(() => ResetPromptRequested?.Invoke());

    /// <summary>
    /// Toasts a hotkey conflict, naming the action through HotkeyActionName; an unknown action
    /// gives an empty name.
    /// </summary>
    private void OnHotkeyRegistrationFailed(EvmeRen.Models.Speedrun.SpeedrunHotkeyAction action)
    {
        RunOnUi(() =>
            NotificationRequested?.Invoke(
                L("Speedrun_HotkeyConflictTitle"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    L("Speedrun_HotkeyConflictMessage"),
                    HotkeyActionName(action))));
    }

    // The controller flags integrity events; the VM shows the toast and refreshes the stats.
    private void OnIntegrityNotice(string title, string message)
    {
        // Both posts go through the same dispatcher, so the toast is queued ahead of the stats
        // refresh.
        RunOnUi(() => NotificationRequested?.Invoke(title, message));
        RunOnUi(RecomputeStats);
    }

    // ---- Manual record (D-C1) ------------------------------------------------

    private async System.Threading.Tasks.Task ManualRecordToggleAsync()
    {
        // Three cases: recording stops it; an open container with a category starts capture now;
        // otherwise, with a target, the request is armed until the container opens. Without a
        // recording service nothing happens.
        if (_recording is null) return;
        if (_recording.IsRecording)
        {   // Stop only — never deletes the buffer (spec D-C1).
            await _recording.StopOnlyAsync().ConfigureAwait(true);
            // Clears the display-capture preference, which StartContainerRecordingAsync sets again
            // for the next capture.
            _recording.PreferDisplayCapture = false;
            _recordArmed = false;
        }
        else if ((_containerController?.IsOpen ?? false) && _target is not null && _selectedCategory is not null)
        {
            // Container is already open — start capturing right away.
            await StartContainerRecordingAsync().ConfigureAwait(true);
        }
        else if (_target is not null)
        {   // Arm so the capture starts once the container opens.
            _recordArmed = true;
            // Tells the user the capture is deferred; OnContainerControllerOpened later starts it.
            RunOnUi(() => NotificationRequested?.Invoke(
                LocalizationManager.Instance["Recording"],
                LocalizationManager.Instance["Recording will start once you launch & arm or go live."]));
        }
    }

    /// <summary>Waits for the game to be playable in the container, then starts capture with
    /// the live container HWND.</summary>
    private async System.Threading.Tasks.Task StartContainerRecordingAsync()
    {
        // Returns quietly if a capture is already running or target, category or service is
        // missing.
        if (_recording is null || _target is null || _selectedCategory is null || _recording.IsRecording) return;
        // Up to 90 s, polled in 500 ms steps; zero means the container or its game window never
        // became ready, and no capture starts.
        nint h = await WaitForContainerGameAsync(TimeSpan.FromSeconds(90)).ConfigureAwait(true);
        if (h == IntPtr.Zero) return;
        // The handle passed on is the container window, which WaitForContainerGameAsync returns
        // once the game inside it is present.
        _recording.CurrentGameWindow = h;
        _recording.PreferDisplayCapture = true;
        await _recording.StartAsync(_target, _selectedCategory).ConfigureAwait(true);
    }

    /// <summary>Starts an armed capture once the container has opened.</summary>
    private void TryStartArmedRecording()
    {
        // Bails out if a capture is already running or starting, so repeated Opened events start
        // one capture at most.
        if (_recording is null || _recording.IsRecording || _recordStarting) return;
        // The armed flag is cleared before starting, so a later Opened event does not retry this
        // request.
        _recordArmed = false;
        _recordStarting = true;
        // Not awaited; StartArmedRecordingAsync catches failures and clears _recordStarting.
        StartArmedRecordingAsync();
    }

    private async System.Threading.Tasks.Task StartArmedRecordingAsync()
    {
        // Exceptions are swallowed because this runs unawaited from an event handler.
        try { await StartContainerRecordingAsync().ConfigureAwait(true); }
        catch { /* never let a failed auto-start crash the dashboard */ }
        finally { _recordStarting = false; }
    }

    /// <summary>
    /// Creates the recordings folder if needed, then asks the shell to open it; any failure is
    /// ignored.
    /// </summary>
    private void OpenRecordingsFolder()
    {
        try
        {
            var folder = EvmeRen.Services.Speedrun.SpeedrunRecordingService.GetRecordingsFolder();
            System.IO.Directory.CreateDirectory(folder);
            // UseShellExecute lets the shell open a folder path in its default file browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true,
            });
        }
        catch { /* folder open is best-effort */ }
    }

    /// <summary>
    /// Recording state can change on a service thread, so the property write is marshalled.
    /// </summary>
    private void OnRecordingStateChanged(bool recording)
        => RunOnUi(() => IsRecording = recording);

    /// <summary>
    /// When the service reports live and no provider was set here, the service's provider is taken,
    /// with Twitch as the default when it reports none.
    /// </summary>
    private void OnLiveStateChanged(bool live)
        => RunOnUi(() =>
        {
            if (live && _liveProvider == StreamProvider.None)
            {
                var provider = _streamService?.LiveProvider ?? StreamProvider.Twitch;
                _liveProvider = provider == StreamProvider.None ? StreamProvider.Twitch : provider;
            }
            IsLive = live;
        });

    /// <summary>
    /// Toggles streaming for one provider: it stops when live, ignores taps while busy, opens the
    /// connect flow when the provider is not connected, otherwise readies a window (container or
    /// stage) and calls GoLiveAsync, reporting any failure as a toast.
    /// </summary>
    private async Task GoLiveToggleAsync(StreamProvider provider)
    {
        if (_streamService is null || _streamStore is null)
        {
            NotificationRequested?.Invoke(L("Speedrun_GoLive"), L("Speedrun_Stream_NotSignedInMsg"));
            return;
        }

        // Both the local flag and the service are checked, so a stream whose state event has not
        // reached the UI yet still stops.
        if (IsLive || _streamService.IsLive)
        {
            // The UI flips to not-live at once; StopLiveAsync is not awaited and its later state
            // event arrives through OnLiveStateChanged.
            _goLiveBusy = false;
            IsLive = false;
            _liveProvider = StreamProvider.None;
            RefreshGoLiveButtons();
            _ = _streamService.StopLiveAsync();
            return;
        }

        // The busy check comes after the stop branch, so stopping works even while a start is in
        // progress.
        if (_goLiveBusy) return;
        _goLiveBusy = true;
        RefreshGoLiveButtons();
        // `_goLiveBusy` is cleared below in `finally` on ALL exits; these guards MUST stay outside the
        // try block or a no-account tap sets it then early-returns leaving it stuck true.
        try
        {
        // The stream config must be loaded before IsConnected is read from it.
        await _streamStore.EnsureLoadedAsync().ConfigureAwait(true);
        var cfg = _streamStore.Current;
        if (!cfg.IsConnected(provider))
        {
            // Not connected -> prompt connect-or-key; the connect path re-invokes this toggle.
            RequestConnectOrKey(provider, cfg);
            return; // finally clears _goLiveBusy.
        }

        // Resolve the window to capture: the container's when there is one, else the game window.
        nint gameWindow = IntPtr.Zero;
        // Stays zero on the container path; only the stage fallback supplies a stage window.
        nint stageWindow = IntPtr.Zero;
        bool gameFocus = false;
        // With a container controller, capture targets the container; the stage path is used only
        // when that controller is absent.
        if (_containerController is not null)
        {
            // OUTER CONTAINER path: ensure the container is open and the game launched.
            if (!_containerController.IsOpen)
            {
                // Launches and arms only if not already armed; openStage is false because the
                // container is opened explicitly below.
                if (!IsArmed)
                    await LaunchAndArmAsync(openStage: false).ConfigureAwait(true);
                // Layouts are applied before OpenAsync so the container opens with the per-game
                // stream layout and splits look.
                await ApplyPerGameLayoutsAsync().ConfigureAwait(true);
                await _containerController.OpenAsync(_target, _selectedCategory, false).ConfigureAwait(true);
                OnPropertyChanged(nameof(LaunchAndArmLabel));
                OnPropertyChanged(nameof(IsContainerOpen));
            }
            // Waits up to 90 s for the container and its game window; zero means launch failed.
            var h = await WaitForContainerGameAsync(TimeSpan.FromSeconds(90)).ConfigureAwait(true);
            if (h == IntPtr.Zero)
            {
                NotificationRequested?.Invoke(L("Speedrun_LaunchFailedTitle"), L("Speedrun_LaunchFailedGeneric"));
                return; // finally clears _goLiveBusy.
            }
            // On this path the captured handle is the container window, and the game-focus flag is
            // passed as true.
            gameWindow = h; gameFocus = true;
        }
        else
        {
            // FALLBACK: no container controller — use the stage window path.
            var win = ResolveGameWindow();
            // No game window yet, so the game is launched if needed and its window is polled for.
            if (win == IntPtr.Zero)
            {
                if (!IsArmed)
                    await LaunchAndArmAsync(openStage: false).ConfigureAwait(true);
                win = await WaitForGameWindowAsync(TimeSpan.FromSeconds(90)).ConfigureAwait(true);
            }
            if (win == IntPtr.Zero)
            {
                NotificationRequested?.Invoke(L("Speedrun_LaunchFailedTitle"), L("Speedrun_LaunchFailedGeneric"));
                return; // finally clears _goLiveBusy.
            }
            // Overlay start failures are swallowed inside, so they never stop the stream.
            await EnsureOverlayForStreamAsync().ConfigureAwait(true);
            // Once the stage opens, its game handle replaces the one found earlier, so capture
            // uses the stage controller's view of the window.
            if (_stageController?.GameWindowHandle is { } stageGame && stageGame != IntPtr.Zero)
                win = _stageController.GameWindowHandle;
            gameWindow = win; stageWindow = _stageController?.StageWindowHandle ?? IntPtr.Zero;
        }

        // Set before the await so a live-state event raised during GoLiveAsync keeps this provider
        // instead of inferring one.
        _liveProvider = provider;
        var result = await _streamService.GoLiveAsync(provider, gameWindow, stageWindow, gameFocus).ConfigureAwait(true);
        // A failed start clears the provider so neither button shows the end-stream label.
        if (!result.IsLive)
            _liveProvider = StreamProvider.None;
        var title = result.IsLive ? L("Speedrun_Stream_LiveTitle")
            : result.Outcome == EvmeRen.Models.Speedrun.GoLiveOutcome.Stopped ? L("Speedrun_Stream_StoppedTitle")
            : L("Speedrun_GoLive");
        var message = result.Message;
        // When OBS is not found, an install step is appended to the service's message.
        if (result.Outcome == EvmeRen.Models.Speedrun.GoLiveOutcome.ObsNotDetected)
            message += "\n\n" + L("Speedrun_P14_GoLive_InstallObsStep");
        // A sign-in failure reopens the connect flow instead of a toast; a successful start shows
        // no toast here, since the live state arrives through IsLive.
        if (result.Outcome == EvmeRen.Models.Speedrun.GoLiveOutcome.NotSignedIn)
            RequestConnectOrKey(provider, cfg);
        else if (!result.IsLive)
            NotificationRequested?.Invoke(title, message);
        } // end try
        finally { _goLiveBusy = false; RefreshGoLiveButtons(); }
    }

    /// <summary>
    /// Returns the stage controller's game window if it has one, otherwise asks the
    /// foreground-window probe, passing this process's id.
    /// </summary>
    private nint ResolveGameWindow()
    {
        var h = _stageController?.GameWindowHandle ?? IntPtr.Zero;
        return h != IntPtr.Zero
            ? h
            : EvmeRen.Helpers.Win32.GameWindowProbe.TryGetForegroundGameWindowHandle((uint)System.Environment.ProcessId);
    }

    /// <summary>Waits for the inner game window to be ready in the open container, polling
    /// every 500 ms up to <paramref name="timeout"/>. Returns the container window handle.</summary>
    private async System.Threading.Tasks.Task<nint> WaitForContainerGameAsync(TimeSpan timeout)
    {
        // Without a container controller there is nothing to wait for, and zero is returned at
        // once.
        if (_containerController is null) return IntPtr.Zero;
        // Example: a 90 s timeout gives 180 polls of 500 ms; anything shorter than 500 ms still
        // gets one poll.
        int iterations = Math.Max(1, (int)(timeout.TotalMilliseconds / 500));
        for (int i = 0; i < iterations; i++)
        {
            // Returns only when the container is open and both its game and container handles are
            // known.
            if (_containerController.IsOpen
                && _containerController.GameWindowHandle != IntPtr.Zero
                && _containerController.ContainerWindowHandle != IntPtr.Zero)
                return _containerController.ContainerWindowHandle;
            await System.Threading.Tasks.Task.Delay(500).ConfigureAwait(true);
        }
        // After the timeout, an open container's handle is still returned even if the game handle
        // never appeared; a closed one gives zero.
        return _containerController.IsOpen ? _containerController.ContainerWindowHandle : IntPtr.Zero;
    }

    /// <summary>Waits for the game window to spawn, polling every 0.5 s up to <paramref name="timeout"/>.
    /// Each poll checks the stage controller first, then the foreground game window.</summary>
    private async System.Threading.Tasks.Task<nint> WaitForGameWindowAsync(TimeSpan timeout)
    {
        // Same 500 ms polling as WaitForContainerGameAsync: 90 s gives 180 polls.
        int iterations = Math.Max(1, (int)(timeout.TotalMilliseconds / 500));
        for (int i = 0; i < iterations; i++)
        {
            var h = ResolveGameWindow();
            if (h != IntPtr.Zero) return h;
            await System.Threading.Tasks.Task.Delay(500).ConfigureAwait(true);
        }
        // One last check after the final delay, so a window that appeared during it is still
        // found.
        return ResolveGameWindow();
    }

    /// <summary>When the overlay auto-starts, makes sure it is up before streaming: the injected
    /// overlay for retro games, otherwise the stage window. Failures never block streaming.</summary>
    private async System.Threading.Tasks.Task EnsureOverlayForStreamAsync()
    {
        // Does nothing unless the auto-start preference is on and a target is loaded.
        if (!EvmeRen.Helpers.SpeedrunPreferences.AutoStartOverlay || _target is null) return;
        // A target backed by a RetroGame uses the injected overlay instead of the stage window.
        bool isRetro = _target.Source is EvmeRen.Models.Retro.RetroGame;
        if (isRetro)
        {
            try { _injectedOverlay?.Start(_target, _selectedCategory); } catch { /* never block streaming */ }
            return;
        }
        // An already open stage is left as is.
        if (_stageController is not null && !_stageController.IsOpen)
        {
            try { await _stageController.OpenAsync(_target, _selectedCategory).ConfigureAwait(true); }
            catch { /* never block streaming */ }
        }
    }

    /// <summary>P14 §4.7: YouTube token + no stored key -> direct the user to settings, do not call Go Live.</summary>
    private void RequestConnectOrKey(StreamProvider provider, EvmeRen.Models.Speedrun.StreamConfig cfg)
    {
        // A YouTube token with no stream key cannot go live, so the host is asked to open stream
        // settings instead of running the auth flow.
        if (provider == StreamProvider.YouTube && !string.IsNullOrEmpty(cfg.YouTubeAccessToken) && string.IsNullOrEmpty(cfg.YouTubeStreamKey))
        {
            ConnectStreamSettingsRequested?.Invoke(L("Speedrun_Stream_YouTube"), L("Speedrun_Stream_YouTubeNeedsKeyMsg"));
            return;
        }
        // Not awaited; the auth flow handles its own failures, and the calling GoLiveToggleAsync
        // returns right after this.
        ConnectThenGoLiveAsync(provider);
    }

    /// <summary>P14 §4.7: runs the provider Connect flow, then re-invokes GoLiveToggleAsync(provider).</summary>
    private async Task ConnectThenGoLiveAsync(StreamProvider provider)
    {
        // Set for the whole flow, including the nested Go Live call, so if that call finds the
        // provider still unconnected its own connect request returns here instead of opening
        // another dialog.
        if (_streamConnecting) return;
        _streamConnecting = true;
        try
        {
            // The main window, when present, is passed as the owner of the provider's connect
            // dialog.
            var owner = System.Windows.Application.Current?.MainWindow;
            EvmeRen.Models.Speedrun.StreamAuthResult? result = null;
            if (provider == StreamProvider.Twitch && _twitchStreamAuth is not null)
                result = await _twitchStreamAuth.ConnectAsync(owner).ConfigureAwait(true);
            else if (provider == StreamProvider.YouTube && _youTubeStreamAuth is not null)
                result = await _youTubeStreamAuth.ConnectAsync(owner).ConfigureAwait(true);

            // Null when the provider has no registered auth service; the flow then ends quietly.
            if (result is null) return;
            // A successful connect retries the toggle, which now passes the IsConnected check.
            if (result.IsConnected)
                await GoLiveToggleAsync(provider).ConfigureAwait(true);
            else if (result.Outcome != EvmeRen.Models.Speedrun.StreamAuthOutcome.Cancelled)
                NotificationRequested?.Invoke(L("Speedrun_GoLive"), result.Message);
        }
        catch { /* never let the auth flow crash the dashboard */ }
        finally { _streamConnecting = false; }
    }

    private void OnRecordingUnavailable()
        => RunOnUi(() => NotificationRequested?.Invoke(L("Speedrun_Rec_UnavailableTitle"), L("Speedrun_Rec_UnavailableMessage")));

    /// <summary>When the VOD is found, stamps its URL on the latest completed, not-reset attempt
    /// (or the latest attempt when none is completed) and persists it via UpdateAttemptAsync.</summary>
    private void OnTwitchVodCaptured(string vodUrl)
    {
        // Blank URLs are ignored before any UI work is queued.
        if (string.IsNullOrWhiteSpace(vodUrl)) return;
        RunOnUi(() =>
        {
            try
            {
                // With no target or category selected there is no attempt list to attach the VOD
                // to.
                if (_target is null || _selectedCategory is null) return;
                var attempts = _dataStore.GetAttempts(_target.Id, _selectedCategory.Id);
                // Prefers the newest completed, non-reset attempt; example: a clear at 10:00 and a
                // reset at 10:30 stamp the 10:00 clear. With no clears, the newest attempt of any
                // kind is used.
                var latest = attempts
                    .Where(a => a.Completed && !a.Reset)
                    .OrderByDescending(a => a.StartedUtc)
                    .FirstOrDefault()
                    ?? attempts.OrderByDescending(a => a.StartedUtc).FirstOrDefault();
                if (latest is null) return;
                latest.VideoUrl = vodUrl;                       // the mutable export entity
                // The save is not awaited; the confirmation toast is shown right away.
                _ = _dataStore.UpdateAttemptAsync(latest);
                NotificationRequested?.Invoke(L("Speedrun_Stream_LiveTitle"), L("Speedrun_Stream_VodCaptured"));
            }
            catch { /* never let VOD capture crash the dashboard */ }
        });
    }

    /// <summary>
    /// Asks the user to enable VOD storage when the stream service reports no VOD.
    /// </summary>
    private void OnTwitchVodUnavailable()
        => RunOnUi(() => NotificationRequested?.Invoke(L("Speedrun_Stream_LiveTitle"), L("Speedrun_Stream_EnableVodStorage")));

    /// <summary>
    /// Maps a hotkey action to its localized name for the conflict toast; an unlisted action gives
    /// an empty string.
    /// </summary>
    private static string HotkeyActionName(EvmeRen.Models.Speedrun.SpeedrunHotkeyAction action) => action switch
    {
        EvmeRen.Models.Speedrun.SpeedrunHotkeyAction.Split => L("Speedrun_Hotkey_Split"),
        EvmeRen.Models.Speedrun.SpeedrunHotkeyAction.PauseResume => L("Speedrun_Hotkey_PauseResume"),
        EvmeRen.Models.Speedrun.SpeedrunHotkeyAction.Reset => L("Speedrun_Hotkey_Reset"),
        EvmeRen.Models.Speedrun.SpeedrunHotkeyAction.UndoSplit => L("Speedrun_Hotkey_UndoSplit"),
        EvmeRen.Models.Speedrun.SpeedrunHotkeyAction.SkipSplit => L("Speedrun_Hotkey_SkipSplit"),
        _ => string.Empty,
    };

    /// <summary>
    /// Formats the split, pause and reset bindings into the localized hint; any failure reading
    /// preferences or formatting yields an empty hint rather than an error.
    /// </summary>
    private static string BuildHotkeyHint()
    {
        try
        {
            var split = EvmeRen.Helpers.SpeedrunHotkeyText.Describe(EvmeRen.Helpers.SpeedrunHotkeyPreferences.Get(EvmeRen.Models.Speedrun.SpeedrunHotkeyAction.Split));
            var pause = EvmeRen.Helpers.SpeedrunHotkeyText.Describe(EvmeRen.Helpers.SpeedrunHotkeyPreferences.Get(EvmeRen.Models.Speedrun.SpeedrunHotkeyAction.PauseResume));
            var reset = EvmeRen.Helpers.SpeedrunHotkeyText.Describe(EvmeRen.Helpers.SpeedrunHotkeyPreferences.Get(EvmeRen.Models.Speedrun.SpeedrunHotkeyAction.Reset));
            var fmt = L("Speedrun_HotkeyHintFormat");
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, fmt, split, pause, reset);
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Runs the action directly when already on the UI thread or when no application dispatcher
    /// exists; otherwise it is queued with BeginInvoke and the caller returns before it runs. A
    /// failure to queue is swallowed.
    /// </summary>
    private static void RunOnUi(System.Action a)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        { try { dispatcher.BeginInvoke(a); } catch { } }
        else
        { a(); }
    }

    /// <summary>
    /// Reads splits and attempts for the current category, then rewrites stat strings, the eight
    /// most recent attempts, the PB chart and the segment table; without a target or category it
    /// resets the placeholders and clears the recent list.
    /// </summary>
    private void RecomputeStats()
    {
        if (_target is null || _selectedCategory is null)
        {
            // Chained assignment runs right to left; each setter raises its own notification.
            PbDisplay = SobDisplay = FinishRateDisplay = PossibleSaveDisplay = "—";
            AttemptsDisplay = "0";
            CompletedDisplay = "0";
            RecentAttempts.Clear();
            OnPropertyChanged(nameof(HasRecentAttempts));
            OnPropertyChanged(nameof(HasNoRecentAttempts));
            return;
        }

        // Splits are read by category id only, attempts by both target and category id.
        var splits = _dataStore.GetSplits(_selectedCategory.Id);
        var attempts = _dataStore.GetAttempts(_target.Id, _selectedCategory.Id);
        var pb = EvmeRen.Services.Speedrun.SpeedrunStatsCalculator.PersonalBestMs(attempts);
        var sob = EvmeRen.Services.Speedrun.SpeedrunStatsCalculator.SumOfBestMs(splits, attempts);
        var total = EvmeRen.Services.Speedrun.SpeedrunStatsCalculator.AttemptCount(attempts);
        var completed = EvmeRen.Services.Speedrun.SpeedrunStatsCalculator.CompletedCount(attempts);
        var rate = EvmeRen.Services.Speedrun.SpeedrunStatsCalculator.FinishRate(attempts);
        var possible = EvmeRen.Services.Speedrun.SpeedrunStatsCalculator.TotalPossibleTimeSaveMs(splits, attempts);

        PbDisplay = EvmeRen.Helpers.SpeedrunTimeFormat.Format(pb);
        SobDisplay = EvmeRen.Helpers.SpeedrunTimeFormat.Format(sob);
        CompletedDisplay = completed.ToString(System.Globalization.CultureInfo.CurrentCulture);
        AttemptsDisplay = total.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // Example: a finish rate of 0.666 shows as 67%; with no attempts the dash is shown instead
        // of a percentage.
        FinishRateDisplay = total > 0 ? ((int)Math.Round(rate * 100)).ToString(System.Globalization.CultureInfo.CurrentCulture) + "%" : "—";
        PossibleSaveDisplay = EvmeRen.Helpers.SpeedrunTimeFormat.Format(possible);

        RecentAttempts.Clear();
        // Newest first, capped at eight; each row gets the PB so it can compare its time against
        // it.
        foreach (var a in attempts.OrderByDescending(x => x.StartedUtc).Take(8))
            RecentAttempts.Add(new Speedrun.SpeedrunRecentAttemptViewModel(a, pb));
        OnPropertyChanged(nameof(HasRecentAttempts));
        OnPropertyChanged(nameof(HasNoRecentAttempts));

        // Chart and table are rebuilt from the same attempt list read above.
        BuildPbChart(attempts);
        BuildSegmentTable(splits, attempts);
    }

    /// <summary>Closes the game when the container is open; otherwise launches the game and arms
    /// the splits timer (opening the run stage when the overlay auto-starts).</summary>
    private async System.Threading.Tasks.Task LaunchOrCloseGameAsync()
    {
        // The one button toggles: with the container open it closes the game; otherwise it
        // launches, arms and refreshes the label.
        if (_containerController?.IsOpen ?? false)
        {
            _containerController.CloseGame();
        }
        else
        {
            // openStage is true here, so the container or stage opens when the auto-start
            // preference is on.
            await LaunchAndArmAsync(openStage: true);
            OnPropertyChanged(nameof(LaunchAndArmLabel));
        }
    }
    /// <summary>
    /// Refreshes the container-derived properties and command states, then starts a recording the
    /// user armed earlier.
    /// </summary>
    private void OnContainerControllerOpened(object? sender, System.EventArgs e)
    {
        OnPropertyChanged(nameof(IsContainerOpen));
        OnPropertyChanged(nameof(ContainerWindowHandle));
        OnPropertyChanged(nameof(GameWindowHandle));
        OnPropertyChanged(nameof(LaunchAndArmLabel));
        CommandManager.InvalidateRequerySuggested();
        if (_recordArmed) TryStartArmedRecording();  // start the armed capture
    }
    /// <summary>
    /// Tears the run down when the container closes: resets an active timer, disarms hotkeys, stops
    /// recording and clears the armed request.
    /// </summary>
    private void OnContainerControllerClosed(object? sender, System.EventArgs e)
    {
        // Closing the container resets a running or paused timer, disarms the hotkeys
        // and stops any recording.
        try
        {
            // Without an engine the phase falls back to the enum's zero value, and only Running
            // and Paused trigger the reset below.
            var phase = _engine?.Snapshot().Phase ?? 0;
            if (phase == SpeedrunRunPhase.Running || phase == SpeedrunRunPhase.Paused)
                _engine?.Reset(false);
        }
        catch { /* never let the engine call break the UI event */ }
        _controller?.Disarm();
        IsArmed = false;
        // The stop is not awaited, so the rest of the teardown proceeds at once.
        if (_recording?.IsRecording ?? false) _ = _recording.StopOnlyAsync();
        // Cleared so a later capture outside the container does not inherit the container
        // preference.
        if (_recording is not null) _recording.PreferDisplayCapture = false;
        _recordArmed = false;
        OnPropertyChanged(nameof(LaunchAndArmLabel));
        OnPropertyChanged(nameof(IsContainerOpen));
        OnPropertyChanged(nameof(ContainerWindowHandle));
        OnPropertyChanged(nameof(GameWindowHandle));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Launches the game and arms the controller with the category's splits and attempt history; a
    /// failed launch returns without arming or opening anything.
    /// </summary>
    private async System.Threading.Tasks.Task LaunchAndArmAsync(bool openStage = true)
    {
        if (_target is null) return;
        // No ConfigureAwait here, so the continuation resumes on the captured context, which keeps
        // the property writes below on the UI thread.
        var ok = await _launchService.LaunchAsync(_target);
        if (!ok) return;
        if (_controller is not null && _selectedCategory is not null)
        {
            var splits = _dataStore.GetSplits(_selectedCategory.Id);
            var history = _dataStore.GetAttempts(_target.Id, _selectedCategory.Id);
            // Arming needs both a controller and a category; without them IsArmed is still set
            // below, but no hotkeys run.
            _controller.Arm(_target, _selectedCategory, splits, history);
        }
        // Rebuilt on arm so the hint reflects hotkeys changed since construction.
        HotkeyHint = BuildHotkeyHint();
        IsArmed = true;
        // The stage or container opens only when the caller asks for it and the auto-start
        // preference is on.
        if (openStage && EvmeRen.Helpers.SpeedrunPreferences.AutoStartOverlay)
        {
            if (_containerController is not null)
            {   // Container path: apply the per-game layouts, then open the container.
                await ApplyPerGameLayoutsAsync().ConfigureAwait(true);
                await _containerController.OpenAsync(_target, _selectedCategory, false);
            }
            else if (_stageController is not null)
            {   // FALLBACK without a container controller: the stage overlay.
                 await _stageController.OpenAsync(_target, _selectedCategory);
            }
        }
    }

    /// <summary>
    /// The "Overlay" parameter toggles the floating overlay; otherwise retro targets start the
    /// injected overlay and other targets toggle the stage window.
    /// </summary>
    private async System.Threading.Tasks.Task StartOverlayAsync(object? mode)
    {
        if (_target is null) return;
        // "Overlay" toggles the floating splits overlay window; no parameter keeps the stage path.
        if (mode as string == "Overlay")
        {
            // The overlay needs a category; without one the command does nothing.
            if (_overlayController is not null && _selectedCategory is not null)
                await _overlayController.ToggleAsync(_target, _selectedCategory);
            return;
        }
        // For retro targets this starts the injected overlay without toggling it off.
        bool isRetro = _target.Source is RetroGame;
        if (isRetro)
        {
            _injectedOverlay?.Start(_target, _selectedCategory);
            return;
        }
        if (_stageController is null) return;
        // Opens the stage if closed, closes it if open.
        if (_stageController.IsOpen)
            _stageController.Close();
        else
            await _stageController.OpenAsync(_target, _selectedCategory);
    }

    /// <summary>
    /// Subscribed in the constructor; kept as a no-op.
    /// </summary>
    private void OnStageUnavailable()
    {
        // Nothing for the dashboard to update.
    }

    /// <summary>Assembles the submission for the latest clear and asks the host to show the review.
    /// If not signed in, asks for sign-in instead.</summary>
    private async System.Threading.Tasks.Task RequestSubmitLatestAsync()
    {
        // Submission needs a target, category and submission service; without a connected
        // speedrun.com account the host is asked to sign in instead.
        if (_target is null || _selectedCategory is null || _submissionService is null) return;
        if (!_submissionService.IsSpeedrunComConnected)
        {
            SubmitSignInRequested?.Invoke();
            return;
        }
        var attempts = _dataStore.GetAttempts(_target.Id, _selectedCategory.Id);
        SpeedrunAttempt? latest = null;
        var justFinished = _lastFinishedAttempt;
        // The attempt the engine just finished wins if it was completed without a reset and
        // belongs to the current target and category (ids compared case-insensitively).
        if (justFinished is not null && justFinished.Completed && !justFinished.Reset &&
            string.Equals(justFinished.TargetId, _target.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(justFinished.CategoryId, _selectedCategory.Id, StringComparison.OrdinalIgnoreCase))
        {
            // The stored copy with the same id is preferred over the in-memory one; the in-memory
            // one is used if the store does not have it.
            latest = attempts.FirstOrDefault(a => a.Id == justFinished.Id) ?? justFinished;
        }
        // Otherwise the newest completed, non-reset attempt from the store is used.
        latest ??= attempts
            .Where(a => a.Completed && !a.Reset)
            .OrderByDescending(a => a.StartedUtc)
            .FirstOrDefault();
        if (latest is null)
        {
            NotificationRequested?.Invoke(L("Speedrun_SubmitRun"), L("Speedrun_Submit_NoRun"));
            return;
        }
        // The package is assembled before the dialog is requested, so the review opens with its
        // content ready.
        var package = await _submissionService.AssembleAsync(latest, _target, _selectedCategory).ConfigureAwait(true);
        SubmitDialogRequested?.Invoke(new SubmissionReviewViewModel(_submissionService, package, _target, _selectedCategory));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling member's name when no name is passed; most calls here
    /// pass nameof explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? n = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>Applies the per-game stream layout and splits look (when one is saved) before
    /// the container opens. Failures are swallowed because this wiring is optional.</summary>
    private async System.Threading.Tasks.Task ApplyPerGameLayoutsAsync()
    {
        // Reads the per-game choice and applies its stream layout and splits look; any missing
        // store, missing layout or exception leaves the current look unchanged.
        try
        {
            if (_target is null) return;
            var gameLayoutStore = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunGameLayoutStore>();
            if (gameLayoutStore is null) return;
            await gameLayoutStore.EnsureLoadedAsync().ConfigureAwait(true);
            // The choice holds optional ids; an empty id skips that part.
            var choice = gameLayoutStore.GetForTarget(_target.Id);

            if (!string.IsNullOrEmpty(choice.StreamLayoutId))
            {
                var streamStore = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunStreamLayoutStore>();
                if (streamStore is not null)
                {
                    await streamStore.EnsureLoadedAsync().ConfigureAwait(true);
                    // Layouts are matched by id; an id with no matching layout applies nothing.
                    var layout = streamStore.All.FirstOrDefault(l => l.Id == choice.StreamLayoutId);
                    if (layout is not null)
                    {
                        // The snapshot is applied to the container layout store and the layout is
                        // then marked active in the stream layout store.
                        EvmeRen.Helpers.SpeedrunContainerLayoutStore.ApplySnapshot(layout);
                        await streamStore.SetActiveAsync(layout.Id).ConfigureAwait(true);
                    }
                }
            }

            if (!string.IsNullOrEmpty(choice.SplitsPresetId))
            {
                var themeService = App.Services.GetService<EvmeRen.Services.Speedrun.StageThemeService>();
                if (themeService is not null)
                {
                    await themeService.InitializeAsync().ConfigureAwait(true);
                    // Built-in presets are searched before saved ones.
                    var preset = ResolveSplitsPreset(themeService, choice.SplitsPresetId);
                    if (preset?.Theme is not null)
                        themeService.ApplyRunLook(preset.Theme.Clone());
                }
            }
        }
        catch { /* intentional: optional wiring */ }
    }

    /// <summary>Finds a splits preset by id among the built-ins, then the saved user presets.</summary>
    private static EvmeRen.Models.Speedrun.StageThemePreset? ResolveSplitsPreset(
        EvmeRen.Services.Speedrun.StageThemeService themeService, string presetId)
    {
        // Built-ins win when a saved preset shares an id; no match returns null.
        foreach (var p in themeService.GetBuiltInPresets())
            if (p.Id == presetId) return p;
        var saved = themeService.Global?.SavedPresets;
        if (saved is not null)
        {
            foreach (var p in saved)
                if (p.Id == presetId) return p;
        }
        return null;
    }

    /// <summary>Fire-and-forget: fills the splits-preset and stream-layout choices and selects the
    /// per-game (or active) ones, with persistence suppressed while the backing fields are set.
    /// Failures are swallowed because the per-game store wiring is optional.</summary>
    private async System.Threading.Tasks.Task InitializePerGameLayoutsAsync()
    {
        // Fills both combo lists, then selects the per-game choices; for stream layouts the
        // store's active layout is the fallback when no per-game choice exists.
        try
        {
            if (_target is null) return;

            // Splits presets: built-ins + saved user presets.
            SplitsLayoutOptions.Clear();
            var themeService = App.Services.GetService<EvmeRen.Services.Speedrun.StageThemeService>();
            if (themeService is not null)
            {
                await themeService.InitializeAsync().ConfigureAwait(true);
                foreach (var p in themeService.GetBuiltInPresets()) SplitsLayoutOptions.Add(p);
                // A null saved-preset list adds nothing.
                foreach (var p in themeService.Global?.SavedPresets ?? []) SplitsLayoutOptions.Add(p);
            }

            // Stream Layouts — engine-default + user layouts.
            var streamStore = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunStreamLayoutStore>();
            StreamLayoutOptions.Clear();
            if (streamStore is not null)
            {
                await streamStore.EnsureLoadedAsync().ConfigureAwait(true);
                foreach (var l in streamStore.All) StreamLayoutOptions.Add(l);
            }

            var gameLayoutStore = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunGameLayoutStore>();
            PerGameLayoutChoice? choice = null;
            if (gameLayoutStore is not null)
            {
                await gameLayoutStore.EnsureLoadedAsync().ConfigureAwait(true);
                choice = gameLayoutStore.GetForTarget(_target.Id);
            }

            // Suppress the follow-on store writes while we set the backing fields.
            _suppressLayoutPersist = true;
            // Backing fields are written directly, so the setters' persistence calls do not run;
            // unmatched ids leave the selection null.
            _selectedSplitsLayout = !string.IsNullOrEmpty(choice?.SplitsPresetId)
                ? SplitsLayoutOptions.FirstOrDefault(p => p.Id == choice!.SplitsPresetId)
                : null;
            _selectedStreamLayout = !string.IsNullOrEmpty(choice?.StreamLayoutId)
                ? StreamLayoutOptions.FirstOrDefault(l => l.Id == choice!.StreamLayoutId)
                : streamStore?.Active is { } active
                    ? StreamLayoutOptions.FirstOrDefault(l => l.Id == active.Id)
                    : null;
            _suppressLayoutPersist = false;

            // Announced after both fields are set so the combos read the final selection.
            OnPropertyChanged(nameof(SelectedSplitsLayout));
            OnPropertyChanged(nameof(SelectedStreamLayout));
        }
        catch { /* intentional: optional wiring */ }
    }

    /// <summary>Persists the per-game splits-layout choice on combo change.</summary>
    private async System.Threading.Tasks.Task PersistSplitsChoiceAsync(EvmeRen.Models.Speedrun.StageThemePreset? preset)
    {
        // Writes the splits choice for the current target; a null preset passes a null id.
        try
        {
            if (_target is null) return;
            var store = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunGameLayoutStore>();
            if (store is null) return;
            await store.SetSplitsAsync(_target.Id, preset?.Id).ConfigureAwait(true);
        }
        catch { /* intentional: optional wiring */ }
    }

    /// <summary>Persists the per-game stream-layout choice on combo change.</summary>
    private async System.Threading.Tasks.Task PersistStreamChoiceAsync(EvmeRen.Models.Speedrun.SpeedrunStreamLayout? layout)
    {
        // Same as PersistSplitsChoiceAsync, for the stream layout.
        try
        {
            if (_target is null) return;
            var store = App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunGameLayoutStore>();
            if (store is null) return;
            await store.SetStreamAsync(_target.Id, layout?.Id).ConfigureAwait(true);
        }
        catch { /* intentional: optional wiring */ }
    }

    /// <summary>
    /// Written by OnEngineStateChanged on each engine state and reset by LoadAsync.
    /// </summary>
    public string LiveTimerDisplay
    {
        get => _liveTimerDisplay;
        private set { _liveTimerDisplay = value; OnPropertyChanged(nameof(LiveTimerDisplay)); }
    }

    /// <summary>
    /// Idle and any phase not listed show the ready label.
    /// </summary>
    public string RunPhaseLabel
    {
        get
        {
            return _lastPhase switch
            {
                SpeedrunRunPhase.Running  => L("Speedrun_PhaseLive"),
                SpeedrunRunPhase.Paused   => L("Speedrun_PhasePaused"),
                SpeedrunRunPhase.Finished => L("Speedrun_PhaseFinished"),
                _                         => L("Speedrun_PhaseReady"),
            };
        }
    }

    /// <summary>
    /// Shows a one-based split number clamped to the split count; example: index 2 of 5 gives 3 and
    /// 5, and an index past the last split still gives 5 and 5. Empty when there are no splits.
    /// </summary>
    public string LiveSplitLabel => _lastSplitCount > 0
        ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        L("Speedrun_SplitProgressFormat"),
                        Math.Min(_lastCurrentSplitIndex + 1, _lastSplitCount),
                        _lastSplitCount)
        : string.Empty;

    private string _liveDeltaDisplay = string.Empty;
    public string LiveDeltaDisplay
    {
        get => _liveDeltaDisplay;
        private set { _liveDeltaDisplay = value; OnPropertyChanged(nameof(LiveDeltaDisplay)); }
    }

    public bool HasLiveDelta
    {
        get => _hasLiveDelta;
        private set { _hasLiveDelta = value; OnPropertyChanged(nameof(HasLiveDelta)); }
    }

    /// <summary>
    /// Starts in the ahead state until the engine reports otherwise.
    /// </summary>
    private bool _liveDeltaIsAhead = true;
    /// <summary>True when the LiveDelta pill should render in the "ahead of comparison" color.</summary>
    public bool LiveDeltaIsAhead
    {
        get => _liveDeltaIsAhead;
        private set { _liveDeltaIsAhead = value; OnPropertyChanged(nameof(LiveDeltaIsAhead)); }
    }

    // True when the current segment is a new Gold (beat the all-time best segment).
    public bool LiveIsGold
    {
        get => _liveIsGold;
        private set { _liveIsGold = value; OnPropertyChanged(nameof(LiveIsGold)); }
    }

    /// <summary>
    /// Set in the constructor, on arming and on language change.
    /// </summary>
    private string _hotkeyHint = string.Empty;
    public string HotkeyHint
    {
        get => _hotkeyHint;
        private set { _hotkeyHint = value; OnPropertyChanged(nameof(HotkeyHint)); }
    }

    public int LiveDeltaColorState
    {
        get => _liveDeltaColorState;
        private set
        {
            // The equality check avoids a notification on every timer tick when the color is
            // unchanged.
            if (_liveDeltaColorState == value) return;
            _liveDeltaColorState = value;
            OnPropertyChanged(nameof(LiveDeltaColorState));
        }
    }

    // The engine fires StateChanged from a background timer tick — every UI-bound
    // property write here must be marshalled to the WPF dispatcher, or the bindings
    // throw cross-thread update exceptions (and WPF state gets mutated off-thread).
    private void OnEngineStateChanged(EvmeRen.Models.Speedrun.SpeedrunEngineState s)
    {
        // The snapshot s is captured by the lambda, so the queued update uses the state as it was
        // when the event fired.
        RunOnUi(() =>
        {
            // The timer shows real-time milliseconds from the engine.
            LiveTimerDisplay = EvmeRen.Helpers.SpeedrunTimeFormat.Format(s.RtaMs);
            _lastPhase = s.Phase;
            OnPropertyChanged(nameof(RunPhaseLabel));
            // P14 (H14): HasFinishedRun is driven here, independent of RecomputeStats.
            HasFinishedRun = s.Phase == SpeedrunRunPhase.Finished;
            _lastSplitCount = s.SplitCount;
            _lastCurrentSplitIndex = s.CurrentSplitIndex;
            OnPropertyChanged(nameof(LiveSplitLabel));

            // No delta is shown until the engine has a comparison value for the current split.
            HasLiveDelta = s.LiveDeltaMs.HasValue;
            LiveDeltaDisplay = s.LiveDeltaMs.HasValue
                ? EvmeRen.Helpers.SpeedrunTimeFormat.FormatDelta(s.LiveDeltaMs)
                : string.Empty;
            LiveDeltaIsAhead = s.LiveIsAhead;
            LiveIsGold = s.LiveIsGold;
            // Gold outranks ahead, so a new gold segment shows the gold color even when the run is
            // also ahead.
            LiveDeltaColorState = !s.LiveDeltaMs.HasValue ? 0  // neutral / no comparison yet
                : s.LiveIsGold ? 3                              // new Gold   (SpeedrunGold)
                : s.LiveIsAhead ? 1                             // on route   (SpeedrunAhead)
                : 2;                                            // losing time (SpeedrunBehind)

            // One-time "Gold" toast when a FRESH gold segment is achieved. GoldSplitsCount
            // accumulates within a run, so fire once per rising edge of the count; reset
            // the edge detector whenever a new run begins.
            int goldNow = 0;
            // Counts reached splits marked gold in this snapshot.
            foreach (var sp in s.Splits) if (sp.IsReached && sp.IsGold) goldNow++;
            // Example: golds 0 to 1 toast once; 1 to 1 does nothing; an undo from 2 to 1 lowers
            // the lock, so reaching 2 again toasts again; Idle resets the count to zero.
            if (s.Phase == SpeedrunRunPhase.Idle)
            {
                _goldLockedCount = 0;
            }
            else if (goldNow > _goldLockedCount)
            {
                _goldLockedCount = goldNow;
                GoldAchieved?.Invoke();
            }
            else if (goldNow < _goldLockedCount)
            {
                _goldLockedCount = goldNow;
            }
        });
    }

    // ------------------------------------------------------------------
    // Per-game layout field storage
    // ------------------------------------------------------------------
    private EvmeRen.Models.Speedrun.StageThemePreset? _selectedSplitsLayout;
    /// <summary>
    /// Backing fields for the layout combos; InitializePerGameLayoutsAsync writes them directly.
    /// </summary>
    private EvmeRen.Models.Speedrun.SpeedrunStreamLayout? _selectedStreamLayout;
    /// <summary>
    /// True while InitializePerGameLayoutsAsync seeds the selections, so the setters do not write
    /// those seeded values back to the store.
    /// </summary>
    private bool _suppressLayoutPersist;

    /// <summary>Bound to the splits preset combo; a user change is persisted to the per-game
    /// layout store.</summary>
    public EvmeRen.Models.Speedrun.StageThemePreset? SelectedSplitsLayout
    {
        get => _selectedSplitsLayout;
        set
        {
            // Compared by reference, so only a different preset instance is persisted.
            if (ReferenceEquals(_selectedSplitsLayout, value)) return;
            _selectedSplitsLayout = value;
            OnPropertyChanged(nameof(SelectedSplitsLayout));
            if (_suppressLayoutPersist) return;
            // Not awaited; persistence failures are swallowed in PersistSplitsChoiceAsync.
            PersistSplitsChoiceAsync(value);
        }
    }

    /// <summary>Bound to the stream layout combo; a user change is persisted to the per-game
    /// layout store.</summary>
    public EvmeRen.Models.Speedrun.SpeedrunStreamLayout? SelectedStreamLayout
    {
        get => _selectedStreamLayout;
        set
        {
            // Same reference check as SelectedSplitsLayout.
            if (ReferenceEquals(_selectedStreamLayout, value)) return;
            _selectedStreamLayout = value;
            OnPropertyChanged(nameof(SelectedStreamLayout));
            if (_suppressLayoutPersist) return;
            // Not awaited; failures are swallowed in PersistStreamChoiceAsync.
            PersistStreamChoiceAsync(value);
        }
    }

}
