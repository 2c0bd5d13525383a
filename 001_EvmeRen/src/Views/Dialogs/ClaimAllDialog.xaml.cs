/*
 * Shows a full-window overlay card for claiming rewards. The card plays a staged entrance, counts
 * reward totals up from zero, and plays an exit before removing itself. Show runs on the UI
 * dispatcher and keeps one static instance. It mounts that instance only when
 * PopupTrafficController grants the "ClaimAll" turn, and Finish hands the turn back. On the way
 * in, Mount calls ResetPose and then RunSequence; when the totals land, OnTotalsLanded starts the
 * count-up, and LandRolls ends it. The view model raises close and claimed events, and
 * CloseWithExit leads through RunExit to Finish and RemoveFromParent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Services.Core;
using EvmeRen.Services.Career;
using EvmeRen.ViewModels.Dialogs;
using System.Windows.Threading;

namespace EvmeRen.Views.Dialogs
{
    public partial class ClaimAllDialog : UserControl
    {
        /// <summary>
        /// RowsBeginMs and RewardsBeginMs are delays measured from the start of RunSequence; the
        /// other constants are animation durations in milliseconds.
        /// </summary>
        private const int ScrimFadeMs = 200;
        private const int CardFadeMs = 260;
        private const int CardSettleMs = 400;
        private const int RowsBeginMs = 170;
        private const int RewardsBeginMs = 340;
        private const int RewardsStrikeMs = 220;
        private const int RollMs = 850;
        private const int ExitMs = 190;

        /// <summary>
        /// Show hands back this instance instead of building a second dialog while it is not
        /// closing; RemoveFromParent clears it only while it still points at the instance being
        /// removed.
        /// </summary>
        private static ClaimAllDialog? _current;
        /// <summary>
        /// The turn is requested and released under this same id, both in Show's callback and in
        /// Finish.
        /// </summary>
        private const string TurnId = "ClaimAll";

        private readonly ClaimAllDialogViewModel _vm;
        /// <summary>
        /// Set once by CloseWithExit and never reset, so later close requests, scrim clicks, a late
        /// turn callback or a late landing of the totals all return early.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Keeps Mount from adding the control to a parent twice; RunExit also reads it to skip the
        /// exit animation for a dialog that was never mounted.
        /// </summary>
        private bool _mounted;

        /// <summary>
        /// When true, the entrance jumps straight to its final pose and the exit finishes at once.
        /// </summary>
        private static bool MotionOff => !Motion.Enabled || PerformanceSettings.DisableAnimations;

        public static ClaimAllDialog? Current => _current;

        /* The REWARD chips roll from zero to their totals on one shared curve
           driven by this property (0 → 1). */
        public static readonly DependencyProperty RollShownProperty =
            DependencyProperty.Register(
                nameof(RollShown), typeof(double), typeof(ClaimAllDialog),
                new PropertyMetadata(0.0, (d, e) => (d as ClaimAllDialog)?.ApplyRoll()));

        /// <summary>
        /// Assigning a local value also redraws the counters through the property callback;
        /// PrepareRolls relies on this after it removes the running animation.
        /// </summary>
        public double RollShown
        {
            get => (double)GetValue(RollShownProperty);
            set => SetValue(RollShownProperty, value);
        }

        /// <summary>
        /// Holds only the rows the view model reports as present, in achievements, challenges,
        /// other order, which is also their stagger order.
        /// </summary>
        private readonly List<Stagelet> _rowStages = new();

        /// <summary>
        /// Chips whose numbers are counting up; LandRolls empties the list after showing their real
        /// text.
        /// </summary>
        private readonly List<RewardRoll> _rolls = new();

        /// <summary>
        /// Bundles a row's host with its two transforms, so reset, entrance and snap treat every
        /// staged row alike.
        /// </summary>
        private sealed class Stagelet
        {
            public required FrameworkElement Host { get; init; }
            public required ScaleTransform Scale { get; init; }
            public required TranslateTransform Move { get; init; }
        }

        /// <summary>
        /// Real is the bound text, and Ghost overlays it with the counting number while Real is
        /// hidden. LastShown starts at long.MinValue, which no rounded non-negative value can
        /// equal, so the first ApplyRoll always writes Ghost.
        /// </summary>
        private sealed class RewardRoll
        {
            public required TextBlock Real { get; init; }
            public required TextBlock Ghost { get; init; }
            public string Prefix { get; set; } = string.Empty;
            public string Suffix { get; set; } = string.Empty;
            public long Target { get; set; }
            public long LastShown { get; set; } = long.MinValue;
        }

        /// <summary>
        /// The Unloaded handler disposes the view model, and RemoveFromParent disposes it as well,
        /// so Dispose can run twice; both calls swallow exceptions.
        /// </summary>
        public ClaimAllDialog(ClaimAllDialogViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
            _vm.CloseRequested += CloseWithExit;
            _vm.ClaimedAll += OnClaimedAll;
            Loaded += OnLoaded;
            Unloaded += (s, e) =>
            {
                try { _vm.Dispose(); } catch { }
            };
        }

        /// <summary>
        /// Returns null when either argument is null or anything throws. The new dialog becomes
        /// Current at once, but it is added to parent only inside the turn callback, so the caller
        /// may get a dialog that is not on screen yet.
        /// </summary>
        public static ClaimAllDialog? Show(Panel parent, AchievementClaimService claimService)
        {
            return Application.Current.Dispatcher.Invoke<ClaimAllDialog?>(() =>
            {
                try
                {
                    if (parent == null || claimService == null) return null;
                    if (_current != null && !_current._closing) return _current;

                    var dialog = new ClaimAllDialog(new ClaimAllDialogViewModel(claimService));
                    _current = dialog;
                    // The callback checks again that this dialog is still current and not closing;
                    // if Current was replaced or a close began first, it hands the turn back
                    // without mounting.
                    PopupTrafficController.RequestTurn(TurnId, () =>
                    {
                        try
                        {
                            if (_current != dialog || dialog._closing)
                            {
                                PopupTrafficController.ReleaseTurn(TurnId);
                                return;
                            }
                            dialog.Mount(parent);
                        }
                        catch (Exception ex)
                        {
                            // On a mount failure the turn is released and the control is detached;
                            // RemoveFromParent also clears Current, so a later Show can build a
                            // new dialog.
                            CrashLogger.Breadcrumb("ClaimAllDialog mount (suppressed): " + ex.Message);
                            PopupTrafficController.ReleaseTurn(TurnId);
                            try { dialog.RemoveFromParent(); } catch { }
                        }
                    }, () => Current != null && Current.Visibility == Visibility.Visible, false, null, null, null);
                    return dialog;
                }
                catch
                {
                    return null;
                }
            });
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Without Focusable, the Focus call has no effect and OnKeyDown would never see
            // Escape.
            Focusable = true;
            try { Focus(); } catch { }
            ApplySpotlightStats();
        }

        /// <summary>
        /// Turns the reward kinds the view model holds into flags for the scrim; for example,
        /// credits and XP without GS gives Cr | Xp.
        /// </summary>
        private void ApplySpotlightStats()
        {
            try
            {
                if (Scrim == null) return;
                var stats = ClaimSpotlightStats.None;
                if (_vm.HasCr) stats |= ClaimSpotlightStats.Cr;
                if (_vm.HasGs) stats |= ClaimSpotlightStats.Gs;
                if (_vm.HasXp) stats |= ClaimSpotlightStats.Xp;
                Scrim.Stats = stats;
            }
            catch { }
        }

        /// <summary>
        /// A click on the scrim is ignored while a claim runs or after success; the timer started
        /// in OnClaimedAll closes the dialog in that case.
        /// </summary>
        private void Scrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_closing) return;
            if (_vm.IsClaiming || _vm.IsSuccess) return;
            CloseWithExit();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Unlike a scrim click, Escape still closes the dialog after success; only a running
            // claim blocks it.
            if (e.Key == Key.Escape && !_vm.IsClaiming)
                CloseWithExit();
        }

        private void OnClaimedAll()
        {
            // Shows the final totals and bounces the status. The dialog then closes 1700 ms later;
            // if the user closed it first, CloseWithExit returns early.
            PopStatus();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1700) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                CloseWithExit();
            };
            timer.Start();
        }

        private void CloseWithExit()
        {
            if (_closing) return;
            // The flag is set before the exit starts, so a second call cannot start a second exit.
            // If starting the exit throws, Finish runs directly so the turn is still released.
            _closing = true;
            try
            {
                RunExit(Finish);
            }
            catch
            {
                Finish();
            }
        }

        private void Finish()
        {
            // The control is collapsed before the turn is released, so the visibility lambda
            // passed in Show already reads false at that point.
            try { Visibility = Visibility.Collapsed; } catch { }
            try { PopupTrafficController.ReleaseTurn(TurnId); } catch { }
            RemoveFromParent();
        }

        private void RemoveFromParent()
        {
            // Detaches only when the Panel parent still holds this control as a child.
            try
            {
                try { _vm.Dispose(); } catch { }
                if (Parent is Panel panel && panel.Children.Contains(this))
                    panel.Children.Remove(this);
            }
            catch { }
            // Sits outside the try so Current is cleared even when detaching throws, and only
            // while it refers to this dialog, so a newer dialog is not dropped.
            if (_current == this) _current = null;
        }

        private void Mount(Panel parent)
        {
            if (_mounted) return;
            _mounted = true;

            // The high z-index draws the overlay above sibling elements that have lower z-indices.
            Panel.SetZIndex(this, 999998);
            parent.Children.Add(this);
            Grid.SetRow(this, 0);
            Grid.SetColumn(this, 0);
            // The overlay spans all rows and columns defined by the host grid, falling back to 1
            // when it defines none. This assumes the overlay should cover the parent's cells.
            int rowSpan = parent is Grid rowGrid ? rowGrid.RowDefinitions.Count : 1;
            int columnSpan = parent is Grid columnGrid ? columnGrid.ColumnDefinitions.Count : 1;
            // For a grid with three row definitions and none for columns, the overlay spans 3 rows
            // and 1 column.
            Grid.SetRowSpan(this, rowSpan > 0 ? rowSpan : 1);
            Grid.SetColumnSpan(this, columnSpan > 0 ? columnSpan : 1);

            // The start pose is applied before the control becomes visible, so the first frame
            // already shows everything hidden. UpdateLayout then gives RewardsStage a measured
            // width for the shine.
            ResetPose();
            Visibility = Visibility.Visible;
            UpdateLayout();
            RunSequence();
        }

        private void ApplyRoll()
        {
            try
            {
                // Clamping keeps every shown number between 0 and Target. For example, at t = 0.5
                // a target of 2500 gives 1250, formatted with the current culture's N0 grouping
                // and wrapped in Prefix and Suffix. Text is rewritten only when the rounded number
                // changes.
                double t = Math.Max(0, Math.Min(1, RollShown));
                foreach (RewardRoll roll in _rolls)
                {
                    long shown = (long)Math.Round(roll.Target * t);
                    if (shown == roll.LastShown) continue;
                    roll.LastShown = shown;
                    roll.Ghost.Text = roll.Prefix + shown.ToString("N0", CultureInfo.CurrentCulture) + roll.Suffix;
                }
            }
            catch { }
        }

        private void PrepareRolls()
        {
            _rolls.Clear();

            // A running animation would override the local value, so the animation is removed
            // before RollShown is set to 0.
            BeginAnimation(RollShownProperty, null);
            RollShown = 0;

            AddRoll(_vm.RewardCrText, CrReal, CrGhost);
            AddRoll(_vm.RewardGsText, GsReal, GsGhost);
            AddRoll(_vm.RewardXpText, XpReal, XpGhost);

            foreach (RewardRoll roll in _rolls)
            {
                roll.LastShown = long.MinValue;
                roll.Real.Opacity = 0;
                roll.Ghost.Opacity = 1;
            }

            // Setting RollShown to 0 fires no callback when it was already 0, and the list was
            // empty at that moment anyway; this call writes each ghost's zero text.
            ApplyRoll();
        }

        private void AddRoll(string? source, TextBlock real, TextBlock ghost)
        {
            try
            {
                // A chip is not counted when its text has no digits, its total is zero or it would
                // overflow; it shows its real text at once, with the ghost cleared.
                if (!TryReadTotal(source, out long value, out string prefix, out string suffix) || value <= 0)
                {
                    ghost.Opacity = 0;
                    ghost.Text = string.Empty;
                    real.Opacity = 1;
                    return;
                }

                _rolls.Add(new RewardRoll
                {
                    Real = real,
                    Ghost = ghost,
                    Prefix = prefix,
                    Suffix = suffix,
                    Target = value,
                });
            }
            catch
            {
                try
                {
                    ghost.Opacity = 0;
                    real.Opacity = 1;
                }
                catch { }
            }
        }

        /* Reads the digits between the first and the last digit of the text as
           one number; whatever stands before and after is kept as the label. */
        private static bool TryReadTotal(string? text, out long value, out string prefix, out string suffix)
        {
            // Digits are read from the first to the last digit, and anything else between them is
            // skipped. For example, "+1,250 CR" gives 1250 with prefix "+" and suffix " CR", and
            // "1.5" gives 15. Returns false for null, blank or digit-free text.
            value = 0;
            prefix = string.Empty;
            suffix = string.Empty;
            if (string.IsNullOrWhiteSpace(text)) return false;

            int first = -1;
            int last = -1;
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsDigit(text[i])) continue;
                if (first < 0) first = i;
                last = i;
            }
            if (first < 0) return false;

            long total = 0;
            for (int i = first; i <= last; i++)
            {
                char ch = text[i];
                if (!char.IsDigit(ch)) continue;
                // This check stops the loop before a step could pass long.MaxValue. At
                // 922337203685477579 the largest next value is 9223372036854775799, which still
                // fits; any larger running total returns false.
                if (total > 922337203685477579L) return false;
                total = total * 10 + (ch - '0');
            }

            value = total;
            prefix = text.Substring(0, first);
            suffix = text.Substring(last + 1);
            return true;
        }

        private void LandRolls()
        {
            // Removing the animation stops later ApplyRoll calls from changing ghosts. This runs
            // when the count-up completes, on snap, on the status pop and on exit, so whichever
            // comes first shows the final numbers; later calls find the list empty.
            BeginAnimation(RollShownProperty, null);
            foreach (RewardRoll roll in _rolls)
            {
                try
                {
                    roll.Ghost.Opacity = 0;
                    roll.Ghost.Text = string.Empty;
                    roll.Real.Opacity = 1;
                }
                catch { }
            }
            _rolls.Clear();
        }

        private void ResetPose()
        {
            // Rows are rebuilt first because row presence comes from the view model. Running
            // animations are then removed, so the local start values below take effect.
            BuildRowStages();

            Scrim.BeginAnimation(OpacityProperty, null);
            RewardShine.BeginAnimation(OpacityProperty, null);
            RewardShineMove.BeginAnimation(TranslateTransform.XProperty, null);
            Clear(CardBorder, CardSlide, CardScale);
            Clear(TitleHost, TitleMove, null);
            Clear(OpenNowLabel, OpenNowMove, null);
            Clear(ReceiveLabel, ReceiveMove, null);
            Clear(RewardsHost, RewardsMove, RewardsScale);
            Clear(NothingHost, NothingMove, null);
            Clear(StatusHost, StatusMove, StatusScale);
            Clear(ButtonsHost, ButtonsMove, null);

            Scrim.Opacity = 0;
            CardBorder.Opacity = 0;
            // These start values match the from values in RunSequence and SoftStrike. RiseIn
            // animates Y from its current value, so the Y offsets set here are where each element
            // starts.
            CardScale.ScaleX = 0.955;
            CardScale.ScaleY = 0.955;
            CardSlide.Y = 24;
            TitleHost.Opacity = 0;
            TitleMove.Y = -10;
            OpenNowLabel.Opacity = 0;
            OpenNowMove.Y = -6;
            ReceiveLabel.Opacity = 0;
            ReceiveMove.Y = -6;
            RewardsHost.Opacity = 0;
            RewardsScale.ScaleX = 1.22;
            RewardsScale.ScaleY = 1.22;
            RewardsMove.Y = -14;
            RewardShine.Opacity = 0;
            RewardShineMove.X = -140;
            NothingHost.Opacity = 0;
            NothingMove.Y = 12;
            StatusHost.Opacity = 0;
            StatusMove.Y = 10;
            StatusScale.ScaleX = 1;
            StatusScale.ScaleY = 1;
            ButtonsHost.Opacity = 0;
            ButtonsMove.Y = 12;

            foreach (Stagelet stage in _rowStages)
            {
                Clear(stage.Host, stage.Move, stage.Scale);
                stage.Host.Opacity = 0;
                stage.Scale.ScaleX = 0.94;
                stage.Scale.ScaleY = 0.94;
                stage.Move.Y = 18;
            }

            PrepareRolls();
        }

        private void BuildRowStages()
        {
            _rowStages.Clear();
            AddRowStage(_vm.HasAchievements, RowAchievements, RowAchievementsScale, RowAchievementsMove);
            AddRowStage(_vm.HasChallenges, RowChallenges, RowChallengesScale, RowChallengesMove);
            AddRowStage(_vm.HasOther, RowOther, RowOtherScale, RowOtherMove);
        }

        private void AddRowStage(bool present, FrameworkElement host, ScaleTransform scale, TranslateTransform move)
        {
            // A row missing from the view model is left out of the stagger and stays fully opaque
            // instead of taking the 0 start value.
            if (!present)
            {
                host.Opacity = 1;
                return;
            }
            _rowStages.Add(new Stagelet { Host = host, Scale = scale, Move = move });
        }

        private void RunSequence()
        {
            if (MotionOff)
            {
                SnapToRest();
                return;
            }

            // Every element counts its delay from this same moment: title at 80 ms, rows from 170
            // ms, receive label at 300 ms, rewards at 340 ms, then nothing, status and buttons at
            // 400, 430 and 460 ms.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            Scrim.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ScrimFadeMs)));
            CardBorder.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(CardFadeMs)) { EasingFunction = ease });

            var settle = new DoubleAnimation(0.955, 1, TimeSpan.FromMilliseconds(CardSettleMs)) { EasingFunction = ease };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, settle);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, settle.Clone());
            CardSlide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(CardSettleMs)) { EasingFunction = ease });

            RiseIn(TitleHost, TitleMove, 80, 220, 260);
            RiseIn(OpenNowLabel, OpenNowMove, 140, 200, 240);

            // Clamping count to at least 1 avoids a division by zero. With at most three rows, 260
            // / 3 ≈ 86.7 is capped to 70, so rows begin at 170, 240 and 310 ms.
            int count = Math.Max(1, _rowStages.Count);
            double step = Math.Min(70d, 260d / count);
            for (int i = 0; i < _rowStages.Count; i++)
            {
                Stagelet stage = _rowStages[i];
                var begin = TimeSpan.FromMilliseconds(RowsBeginMs + (int)Math.Round(i * step));

                stage.Host.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
                    {
                        BeginTime = begin,
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    });
                stage.Move.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(300))
                    {
                        BeginTime = begin,
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    });

                // A BackEase amplitude of 0.28 takes the scale slightly past 1 before it settles.
                var pop = new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(360))
                {
                    BeginTime = begin,
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.28 }
                };
                stage.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
                stage.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, pop.Clone());
            }

            RiseIn(ReceiveLabel, ReceiveMove, 300, 200, 240);
            // The rewards block drops from 1.22 scale and −14 Y. When its move completes,
            // OnTotalsLanded starts the bounce, the shine and the count-up.
            SoftStrike(RewardsHost, RewardsScale, RewardsMove, 1.22, -14,
                TimeSpan.FromMilliseconds(RewardsBeginMs), RewardsStrikeMs, OnTotalsLanded);
            RiseIn(NothingHost, NothingMove, 400, 230, 280);
            RiseIn(StatusHost, StatusMove, 430, 230, 280);
            RiseIn(ButtonsHost, ButtonsMove, 460, 240, 280);
        }

        private void OnTotalsLanded()
        {
            // Once a close has begun, for example by Escape during the drop, the landing effects
            // are not started.
            if (_closing) return;
            SettleBounce(RewardsScale, 1.04);
            SweepShine();
            StartRoll();
        }

        private void SweepShine()
        {
            // Falls back to 412 when the stage has not been measured yet.
            double width = RewardsStage.ActualWidth > 0 ? RewardsStage.ActualWidth : 412;
            var begin = TimeSpan.FromMilliseconds(110);
            var dur = TimeSpan.FromMilliseconds(600);

            // After a 110 ms delay, the shine reaches full opacity at 90 ms, holds until 480 ms
            // and fades out by 600 ms.
            var glow = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
            glow.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            glow.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(480))));
            glow.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(dur)));
            RewardShine.BeginAnimation(OpacityProperty, glow);

            // The shine moves from 140 px left of the stage to 140 px past its right edge; with
            // the 412 fallback that is −140 to 552.
            RewardShineMove.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-140, width + 140, dur)
                {
                    BeginTime = begin,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                });
        }

        private void StartRoll()
        {
            // When no chip parsed a positive total, nothing counts. Otherwise the animation ends
            // at 1, so each ghost shows its full Target just before LandRolls swaps in the real
            // text.
            if (_rolls.Count == 0) return;
            var roll = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(RollMs))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            roll.Completed += (_, _) => LandRolls();
            BeginAnimation(RollShownProperty, roll);
        }

        private void SnapToRest()
        {
            // The final values are written directly; ResetPose has already removed every
            // animation, so these local values show.
            Scrim.Opacity = 1;
            RewardShine.Opacity = 0;
            Rest(CardBorder, CardSlide, CardScale);
            Rest(TitleHost, TitleMove, null);
            Rest(OpenNowLabel, OpenNowMove, null);
            Rest(ReceiveLabel, ReceiveMove, null);
            Rest(RewardsHost, RewardsMove, RewardsScale);
            Rest(NothingHost, NothingMove, null);
            Rest(StatusHost, StatusMove, StatusScale);
            Rest(ButtonsHost, ButtonsMove, null);
            foreach (Stagelet stage in _rowStages)
                Rest(stage.Host, stage.Move, stage.Scale);
            LandRolls();
        }

        private void PopStatus()
        {
            try
            {
                // Numbers are made final before the status bounces; with motion off, landing the
                // numbers is all this does.
                LandRolls();
                if (MotionOff) return;
                SettleBounce(StatusScale, 1.06);
            }
            catch { }
        }

        private void RunExit(Action onDone)
        {
            // Rolls are landed first, so the fading card shows final numbers.
            LandRolls();
            if (MotionOff || !_mounted || Visibility != Visibility.Visible)
            {
                onDone();
                return;
            }

            var fadeOut = new CubicEase { EasingMode = EasingMode.EaseIn };
            var dur = TimeSpan.FromMilliseconds(ExitMs);

            // Each exit animation starts from the property's current value, so an exit during the
            // entrance continues from wherever the elements are.
            Scrim.BeginAnimation(OpacityProperty,
                new DoubleAnimation(Scrim.Opacity, 0, dur));

            var shrink = new DoubleAnimation(CardScale.ScaleX, 0.97, dur) { EasingFunction = fadeOut };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, shrink.Clone());

            CardSlide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(CardSlide.Y, 12, dur) { EasingFunction = fadeOut });

            var fade = new DoubleAnimation(CardBorder.Opacity, 0, dur) { EasingFunction = fadeOut };
            bool done = false;
            // Only the card fade's completion calls onDone, and the flag keeps it to a single
            // call.
            fade.Completed += (_, _) => { if (!done) { done = true; onDone(); } };
            CardBorder.BeginAnimation(OpacityProperty, fade);
        }

        private static void SoftStrike(UIElement element, ScaleTransform scale, TranslateTransform move,
                                       double from, double drop, TimeSpan begin, int durationMs, Action onLanded)
        {
            // EaseIn with power 3 makes the scale and drop speed up into place, like a landing,
            // while the opacity fades in during the first 90 ms.
            var settle = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 3 };
            var dur = TimeSpan.FromMilliseconds(durationMs);

            element.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(90)) { BeginTime = begin });

            var growX = new DoubleAnimation(from, 1, dur) { BeginTime = begin, EasingFunction = settle };
            var growY = new DoubleAnimation(from, 1, dur) { BeginTime = begin, EasingFunction = settle };
            var rise = new DoubleAnimation(drop, 0, dur) { BeginTime = begin, EasingFunction = settle };

            // onLanded is tied to the vertical move; the scale uses separate X and Y animations
            // with the same timing.
            rise.Completed += (_, _) => onLanded();
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, growX);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, growY);
            move.BeginAnimation(TranslateTransform.YProperty, rise);
        }

        private static void SettleBounce(ScaleTransform scale, double overshoot)
        {
            // Starting from the current scale, it dips to 0.97 at 55 ms, rises to the overshoot at
            // 125 ms and settles at 1.0 at 215 ms. No easing is set, so each segment is linear;
            // for example, the status uses 1.06.
            var kf = new DoubleAnimationUsingKeyFrames();
            kf.KeyFrames.Add(new EasingDoubleKeyFrame(0.97, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(55))));
            kf.KeyFrames.Add(new EasingDoubleKeyFrame(overshoot, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(125))));
            kf.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(215))));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, kf);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, kf.Clone());
        }

        private static void Clear(UIElement element, TranslateTransform move, ScaleTransform? scale)
        {
            // Passing null removes the animation, so the property goes back to its local value;
            // only Y is cleared on the move transform.
            element.BeginAnimation(OpacityProperty, null);
            move.BeginAnimation(TranslateTransform.YProperty, null);
            if (scale == null) return;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        }

        private static void Rest(UIElement element, TranslateTransform move, ScaleTransform? scale)
        {
            // Writes the end values of the entrance: fully opaque, no offset and unit scale.
            element.Opacity = 1;
            move.Y = 0;
            if (scale == null) return;
            scale.ScaleX = 1;
            scale.ScaleY = 1;
        }

        private static void RiseIn(UIElement element, TranslateTransform move, int beginMs, int fadeMs, int moveMs)
        {
            // Both animations wait beginMs before starting. For example, TitleMove starts at −10
            // from ResetPose and slides to 0 over 260 ms while the title fades in over 220 ms.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var begin = TimeSpan.FromMilliseconds(beginMs);
            element.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(fadeMs)) { BeginTime = begin, EasingFunction = ease });
            move.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(move.Y, 0, TimeSpan.FromMilliseconds(moveMs)) { BeginTime = begin, EasingFunction = ease });
        }
    }
}
