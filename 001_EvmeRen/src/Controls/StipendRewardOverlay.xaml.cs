/*
 * Presents a stipend credit that has already been granted as an animated reward panel and returns
 * a Task that resolves once the panel closes. PresentAsync waits for a turn from
 * PopupTrafficController, mounts the single reused instance on OverlayHost and calls Open. Open
 * resets every element to its entrance pose, sizes the card and starts RunSequence. RunSequence
 * chains effects through animation Completed handlers, each checking that its captured generation
 * still equals _generation. Dismiss plays a short exit, and Finish collapses, unmounts, releases
 * the turn and resolves the Task from _closed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;

namespace EvmeRen.Controls
{
    /// <summary>
    /// Result panel shown once the stipend registration is confirmed and the
    /// credit granted. It uses the same <see cref="OverlayHost"/> layer as the
    /// registration overlay.
    ///
    /// The credit is already paid when this opens. The overlay only presents it:
    /// the coin pops in, the amount drops in with an impact line, shine sweep and
    /// card shake, and then the amount counts up to its final value.
    /// </summary>
    public partial class StipendRewardOverlay : UserControl
    {
        /// <summary>
        /// The same key is used for RequestTurn and both ReleaseTurn calls; if they differed, the
        /// turn would never be released.
        /// </summary>
        private const string TurnId = "StipendReward";
        /// <summary>
        /// Serves as both the default and the cap for the shown amount; see the clamp in Open.
        /// </summary>
        private const long StipendCr = 2000L;

        // Stale-chain guard: Dismiss/re-Open bumps _generation to cut off the old
        // sequence's callbacks; Open completes any Task left pending by a
        // superseded run so no awaiter is stranded.
        private int _generation;
        /// <summary>
        /// Set while the exit fade runs, so a second Dismiss skips restarting the exit and calls
        /// Finish directly.
        /// </summary>
        private bool _dismissing;
        /// <summary>
        /// Becomes the Task's result in Finish; Open clears it, and Dismiss sets it before any path
        /// reaches Finish.
        /// </summary>
        private bool _dismissedByUser;
        /// <summary>
        /// The pending result for the current run; Finish sets it to null after taking it, so a
        /// later Finish or Open finds nothing to resolve twice.
        /// </summary>
        private TaskCompletionSource<bool>? _closed;

        /// <summary>
        /// Holds the most recently constructed instance; PresentAsync reuses it, and both
        /// visibility predicates read it.
        /// </summary>
        public static StipendRewardOverlay? Current { get; private set; }

        /// <summary>
        /// Target of the count-up and the text written by SettleAmountExactly.
        /// </summary>
        private long _amount = StipendCr;
        /// <summary>
        /// Rounded value last written to AmountText; long.MinValue matches no real amount, so the
        /// first ApplyAmountText after a reset always writes.
        /// </summary>
        private long _lastShownCr = long.MinValue;

        /// <summary>Animatable carrier for the counter so the tween and digit swap
        /// ride WPF's frame clock, with a hard fence at the final amount.</summary>
        public double CrShown
        {
            get => (double)GetValue(CrShownProperty);
            set => SetValue(CrShownProperty, value);
        }

        /// <summary>
        /// The change callback reformats the text on every animated frame of CrShown, so the
        /// count-up needs no timer of its own.
        /// </summary>
        public static readonly DependencyProperty CrShownProperty =
            DependencyProperty.Register(nameof(CrShown), typeof(double), typeof(StipendRewardOverlay),
                new PropertyMetadata(0d, (d, e) =>
                {
                    // Fires on each tick, but ApplyAmountText returns early while the rounded
                    // value stays the same.
                    if (d is StipendRewardOverlay overlay) overlay.ApplyAmountText();
                }));

        public StipendRewardOverlay()
        {
            InitializeComponent();
            Current = this;
            // The blocker reports busy only while Current is visible, so a collapsed overlay never
            // blocks other popups.
            PopupTrafficController.RegisterBlocker("StipendRewardOverlay",
                () => Current is { Visibility: Visibility.Visible });
        }

        /// <summary>Gated entry point: presents the panel and resolves once the
        /// player dismisses it (Continue or the close button). Never faults.</summary>
        public static Task<bool> PresentAsync(long creditAmount, int months)
        {
            // Every path ends in TrySetResult, so exceptions turn into a false result instead of a
            // faulted Task. RunContinuationsAsynchronously keeps awaiters from running inline
            // inside these handlers.
            var bridge = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                // With no WPF Application there is nothing to mount on, so the result is false at
                // once and no turn is requested.
                if (System.Windows.Application.Current == null)
                {
                    bridge.TrySetResult(false);
                    return bridge.Task;
                }
                // The callback can run later, when the controller grants the turn. The same
                // visibility predicate is passed here as in the constructor's blocker.
                PopupTrafficController.RequestTurn(TurnId, () =>
                {
                    try
                    {
                        var overlay = Current ?? new StipendRewardOverlay();
                        Current = overlay;
                        // If mounting fails, the turn is released and the result is false, so the
                        // controller is not left holding a turn for a panel that never appears.
                        if (!OverlayHost.Mount(overlay, 99021))
                        {
                            PopupTrafficController.ReleaseTurn(TurnId);
                            bridge.TrySetResult(false);
                            return;
                        }
                        // The bridge gets true only if Open's task ran to completion with true; a
                        // cancelled or faulted task gives false. TaskScheduler.Default keeps this
                        // continuation off the UI dispatcher.
                        overlay.Open(creditAmount, months).ContinueWith(t =>
                            bridge.TrySetResult(t.Status == TaskStatus.RanToCompletion && t.Result),
                            TaskScheduler.Default);
                    }
                    catch (Exception ex)
                    {
                        CrashLogger.Breadcrumb("StipendRewardOverlay.Open (suppressed): " + ex.Message);
                        // Releases the turn on failure too; otherwise later popups waiting on
                        // TurnId could stall.
                        PopupTrafficController.ReleaseTurn(TurnId);
                        bridge.TrySetResult(false);
                    }
                }, () => Current is { Visibility: Visibility.Visible }, false, null, null, null);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("StipendRewardOverlay.PresentAsync (suppressed): " + ex.Message);
                bridge.TrySetResult(false);
            }
            return bridge.Task;
        }

        private Task<bool> Open(long creditAmount, int months)
        {
            // Bumping _generation cuts off any still-running prior turn the instant
            // the fresh invocation begins.
            _dismissing = false;
            _dismissedByUser = false;
            // Each Completed handler in the sequence compares its captured gen against this
            // counter and does nothing once a newer Open has started.
            var gen = ++_generation;
            // A previous run still awaiting its result gets false, not true, because the player
            // never dismissed it.
            _closed?.TrySetResult(false);   // superseded instance must not strand its awaiter
            _closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Example: 5000 is shown as 2000 and 750 as 750; 0 or −5 falls back to 2000.
            _amount = creditAmount > 0 ? Math.Min(creditAmount, StipendCr) : StipendCr;
            ResetPose();
            Visibility = Visibility.Visible;
            UpdateLayout(); // ActualWidth/Height may be 0 before the first layout pass.

            // Card width follows the viewport, clamped between 360 and 520.
            var width = ActualWidth > 0 ? ActualWidth : 1280;
            var height = ActualHeight > 0 ? ActualHeight : 800;
            Card.Width = Math.Min(520, Math.Max(360, width - 48));
            // Example: height 800 gives a MaxHeight of 760; height 400 gives 360, raised to the
            // floor of 420.
            Card.MaxHeight = Math.Max(420, height - 40);
            // Runs a second layout pass so the new card size is applied before any animation
            // starts.
            UpdateLayout();

            RunSequence(gen);
            return _closed.Task;
        }

        /// <summary>Stops every running animation and puts each element back in
        /// its entrance pose.</summary>
        private void ResetPose()
        {
            // BeginAnimation with null removes the running clock; without this, held animation
            // values would override the local values assigned below.
            static void Stop(IAnimatable target, params DependencyProperty[] properties)
            {
                foreach (var property in properties)
                    target.BeginAnimation(property, null);
            }

            Stop(Scrim, OpacityProperty);
            Stop(Card, OpacityProperty);
            Stop(CardScale, ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty);
            Stop(CardSlide, TranslateTransform.YProperty);
            Stop(CardShake, TranslateTransform.XProperty, TranslateTransform.YProperty);
            Stop(CoinGlow, OpacityProperty);
            Stop(Coin, OpacityProperty);
            Stop(CoinScale, ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty);
            Stop(CoinRing, OpacityProperty);
            Stop(CoinRingScale, ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty);
            Stop(ProBadge, OpacityProperty);
            Stop(ProBadgeMove, TranslateTransform.YProperty);
            Stop(TitleText, OpacityProperty);
            Stop(TitleMove, TranslateTransform.YProperty);
            Stop(AmountText, OpacityProperty);
            Stop(AmountScale, ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty);
            Stop(AmountMove, TranslateTransform.YProperty);
            Stop(AmountShine, OpacityProperty);
            Stop(AmountShineMove, TranslateTransform.XProperty);
            Stop(ImpactLine, OpacityProperty);
            Stop(ImpactLineScale, ScaleTransform.ScaleXProperty);
            // Also stops any count-up left over from an earlier run.
            Stop(this, CrShownProperty);
            Stop(SubtitleText, OpacityProperty);
            Stop(SubtitleMove, TranslateTransform.YProperty);
            Stop(TrustText, OpacityProperty);
            Stop(ContinueButton, OpacityProperty);
            Stop(ContinueMove, TranslateTransform.YProperty);

            // These values match the From values used in RunSequence (card 0.965 and 24, coin 0.4,
            // amount 1.6 and −34, shine −200). RiseIn starts from move.Y, so the offsets set here
            // (10, 16, 14, 12) decide where those elements rise from.
            Scrim.Opacity = 0;
            Card.Opacity = 0;
            CardScale.ScaleX = CardScale.ScaleY = 0.965;
            CardSlide.Y = 24;
            CardShake.X = 0;
            CardShake.Y = 0;
            CoinGlow.Opacity = 0;
            Coin.Opacity = 0;
            CoinScale.ScaleX = CoinScale.ScaleY = 0.4;
            CoinRing.Opacity = 0;
            CoinRingScale.ScaleX = CoinRingScale.ScaleY = 1;
            ProBadge.Opacity = 0;
            ProBadgeMove.Y = 10;
            TitleText.Opacity = 0;
            TitleMove.Y = 16;
            AmountText.Opacity = 0;
            AmountScale.ScaleX = AmountScale.ScaleY = 1.6;
            AmountMove.Y = -34;
            AmountShine.Opacity = 0;
            AmountShineMove.X = -200;
            ImpactLine.Opacity = 0;
            ImpactLineScale.ScaleX = 0.15;
            SubtitleText.Opacity = 0;
            SubtitleMove.Y = 14;
            TrustText.Opacity = 0;
            ContinueButton.Opacity = 0;
            ContinueMove.Y = 12;

            _lastShownCr = long.MinValue;
            // If CrShown was already 0, the change callback does not fire, so ApplyAmountText is
            // called explicitly to write "+0 CR".
            CrShown = 0;
            ApplyAmountText();
        }

        /// <summary>Entrance: scrim and card, coin pop, staggered text, then the
        /// amount strike that hands over to <see cref="OnAmountLanded"/>.</summary>
        private void RunSequence(int gen)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            Scrim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
            Card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
            var cardGrow = new DoubleAnimation(0.965, 1, TimeSpan.FromMilliseconds(420)) { EasingFunction = ease };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, cardGrow);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, cardGrow.Clone());
            CardSlide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(420)) { EasingFunction = ease });

            CoinGlow.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320))
            {
                BeginTime = TimeSpan.FromMilliseconds(90),
                EasingFunction = ease
            });
            Coin.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
            {
                BeginTime = TimeSpan.FromMilliseconds(110)
            });
            var coinPop = new DoubleAnimation(0.4, 1, TimeSpan.FromMilliseconds(380))
            {
                BeginTime = TimeSpan.FromMilliseconds(110),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.55 }
            };
            // The coin finishes popping at 110 + 380 = 490 ms; the ring pulse only runs if no
            // newer Open has started.
            coinPop.Completed += (_, _) => { if (gen != _generation) return; PulseCoinRing(); };
            CoinScale.BeginAnimation(ScaleTransform.ScaleXProperty, coinPop);
            CoinScale.BeginAnimation(ScaleTransform.ScaleYProperty, coinPop.Clone());

            RiseIn(ProBadge, ProBadgeMove, 260, 220, 260);
            RiseIn(TitleText, TitleMove, 330, 240, 280);

            // The amount lands at 420 + 190 = 610 ms. The bounce, the shake and the count-up all
            // start from that landing, gated by the generation check.
            SoftStrike(AmountText, AmountScale, AmountMove, 1.6, -34, TimeSpan.FromMilliseconds(420), 190, () =>
            {
                if (gen != _generation) return;
                SettleBounce(AmountScale, 1.06);
                ShakeCard(3, 90);
                OnAmountLanded(gen);
            });

            RiseIn(SubtitleText, SubtitleMove, 480, 260, 300);
            TrustText.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240))
            {
                BeginTime = TimeSpan.FromMilliseconds(560),
                EasingFunction = ease
            });
            RiseIn(ContinueButton, ContinueMove, 620, 260, 300);
        }

        /// <summary>
        /// The ring expands from 1 to 1.45 while fading from 0.85 to 0 over the same 520 ms, so it
        /// leaves as it grows.
        /// </summary>
        private void PulseCoinRing()
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var duration = TimeSpan.FromMilliseconds(520);
            CoinRing.BeginAnimation(OpacityProperty, new DoubleAnimation(0.85, 0, duration) { EasingFunction = ease });
            var grow = new DoubleAnimation(1, 1.45, duration) { EasingFunction = ease };
            CoinRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            CoinRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow.Clone());
        }

        /// <summary>Impact line, shine sweep across the amount, then the count-up.</summary>
        private void OnAmountLanded(int gen)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            ImpactLineScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.15, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });

            // With no From value, the line fades up from its current opacity (0 after reset) to
            // 0.95 by 60 ms, eases to 0.45 by 700 ms, then holds there.
            var lineFade = new DoubleAnimationUsingKeyFrames();
            lineFade.KeyFrames.Add(new LinearDoubleKeyFrame(0.95, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(60))));
            lineFade.KeyFrames.Add(new LinearDoubleKeyFrame(0.45, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(700))));
            ImpactLine.BeginAnimation(OpacityProperty, lineFade);

            var shineDelay = TimeSpan.FromMilliseconds(120);
            var shineLength = TimeSpan.FromMilliseconds(620);
            // The shine starts 120 ms after landing, is fully visible by 90 ms, holds until 500
            // ms, then fades out by 620 ms, matching the length of the sweep.
            var shineFade = new DoubleAnimationUsingKeyFrames { BeginTime = shineDelay };
            shineFade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            shineFade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(500))));
            shineFade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(shineLength)));
            AmountShine.BeginAnimation(OpacityProperty, shineFade);

            // With a 520-wide card, the sweep runs from −200 to 520; on narrower cards it still
            // travels to at least 460.
            AmountShineMove.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-200, Math.Max(460, Card.Width), shineLength)
                {
                    BeginTime = shineDelay,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                });

            // The count-up starts at landing and runs alongside the shine, not after it.
            CountUpAmount(gen);
        }

        private void CountUpAmount(int gen)
        {
            // Without a positive target there is nothing to count, so the final text is written
            // directly.
            if (_amount <= 0)
            {
                SettleAmountExactly();
                return;
            }
            // Counts from 0 to _amount over 900 ms; each frame updates the text through the
            // CrShown callback.
            var count = new DoubleAnimation(0, _amount, TimeSpan.FromMilliseconds(900))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // At the end, SettleAmountExactly replaces whatever the last rounded frame showed with
            // the exact amount.
            count.Completed += (_, _) => { if (gen != _generation) return; SettleAmountExactly(); };
            BeginAnimation(CrShownProperty, count);
        }

        /// <summary>Drops an element in from an enlarged, offset pose and calls
        /// <paramref name="onLanded"/> when it lands.</summary>
        private static void SoftStrike(UIElement element, ScaleTransform scale, TranslateTransform move,
            double from, double drop, TimeSpan begin, int durationMs, Action onLanded)
        {
            // A cubic ease-in starts slowly and ends fast, so the element hits its resting pose at
            // full speed.
            var ease = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 3 };
            var duration = TimeSpan.FromMilliseconds(durationMs);

            // Opacity reaches 1 within 90 ms, well before the drop ends, so the element is visible
            // for most of its fall.
            element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(90)) { BeginTime = begin });

            var scaleX = new DoubleAnimation(from, 1, duration) { BeginTime = begin, EasingFunction = ease };
            var scaleY = new DoubleAnimation(from, 1, duration) { BeginTime = begin, EasingFunction = ease };
            var fall = new DoubleAnimation(drop, 0, duration) { BeginTime = begin, EasingFunction = ease };
            // Only the fall triggers onLanded; the two scale animations share its begin time and
            // duration, so they end together.
            fall.Completed += (_, _) => onLanded();

            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
            move.BeginAnimation(TranslateTransform.YProperty, fall);
        }

        private static void SettleBounce(ScaleTransform scale, double overshoot)
        {
            // Starting from the current scale (1 after the strike), it dips to 0.96 at 55 ms,
            // rises to the overshoot at 125 ms and settles at 1 by 215 ms.
            var bounce = new DoubleAnimationUsingKeyFrames();
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(0.96, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(55))));
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(overshoot, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(125))));
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(215))));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, bounce.Clone());
        }

        private void ShakeCard(double amount, int ms)
        {
            // With ShakeCard(3, 90): X goes to −3 at 22.5 ms, 2.1 at 49.5 ms, 0 at 90 ms; Y goes
            // to 1.8 at 27 ms, 0 at 76.5 ms.
            var shakeX = new DoubleAnimationUsingKeyFrames();
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(-amount, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.25))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(amount * 0.7, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.55))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));

            var shakeY = new DoubleAnimationUsingKeyFrames();
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(amount * 0.6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.3))));
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.85))));

            CardShake.BeginAnimation(TranslateTransform.XProperty, shakeX);
            CardShake.BeginAnimation(TranslateTransform.YProperty, shakeY);
        }

        /// <summary>Fades an element in while its offset glides back to zero.</summary>
        private static void RiseIn(UIElement element, TranslateTransform move, int beginMs, int fadeMs, int moveMs)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var begin = TimeSpan.FromMilliseconds(beginMs);
            element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(fadeMs))
            {
                BeginTime = begin,
                EasingFunction = ease
            });
            // The start is read from move.Y when this is called, so it depends on ResetPose having
            // set the offset first.
            move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(move.Y, 0, TimeSpan.FromMilliseconds(moveMs))
            {
                BeginTime = begin,
                EasingFunction = ease
            });
        }

        private void ApplyAmountText()
        {
            try
            {
                // Math.Round rounds midpoints to even, so 1999.6 shows 2000 and 1998.5 shows 1998.
                var shown = (long)Math.Round(CrShown);
                if (shown == _lastShownCr) return;
                _lastShownCr = shown;
                AmountText.Text = FormatCr(shown);
            }
            catch { }
        }

        /// <summary>
        /// Uses the current culture's grouping, so 2000 becomes "+2,000 CR" under en-US.
        /// </summary>
        private static string FormatCr(long cr) => "+" + cr.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " CR";

        private void SettleAmountExactly()
        {
            try
            {
                // Removing the clock drops CrShown back to its local value of 0. That fires the
                // callback and writes "+0 CR", so the two lines after it must come next to
                // overwrite that text.
                BeginAnimation(CrShownProperty, null);
                _lastShownCr = _amount;
                AmountText.Text = FormatCr(_amount);
            }
            catch { }
        }

        /// <summary>
        /// Continue and the close button share one exit path.
        /// </summary>
        private void Continue_Click(object sender, RoutedEventArgs e) => Dismiss();
        private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();

        // Clicks on the scrim or the card are swallowed; neither dismisses.
        private void Scrim_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
        private void Card_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

        /// <summary>Exit: settles the amount, fades the scrim and shrinks the card
        /// away, then releases the turn.</summary>
        public void Dismiss()
        {
            // Set before the early-return check, so Finish reports true on either path.
            _dismissedByUser = true;
            // A second Dismiss during the exit fade, or one on a hidden panel, finishes at once
            // without animating.
            if (_dismissing || Visibility != Visibility.Visible)
            {
                Finish();
                return;
            }
            _dismissing = true;
            // Captured so that an Open arriving during the 170 ms fade stops this fade's handler
            // from collapsing the new run.
            var gen = _generation;
            // Jumps the counter to its final value, so an early dismiss never leaves a
            // half-counted amount on screen.
            SettleAmountExactly();

            var exit = new CubicEase { EasingMode = EasingMode.EaseIn };
            var ms = TimeSpan.FromMilliseconds(170);
            // Fades from the current opacity, so dismissing mid-entrance does not jump to full
            // opacity first.
            Scrim.BeginAnimation(OpacityProperty, new DoubleAnimation(Scrim.Opacity, 0, ms));
            var scaleAnim = new DoubleAnimation(1, 0.985, ms) { EasingFunction = exit };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim.Clone());
            CardSlide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, 12, ms) { EasingFunction = exit });
            var fade = new DoubleAnimation(Card.Opacity, 0, ms) { EasingFunction = exit };
            fade.Completed += (_, _) => { if (gen != _generation) return; Finish(); };
            Card.BeginAnimation(OpacityProperty, fade);
        }

        private void Finish()
        {
            _dismissing = false;
            // Order: hide, unmount, release the turn, then resolve. Awaiters resume only after the
            // next popup can take its turn.
            Visibility = Visibility.Collapsed;
            OverlayHost.Unmount(this);
            PopupTrafficController.ReleaseTurn(TurnId);
            // _closed is detached before resolving, so a repeated Finish has nothing left to
            // resolve.
            var closed = _closed;
            _closed = null;
            closed?.TrySetResult(_dismissedByUser);
        }
    }
}
