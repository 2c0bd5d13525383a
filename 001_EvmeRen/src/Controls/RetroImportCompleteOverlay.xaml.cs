/*
 * Shows a modal that summarizes a finished retro game import and can show it again later from a
 * stored record. PresentAsync stores the imported game IDs in PendingModalStore, unless it was
 * given an existing record id, and then waits for a turn from PopupTrafficController. When the
 * turn comes it mounts the shared Current instance and calls Open, which rebuilds the body from
 * the games grouped by platform, resets every animated element, sizes the card, starts the looping
 * background video and runs the entrance animation. Open bumps a generation counter, and each
 * animation completion handler checks it, so callbacks left over from an earlier Open do nothing.
 * Dismiss plays the exit animation; Finish hides and unmounts the overlay, passes the record to
 * MarkSeen, releases the turn and completes the task that PresentAsync hands back.
 * RegisterModalReplay installs the handler that turns a stored record back into games and calls
 * PresentAsync again with that record's id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;

namespace EvmeRen.Controls
{
    /// <summary>
    /// "Import complete!" modal shown after a retro import. The header counts up the total
    /// number of imported games; the body shows one column per system with its game count,
    /// DAT verification, artwork coverage, regions, top genres and total size. A single
    /// system gets a watermark panel plus a detailed stats panel; more than
    /// MaxColumnsBeforeScroll systems scroll horizontally.
    ///
    /// Notices ride the shared PopupTrafficController queue (one on screen at a time) and
    /// are persisted in PendingModalStore so an unseen notice can be replayed later.
    /// </summary>
    public partial class RetroImportCompleteOverlay : System.Windows.Controls.UserControl
    {
        /// <summary>Systems beyond this count are rolled up into one "Other Systems" column.</summary>
        private const int MaxSystemColumns = 8;

        /// <summary>Persisted record kind — its payload is the imported game IDs, which the
        /// retro library resolves back into games when the notice is replayed.</summary>
        internal const string ModalKind = "RetroImportComplete";

        /// <summary>Persist id of the notice currently on screen.</summary>
        private static string _persistId;

        /// <summary>Turn id in the shared PopupTrafficController queue.</summary>
        private const string TurnId = "RetroImportComplete";

        /// <summary>
        /// Used only as the maximum width of the console art in the single-system watermark panel.
        /// </summary>
        private const double HeroHeight = 150.0;
        private const double BaseCardHeight = 500.0;
        /// <summary>
        /// With five or more groups the columns get a fixed width inside a horizontal ScrollViewer;
        /// with up to four they split the width equally. BuildSystemGroups caps the groups at
        /// MaxSystemColumns, so the scrolling case covers five to eight columns. Eight columns need
        /// 8 × 285 + 7 dividers = 2287 px, far wider than the largest card.
        /// </summary>
        private const int MaxColumnsBeforeScroll = 4;
        /// <summary>
        /// Fixed width of each column once the body scrolls.
        /// </summary>
        private const double ScrollColumnWidth = 285.0;

        /// <summary>
        /// Each Open increments this counter. Completion handlers capture the value that was
        /// current when they were set up and return early if it has changed since.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Set by Dismiss and cleared by Open and Finish. While it is set, another Dismiss call
        /// goes straight to Finish.
        /// </summary>
        private bool _dismissing;
        /// <summary>
        /// Completes when this showing ends, either through Finish or when a later Open replaces
        /// it. PresentAsync relays its completion to the caller.
        /// </summary>
        private TaskCompletionSource<bool>? _closed;
        /// <summary>
        /// Number of games passed to Open, across all groups including the rolled-up one.
        /// CountUpTotal counts up to this value.
        /// </summary>
        private int _grandTotal;

        private static readonly SolidColorBrush AccentBrush =
            new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53));

        private static readonly SolidColorBrush DividerBrush =
            new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A));

        /// <summary>
        /// Replaced by BuildBody on each Open; SizeCard reads its count to pick the card width.
        /// </summary>
        private System.Collections.Generic.List<SystemGroup> _groups = new();

        /// <summary>Stagger-reveal targets: each body panel wrapped for an independent
        /// one-shot rise/fade.</summary>
        private readonly System.Collections.Generic.List<Stagelet> _stages = new();

        /// <summary>Per-region bars that grow in after the panels land.</summary>
        private readonly System.Collections.Generic.List<ScaleTransform> _regionBars = new();

        /// <summary>
        /// Set by the constructor, again on Loaded, and by PresentAsync when it has to create the
        /// first instance. Both the blocker predicate and the turn callback read this rather than a
        /// specific instance.
        /// </summary>
        public static RetroImportCompleteOverlay Current { get; private set; }

        // Animatable total drives the read-out.
        public static readonly DependencyProperty TotalShownProperty =
            DependencyProperty.Register(nameof(TotalShown), typeof(double), typeof(RetroImportCompleteOverlay),
                new PropertyMetadata(0.0, (d, _) => (d as RetroImportCompleteOverlay)?.ApplyTotalText()));
        /// <summary>
        /// CountUpTotal animates this from 0 to the total; on every change, the property-changed
        /// callback calls ApplyTotalText to refresh the read-out.
        /// </summary>
        public double TotalShown
        {
            get => (double)GetValue(TotalShownProperty);
            set => SetValue(TotalShownProperty, value);
        }

        /// <summary>
        /// Last integer written to the read-out. The long.MinValue sentinel makes sure the next
        /// write always happens, and the equality check skips animation ticks that round to the
        /// same number.
        /// </summary>
        private long _lastShownTotal = long.MinValue;

        private static string Tr(string key) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(key);

        private static double Scaled(double size) => EvmeRen.Services.Core.FontScaleService.Scaled(size);

        public RetroImportCompleteOverlay()
        {
            InitializeComponent();
            Current = this;
            // Re-assert the singleton whenever this instance joins the visual tree.
            Loaded += (_, _) => Current = this;
            // The predicate checks the static Current, not this instance, so it reports whether
            // whichever overlay is current is visible.
            PopupTrafficController.RegisterBlocker(
                "RetroImportCompleteOverlay", () => Current is { Visibility: System.Windows.Visibility.Visible });
        }

        /// <summary>
        /// Persist the notice, then wait for a turn in the shared popup queue and mount.
        /// The returned task completes when the notice is dismissed or skipped.
        /// </summary>
        public static Task PresentAsync(
            System.Collections.Generic.List<Models.Retro.RetroGame> importedGames,
            string? fallbackPlatformId, string? persistId = null)
        {
          try
          {
            // A null or empty list stores nothing, queues nothing and returns a task that has
            // already completed.
            if (importedGames == null || importedGames.Count == 0) return Task.CompletedTask;
            // Copies the list so that later changes to the caller's list do not affect the
            // grouping or the count shown.
            var games = new System.Collections.Generic.List<Models.Retro.RetroGame>(importedGames);
            var fallback = fallbackPlatformId ?? string.Empty;

            // Record BEFORE queueing; replayed notices arrive with their id already in hand.
            var recordId = persistId ?? string.Empty;
            // Only a new notice creates a record; a replay passes its entry id through persistId,
            // so it is not stored twice.
            if (string.IsNullOrEmpty(recordId)) recordId = PendingModalStore.Add(ModalKind, BuildPayload(games, fallback));

            // RunContinuationsAsynchronously makes code awaiting the returned task run apart from
            // whatever thread sets the result, such as the continuation that Finish triggers.
            var bridge = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The turn id used here has the same value as TurnId, which is the id Finish releases.
            // The trailing argument carries recordId along with the request.
            PopupTrafficController.RequestTurn("RetroImportComplete", () =>
            {
              // Set before mounting so that Finish can pass this record to MarkSeen when the
              // notice closes.
              _persistId = recordId;
              try
              {
                // Reuses the existing overlay; a newly built instance also stores itself in
                // Current from its constructor.
                var c = Current ?? (Current = new RetroImportCompleteOverlay());
                if (!OverlayHost.Mount(c, 99023))
                {
                    // No host window to draw into: skip the notice and release the turn
                    // so the queue keeps moving.
                    EvmeRen.Helpers.CrashLogger.Breadcrumb("RetroImportCompleteOverlay: no host window — results not shown.");
                    _persistId = null;
                    PopupTrafficController.ReleaseTurn("RetroImportComplete");
                    bridge.TrySetResult(true);
                    return;
                }
                // Dismiss() resolves the notice's task; the bridge relays it.
                c.Open(games, fallback).ContinueWith(_ => bridge.TrySetResult(true), TaskScheduler.Default);
              }
              catch (Exception ex)
              {
                // A throw from Open would otherwise strand the turn and the bridge.
                EvmeRen.Helpers.CrashLogger.Breadcrumb("RetroImportCompleteOverlay.Open (suppressed): " + ex.Message);
                // Cleared so that this record is not passed to MarkSeen by a later Finish.
                _persistId = null;
                PopupTrafficController.ReleaseTurn("RetroImportComplete");
                bridge.TrySetResult(true);
              }
            }, () => Current is { Visibility: Visibility.Visible },
               false, null, null, recordId);
            return bridge.Task;
          }
          catch (Exception ex)
          {
            // A failure in the queue degrades to "skipped" instead of reaching the caller.
            EvmeRen.Helpers.CrashLogger.Breadcrumb("RetroImportCompleteOverlay.PresentAsync (suppressed): " + ex.Message);
            return Task.CompletedTask;
          }
        }

        private Task Open(System.Collections.Generic.List<Models.Retro.RetroGame> games, string? fallbackPlatformId)
        {
            // Clears a close that may have been interrupted, so the next Dismiss animates instead
            // of jumping straight to Finish.
            _dismissing = false;
            // Handlers set up from here on capture gen and return early once a newer Open has
            // bumped the counter.
            var gen = ++_generation;
            // Completes the task from any earlier showing so that nothing waiting on it is left
            // hanging.
            _closed?.TrySetResult(true);
            _closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            _grandTotal = games.Count;

            // Must run before ResetPose, because ResetPose walks the _stages and _regionBars lists
            // that BuildBody fills.
            BuildBody(games, fallbackPlatformId);
            ResetPose();
            // Made visible before UpdateLayout, because a collapsed element reports an actual size
            // of zero and SizeCard would fall back to its defaults.
            Visibility = Visibility.Visible;
            // Lay out first so SizeCard reads the current actual size.
            UpdateLayout();
            SizeCard();
            StartBackgroundVideo();
            // Receives the new generation so that its completion handlers can detect when they
            // have gone stale.
            RunSequence(gen);
            return _closed.Task;
        }

        /// <summary>
        /// The card width follows the number of systems: one system 760 wide, two 1000,
        /// three or more 1220. Height is capped at 650. Both are clamped to the host size.
        /// </summary>
        private void SizeCard()
        {
            // Zero groups are sized like one group, which gives the 760 width.
            int groupCount = Math.Max(1, _groups.Count);
            double width = groupCount switch
            {
                1 => 760,
                2 => 1000,
                _ => 1220,
            };
            double height = 650;

            // Before the first layout pass the actual size is 0, so a 1280×800 host is assumed.
            // That gives a width of min(1220, max(560, 1216)) = 1216.
            double availableWidth = ActualWidth > 0 ? ActualWidth : 1280;
            double availableHeight = ActualHeight > 0 ? ActualHeight : 800;
            // Example: three groups in a 1100×700 host give a width of min(1220, max(560, 1036)) =
            // 1036. The 560 floor lets the card grow wider than a very small host.
            Card.Width = Math.Min(width, Math.Max(560, availableWidth - 64));
            // For the same 700-high host the height is min(650, max(420, 644)) = 644. The 420
            // floor applies when the host is shorter than 476.
            Card.Height = Math.Min(height, Math.Max(420, availableHeight - 56));
        }

        private void ApplyTotalText()
        {
            try
            {
                // Rounds to the nearest integer, so an eased value such as 12.6 shows as 13 during
                // the count-up.
                long v = (long)Math.Round(TotalShown);
                // Repeated ticks that round to the same integer leave the text alone.
                if (v == _lastShownTotal) return;
                _lastShownTotal = v;
                // Formats "N0" in the current culture; for example 1234 becomes "1,234" with
                // English group separators.
                HeroCountText.Text = v.ToString("N0", CultureInfo.CurrentCulture);
            }
            catch { }
        }

        private void ResetPose()
        {
            // Animations hold their own values over normal writes; clear them first,
            // then put every element back at its start pose.
            Scrim.BeginAnimation(OpacityProperty, null);
            Card.BeginAnimation(OpacityProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CardSlide.BeginAnimation(TranslateTransform.YProperty, null);
            CardShake.BeginAnimation(TranslateTransform.XProperty, null);
            CardShake.BeginAnimation(TranslateTransform.YProperty, null);
            HeaderHost.BeginAnimation(OpacityProperty, null);
            HeaderMove.BeginAnimation(TranslateTransform.YProperty, null);
            HeroWord.BeginAnimation(OpacityProperty, null);
            HeroWordScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            HeroWordScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            HeroWordMove.BeginAnimation(TranslateTransform.YProperty, null);
            HeroCountHost.BeginAnimation(OpacityProperty, null);
            HeroCountScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            HeroCountScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            HeroCountMove.BeginAnimation(TranslateTransform.YProperty, null);
            BeginAnimation(TotalShownProperty, null);
            ImpactLine.BeginAnimation(OpacityProperty, null);
            ImpactLineScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            HeroShine.BeginAnimation(OpacityProperty, null);
            HeroShineMove.BeginAnimation(TranslateTransform.XProperty, null);
            FooterHost.BeginAnimation(OpacityProperty, null);
            FooterMove.BeginAnimation(TranslateTransform.YProperty, null);

            // These start values must match the "from" values used in RunSequence. RiseIn animates
            // from move.Y as it stands, so HeaderMove.Y = -10 and FooterMove.Y = 10 are the
            // header's and footer's starting offsets.
            Scrim.Opacity = 0;
            Card.Opacity = 0;
            CardScale.ScaleX = 0.965;
            CardScale.ScaleY = 0.965;
            CardSlide.Y = 26;
            CardShake.X = 0;
            CardShake.Y = 0;
            HeaderHost.Opacity = 0;
            HeaderMove.Y = -10;
            HeroWord.Opacity = 0;
            // 1.5 and -54 repeat the from and drop values that RunSequence passes to SoftStrike
            // for the hero word.
            HeroWordScale.ScaleX = 1.5;
            HeroWordScale.ScaleY = 1.5;
            HeroWordMove.Y = -54;
            HeroCountHost.Opacity = 0;
            // 1.25 and -26 repeat the values passed to SoftStrike for the hero count.
            HeroCountScale.ScaleX = 1.25;
            HeroCountScale.ScaleY = 1.25;
            HeroCountMove.Y = -26;
            ImpactLine.Opacity = 0;
            ImpactLineScale.ScaleX = 0.15;
            HeroShine.Opacity = 0;
            HeroShineMove.X = -220;
            FooterHost.Opacity = 0;
            FooterMove.Y = 10;
            // Puts each body panel back at the same start pose that RevealStages animates from:
            // opacity 0, scale 0.94, 26 px below its resting place.
            foreach (var s in _stages)
            {
                s.Host.BeginAnimation(OpacityProperty, null);
                s.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                s.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                s.Move.BeginAnimation(TranslateTransform.YProperty, null);
                s.Host.Opacity = 0;
                s.Scale.ScaleX = 0.94;
                s.Scale.ScaleY = 0.94;
                s.Move.Y = 26;
            }
            // Region bars start flat at ScaleY 0 and only grow once RevealStages starts their
            // animations.
            foreach (var b in _regionBars)
            {
                b.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                b.ScaleY = 0;
            }
            // Force the read-out to rewrite from zero.
            _lastShownTotal = long.MinValue;
            // The callback only fires when the value actually changes. If TotalShown is already 0,
            // setting it does nothing, so the explicit call below is what rewrites the read-out to
            // "0".
            TotalShown = 0;
            ApplyTotalText();
        }

        /// <summary>
        /// Entrance sequence: scrim and card fade/scale in, the header rises, the hero
        /// word and then the hero count strike in and settle, and the body panels,
        /// region bars and footer reveal on a stagger.
        /// </summary>
        private void RunSequence(int gen)
        {
            // One ease-out instance is shared by the scrim, card and card-slide animations.
            var e = new CubicEase { EasingMode = EasingMode.EaseOut };
            Scrim.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(230)));

            Card.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)) { EasingFunction = e });
            // Cloned for ScaleY so that each axis has its own animation object.
            var pop = new DoubleAnimation(0.965, 1.0, TimeSpan.FromMilliseconds(440))
            { EasingFunction = e };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop.Clone());
            CardSlide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(26, 0, TimeSpan.FromMilliseconds(440)) { EasingFunction = e });

            // The header starts at 90 ms, fades in over 260 ms and rises into place over 300 ms.
            RiseIn(HeaderHost, HeaderMove, 90, 260, 300);

            // Hero word strikes in first, then the count, which counts up once it lands.
            SoftStrike(HeroWord, HeroWordScale, HeroWordMove,
                from: 1.5, drop: -54, TimeSpan.FromMilliseconds(240), 240, () =>
                {
                    // A callback from an earlier Open does nothing once a newer sequence has
                    // started.
                    if (gen != _generation) return;
                    SettleBounce(HeroWordScale, 1.035);
                    ShakeCard(3, 90);
                    OnHeroLanded(gen);
                });
            SoftStrike(HeroCountHost, HeroCountScale, HeroCountMove,
                from: 1.25, drop: -26, TimeSpan.FromMilliseconds(520), 200, () =>
                {
                    if (gen != _generation) return;
                    SettleBounce(HeroCountScale, 1.05);
                    CountUpTotal(gen);
                });

            // Starts at the same time as the hero animations; each panel waits for its own
            // BeginTime, the first at 560 ms.
            RevealStages();
        }

        /// <summary>
        /// Accent when the hero word lands: the impact line stretches out and dims to a
        /// resting glow, and a shine sweeps across the hero area.
        /// </summary>
        private void OnHeroLanded(int gen)
        {
            var e = new CubicEase { EasingMode = EasingMode.EaseOut };
            // The impact line widens from 15% to full width over 320 ms as the word lands.
            ImpactLineScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.15, 1, TimeSpan.FromMilliseconds(320))
                { EasingFunction = e });
            // Opacity jumps to 0.95 by 60 ms and then fades to 0.45 by 700 ms. The animation's
            // default HoldEnd fill keeps it at 0.45 afterwards.
            var settle = new DoubleAnimationUsingKeyFrames();
            settle.KeyFrames.Add(new LinearDoubleKeyFrame(0.95,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(60))));
            settle.KeyFrames.Add(new LinearDoubleKeyFrame(0.45,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(700))));
            ImpactLine.BeginAnimation(OpacityProperty, settle);
            // The shine starts 120 ms after the landing, is fully visible by 90 ms into its run,
            // stays visible until 520 ms and fades out by 640 ms.
            var begin = TimeSpan.FromMilliseconds(120);
            var dur = TimeSpan.FromMilliseconds(640);
            var lens = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
            lens.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            lens.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520))));
            lens.KeyFrames.Add(new LinearDoubleKeyFrame(0.0,
                KeyTime.FromTimeSpan(dur)));
            HeroShine.BeginAnimation(OpacityProperty, lens);
            // Sweeps from -220 to at least 460, or to the card width when that is larger; for
            // example it travels to 1220 when three or more systems set the card to 1220 wide.
            HeroShineMove.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-220, Math.Max(460, Card.Width), dur)
                { BeginTime = begin,
                  EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } });
        }

        /// <summary>
        /// The big number counts 0 → total in 950 ms, then is written exactly.
        /// </summary>
        private void CountUpTotal(int gen)
        {
            // With nothing to count, the read-out just shows the current value, which ResetPose
            // left at 0.
            if (_grandTotal <= 0) { ApplyTotalText(); return; }
            // Ease-out makes the number race at the start and slow down near the total; every tick
            // passes through the property callback and ApplyTotalText.
            var count = new DoubleAnimation(0, _grandTotal, TimeSpan.FromMilliseconds(950))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            // Writes the exact total when the animation ends and records it in _lastShownTotal, so
            // a later callback with the same value does not rewrite the text.
            count.Completed += (_, _) =>
            {
                if (gen != _generation) return;
                _lastShownTotal = _grandTotal;
                HeroCountText.Text = _grandTotal.ToString("N0", CultureInfo.CurrentCulture);
            };
            BeginAnimation(TotalShownProperty, count);
        }

        /// <summary>
        /// Staggered one-shot reveal of each body panel, then the region bars grow in,
        /// then the footer rises.
        /// </summary>
        private void RevealStages()
        {
            // Math.Max(1, ...) avoids dividing by zero when there are no panels.
            int n = Math.Max(1, _stages.Count);
            // The gap between panels is at most 85 ms, and the whole stagger is capped at 520 ms.
            // Two panels start at 560 and 645 ms; nine panels are 57.8 ms apart.
            double step = Math.Min(85.0, 520.0 / n);
            for (int i = 0; i < _stages.Count; i++)
            {
                var s = _stages[i];
                // Rounded per panel, so with nine panels panel 3 starts at 560 + round(173.3) =
                // 733 ms.
                int delay = 560 + (int)Math.Round(i * step);
                var e = new CubicEase { EasingMode = EasingMode.EaseOut };
                s.Host.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260))
                    { BeginTime = TimeSpan.FromMilliseconds(delay), EasingFunction = e });
                s.Move.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(26, 0, TimeSpan.FromMilliseconds(340))
                    { BeginTime = TimeSpan.FromMilliseconds(delay), EasingFunction = e });
                // BackEase with amplitude 0.3 pushes each panel slightly past full size before it
                // settles at 1.0.
                var land = new DoubleAnimation(0.94, 1.0, TimeSpan.FromMilliseconds(420))
                { BeginTime = TimeSpan.FromMilliseconds(delay),
                  EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 } };
                s.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, land);
                s.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, land.Clone());
            }
            // Bars start 60 ms after the last panel slot. A single system has two panels, which
            // gives 560 + 170 + 60 = 790 ms. Compact columns have no region bars, so with several
            // systems this list is empty.
            int barStart = 560 + (int)Math.Round(_stages.Count * step) + 60;
            for (int i = 0; i < _regionBars.Count; i++)
            {
                // Each bar starts 22 ms after the one before it.
                _regionBars[i].BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420))
                    { BeginTime = TimeSpan.FromMilliseconds(barStart + i * 22),
                      EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
            // The footer follows 140 ms after the first bar; in the single-system case that is 930
            // ms.
            RiseIn(FooterHost, FooterMove, barStart + 140, 300, 340);
        }

        /// <summary>
        /// Strike entrance: a quick fade-in while the element scales down from
        /// <paramref name="from"/> to 1 and drops from <paramref name="drop"/> to its row.
        /// <paramref name="onLanded"/> runs when the drop completes.
        /// </summary>
        private static void SoftStrike(UIElement element, ScaleTransform scale, TranslateTransform move,
            double from, double drop, TimeSpan begin, int durationMs, Action onLanded)
        {
            // Ease-in with power 3 starts slowly and speeds up into the landing, which gives the
            // strike its hit.
            var power = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 3 };
            var dur = TimeSpan.FromMilliseconds(durationMs);
            // The fade takes only 90 ms, so the element is fully opaque well before its scale and
            // drop finish.
            element.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(90)) { BeginTime = begin });
            var scaleXa = new DoubleAnimation(from, 1, dur)
            { BeginTime = begin, EasingFunction = power };
            var scaleYa = new DoubleAnimation(from, 1, dur)
            { BeginTime = begin, EasingFunction = power };
            var dropa = new DoubleAnimation(drop, 0, dur)
            { BeginTime = begin, EasingFunction = power };
            // Only the drop animation signals the landing. It has the same duration and BeginTime
            // as the scale animations, so they all finish together.
            dropa.Completed += (_, _) => onLanded();
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXa);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYa);
            move.BeginAnimation(TranslateTransform.YProperty, dropa);
        }

        /// <summary>The strike dips, overshoots slightly past rest and settles back.</summary>
        private static void SettleBounce(ScaleTransform scale, double overshoot)
        {
            // The keyframes have no easing function, so they interpolate linearly: down to 0.96 at
            // 55 ms, up to the overshoot at 125 ms and back to 1.0 at 215 ms. The animation
            // replaces the finished strike and starts from the current value of 1.
            var kf = new DoubleAnimationUsingKeyFrames();
            kf.KeyFrames.Add(new EasingDoubleKeyFrame(0.96,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(55))));
            kf.KeyFrames.Add(new EasingDoubleKeyFrame(overshoot,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(125))));
            kf.KeyFrames.Add(new EasingDoubleKeyFrame(1.0,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(215))));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, kf);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, kf.Clone());
        }

        /// <summary>
        /// Small damped shake on the card as the hero word lands.
        /// </summary>
        private void ShakeCard(double amount, int ms)
        {
            // With the values RunSequence passes (3, 90), X moves to -3 at 22.5 ms, to 2.1 at 49.5
            // ms and back to 0 at 90 ms.
            var xs = new DoubleAnimationUsingKeyFrames();
            xs.KeyFrames.Add(new LinearDoubleKeyFrame(-amount, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.25))));
            xs.KeyFrames.Add(new LinearDoubleKeyFrame(amount * 0.7, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.55))));
            xs.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));
            // Y moves to 1.8 at 27 ms and back to 0 at 76.5 ms, slightly out of phase with X.
            var ys = new DoubleAnimationUsingKeyFrames();
            ys.KeyFrames.Add(new LinearDoubleKeyFrame(amount * 0.6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.3))));
            ys.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.85))));
            CardShake.BeginAnimation(TranslateTransform.XProperty, xs);
            CardShake.BeginAnimation(TranslateTransform.YProperty, ys);
        }

        /// <summary>Fade in and slide from the current offset to rest, starting after <paramref name="beginMs"/>.</summary>
        private static void RiseIn(UIElement element, TranslateTransform move, int beginMs, int fadeMs, int moveMs)
        {
            var e = new CubicEase { EasingMode = EasingMode.EaseOut };
            var begin = TimeSpan.FromMilliseconds(beginMs);
            element.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(fadeMs))
                { BeginTime = begin, EasingFunction = e });
            // Starts from the current offset, so the caller must set move.Y to the start position
            // beforehand, as ResetPose does.
            move.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(move.Y, 0, TimeSpan.FromMilliseconds(moveMs))
                { BeginTime = begin, EasingFunction = e });
        }

        // ─── build ────────────────────────────────────────────────────────────

        /// <summary>
        /// Body arrangement. A single system gets a watermark panel (art, count, name)
        /// beside a detailed stats panel. Several systems get one compact column each,
        /// sharing the width equally; past MaxColumnsBeforeScroll the columns take a
        /// fixed width inside a horizontal scroller.
        /// </summary>
        private void BuildBody(System.Collections.Generic.List<Models.Retro.RetroGame> games, string? fallbackPlatformId)
        {
            // Clears rows, columns and children so that a reused overlay shows nothing from the
            // previous import.
            BodyGrid.Children.Clear();
            BodyGrid.RowDefinitions.Clear();
            BodyGrid.ColumnDefinitions.Clear();
            // Reveal targets are cleared here so that RevealStages and ResetPose only touch the
            // panels built below.
            _stages.Clear();
            _regionBars.Clear();

            var groups = BuildSystemGroups(games, fallbackPlatformId);
            _groups = groups;

            // Only an empty game list produces no groups; the body stays empty and SizeCard sizes
            // the card as if there were one group.
            if (groups.Count == 0) return;

            if (groups.Count == 1)
            {
                // Single system: watermark identity on the left, full detail on the right.
                var single = new Grid();
                // A 230 px identity column, a 1 px divider column and a star column that takes the
                // rest of the width for details.
                single.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
                single.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
                single.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The watermark is staged before the detail panel, so it reveals first.
                var watermark = Stage(BuildWatermarkPanel(groups[0]));
                Grid.SetColumn(watermark, 0);
                single.Children.Add(watermark);
                var divider = new System.Windows.Controls.Border { Background = DividerBrush };
                Grid.SetColumn(divider, 1);
                single.Children.Add(divider);
                var detail = Stage(BuildDetailedStatsPanel(groups[0]));
                Grid.SetColumn(detail, 2);
                single.Children.Add(detail);
                BodyGrid.Children.Add(single);
                return;
            }

            // Multi-system: one compact column per system, 1-px dividers between them.
            bool scroll = groups.Count > MaxColumnsBeforeScroll;
            var columns = new Grid();
            // n groups need 2n − 1 columns: groups go at even indexes and dividers at odd ones.
            // Three groups give five columns.
            for (int i = 0; i < groups.Count; i++)
            {
                if (i > 0) columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
                columns.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = scroll ? new GridLength(ScrollColumnWidth) : new GridLength(1, GridUnitType.Star),
                });
            }
            int col = 0;
            // This walk must add a divider before every group except the first so that the column
            // indexes match the definitions above.
            for (int i = 0; i < groups.Count; i++)
            {
                if (i > 0)
                {
                    var divider = new System.Windows.Controls.Border { Background = DividerBrush };
                    Grid.SetColumn(divider, col);
                    columns.Children.Add(divider);
                    col++;
                }
                var column = Stage(BuildCompactColumn(groups[i]));
                Grid.SetColumn(column, col);
                columns.Children.Add(column);
                col++;
            }
            if (scroll)
            {
                // Vertical scrolling is turned off, so only the row of columns scrolls sideways.
                // The transparent background keeps the area between columns hit-testable.
                BodyGrid.Children.Add(new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Content = columns,
                });
            }
            else
            {
                BodyGrid.Children.Add(columns);
            }
        }

        /// <summary>
        /// Groups the imported games by platform, largest system first, then by name.
        /// Beyond MaxSystemColumns the smallest systems are rolled up into one
        /// "Other Systems" group.
        /// </summary>
        private static System.Collections.Generic.List<SystemGroup> BuildSystemGroups(
            System.Collections.Generic.List<Models.Retro.RetroGame> games, string? fallbackPlatformId)
        {
            // Without a catalog, every group takes its name from FriendlyConsoleName and has no
            // sub-label or art.
            var catalog = App.Services?.GetService<EvmeRen.Services.Retro.RetroPlatformCatalog>();
            // Platform ids that differ only in letter case share one bucket, and the first casing
            // seen becomes the key passed to MakeGroup.
            var buckets = new Dictionary<string, System.Collections.Generic.List<Models.Retro.RetroGame>>(StringComparer.OrdinalIgnoreCase);
            foreach (var game in games)
            {
                // Prefer the game's own PlatformId; fall back to the import's platform
                // only for rows that arrived without one.
                string id = !string.IsNullOrWhiteSpace(game.PlatformId)
                    ? game.PlatformId
                    : (!string.IsNullOrWhiteSpace(fallbackPlatformId) ? fallbackPlatformId! : string.Empty);
                // Games with neither their own platform id nor a fallback collect under the empty
                // key, which MakeGroup labels "Other Systems".
                if (!buckets.TryGetValue(id, out var bucket))
                {
                    bucket = new System.Collections.Generic.List<Models.Retro.RetroGame>();
                    buckets[id] = bucket;
                }
                bucket.Add(game);
            }

            // Largest system first; groups of equal size are ordered by display name, ignoring
            // case.
            var groups = buckets
                .Select(kvp => MakeGroup(kvp.Key, kvp.Value, catalog))
                .OrderByDescending(s => s.Games.Count)
                .ThenBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (groups.Count <= MaxSystemColumns) return groups;

            // Example: eleven systems keep the seven largest, and the other four merge into an
            // eighth group labelled "4 more consoles", which makes MaxSystemColumns columns.
            var head = groups.Take(MaxSystemColumns - 1).ToList();
            var tail = groups.Skip(MaxSystemColumns - 1).ToList();
            // The rolled-up group is appended last whatever its size. Its empty ArtPath means no
            // console art is drawn.
            head.Add(new SystemGroup
            {
                Id = string.Empty,
                DisplayName = Tr("Other Systems"),
                SubLabel = string.Format(Tr("{0} more consoles"), tail.Count),
                Games = tail.SelectMany(r => r.Games).ToList(),
            });
            return head;
        }

        private static SystemGroup MakeGroup(string id, System.Collections.Generic.List<Models.Retro.RetroGame> games,
            EvmeRen.Services.Retro.RetroPlatformCatalog? catalog)
        {
            // Also called with the empty id when games lack a platform; with no catalog match, the
            // name comes from FriendlyConsoleName.
            var platform = catalog?.GetById(id);
            string display = (platform != null && !string.IsNullOrWhiteSpace(platform.Name))
                ? platform.Name : FriendlyConsoleName(id);
            // Sub-label: manufacturer and release year, whichever are known.
            string sub = string.Empty;
            if (platform != null)
            {
                if (!string.IsNullOrWhiteSpace(platform.Manufacturer)) sub = platform.Manufacturer!;
                // A manufacturer "X" and release year 1994 give "X  •  1994"; with only a year
                // known, the label is just "1994".
                if (platform.ReleaseYear > 0)
                    sub = string.IsNullOrEmpty(sub) ? platform.ReleaseYear.ToString() : $"{sub}  •  {platform.ReleaseYear}";
            }
            // A pack URI into the application's resources. Without an art key it stays empty, and
            // AddConsoleArt adds nothing.
            string artPath = platform != null && !string.IsNullOrWhiteSpace(platform.ConsoleArtKey)
                ? "pack://application:,,,/img/consoles/" + platform.ConsoleArtKey + ".png"
                : string.Empty;
            return new SystemGroup
            {
                Id = id,
                DisplayName = display,
                SubLabel = sub,
                ArtPath = artPath,
                Games = games,
            };
        }

        /// <summary>
        /// Console display name from a platform Id that has no catalog row —
        /// underscores, hyphens and dots become spaces; words longer than four
        /// characters are title-cased, shorter ones fully uppercased.
        /// </summary>
        private static string FriendlyConsoleName(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return Tr("Other Systems");
            // Example: "super_nes" splits into "super" and "nes" and becomes "Super NES", because
            // only words longer than four characters are title-cased.
            var words = id.Replace('_', ' ').Replace('-', ' ').Replace('.', ' ')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Covers ids made only of separators, such as "__", which leave no words after
            // splitting.
            if (words.Length == 0) return Tr("Other Systems");
            var formatted = words.Select(w => w.Length > 4
                ? char.ToUpperInvariant(w[0]) + w.Substring(1).ToLowerInvariant()
                : w.ToUpperInvariant());
            return string.Join(" ", formatted);
        }

        /// <summary>
        /// The persist payload for one import: the imported game IDs plus the fallback
        /// platform id. Returns an empty string if serialization fails.
        /// </summary>
        private static string BuildPayload(System.Collections.Generic.List<Models.Retro.RetroGame> games, string? fallbackPlatformId)
        {
            try
            {
                // A null fallback is stored as an empty string.
                var payload = new PersistPayload { Fallback = fallbackPlatformId ?? string.Empty };
                foreach (var game in games ?? new System.Collections.Generic.List<Models.Retro.RetroGame>())
                {
                    // Ids are trimmed, and null or blank ones are left out, so the payload only
                    // lists ids that can be looked up.
                    var id = game?.Id?.Trim();
                    if (string.IsNullOrEmpty(id)) continue;
                    payload.Ids.Add(id!);
                }
                // System.Text.Json with default options uses the property names Ids and Fallback
                // as JSON keys.
                return System.Text.Json.JsonSerializer.Serialize(payload);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Registers the replayer that re-presents a persisted notice from its stored game IDs.
        /// </summary>
        public static void RegisterModalReplay(System.Func<string, Models.Retro.RetroGame?> resolveById)
        {
            // With no resolver, nothing is registered and stored notices of this kind are not
            // replayed.
            if (resolveById == null) return;
            // Keyed by ModalKind, the same kind string under which PresentAsync stores new
            // notices.
            PopupTrafficController.RegisterReplayer(ModalKind, (payloadJson, entryId) =>
            {
                PersistPayload? p;
                // A null payload becomes an empty string, which JsonSerializer rejects with an
                // exception; the catch turns that into p = null.
                try { p = System.Text.Json.JsonSerializer.Deserialize<PersistPayload>(payloadJson ?? string.Empty); }
                catch { p = null; }
                // A payload that cannot be read or has no ids is marked seen, so it is not offered
                // again.
                if (p == null || p.Ids.Count == 0) { PendingModalStore.MarkSeen(entryId); return; }
                var imported = new System.Collections.Generic.List<Models.Retro.RetroGame>();
                foreach (var id in p.Ids)
                {
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    Models.Retro.RetroGame? game;
                    // A resolver that throws for one id only skips that game; the remaining ids
                    // are still resolved.
                    try { game = resolveById(id); }
                    catch { game = null; }
                    if (game != null) imported.Add(game);
                }
                // None of the games resolve any more: nothing to present, so mark seen
                // rather than queue an empty card.
                if (imported.Count == 0) { PendingModalStore.MarkSeen(entryId); return; }
                // Passes entryId, so PresentAsync queues the existing record instead of storing a
                // new one. The returned task is not awaited.
                PresentAsync(imported, p.Fallback, entryId);
            });
        }

        /// <summary>Wraps a body panel in its own scale/translate transforms for the staggered reveal.</summary>
        private System.Windows.FrameworkElement Stage(System.Windows.UIElement child)
        {
            // Starts hidden and centers the render transform origin, so panels scale around their
            // middle.
            var host = new Grid
            {
                Opacity = 0,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            };
            var scale = new ScaleTransform(0.94, 0.94);
            var move = new TranslateTransform(0, 26);
            // Scale is applied first and then the translate, so the 26 px offset is not shrunk by
            // the 0.94 scale.
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(move);
            host.RenderTransform = group;
            host.Children.Add(child);
            // Registration order sets the reveal order in RevealStages.
            _stages.Add(new Stagelet { Host = host, Scale = scale, Move = move });
            return host;
        }

        /// <summary>Gives a region bar its own bottom-anchored scale-Y transform so it can grow in independently.</summary>
        private System.Windows.Controls.Border StageBar(System.Windows.Controls.Border bar)
        {
            // Bars start with zero height on screen. The bottom-center origin makes them grow
            // upward from the baseline.
            var scale = new ScaleTransform(1, 0);
            bar.RenderTransformOrigin = new System.Windows.Point(0.5, 1.0);
            bar.RenderTransform = scale;
            _regionBars.Add(scale);
            return bar;
        }

        /// <summary>Single-system identity panel: console art, game count and name.</summary>
        private System.Windows.UIElement BuildWatermarkPanel(SystemGroup group)
        {
            var panel = new Grid { Background = System.Windows.Media.Brushes.Transparent };
            var stack = new StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0),
            };
            // Art in this panel is at most 150 wide and 96 high, with 12 px below it.
            AddConsoleArt(stack, group, HeroHeight, 96, 12);
            stack.Children.Add(new TextBlock
            {
                Text = group.Games.Count.ToString("N0"),
                FontSize = Scaled(64),
                FontWeight = FontWeights.Black,
                Foreground = System.Windows.Media.Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                LineHeight = 66,
            });
            stack.Children.Add(new TextBlock
            {
                Text = Tr("GAMES ADDED"),
                FontSize = Scaled(11),
                FontWeight = FontWeights.Bold,
                Foreground = AccentBrush,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 8),
            });
            stack.Children.Add(new TextBlock
            {
                Text = group.DisplayName,
                FontSize = Scaled(13),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 200,
            });
            if (!string.IsNullOrEmpty(group.SubLabel))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = group.SubLabel,
                    FontSize = Scaled(10),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A)),
                    FontFamily = new FontFamily("Segoe UI"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0),
                });
            }
            panel.Children.Add(stack);
            return panel;
        }

        /// <summary>Single-system detail: regions, verification, artwork, top genres and total size.</summary>
        private System.Windows.UIElement BuildDetailedStatsPanel(SystemGroup group)
        {
            var games = group.Games;
            var panel = new Grid { Background = System.Windows.Media.Brushes.Transparent };
            var stack = new StackPanel { Margin = new Thickness(18, 14, 18, 6) };
            stack.Children.Add(SectionHeader(Tr("LIBRARY RESULTS"), AccentBrush, 0, 0, 0, 6, Scaled(12)));

            // Up to six regions, largest first.
            var regions = RegionBreakdown(games, 6);
            if (regions.Count > 0)
            {
                stack.Children.Add(SectionHeader(Tr("BY REGION"), AccentBrush, 0, 0, 0, 4, Scaled(11)));
                stack.Children.Add(BuildRegionBars(regions, 54));
                stack.Children.Add(BuildRegionLabels(regions));
            }

            // The percentage split only appears when there are games; Percent would give 0 for an
            // empty list anyway.
            if (games.Count > 0)
            {
                stack.Children.Add(ThinRule(0, 8, 0, 6));
                stack.Children.Add(SectionHeader(Tr("VERIFICATION"), AccentBrush, 0, 0, 0, 4, Scaled(11)));
                int verified = Percent(games.Count(g => g.DatVerified), games.Count);
                // Unverified is computed as 100 minus verified, so the two figures always add up
                // to 100 even after rounding.
                stack.Children.Add(TwoColumnSplit(48, verified, Tr("DAT VERIFIED"), System.Windows.Media.Brushes.White,
                    100 - verified, Tr("UNVERIFIED"), new SolidColorBrush(Color.FromRgb(0xB0, 0xB0, 0xB0)), Scaled(22)));
            }

            stack.Children.Add(ThinRule(0, 8, 0, 6));
            stack.Children.Add(SectionHeader(Tr("ARTWORK"), AccentBrush, 0, 0, 0, 4, Scaled(11)));
            var (full, partial, none) = MediaSplit(games);
            // whole is at least 1, so an empty group shows 0% in each cell instead of dividing by
            // zero.
            int whole = Math.Max(1, games.Count);
            // Three cells give five columns: cells at 0, 2 and 4 and dividers at 1 and 3. Each
            // percentage is rounded on its own, so one game in each of the three states shows
            // 33/33/33.
            var art = EvenColumns(3);
            art.Height = 48;
            AddSplitCell(art, 0, Percent(full, whole), Tr("WITH ART"), System.Windows.Media.Brushes.White, Scaled(18));
            AddDivider(art, 1);
            AddSplitCell(art, 2, Percent(partial, whole), Tr("PARTIAL"), new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)), Scaled(18));
            AddDivider(art, 3);
            AddSplitCell(art, 4, Percent(none, whole), Tr("NO ART"), new SolidColorBrush(Color.FromRgb(0x90, 0x90, 0x90)), Scaled(18));
            stack.Children.Add(art);

            // Top four genres. Each percentage is the share of games carrying that genre, so the
            // rows can add up to more than 100 when games have several genres.
            var genres = GenreBreakdown(games, 4);
            if (genres.Count > 0)
            {
                stack.Children.Add(ThinRule(0, 8, 0, 4));
                stack.Children.Add(SectionHeader(Tr("TOP GENRES"), AccentBrush, 0, 0, 0, 2, Scaled(11)));
                foreach (var (genre, pct) in genres)
                    stack.Children.Add(GenreRow(genre, pct, Scaled(11), 44));
            }

            stack.Children.Add(ThinRule(0, 8, 0, 6));
            stack.Children.Add(new TextBlock
            {
                Text = string.Format(Tr("TOTAL SIZE: {0}"), TotalSizeString(games)),
                FontSize = Scaled(10),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A)),
                FontFamily = new FontFamily("Consolas"),
            });
            panel.Children.Add(stack);
            return panel;
        }

        /// <summary>Multi-system column: art, name, count, verified/artwork split, top genres and total size.</summary>
        private System.Windows.UIElement BuildCompactColumn(SystemGroup group)
        {
            var games = group.Games;
            var stack = new StackPanel { Margin = new Thickness(14, 10, 14, 6) };
            // Compact art is at most 104 wide and 58 high, with 8 px below it.
            AddConsoleArt(stack, group, 104, 58, 8);
            stack.Children.Add(new TextBlock
            {
                Text = group.DisplayName,
                FontSize = Scaled(11),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 6),
            });
            stack.Children.Add(new TextBlock
            {
                Text = games.Count.ToString("N0"),
                FontSize = Scaled(42),
                FontWeight = FontWeights.Black,
                Foreground = System.Windows.Media.Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });
            stack.Children.Add(new TextBlock
            {
                Text = Tr("GAMES ADDED"),
                FontSize = Scaled(10),
                FontWeight = FontWeights.Bold,
                Foreground = AccentBrush,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 6),
            });

            int verified = Percent(games.Count(g => g.DatVerified), games.Count);
            // Verified and with-art are separate percentages of the same games, not two halves of
            // one split, so their sum can be anything from 0 to 200.
            int withArt = Percent(MediaSplit(games).Full, games.Count);
            stack.Children.Add(TwoColumnSplit(38, verified, Tr("DAT VERIFIED"), System.Windows.Media.Brushes.White,
                withArt, Tr("WITH ART"), new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)), Scaled(16)));

            // Compact columns list up to three genres.
            var genres = GenreBreakdown(games, 3);
            if (genres.Count > 0)
            {
                stack.Children.Add(ThinRule(0, 6, 0, 4));
                stack.Children.Add(SectionHeader(Tr("TOP GENRES"), AccentBrush, 0, 0, 0, 2, Scaled(10)));
                foreach (var (genre, pct) in genres)
                    stack.Children.Add(GenreRow(genre, pct, Scaled(10), 38));
            }

            stack.Children.Add(ThinRule(0, 6, 0, 3));
            stack.Children.Add(new TextBlock
            {
                Text = string.Format(Tr("TOTAL SIZE: {0}"), TotalSizeString(games)),
                FontSize = Scaled(9),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A)),
                FontFamily = new FontFamily("Consolas"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });
            return stack;
        }

        /// <summary>Adds the console artwork, if the group has any and it loads.</summary>
        private static void AddConsoleArt(System.Windows.Controls.Panel host, SystemGroup group,
            double maxWidth, double maxHeight, double bottomMargin)
        {
            // Groups without art, including the rolled-up one, get no image and no extra spacing.
            if (string.IsNullOrEmpty(group.ArtPath)) return;
            try
            {
                // The size argument is twice maxWidth, rounded: 300 for the watermark panel and
                // 208 for compact columns.
                var bitmap = EvmeRen.Helpers.Imaging.GatedBitmap.FromUri(group.ArtPath, (int)Math.Round(maxWidth * 2), 0);
                // If no bitmap comes back, the panel is laid out without art; exceptions are
                // swallowed by the catch below, with the same result.
                if (bitmap == null) return;
                host.Children.Add(new System.Windows.Controls.Image
                {
                    Source = bitmap,
                    MaxWidth = maxWidth,
                    MaxHeight = maxHeight,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, bottomMargin),
                });
            }
            catch { }
        }

        // ─── helpers ──────────────────────────────────────────────────────────

        private static int Percent(int part, int whole)
            => whole > 0 ? (int)Math.Round(100.0 * part / whole) : 0;

        /// <summary>Game counts per region, largest first, top <paramref name="topN"/>.</summary>
        private static System.Collections.Generic.List<(string Label, int Count)> RegionBreakdown(
            System.Collections.Generic.List<Models.Retro.RetroGame> games, int topN)
        {
            if (games.Count == 0) return new System.Collections.Generic.List<(string Label, int Count)>();
            // Every game has a Region value, so games without a known region still get counted and
            // shown under whatever RegionName returns. OrderByDescending is stable, so regions
            // with equal counts keep the order in which they first appear.
            return games.GroupBy(g => g.Region)
                .OrderByDescending(grp => grp.Count())
                .Take(topN)
                .Select(grp => (Label: RegionName(grp.Key), Count: grp.Count()))
                .ToList();
        }

        /// <summary>
        /// Region codes not listed here show as "Region Unknown".
        /// </summary>
        private static string RegionName(RegionCode region) => region switch
        {
            RegionCode.USA => Tr("USA"),
            RegionCode.Europe => Tr("Europe"),
            RegionCode.Japan => Tr("Japan"),
            RegionCode.World => Tr("Worldwide"),
            RegionCode.France => Tr("France"),
            RegionCode.Germany => Tr("Germany"),
            RegionCode.Spain => Tr("Spain"),
            RegionCode.Italy => Tr("Italy"),
            RegionCode.Korea => Tr("Korea"),
            RegionCode.China => Tr("China"),
            RegionCode.Brazil => Tr("Brazil"),
            RegionCode.Australia => Tr("Australia"),
            RegionCode.Canada => Tr("Canada"),
            _ => Tr("Region Unknown"),
        };

        private static (int Full, int Partial, int None) MediaSplit(
            System.Collections.Generic.List<Models.Retro.RetroGame> games)
        {
            int full = games.Count(g => g.ScrapeStatus == ScrapeStatus.Complete);
            int partial = games.Count(g => g.ScrapeStatus == ScrapeStatus.Partial);
            // Every status other than Complete or Partial counts as no art; the clamp keeps the
            // value from going below zero.
            int none = games.Count - full - partial;
            if (none < 0) none = 0;
            return (full, partial, none);
        }

        /// <summary>Top genres with the share of games that carry each one.</summary>
        private static System.Collections.Generic.List<(string Label, int Pct)> GenreBreakdown(
            System.Collections.Generic.List<Models.Retro.RetroGame> games, int topN)
        {
            if (games.Count == 0) return new System.Collections.Generic.List<(string, int)>();
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in games)
            {
                // Games with no genre list are skipped but still count in the percentage
                // denominator.
                var genres = g.Genres;
                if (genres == null) continue;
                foreach (var raw in genres)
                {
                    var name = raw?.Trim();
                    if (string.IsNullOrEmpty(name)) continue;
                    // Genre names that differ only in case are counted together, and the first
                    // casing seen becomes the label.
                    counts[name!] = counts.TryGetValue(name!, out var c) ? c + 1 : 1;
                }
            }
            // Ties in count are ordered by genre name, ignoring case, so the top N list is stable.
            return counts.OrderByDescending(kvp => kvp.Value)
                .ThenBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                .Take(topN)
                .Select(kvp => (kvp.Key, Percent(kvp.Value, games.Count)))
                .ToList();
        }

        /// <summary>Sum of the games' file sizes, formatted as GB, MB or KB.</summary>
        private static string TotalSizeString(System.Collections.Generic.List<Models.Retro.RetroGame> games)
        {
            // Binary units are used. 1,610,612,736 bytes shows as "1.5 GB"; anything under 1 MiB
            // shows whole kilobytes, so 500 bytes shows as "0 KB".
            long total = games.Sum(g => g.FileSizeBytes);
            // The current culture supplies the decimal separator.
            if (total >= 1_073_741_824L) return $"{total / 1_073_741_824.0:F1} GB";
            if (total >= 1_048_576L) return $"{total / 1_048_576.0:F1} MB";
            return $"{total / 1024.0:F0} KB";
        }

        /// <summary>
        /// Region bars, one star column each with 6-px gaps; each bar's height is
        /// proportional to the largest region (minimum 3 px). StageBar gives each bar
        /// its own delayed grow-in.
        /// </summary>
        private System.Windows.Controls.Grid BuildRegionBars(
            System.Collections.Generic.List<(string Label, int Count)> regions, double height)
        {
            var grid = new Grid { Height = height };
            // The tallest bar sets the scale; max is 0 only for an empty list, and then every bar
            // gets the 3 px minimum.
            int max = regions.Count > 0 ? regions.Max(r => r.Count) : 0;
            for (int i = 0; i < regions.Count; i++)
            {
                // Same layout as the region labels: n star columns with 6 px gap columns between
                // them, 2n − 1 in all.
                if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            int col = 0;
            foreach (var (label, count) in regions)
            {
                // Steps over the gap column before every bar except the first, so bars land on 0,
                // 2, 4 and so on.
                if (col > 0) col++;
                // With a 54 px height, counts 40 and 10 give bars of 54 and 13.5 px; a count of 1
                // against 100 gives 0.54 px, which is raised to 3.
                double barH = max > 0 ? Math.Max(3.0, (count / (double)max) * height) : 3.0;
                // Bottom alignment stands every bar on the same baseline whatever its height.
                var stack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Bottom };
                stack.Children.Add(StageBar(new System.Windows.Controls.Border
                {
                    Height = barH,
                    Background = AccentBrush,
                    CornerRadius = new CornerRadius(1, 1, 0, 0),
                }));
                Grid.SetColumn(stack, col);
                grid.Children.Add(stack);
                col++;
            }
            return grid;
        }

        /// <summary>Labels under the region bars, using the same column layout so each
        /// label centers on its own bar.</summary>
        private System.Windows.Controls.Grid BuildRegionLabels(
            System.Collections.Generic.List<(string Label, int Count)> regions)
        {
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            for (int i = 0; i < regions.Count; i++)
            {
                if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            int col = 0;
            foreach (var region in regions)
            {
                // The same column stepping as the bars, so each label sits in the same column as
                // its bar.
                if (col > 0) col++;
                var stage = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                stage.Children.Add(new TextBlock
                {
                    Text = region.Count.ToString("N0"),
                    FontSize = Scaled(12), FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontFamily = new FontFamily("Segoe UI"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                });
                stage.Children.Add(new TextBlock
                {
                    Text = region.Label,
                    FontSize = Scaled(9),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0x9A)),
                    FontFamily = new FontFamily("Segoe UI"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                Grid.SetColumn(stage, col);
                grid.Children.Add(stage);
                col++;
            }
            return grid;
        }

        private static System.Windows.Controls.StackPanel GenreRow(string genre, int pct, double fontSize, double pctWidth)
        {
            // The percentage is given a fixed width so that genre names line up across rows.
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
            row.Children.Add(new TextBlock
            {
                Text = $"{pct}%",
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                Width = pctWidth,
            });
            row.Children.Add(new TextBlock
            {
                Text = genre,
                FontSize = fontSize,
                Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0x9A)),
                FontFamily = new FontFamily("Segoe UI"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            return row;
        }

        private static TextBlock SectionHeader(string text, System.Windows.Media.Brush fg,
            double l, double t, double r, double b, double fontSize)
            => new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = fg,
                FontFamily = new FontFamily("Segoe UI"),
                Margin = new Thickness(l, t, r, b),
            };

        private static System.Windows.Controls.Border ThinRule(double l, double t, double r, double b)
            => new System.Windows.Controls.Border
            {
                Height = 1,
                Background = DividerBrush,
                Margin = new Thickness(l, t, r, b),
            };

        /// <summary>A grid of N star columns with 1-px divider columns between them.</summary>
        private static Grid EvenColumns(int starCount)
        {
            var grid = new Grid();
            // Uses the same even/odd column scheme as the body columns; callers place cells at
            // even indexes and dividers at odd ones.
            for (int c = 0; c < starCount; c++)
            {
                if (c > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            return grid;
        }

        private static void AddDivider(Grid grid, int col)
        {
            var divider = new System.Windows.Controls.Border { Background = DividerBrush };
            Grid.SetColumn(divider, col);
            grid.Children.Add(divider);
        }

        private static void AddSplitCell(Grid grid, int col, int pct, string label, System.Windows.Media.Brush fg, double pctFont)
        {
            var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            stack.Children.Add(new TextBlock
            {
                Text = $"{pct}%",
                FontSize = pctFont,
                FontWeight = FontWeights.Black,
                Foreground = fg,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });
            stack.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = Scaled(9),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A)),
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 1, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            Grid.SetColumn(stack, col);
            grid.Children.Add(stack);
        }

        /// <summary>
        /// Left and right figures are passed in separately, so the caller decides whether they add
        /// up to 100.
        /// </summary>
        private static Grid TwoColumnSplit(double height, int leftPct, string leftLabel, System.Windows.Media.Brush leftFg, int rightPct, string rightLabel, System.Windows.Media.Brush rightFg, double pctFont)
        {
            var grid = new Grid { Height = height };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // 1-px divider column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddSplitCell(grid, 0, leftPct, leftLabel, leftFg, pctFont);
            AddDivider(grid, 1);
            AddSplitCell(grid, 2, rightPct, rightLabel, rightFg, pctFont);
            return grid;
        }

        // ─── background video ─────────────────────────────────────────────────

        private void StartBackgroundVideo()
        {
            try
            {
                // Shown before the video is set up and collapsed again if there is no video path
                // or setup throws.
                BackgroundVideo.Visibility = Visibility.Visible;
                string path = EvmeRen.Helpers.VideoBackgroundAsset.EnsureExtracted();
                if (!string.IsNullOrEmpty(path))
                {
                    // The MediaTimeline repeats forever; the clock drives the MediaElement until
                    // StopBackgroundVideo detaches it.
                    var timeline = new MediaTimeline(new Uri(path, UriKind.Absolute))
                    {
                        RepeatBehavior = RepeatBehavior.Forever,
                    };
                    var clock = timeline.CreateClock();
                    BackgroundVideo.Clock = clock;
                    // The clock is created and started in code, with no Storyboard involved.
                    clock.Controller?.Begin();
                }
                else
                {
                    BackgroundVideo.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                try { BackgroundVideo.Visibility = Visibility.Collapsed; }
                catch { }
            }
        }

        private void StopBackgroundVideo()
        {
            try
            {
                // Stopping the clock and then clearing it releases the MediaElement's link to the
                // playing media.
                BackgroundVideo.Clock?.Controller?.Stop();
                BackgroundVideo.Clock = null;
            }
            catch { }
        }

        private void BackgroundVideo_MediaFailed(object sender, System.Windows.ExceptionRoutedEventArgs e)
        {
            // A playback failure only hides the video layer; the rest of the card is unaffected.
            try { BackgroundVideo.Visibility = Visibility.Collapsed; }
            catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();
        private void Scrim_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => Dismiss();

        /// <summary>
        /// Close: the card scales down to 0.985, slides down 14px and fades out while the
        /// scrim clears; Finish runs when the card fade completes.
        /// </summary>
        public void Dismiss()
        {
            // Already hidden, or a close already in flight: finish right away so the
            // turn is released and the queue advances.
            if (_dismissing || Visibility != Visibility.Visible) { Finish(); return; }
            // Marked before the animations start, so a second click during the fade goes straight
            // to Finish.
            _dismissing = true;
            // Captured so that the fade's completion handler can tell whether Open ran again while
            // the card was closing.
            var gen = _generation;
            var e = new CubicEase { EasingMode = EasingMode.EaseIn };
            var fade = TimeSpan.FromMilliseconds(180);

            // Fades from the current opacity, so a dismiss during the entrance starts from
            // wherever the scrim has got to.
            Scrim.BeginAnimation(OpacityProperty,
                new DoubleAnimation(Scrim.Opacity, 0, fade));

            // Unlike the fades, the scale always starts from 1.0, even if the card was still
            // popping in.
            var scaleOut = new DoubleAnimation(1.0, 0.985, fade) { EasingFunction = e };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleOut);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleOut.Clone());
            CardSlide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, 14, fade) { EasingFunction = e });
            var cardFade = new DoubleAnimation(Card.Opacity, 0, fade) { EasingFunction = e };
            // Only the card fade finishes the close; if a newer Open has started in the meantime,
            // Finish is skipped so the new showing is left alone.
            cardFade.Completed += (_, _) =>
            {
                if (gen != _generation) return;
                Finish();
            };
            Card.BeginAnimation(OpacityProperty, cardFade);
        }

        private void Finish()
        {
            // Also reached directly from Dismiss when the overlay is already hidden or already
            // closing, so every step here must cope with running twice.
            _dismissing = false;
            Visibility = Visibility.Collapsed;
            StopBackgroundVideo();
            // Unmounts before releasing the turn, so the next notice finds the host free.
            OverlayHost.Unmount(this);
            // Mark the persisted record seen and hand the turn to the next notice.
            var pid = _persistId;
            _persistId = null;
            PopupTrafficController.MarkSeen(pid);
            PopupTrafficController.ReleaseTurn(TurnId);
            // Completing this task lets PresentAsync's relay resolve the caller's task.
            _closed?.TrySetResult(true);
            _closed = null;
        }

        /// <summary>
        /// One column's worth of data. The rolled-up "Other Systems" group has an empty Id and
        /// ArtPath.
        /// </summary>
        private sealed class SystemGroup
        {
            public string Id = "";
            public string DisplayName = "";
            public string SubLabel = "";
            public string ArtPath = "";
            public System.Collections.Generic.List<Models.Retro.RetroGame> Games = new();
        }

        /// <summary>
        /// These property names are the JSON keys of stored records; renaming them stops records
        /// already saved from replaying.
        /// </summary>
        private sealed class PersistPayload
        {
            public System.Collections.Generic.List<string> Ids { get; set; } = new();
            public string Fallback { get; set; } = string.Empty;
        }

        /// <summary>
        /// Handles to one staged panel's host and transforms, used by ResetPose and RevealStages.
        /// </summary>
        private sealed class Stagelet
        {
            public required System.Windows.FrameworkElement Host { get; init; }
            public required ScaleTransform Scale { get; init; }
            public required TranslateTransform Move { get; init; }
        }
    }
}
