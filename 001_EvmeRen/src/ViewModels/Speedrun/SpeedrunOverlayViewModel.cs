using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Services.Economy;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.ViewModels.Speedrun
{
    /// <summary>
    /// V1-A.2 — live binding hub for the overlay window. Subscribes to the
    /// <see cref="SpeedrunTimerEngine"/> and re-publishes each snapshot as
    /// formatted strings + flags the XAML reads directly.
    ///
    /// State changes (e.g. Idle → Running, Paused → Running) are marshalled
    /// onto the UI thread before property notifications fire so the binder
    /// doesn't see a cross-thread <c>PropertyChanged</c>.
    ///
    /// V1-A.5 — also exposes the per-target overlay config (preset, ghost,
    /// visible components) + commands for the floating Properties panel.
    /// </summary>
    public sealed class SpeedrunOverlayViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Null means the engine-less preview: no snapshots, no render-loop hook, and
        /// SeedPreviewSample fills the bindings instead.
        /// </summary>
        private readonly SpeedrunTimerEngine?   _engine;
        private readonly SpeedrunOverlayStore?  _store;
        private readonly SpeedrunRecordingService? _recording;     // V1-B.10 — REC LIVE dot
        private readonly HeartRateService?      _heartRate;       // V2-B.5 — HR readout
        private readonly StageThemeService?     _stageTheme;      // V2 — Stage layout JSON theme (background, title color, splits font/size)
        /// <summary>
        /// Each flag pairs one subscription with its unsubscribe in Dispose, so LoadForTargetAsync
        /// can run again without adding the same handler twice.
        /// </summary>
        private bool _subscribed;
        private bool _recSubscribed;
        private bool _hrSubscribed;
        private bool _themeSubscribed;

        public SpeedrunOverlayViewModel(SpeedrunTimerEngine? engine, SpeedrunOverlayStore? store)
        {
            _engine    = engine;
            _store     = store;
            // Located, not injected: keeps ~10 cascade call sites across the
            // speedrun stack untouched. GetService returns null in preview.
            _recording = App.Services.GetService<SpeedrunRecordingService>();
            _heartRate = App.Services.GetService<HeartRateService>();
            _stageTheme = App.Services.GetService<StageThemeService>();

            Splits = new ObservableCollection<SpeedrunOverlaySplitViewModel>();

            SetPresetCommand = new RelayCommand(p => ApplyPreset(p as string ?? "Standard"));
            ToggleGhostCommand = new RelayCommand(_ => IsGhost = !IsGhost);
            ToggleComponentCommand = new RelayCommand(p => ToggleComponent(p as string));
            CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke());

            LanguageChangeListener.Attach(this, () =>
            {
                // An empty property name tells WPF bindings that every property changed, so all
                // localized text (ComparisonLabel and the rest) is read again.
                OnPropertyChanged(string.Empty);
                // Repaint the Studio preview sample (not engine-driven) in the new language.
                if (_engine == null) SeedPreviewSample();
            });
        }

        /// <summary>Request the owner window to close (overlay host observes).</summary>
        public event System.Action? CloseRequested;

        public ICommand CloseCommand { get; }

        // ───── Bindable state ─────

        public string TitleText { get => _titleText; private set { _titleText = value; OnPropertyChanged(); } }
        public string CategoryName { get => _categoryName; private set { _categoryName = value; OnPropertyChanged(); } }

        /// <summary>Target key / cover art (Boxart). Null → overlay shows a styled placeholder.</summary>
        public BitmapImage? HeaderImage
        {
            get => _headerImage;
            private set { _headerImage = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasHeaderImage)); }
        }
        public bool HasHeaderImage => _headerImage is not null;

        public string ComparisonLabel => ResolveComparisonLabel(_comparisonKey);

        public string PbText { get => _pbText; private set { _pbText = value; OnPropertyChanged(); } }

        /// <summary>True once the engine produced at least one split (drives empty vs list visibility).</summary>
        public bool HasSplits
        {
            get => _hasSplits;
            private set { if (_hasSplits != value) { _hasSplits = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasNoSplits)); } }
        }

        public bool HasNoSplits => !_hasSplits;

        /// <summary>Run attempt label, e.g. "#42".</summary>
        public string AttemptText { get => _attemptText; private set { _attemptText = value; OnPropertyChanged(); } }

        public string PrimaryTimerText { get => _primaryTimerText; private set { _primaryTimerText = value; OnPropertyChanged(); } }

        public SpeedrunDeltaKind PrimaryDeltaKind
        {
            get => _primaryDeltaKind;
            private set { if (_primaryDeltaKind != value) { _primaryDeltaKind = value; OnPropertyChanged(); } }
        }

        public string SegmentTimerText { get => _segmentTimerText; private set { _segmentTimerText = value; OnPropertyChanged(); } }

        /// <summary>Active-split live delta text, e.g. "-0:02.1" / "+0:12.3" (empty while a run isn't running).</summary>
        public string LiveDeltaText { get => _liveDeltaText; private set { _liveDeltaText = value; OnPropertyChanged(); } }

        public SpeedrunDeltaKind LiveDeltaKind
        {
            get => _liveDeltaKind;
            private set { if (_liveDeltaKind != value) { _liveDeltaKind = value; OnPropertyChanged(); } }
        }

        public bool HasLiveDelta
        {
            get => _hasLiveDelta;
            private set { if (_hasLiveDelta != value) { _hasLiveDelta = value; OnPropertyChanged(); } }
        }

        public string SobText { get => _sobText; private set { _sobText = value; OnPropertyChanged(); } }
        public string BptText { get => _bptText; private set { _bptText = value; OnPropertyChanged(); } }
        public string PossibleSaveText { get => _possibleSaveText; private set { _possibleSaveText = value; OnPropertyChanged(); } }

        /// <summary>Predicted run time ("Est…") as formatted text.</summary>
        public string PaceText { get => _paceText; private set { _paceText = value; OnPropertyChanged(); } }

        public string PbChanceText { get => _pbChanceText; private set { _pbChanceText = value; OnPropertyChanged(); } }
        public string PrevSegText { get => _prevSegText; private set { _prevSegText = value; OnPropertyChanged(); } }

        // WR / world record: there is no world-record source here, so the text
        // is a fixed "—" placeholder; the ShowWr visibility flag still toggles
        // the block as configured.
        public string WrText { get; } = "—";

        /// <summary>V1-B.10 — REC LIVE dot state: true while the floating
        /// recording window is open (there's no stop-without-run-end path).</summary>
        public bool IsRecording
        {
            get => _isRecording;
            set
            {
                if (_isRecording == value) return;
                _isRecording = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RecActive));
            }
        }

        /// <summary>Bindable REC LIVE visibility: config toggle AND live state.</summary>
        public bool RecActive => ShowRecLive && IsRecording;

        /// <summary>
        /// V1-B.12 — Twitch-LIVE dot state; false by default. Bound by the
        /// Layout Builder LIVE indicator.
        /// </summary>
        public bool IsLive
        {
            get => _isLive;
            set
            {
                if (_isLive == value) return;
                _isLive = value;
                OnPropertyChanged();
            }
        }

        /// <summary>V2-B.5 — heart icon bpm readout; "--" while closed.</summary>
        public string HeartRateBpmText
        {
            get => _heartRateBpmText;
            private set { if (_heartRateBpmText != value) { _heartRateBpmText = value; OnPropertyChanged(); } }
        }

        /// <summary>V2-B.5 — heart block visible while a source is open or connecting.</summary>
        public bool HasHeartRate
        {
            get => _hasHeartRate;
            private set { if (_hasHeartRate != value) { _hasHeartRate = value; OnPropertyChanged(); } }
        }

        // V2 — Stage theme. Defaults match the design until a theme supplies values.
        private Brush _stageBackgroundBrush = new SolidColorBrush(Color.FromArgb(0xE6, 0x08, 0x0A, 0x0B));
        private Brush? _stageBackgroundImageBrush;
        private Brush _stageTitleBrush = Brushes.White;
        private FontFamily _stageSplitsFont = new("Segoe UI");
        private double _stageSplitsFontSize = 16;
        private double _stageTimerFontSize = 40;

        public Brush StageBackgroundBrush { get => _stageBackgroundBrush; private set { _stageBackgroundBrush = value; OnPropertyChanged(); } }

        /// <summary>V2 — Pro-only background image; null when none / free / unreadable.</summary>
        public Brush? StageBackgroundImageBrush
        {
            get => _stageBackgroundImageBrush;
            private set { _stageBackgroundImageBrush = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasStageBackgroundImage)); }
        }

        public bool HasStageBackgroundImage => _stageBackgroundImageBrush is not null;

        public Brush StageTitleBrush { get => _stageTitleBrush; private set { _stageTitleBrush = value; OnPropertyChanged(); } }
        public FontFamily StageSplitsFont { get => _stageSplitsFont; private set { _stageSplitsFont = value; OnPropertyChanged(); } }
        public double StageSplitsFontSize { get => _stageSplitsFontSize; private set { if (_stageSplitsFontSize != value) { _stageSplitsFontSize = value; OnPropertyChanged(); } } }
        public double StageTimerFontSize { get => _stageTimerFontSize; private set { if (_stageTimerFontSize != value) { _stageTimerFontSize = value; OnPropertyChanged(); } } }

        /// <summary>V3-D.1 — extra user-image elements from the active theme; re-synced on theme change.</summary>
        public ObservableCollection<StageCustomElementViewModel> StageCustomElements { get; } = new();

        /// <summary>Pushes a theme's visual values into the bindable properties.</summary>
        private void ApplyStageTheme(StageLayoutTheme? t)
        {
            if (t == null) return;
            // A colour that is missing or won't parse keeps the current brush instead of clearing
            // it, so a partial theme never blanks the background.
            StageBackgroundBrush = HexToBrush(t.BackgroundColor, t.BackgroundOpacity) ?? StageBackgroundBrush;
            // This is assigned on every theme apply, including null, so turning off Pro or
            // removing the image path drops any earlier image.
            StageBackgroundImageBrush = BuildStageBackgroundImageBrush(t);
            StageTitleBrush = HexToBrush(t.TitleColor, 1) ?? StageTitleBrush;
            if (!string.IsNullOrWhiteSpace(t.SplitsFontFamily))
            {
                // FontFamily can throw on a malformed name; the last good face stays in place.
                try { StageSplitsFont = new FontFamily(t.SplitsFontFamily); } catch { /* unknown font → keep face */ }
            }
            // Zero or negative sizes mean "not set" and leave the current size alone.
            if (t.SplitsFontSize > 0) StageSplitsFontSize = t.SplitsFontSize;
            if (t.TimerFontSize > 0) StageTimerFontSize = t.TimerFontSize;

            // The collection is rebuilt from scratch on every theme apply; elements are not reused
            // or matched across themes.
            StageCustomElements.Clear();
            if (t.CustomElements != null)
                foreach (var ce in t.CustomElements) StageCustomElements.Add(new StageCustomElementViewModel(ce));
        }

        /// <summary>
        /// Pro-gated, hardened image brush for the theme background:
        /// size-gated decode, Stretch.Uniform into a square inscribed Viewport
        /// (so the window bounds clip within and never distort), BackgroundImageScale
        /// shrinks the inscribed share, BackgroundOpacity scales brush.Opacity,
        /// frozen from any thread. Free/none/decode-failure → null (solid brush).
        /// </summary>
        private Brush? BuildStageBackgroundImageBrush(StageLayoutTheme t)
        {
            if (!IsProMemberActive() || string.IsNullOrWhiteSpace(t.BackgroundImagePath)) return null;
            try
            {
                // The decode is capped at 800 (the same gate LoadArtPath uses with 120) so a huge
                // file can't inflate memory; null means it could not be read.
                var img = GatedBitmap.FromFile(t.BackgroundImagePath, 800);
                if (img is null) return null;

                // A scale of zero or below counts as unset (1.0). The result is then held to
                // 0.1–3.0.
                double scale = t.BackgroundImageScale <= 0 ? 1.0 : t.BackgroundImageScale;
                scale = Math.Clamp(scale, 0.1, 3.0);
                double opacity = Math.Clamp(t.BackgroundOpacity, 0.0, 1.0);
                // Centres the viewport. For example, scale 0.5 gives inset 0.25, a rect of (0.25,
                // 0.25, 0.5, 0.5); scale 2.0 gives inset -0.5, so the image spills past the bounds
                // on every side and is clipped.
                double inset = (1.0 - scale) / 2.0;

                var brush = new ImageBrush(img)
                {
                    Stretch = Stretch.Uniform,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center,
                    ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
                    Viewport = new Rect(inset, inset, scale, scale),
                    TileMode = TileMode.None,
                    Opacity = opacity,
                };
                // Frozen so the brush can be built on any thread and handed to UI bindings.
                brush.Freeze();
                return brush;
            }
            catch { return null; }  // never throws; overlay falls back to solid brush
        }

        private static bool IsProMemberActive()
        {
            // Any failure, including a missing service, counts as not Pro.
            try { return App.Services?.GetService<EntitlementsService>()?.IsPro == true; }
            catch { return false; }
        }

        /// <summary>Parses #RRGGBB/#AARRGGBB (leniently) into a solid, frozen brush.</summary>
        private static Brush? HexToBrush(string? hex, double opacity)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            try
            {
                // ConvertFromString accepts more than hex (for example named colours), so anything
                // that doesn't yield a Color is rejected.
                var converted = ColorConverter.ConvertFromString(hex);
                if (converted is not Color c) return null;
                double o = Math.Clamp(opacity, 0.0, 1.0);
                // Multiplies the colour's own alpha rather than replacing it. For example,
                // #80FFFFFF at opacity 0.5 gives A = round(128 × 0.5) = 64.
                c.A = (byte)Math.Round(c.A * o);
                var brush = new SolidColorBrush(c);
                brush.Freeze();
                return brush;
            }
            catch { return null; }
        }

        /// <summary>
        /// Theme saves can come from any thread, so the apply is marshalled to the UI thread.
        /// </summary>
        private void OnStageThemeChanged(object? sender, StageLayoutTheme t) => RunOnUi(() => ApplyStageTheme(t));

        public ObservableCollection<SpeedrunOverlaySplitViewModel> Splits { get; }

        /// <summary>Current split for parent-card emphasis (gold border). Null until first snapshot.</summary>
        public SpeedrunOverlaySplitViewModel? CurrentSplit { get => _currentSplit; private set { if (!ReferenceEquals(_currentSplit, value)) { _currentSplit = value; OnPropertyChanged(); } } }

        // ───── V1-A.5 Layout Builder state ─────

        public ICommand SetPresetCommand { get; }
        public ICommand ToggleGhostCommand { get; }
        public ICommand ToggleComponentCommand { get; }

        public bool ShowTitle => Visible(CompTitle, true);
        public bool ShowAttempts => Visible(CompAttempts, false);
        public bool ShowSplits => Visible(CompSplits, true);
        public bool ShowTimer => Visible(CompTimer, true);
        public bool ShowSegment => Visible(CompSegment, true);
        public bool ShowSob => Visible(CompSob, true);
        public bool ShowBpt => Visible(CompBpt, true);
        public bool ShowPossibleSave => Visible(CompPossibleSave, true);
        public bool ShowPace => Visible(CompPace, false);
        public bool ShowPbChance => Visible(CompPbChance, false);
        public bool ShowPrevSeg => Visible(CompPrevSeg, false);
        public bool ShowWr => Visible(CompWr, false);
        public bool ShowPoweredBy => Visible(CompPoweredBy, true);
        public bool ShowRecLive => Visible(CompRecLive, true);

        public bool IsGhost
        {
            get => _config.IsGhost;
            set
            {
                if (_config.IsGhost == value) return;
                _config.IsGhost = value;
                OnPropertyChanged();
                GhostChanged?.Invoke(value);
                SaveConfig();
            }
        }

        public string PresetKey
        {
            get => _config.PresetKey;
            private set { if (_config.PresetKey != value) { _config.PresetKey = value; OnPropertyChanged(); } }
        }

        public OverlayLayoutConfig Config => _config;

        /// <summary>
        /// Raised when IsGhost flips. The host window subscribes and applies it
        /// live (click-through + opacity), without coupling the VM to a window.
        /// </summary>
        public event System.Action<bool>? GhostChanged;

        /// <summary>
        /// Loads the per-target overlay layout then starts listening for engine
        /// snapshots. Must be awaited from the UI thread before first render so
        /// the visibility flags settle on the right defaults.
        ///
        /// ComparisonKey is captured from the selected category (PB or WR) so
        /// <see cref="ComparisonLabel"/> in the header reflects the user's
        /// active comparison without round-tripping through the engine.
        /// </summary>
        public async Task LoadForTargetAsync(SpeedrunTarget? target, SpeedrunCategory? category)
        {
            // The store key: if it stays empty, SaveConfig never persists anything.
            _targetId         = target?.Id ?? string.Empty;
            TitleText         = target?.Title ?? string.Empty;
            CategoryName      = category?.Name ?? string.Empty;
            HeaderImage       = LoadHeaderArt(target);
            // When there is no category, the comparison falls back to PersonalBest.
            _comparisonKey    = category?.ComparisonKey ?? "PersonalBest";
            OnPropertyChanged(nameof(ComparisonLabel));

            if (_store != null)
            {
                // ConfigureAwait(true) resumes on the UI thread, so the property notifications
                // that follow are raised there.
                await _store.EnsureLoadedAsync().ConfigureAwait(true);
                _config = _store.GetForTarget(_targetId);
            }
            // Raised even without a store, so bindings and the ghost host pick up the defaults.
            RaiseLayoutChanged();

            if (_engine != null && !_subscribed)
            {
                // Subscribe to real snapshots only; initial state arrives through Snapshot().
                _engine.StateChanged += OnEngineStateChanged;
                _subscribed = true;
            }

            // V1-B.10 — mirror the visible recording window into the REC LIVE
            // dot. OnRecordingStateChanged marshals to the UI thread internally.
            if (_recording != null && !_recSubscribed)
            {
                _recording.RecordingStateChanged += OnRecordingStateChanged;
                _recSubscribed = true;
                // Seeds the current state, because the event only reports later changes.
                IsRecording = _recording.IsRecording;
            }

            // V2-B.5 — HR readout: react to source edits while the overlay is
            // open, show the current state/value, and open the source now that
            // a run is being shown.
            if (_heartRate != null && !_hrSubscribed)
            {
                _heartRate.HeartRateChanged += OnHeartRateChanged;
                _heartRate.StateChanged += OnHeartRateStateChanged;
                _hrSubscribed = true;
                HasHeartRate = _heartRate.State != HeartRateState.Off;
                if (_heartRate.CurrentBpm is int bpm)
                    HeartRateBpmText = bpm.ToString(CultureInfo.CurrentCulture);
                // Fire-and-forget; any outcome arrives through the StateChanged and
                // HeartRateChanged handlers.
                _ = _heartRate.ApplySourceAsync();
            }

            // V2 — Stage theme: live-apply future saves, populate from the current theme (synchronous cache), then one off-thread disk catch-up in case it wasn't loaded yet at startup.
            if (_stageTheme != null && !_themeSubscribed)
            {
                _stageTheme.ThemeChanged += OnStageThemeChanged;
                _themeSubscribed = true;
                ApplyStageTheme(_stageTheme.Current);        // sync cache read — theme known before the first frame
                _ = _stageTheme.InitializeAsync();           // no-op when already loaded; one off-thread disk read at startup if not
            }

            // Pushes one snapshot straight away, since StateChanged fires only on later changes.
            if (_engine != null)
                OnEngineStateChanged(_engine.Snapshot());

            // Hooked last, after the engine subscription; it returns at once when there is no
            // engine.
            HookRenderLoop();
        }

        /// <summary>
        /// Fills the overlay with a fixed sample run for the engine-less preview.
        /// Does nothing when a live engine drives the overlay.
        /// </summary>
        public void SeedPreviewSample()
        {
            // A live engine owns every field, so sample values would be overwritten and could
            // flash on screen.
            if (_engine != null) return;

            TitleText = LocalizationManager.Instance["Speedrun_Preview_SampleGame"];
            CategoryName = "Any%";
            _comparisonKey = "PersonalBest";
            OnPropertyChanged(nameof(ComparisonLabel));
            AttemptText = "#42";
            PbText = "2:34.18";
            PrimaryTimerText = "1:12.45";
            PrimaryDeltaKind = SpeedrunDeltaKind.AheadGaining;
            LiveDeltaText = "-0:02.1";
            LiveDeltaKind = SpeedrunDeltaKind.AheadGaining;
            HasLiveDelta = true;
            SegmentTimerText = "0:24.05";
            SobText = "2:28.90";
            BptText = "2:30.44";
            PossibleSaveText = "0:05.28";

            Splits.Clear();
            Splits.Add(new SpeedrunOverlaySplitViewModel(LocalizationManager.Instance["Speedrun_Preview_Split1"])
            {
                ComparisonText = "0:50.00",
                TimeText = "0:47.90",
                DeltaText = "-0:02.1",
                DeltaKind = SpeedrunDeltaKind.AheadGaining,
                HasDelta = true,
                IsReached = true,
            });
            Splits.Add(new SpeedrunOverlaySplitViewModel(LocalizationManager.Instance["Speedrun_Preview_Split2"])
            {
                ComparisonText = "1:40.00",
                TimeText = "1:41.40",
                DeltaText = "+0:01.4",
                DeltaKind = SpeedrunDeltaKind.BehindLosing,
                HasDelta = true,
                IsReached = true,
            });
            var current = new SpeedrunOverlaySplitViewModel(LocalizationManager.Instance["Speedrun_Preview_Split3"])
            {
                ComparisonText = "2:34.18",
                TimeText = "2:31.05",
                DeltaText = "-0:03.1",
                DeltaKind = SpeedrunDeltaKind.Gold,
                HasDelta = true,
                IsReached = false,
                IsCurrent = true,
            };
            Splits.Add(current);
            CurrentSplit = current;
            HasSplits = true;

            // The same theme wiring as LoadForTargetAsync; the shared flag makes sure only one of
            // the two paths subscribes.
            if (_stageTheme != null && !_themeSubscribed)
            {
                _stageTheme.ThemeChanged += OnStageThemeChanged;
                _themeSubscribed = true;
                ApplyStageTheme(_stageTheme.Current);
                _ = _stageTheme.InitializeAsync();
            }
        }

        /// <summary>Seeds the preview sample, then applies the stored layout of the given target.</summary>
        public async Task SeedPreviewForTargetAsync(string targetId)
        {
            // Runs first so the sample content is present before the stored layout flags are
            // applied.
            SeedPreviewSample();
            if (_store != null && !string.IsNullOrEmpty(targetId))
            {
                await _store.EnsureLoadedAsync().ConfigureAwait(true);
                // Set only after the load, so a save requested during the await still goes to the
                // previous key.
                _targetId = targetId;
                _config = _store.GetForTarget(_targetId);
                RaiseLayoutChanged();
            }
        }

        private void HookRenderLoop()
        {
            if (_renderHooked || _engine == null) return;
            var dispatcher = Application.Current?.Dispatcher;
            // CompositionTarget.Rendering has to be attached on the UI thread, so off-thread calls
            // re-post themselves there.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                try { dispatcher.BeginInvoke(new Action(HookRenderLoop)); } catch { }
                return;
            }
            // Fires once per rendered frame, so the timer text updates at display rate for as long
            // as the hook is in place.
            CompositionTarget.Rendering += OnRendering;
            _renderHooked = true;
        }

        // Render-frame cadence only runs the cheap timer formatter (Snapshot is a
        // pure read); splits and status stay on engine-driven OnEngineStateChanged.
        private void OnRendering(object? sender, EventArgs e)
        {
            var engine = _engine;
            if (engine == null) return;
            var snap = engine.Snapshot();
            PrimaryTimerText = SpeedrunTimeFormat.Format(snap.RtaMs);
            PrimaryDeltaKind = snap.LiveDeltaKind;

            // Takes the highest cumulative time over the splits that have one, not the last
            // split's time, so gaps left by skipped splits still give the latest finished point.
            var prevCumulative = 0L;
            var splits = snap.Splits;
            for (int i = 0; i < splits.Count; i++)
            {
                var c = splits[i].LiveCumulativeMs;
                if (c.HasValue && c.Value > prevCumulative) prevCumulative = c.Value;
            }
            // Segment time is RTA minus the latest split. For example, RTA 72450 with a last split
            // at 48400 gives 24050 (0:24.05). It is clamped at 0 in case a cumulative time runs
            // ahead of RTA.
            SegmentTimerText = snap.Phase == SpeedrunRunPhase.Idle
                ? "—"
                : SpeedrunTimeFormat.Format(Math.Max(0L, snap.RtaMs - prevCumulative));

            HasLiveDelta = snap.LiveDeltaMs.HasValue;
            LiveDeltaText = snap.LiveDeltaMs.HasValue ? SpeedrunTimeFormat.FormatDelta(snap.LiveDeltaMs) : string.Empty;
            LiveDeltaKind = snap.LiveDeltaKind;
        }

        private void OnRecordingStateChanged(bool recording)
            => RunOnUi(() => IsRecording = recording);

        private void OnHeartRateChanged(int bpm) => RunOnUi(() =>
        {
            HeartRateBpmText = bpm.ToString(CultureInfo.CurrentCulture);
            HasHeartRate = true;
        });

        private void OnHeartRateStateChanged(HeartRateState state) => RunOnUi(() =>
        {
            HasHeartRate = state != HeartRateState.Off;
            // Off resets the text to "--" so an old bpm isn't shown; the other states keep the
            // last value.
            if (state == HeartRateState.Off) HeartRateBpmText = "--";
        });

        /// <summary>Persists the overlay window's new geometry into the per-target layout.</summary>
        public void UpdateBounds(double x, double y, double w, double h)
        {
            // Saved on every call, with no debouncing.
            _config.X = x; _config.Y = y; _config.Width = w; _config.Height = h;
            SaveConfig();
        }

        private void OnEngineStateChanged(SpeedrunEngineState s)
        {
            RunOnUi(() =>
            {
                // The whole body runs on the UI thread, because engine events may be raised on
                // other threads.
                AttemptText = "#" + s.AttemptNumber.ToString(CultureInfo.CurrentCulture);
                PbText = SpeedrunTimeFormat.Format(s.PersonalBestMs);
                SobText = SpeedrunTimeFormat.Format(s.SumOfBestMs);
                BptText = SpeedrunTimeFormat.Format(s.BestPossibleTimeMs);
                PossibleSaveText = SpeedrunTimeFormat.Format(s.PossibleTimeSaveMs);
                PaceText = SpeedrunTimeFormat.Format(s.PredictedFinalMs);
                // Rounded to a whole percent. For example, 63.6 shows as "64%"; a missing value
                // shows as "—".
                PbChanceText = s.PbChancePercent is double pct
                    ? ((int)Math.Round(pct)).ToString(CultureInfo.CurrentCulture) + "%"
                    : "—";
                PrevSegText = SpeedrunTimeFormat.Format(s.PreviousSegmentMs);

                SyncSplits(s.Splits);
            });
        }

        /// <summary>
        /// Reuse existing child instances when the count matches so transforms
        /// (arrow + flash) and per-child PropertyChanged handlers don't rebind.
        /// </summary>
        private void SyncSplits(IReadOnlyList<SpeedrunSplitLiveState> states)
        {
            // A change in count rebuilds the list and loses per-item animation state. Equal counts
            // update each item in place, matching by index, not by name.
            if (Splits.Count != states.Count)
            {
                Splits.Clear();
                foreach (var s in states)
                {
                    var vm = new SpeedrunOverlaySplitViewModel(s.Name);
                    vm.Update(s);
                    Splits.Add(vm);
                }
            }
            else
            {
                for (int i = 0; i < states.Count; i++)
                    Splits[i].Update(states[i]);
            }

            int currentIndex = -1;
            for (int i = 0; i < states.Count; i++) if (states[i].IsCurrent) { currentIndex = i; break; }
            // The bounds check is a guard only: after the sync above, Splits.Count always equals
            // states.Count.
            CurrentSplit = (currentIndex >= 0 && currentIndex < Splits.Count) ? Splits[currentIndex] : null;
            HasSplits = Splits.Count > 0;
        }

        private static BitmapImage? LoadHeaderArt(SpeedrunTarget? t)
        {
            if (t is null) return null;
            // Boxart first, then thumbnail, logo and hero; the styled
            // placeholder handles targets with no art yet.
            var cover = LoadArtPath(t.CoverPath)
                ?? LoadArtPath(t.RowThumbPath)
                ?? LoadArtPath(t.LogoPath)
                ?? LoadArtPath(t.HeroPath);
            if (cover is not null) return cover;
            try { return ImageStorageService.GetPlaceholderRowImage(t.Title ?? string.Empty); }
            catch { return null; }
        }

        private static BitmapImage? LoadArtPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Cache per art path (not per target) — targets can share artwork.
            return ImageCacheService.GetOrLoad("srov_" + path, () =>
            {
                // Relative art paths are resolved against the app directory, not the working
                // directory.
                var full = Path.IsPathRooted(path)
                    ? path
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                return GatedBitmap.FromFile(full, 120);
            }, 120);
        }

        private static string ResolveComparisonLabel(string key)
        {
            var k = string.IsNullOrWhiteSpace(key) ? "PersonalBest" : key;
            try
            {
                var s = LocalizationManager.Instance["Speedrun_Comparison_" + k];
                // A result that starts with the key prefix is read as a lookup miss (the manager
                // echoing the key), so it drops to the English default.
                if (!string.IsNullOrEmpty(s) && !s.StartsWith("Speedrun_Comparison_", StringComparison.Ordinal))
                    return s;
            }
            catch { }

            return "Personal Best";
        }

        // ───── Layout Builder helpers ─────

        private static readonly string[] AllIds = new[]
        {
            CompTitle, CompAttempts, CompSplits, CompTimer, CompSegment,
            CompSob, CompBpt, CompPossibleSave, CompPace, CompPbChance,
            CompPrevSeg, CompWr, CompPoweredBy, CompRecLive
        };

        /// <summary>
        /// Any unknown preset name, including "Standard", falls to the default set. DefaultVisible
        /// depends on this.
        /// </summary>
        private static HashSet<string> PresetVisible(string preset) => preset switch
        {
            "Compact" =>
                new HashSet<string>(new[] { CompTitle, CompSplits, CompTimer, CompRecLive }),
            "Stream16x9" =>
                new HashSet<string>(AllIds),
            _ => new HashSet<string>(new[]
            {
                CompTitle, CompSplits, CompTimer, CompSegment,
                CompSob, CompBpt, CompPossibleSave, CompPoweredBy, CompRecLive
            }),
        };

        private void ApplyPreset(string preset)
        {
            var vis = PresetVisible(preset);
            // Writes an entry for every id, so the preset fully overrides any earlier toggles.
            _config.ComponentVisibility = AllIds.ToDictionary(id => id, id => vis.Contains(id));
            PresetKey = preset;
            RaiseAllVisibility();
            SaveConfig();
        }

        private void ToggleComponent(string? id)
        {
            if (string.IsNullOrEmpty(id)) return;
            // The fallback has to match the defaults the Show* getters use. DefaultVisible takes
            // the Standard set, which agrees with each of them.
            var current = Visible(id, DefaultVisible(id));
            // ComponentVisibility is used here without the null check that Visible applies, so it
            // has to be non-null by this point.
            _config.ComponentVisibility[id] = !current;
            // Any manual toggle marks the layout as Custom, even when the result happens to match
            // a preset.
            PresetKey = "Custom";
            RaiseAllVisibility();
            SaveConfig();
        }

        private bool Visible(string id, bool fallback)
        {
            if (_config.ComponentVisibility != null
                && _config.ComponentVisibility.TryGetValue(id, out var v))
                return v;
            return fallback;
        }

        private static bool DefaultVisible(string id)
            => PresetVisible("Standard").Contains(id);

        private void SaveConfig()
        {
            // Fire-and-forget: save failures are not seen here, and without a target nothing is
            // stored.
            if (_store != null && !string.IsNullOrEmpty(_targetId))
                _ = _store.SaveForTargetAsync(_targetId, _config);
        }

        private void RaiseLayoutChanged()
        {
            RaiseAllVisibility();
            OnPropertyChanged(nameof(IsGhost));
            OnPropertyChanged(nameof(PresetKey));
            // Pushes the loaded ghost state to the host even when it hasn't changed, so the window
            // matches the config.
            GhostChanged?.Invoke(_config.IsGhost);
        }

        private void RaiseAllVisibility()
        {
            var names = new[]
            {
                nameof(ShowTitle), nameof(ShowAttempts), nameof(ShowSplits),
                nameof(ShowTimer), nameof(ShowSegment), nameof(ShowSob), nameof(ShowBpt),
                nameof(ShowPossibleSave), nameof(ShowPace), nameof(ShowPbChance),
                nameof(ShowPrevSeg), nameof(ShowWr), nameof(ShowPoweredBy), nameof(ShowRecLive),
                nameof(RecActive),   // V1-B.10 — depends on ShowRecLive as well as IsRecording
            };
            foreach (var n in names) OnPropertyChanged(n);
        }

        /// <summary>Invokes <paramref name="a"/> on the UI thread when needed.</summary>
        private static void RunOnUi(Action a)
        {
            var d = Application.Current?.Dispatcher;
            if (d != null && !d.CheckAccess())
            {
                // BeginInvoke is asynchronous, so the action runs after the caller returns.
                // Failures during shutdown are swallowed.
                try { d.BeginInvoke(a); } catch { /* shutting down */ }
                return;
            }
            // Already on the UI thread, or there is no application (for example in tests): runs
            // inline.
            a();
        }

        /// <summary>
        /// Detaches the render hook and every service event. Without this, long-lived services
        /// would keep the view model alive.
        /// </summary>
        public void Dispose()
        {
            if (_renderHooked)
            {
                try { CompositionTarget.Rendering -= OnRendering; } catch { }
                _renderHooked = false;
            }
            if (_engine != null && _subscribed)
            {
                _engine.StateChanged -= OnEngineStateChanged;
                _subscribed = false;
            }
            if (_recording != null && _recSubscribed)
            {
                _recording.RecordingStateChanged -= OnRecordingStateChanged;
                _recSubscribed = false;
            }
            if (_heartRate != null && _hrSubscribed)
            {
                _heartRate.HeartRateChanged -= OnHeartRateChanged;
                _heartRate.StateChanged -= OnHeartRateStateChanged;
                _hrSubscribed = false;
            }
            if (_stageTheme != null && _themeSubscribed)
            {
                _stageTheme.ThemeChanged -= OnStageThemeChanged;
                _themeSubscribed = false;
            }
        }

        // ───── INotifyPropertyChanged ─────

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        // ───── Backing fields ─────

        private OverlayLayoutConfig _config = new();
        private string _targetId = string.Empty;

        private string _titleText = string.Empty;
        private string _categoryName = string.Empty;
        private BitmapImage? _headerImage;
        private string _comparisonKey = "PersonalBest";
        private string _pbText = "—";
        private bool _hasSplits;
        private string _attemptText = string.Empty;
        private string _primaryTimerText = "0:00.000";
        private SpeedrunDeltaKind _primaryDeltaKind;
        private string _segmentTimerText = "—";
        private string _liveDeltaText = string.Empty;
        private SpeedrunDeltaKind _liveDeltaKind;
        private bool _hasLiveDelta;
        private string _sobText = "—";
        private string _bptText = "—";
        private string _possibleSaveText = "—";
        private string _paceText = "—";
        private string _pbChanceText = "—";
        private string _prevSegText = "—";
        private bool _isRecording;
        private bool _isLive;
        private string _heartRateBpmText = "--";
        private bool _hasHeartRate;
        private SpeedrunOverlaySplitViewModel? _currentSplit;
        private bool _renderHooked;

        // ───── V1-A.5 Layout Builder: component visibility keys ─────

        private const string CompTitle        = "title";
        private const string CompAttempts     = "attempts";
        private const string CompSplits       = "splits";
        private const string CompTimer        = "timer";
        private const string CompSegment      = "segment";
        private const string CompSob          = "sob";
        private const string CompBpt          = "bpt";
        private const string CompPossibleSave = "possiblesave";
        private const string CompPace         = "pace";
        private const string CompPbChance     = "pbchance";
        private const string CompPrevSeg      = "prevseg";
        private const string CompWr           = "wr";
        private const string CompPoweredBy    = "poweredby";
        private const string CompRecLive      = "reclive";
    }
}
