using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;

namespace EvmeRen.Controls
{
    /// <summary>
    /// The shop's purchase-complete celebration, shown AFTER credits are deducted. The card fades and
    /// rises in, the header slides down, "PURCHASE COMPLETE!" strikes in with a small card shake, an
    /// impact line and a shine sweep. The balance then counts DOWN from the pre-purchase balance to the
    /// post-purchase one while the red "-amount" floats away beside it. The item name and the footer
    /// rise in last. Presents full-window through OverlayHost.
    /// </summary>
    public partial class PurchaseCompleteOverlay : System.Windows.Controls.UserControl
    {
        public static PurchaseCompleteOverlay Current { get; private set; }

        internal const string ModalKind = "PurchaseComplete";
        private static string _persistId;     // Pending-Modal id in flight; consumed by Finish() when the user actually closes the card.
        private const string TurnId = "Purchase";
        private static bool _blockerRegistered;

        /// <summary>
        /// Re-presents a PurchaseComplete card that was still pending when the previous process ended, using the
        /// stored start balance and price. A row with no item name is marked seen and dropped.
        /// </summary>
        public static void RegisterModalReplay() => PopupTrafficController.RegisterReplayer(ModalKind, (payloadJson, entryId) =>
        {
            PersistPayload payload;
            // A null payload string is passed as an empty string. Malformed JSON is caught and
            // treated like a missing payload, which drops the row below.
            try { payload = System.Text.Json.JsonSerializer.Deserialize<PersistPayload>(payloadJson ?? string.Empty); }
            catch { payload = null; }
            // A row that cannot be read, or that has no item name, is marked seen so it does not
            // replay on every launch.
            if (payload is null || string.IsNullOrWhiteSpace(payload.ItemName)) { PendingModalStore.MarkSeen(entryId); return; }
            // A replayed card passes the stored row id, so PresentAsync reuses that row instead of
            // adding a second one. The stored StartBalance is the pre-purchase balance, so the
            // count-down replays from the same numbers.
            _ = PresentAsync(payload.StartBalance, payload.Price, payload.ItemName, string.Empty, entryId);
        });

        private static string BuildPayload(long currentBalance, int itemPrice, string itemName)
        {
            // An empty item name is stored as an empty string instead of null. Replay treats that
            // row as unreadable and drops it.
            try { return System.Text.Json.JsonSerializer.Serialize(new PersistPayload { StartBalance = currentBalance, Price = itemPrice, ItemName = itemName ?? string.Empty }); }
            catch { return string.Empty; }
        }

        private sealed class PersistPayload
        {
            public long StartBalance { get; set; }
            public int Price { get; set; }
            public string ItemName { get; set; } = string.Empty;
        }

        private int _generation;
        private bool _dismissing;
        private TaskCompletionSource<bool> _closed;
        private long _startBalance;
        private long _finalBalance;
        private long _price;

        public PurchaseCompleteOverlay()
        {
            InitializeComponent();
            // Re-assert Current on every (re)load so a reloaded instance isn't lost to Present().
            Current = this;
            Loaded += (_, _) => Current = this;
        }

        /// <summary>Fire-and-forget form. The shop wires this when a purchase lands; safe to call from any thread.</summary>
        public static void Present(long currentBalance, int itemPrice, string itemName)
            => _ = PresentAsync(currentBalance, itemPrice, itemName);

        /// <summary>
        /// Awaitable form: completes when the card is fully dismissed, or right away when it could not be shown,
        /// so an early close never strands the awaiter. Never throws.
        /// </summary>
        public static Task PresentAsync(long currentBalance, int itemPrice, string itemName, string itemId = "", string persistId = null)
        {
            if (Application.Current is not { } app) return Task.CompletedTask;
            // Continuations run asynchronously so that completing the bridge from inside a UI
            // callback never runs the awaiter's code inline on the dispatcher.
            TaskCompletionSource<bool> bridge = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Everything below touches WPF elements, so it runs on the UI thread: directly when
            // already there, otherwise queued through the dispatcher.
            if (app.Dispatcher.CheckAccess()) OpenOnUi(); else app.Dispatcher.BeginInvoke(new Action(OpenOnUi));
            return bridge.Task;

            void OpenOnUi()
            {
                try
                {
                    PurchaseCompleteOverlay overlay = Current ?? new PurchaseCompleteOverlay();
                    Current = overlay;
                    EnsureBlockerRegistered();

                    // Pending-Modals: record the card's facts BEFORE it becomes "on screen" — a process that dies any time
                    // after this row is written still re-presents it on the next launch (count-down from the pre-purchase
                    // balance onto the post-purchase one, same arguments). A caller replaying a stored row passes persistId.
                    string recordId = persistId;
                    // A row is only added for a fresh purchase. If serialization failed, the
                    // payload is empty, and on replay that row is marked seen and dropped.
                    if (string.IsNullOrEmpty(recordId)) recordId = PendingModalStore.Add(ModalKind, BuildPayload(currentBalance, itemPrice, itemName));
                    PopupTrafficController.RequestTurn(TurnId, () =>
                    {
                        // Set only once the turn is granted, so Finish() on this card marks this
                        // row seen and not one from an earlier presentation.
                        _persistId = recordId;  // Finish() clears it and then marks the row seen.
                        // The bridge completes when Open's task completes. That is either the full
                        // dismissal, or right away when there was no host to mount into.
                        try { _ = overlay.Open(currentBalance, itemPrice, itemName).ContinueWith(_ => bridge.TrySetResult(true), TaskScheduler.Default); }
                        catch (Exception exception)
                        {
                            CrashLogger.Breadcrumb("PurchaseCompleteOverlay.Open (suppressed): " + exception.Message);
                            // If Open threw, the row is left unmarked so it can replay, and the
                            // turn is released so later popups are not held back.
                            _persistId = null;
                            PopupTrafficController.ReleaseTurn(TurnId);
                            bridge.TrySetResult(true);
                        }
                    }, () => Current is { Visibility: Visibility.Visible }, false, null, null, recordId);
                }
                catch (Exception exception)
                {
                    CrashLogger.Breadcrumb("PurchaseCompleteOverlay.PresentAsync (suppressed): " + exception.Message);
                    // Any failure while opening still completes the bridge, so an awaiter of
                    // PresentAsync never hangs.
                    bridge.TrySetResult(true);
                }
            }
        }

        /// <summary>Registers this overlay once as a modal blocker that is active while the card is on screen.</summary>
        private static void EnsureBlockerRegistered()
        {
            // The blocker is registered at most once per process. It reads Current at call time,
            // so it follows whichever instance is current.
            if (_blockerRegistered) return;
            _blockerRegistered = true;
            PopupTrafficController.RegisterBlocker(ModalKind,
                () => Current is { Visibility: Visibility.Visible });
        }

        private Task Open(long currentBalance, int itemPrice, string itemName)
        {
            _dismissing = false;
            // Each presentation bumps the generation. Animation callbacks check it, so callbacks
            // from a superseded or dismissed card do nothing.
            int gen = ++_generation;
            _closed?.TrySetResult(true); // a new presentation supersedes any card still on its way out
            _closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _startBalance = currentBalance;
            _price = itemPrice;
            // For example, a balance of 1,500 and a price of 400 give 1,100. A price above the
            // balance leaves a negative final balance, shown as a negative number.
            _finalBalance = currentBalance - itemPrice;

            // Text is filled in before mounting and before ResetPose, which needs _price and
            // _startBalance already set.
            PopulateText(itemName);

            // Full-window host: modal.
            if (!OverlayHost.Mount(this, 99026))
            {
                CrashLogger.Breadcrumb("PurchaseCompleteOverlay: no host to mount into — celebration not shown.");
                _persistId = null;
                PopupTrafficController.ReleaseTurn(TurnId);
                // The no-host path finishes the pending task the same way Finish() does, so the
                // awaiter completes immediately. The row stays unmarked.
                TaskCompletionSource<bool> noHost = _closed; _closed = null; noHost?.TrySetResult(true);
                return Task.CompletedTask;
            }

            ResetPose();
            Visibility = Visibility.Visible;
            // The layout pass gives ActualWidth a real value before SizeCard reads it.
            UpdateLayout();
            SizeCard();
            RunSequence(gen);
            return _closed.Task;
        }

        /// <summary>Stops every running animation and puts each element back at its pre-entrance pose.</summary>
        private void ResetPose()
        {
            // Passing null to BeginAnimation removes the animation, so the base values assigned
            // below take effect again.
            static void Stop(IAnimatable target, DependencyProperty property) => target.BeginAnimation(property, null);

            Stop(Scrim, UIElement.OpacityProperty);
            Stop(Card, UIElement.OpacityProperty);
            Stop(CardScale, ScaleTransform.ScaleXProperty);
            Stop(CardScale, ScaleTransform.ScaleYProperty);
            Stop(CardSlide, TranslateTransform.YProperty);
            Stop(CardShake, TranslateTransform.XProperty);
            Stop(CardShake, TranslateTransform.YProperty);
            Stop(HeaderHost, UIElement.OpacityProperty);
            Stop(HeaderMove, TranslateTransform.YProperty);
            Stop(HeroWord, UIElement.OpacityProperty);
            Stop(HeroWordScale, ScaleTransform.ScaleXProperty);
            Stop(HeroWordScale, ScaleTransform.ScaleYProperty);
            Stop(HeroWordMove, TranslateTransform.YProperty);
            Stop(ImpactLine, UIElement.OpacityProperty);
            Stop(ImpactLineScale, ScaleTransform.ScaleXProperty);
            Stop(HeroShine, UIElement.OpacityProperty);
            Stop(HeroShineMove, TranslateTransform.XProperty);
            Stop(WalletHost, UIElement.OpacityProperty);
            Stop(WalletMove, TranslateTransform.YProperty);
            Stop(BalanceText, UIElement.OpacityProperty);
            Stop(BalanceScale, ScaleTransform.ScaleXProperty);
            Stop(BalanceScale, ScaleTransform.ScaleYProperty);
            Stop(BalanceMove, TranslateTransform.YProperty);
            // The count-down animation on BalanceShown is stopped as well. Otherwise it would keep
            // overriding the start value set below.
            Stop(this, BalanceShownProperty);
            Stop(DeductionText, UIElement.OpacityProperty);
            Stop(DeductionMove, TranslateTransform.YProperty);
            Stop(ItemHost, UIElement.OpacityProperty);
            Stop(ItemMove, TranslateTransform.YProperty);
            Stop(FooterHost, UIElement.OpacityProperty);
            Stop(FooterMove, TranslateTransform.YProperty);

            Scrim.Opacity = 0;
            Card.Opacity = 0;
            // These base values must match the "from" values that RunSequence, SoftStrike and
            // RiseIn animate out of, and also the XAML defaults.
            CardScale.ScaleX = CardScale.ScaleY = 0.965;
            CardSlide.Y = 26;
            CardShake.X = CardShake.Y = 0;
            HeaderHost.Opacity = 0;
            HeaderMove.Y = -10;
            HeroWord.Opacity = 0;
            HeroWordScale.ScaleX = HeroWordScale.ScaleY = 1.5;
            HeroWordMove.Y = -54;
            ImpactLine.Opacity = 0;
            ImpactLineScale.ScaleX = 0.15;
            HeroShine.Opacity = 0;
            HeroShineMove.X = -220;
            WalletHost.Opacity = 0;
            WalletMove.Y = 18;
            BalanceText.Opacity = 0;
            BalanceScale.ScaleX = BalanceScale.ScaleY = 1.25;
            BalanceMove.Y = -26;
            DeductionText.Opacity = 0;
            DeductionMove.Y = 0;
            ItemHost.Opacity = 0;
            ItemMove.Y = 14;
            FooterHost.Opacity = 0;
            FooterMove.Y = 10;

            // Clearing the cache forces ApplyBalanceText to rewrite the text, even when the
            // rounded value equals the previous card's.
            _lastShownBalance = long.MinValue;
            BalanceShown = _startBalance;
            ApplyBalanceText();
        }

        /// <summary>The entrance: card and scrim in, then header, headline strike, balance strike, item and footer on a fixed timeline.</summary>
        private void RunSequence(int gen)
        {
            CubicEase easeOut = new CubicEase { EasingMode = EasingMode.EaseOut };
            Scrim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(230)));
            Card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)) { EasingFunction = easeOut });
            DoubleAnimation grow = new DoubleAnimation(0.965, 1, TimeSpan.FromMilliseconds(420)) { EasingFunction = easeOut };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow.Clone());
            CardSlide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(26, 0, TimeSpan.FromMilliseconds(420)) { EasingFunction = easeOut });

            RiseIn(HeaderHost, HeaderMove, 80, 240, 280);
            // The headline begins dropping at 200 ms and lands 220 ms later, at 420 ms. The
            // landing triggers the bounce, the shake and the impact line.
            SoftStrike(HeroWord, HeroWordScale, HeroWordMove, 1.5, -54, TimeSpan.FromMilliseconds(200), 220, () =>
            {
                // A landing from an earlier presentation, or from a card that has since been
                // dismissed, is ignored.
                if (gen != _generation) return;
                SettleBounce(HeroWordScale, 1.035);
                ShakeCard(3, 90);
                OnHeroLanded();
            });
            RiseIn(WalletHost, WalletMove, 330, 260, 300);
            // The balance begins dropping at 400 ms and lands 190 ms later, at 590 ms. Only then
            // does the count-down start, so the number visibly runs from the old balance.
            SoftStrike(BalanceText, BalanceScale, BalanceMove, 1.25, -26, TimeSpan.FromMilliseconds(400), 190, () =>
            {
                if (gen != _generation) return;
                SettleBounce(BalanceScale, 1.05);
                CountDownBalance(gen);
                FloatPriceAway();
            });
            RiseIn(ItemHost, ItemMove, 480, 260, 300);
            RiseIn(FooterHost, FooterMove, 560, 280, 300);
        }

        private static KeyTime At(double milliseconds) => KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(milliseconds));

        /// <summary>Headline landed: the impact line widens and glows, then the shine sweeps across the card.</summary>
        private void OnHeroLanded()
        {
            CubicEase easeOut = new CubicEase { EasingMode = EasingMode.EaseOut };
            ImpactLineScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.15, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = easeOut });
            DoubleAnimationUsingKeyFrames lineGlow = new DoubleAnimationUsingKeyFrames();
            lineGlow.KeyFrames.Add(new LinearDoubleKeyFrame(0.95, At(60)));
            lineGlow.KeyFrames.Add(new LinearDoubleKeyFrame(0.45, At(700)));
            ImpactLine.BeginAnimation(UIElement.OpacityProperty, lineGlow);

            TimeSpan shineDelay = TimeSpan.FromMilliseconds(120);
            TimeSpan shineLength = TimeSpan.FromMilliseconds(640);
            DoubleAnimationUsingKeyFrames shineFade = new DoubleAnimationUsingKeyFrames { BeginTime = shineDelay };
            shineFade.KeyFrames.Add(new LinearDoubleKeyFrame(1, At(90)));
            shineFade.KeyFrames.Add(new LinearDoubleKeyFrame(1, At(520)));
            shineFade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(shineLength)));
            HeroShine.BeginAnimation(UIElement.OpacityProperty, shineFade);
            // The sweep ends at the card width or 460, whichever is larger, so the band clears the
            // right edge even on the narrowest card.
            HeroShineMove.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-220, Math.Max(460, Card.Width), shineLength)
            {
                BeginTime = shineDelay,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            });
        }

        /// <summary>Counts the shown balance from the pre-purchase value down to the post-purchase one, then pins it.</summary>
        private void CountDownBalance(int gen)
        {
            // A zero price has nothing to count, so the final value is pinned at once.
            if (_finalBalance == _startBalance) { SnapBalanceToFinal(); return; }
            DoubleAnimation countDown = new DoubleAnimation(_startBalance, _finalBalance, TimeSpan.FromMilliseconds(900))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            // The final value is pinned after the eased animation ends, so rounding mid-animation
            // cannot leave the text one unit off.
            countDown.Completed += (_, _) => { if (gen != _generation) return; SnapBalanceToFinal(); };
            BeginAnimation(BalanceShownProperty, countDown);
        }

        /// <summary>The "-amount" flashes in beside the balance, holds, then drifts up and fades.</summary>
        private void FloatPriceAway()
        {
            DoubleAnimationUsingKeyFrames fade = new DoubleAnimationUsingKeyFrames();
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, At(120)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, At(620)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, At(1100)));
            DeductionText.BeginAnimation(UIElement.OpacityProperty, fade);
            DeductionMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -70, TimeSpan.FromMilliseconds(1100))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
        }

        /// <summary>Drops an element in from above while it shrinks from <paramref name="from"/> to full size; calls back when it lands.</summary>
        private static void SoftStrike(UIElement element, ScaleTransform scale, TranslateTransform move, double from, double drop, TimeSpan begin, int durationMs, Action onLanded)
        {
            PowerEase ease = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 3 };
            TimeSpan duration = TimeSpan.FromMilliseconds(durationMs);
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(90)) { BeginTime = begin });
            DoubleAnimation shrinkX = new DoubleAnimation(from, 1, duration) { BeginTime = begin, EasingFunction = ease };
            DoubleAnimation shrinkY = new DoubleAnimation(from, 1, duration) { BeginTime = begin, EasingFunction = ease };
            DoubleAnimation fall = new DoubleAnimation(drop, 0, duration) { BeginTime = begin, EasingFunction = ease };
            // Only the fall reports the landing. It shares its begin time and duration with the
            // shrink, so both finish together.
            fall.Completed += (_, _) => onLanded();
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, shrinkX);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, shrinkY);
            move.BeginAnimation(TranslateTransform.YProperty, fall);
        }

        /// <summary>Small squash, overshoot and settle after a landing.</summary>
        private static void SettleBounce(ScaleTransform scale, double overshoot)
        {
            DoubleAnimationUsingKeyFrames bounce = new DoubleAnimationUsingKeyFrames();
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(0.96, At(55)));
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(overshoot, At(125)));
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1, At(215)));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, bounce.Clone());
        }

        /// <summary>Brief impact shake of the whole card.</summary>
        private void ShakeCard(double amount, int ms)
        {
            DoubleAnimationUsingKeyFrames shakeX = new DoubleAnimationUsingKeyFrames();
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(-amount, At(ms * 0.25)));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(amount * 0.7, At(ms * 0.55)));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(0, At(ms)));
            DoubleAnimationUsingKeyFrames shakeY = new DoubleAnimationUsingKeyFrames();
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(amount * 0.6, At(ms * 0.3)));
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(0, At(ms * 0.85)));
            CardShake.BeginAnimation(TranslateTransform.XProperty, shakeX);
            CardShake.BeginAnimation(TranslateTransform.YProperty, shakeY);
        }

        /// <summary>Fades an element in while sliding it from its current offset to rest.</summary>
        private static void RiseIn(UIElement element, TranslateTransform move, int beginMs, int fadeMs, int moveMs)
        {
            CubicEase easeOut = new CubicEase { EasingMode = EasingMode.EaseOut };
            TimeSpan begin = TimeSpan.FromMilliseconds(beginMs);
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(fadeMs)) { BeginTime = begin, EasingFunction = easeOut });
            // The slide starts from the offset the transform currently holds, which ResetPose set.
            // Calling it twice without a reset would start from rest.
            move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(move.Y, 0, TimeSpan.FromMilliseconds(moveMs)) { BeginTime = begin, EasingFunction = easeOut });
        }

        /// <summary>Card sized to the host: comfortable breathing room either side, capped so it never reads huge.</summary>
        private void SizeCard()
        {
            try
            {
                // Before the first layout ActualWidth is 0, so 1280 is assumed. That gives 1280 -
                // 64 = 1216, capped to 560. A 400-wide host gives max(360, 336) = 360.
                double host = ActualWidth > 0 ? ActualWidth : 1280;
                Card.Width = Math.Min(560, Math.Max(360, host - 64));
            }
            catch { }
        }

        private void PopulateText(string itemName)
        {
            try
            {
                DeductionText.Text = "-" + FormatCr(_price);
                // With no item name the item row is collapsed, so an empty "UNLOCKED!" line is
                // never shown.
                if (string.IsNullOrWhiteSpace(itemName)) { ItemNameText.Text = string.Empty; ItemHost.Visibility = Visibility.Collapsed; }
                else { ItemHost.Visibility = Visibility.Visible; ItemNameText.Text = string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} UNLOCKED!"), itemName.ToUpper(CultureInfo.CurrentCulture)); }
            }
            catch { }
        }

        private static string FormatCr(long value) => value.ToString("N0", CultureInfo.CurrentCulture) + " CR";

        /// <summary>Balance counter value — animated by the dependency-property path. Setter drives the clean balance text.</summary>
        public double BalanceShown
        {
            get => (double)GetValue(BalanceShownProperty);
            set => SetValue(BalanceShownProperty, value);
        }

        public static readonly DependencyProperty BalanceShownProperty =
            DependencyProperty.Register(
                nameof(BalanceShown), typeof(double), typeof(PurchaseCompleteOverlay),
                new PropertyMetadata(0d, (d, e) => (d as PurchaseCompleteOverlay)?.ApplyBalanceText()));

        private long _lastShownBalance = long.MinValue;
        private void ApplyBalanceText()
        {
            try
            {
                // The animated double is rounded to whole credits. The text is rewritten only when
                // that integer changes, not on every animation tick.
                long value = (long)Math.Round(BalanceShown);
                if (value == _lastShownBalance) return;
                _lastShownBalance = value;
                BalanceText.Text = FormatCr(value);
            }
            catch { }
        }

        private void SnapBalanceToFinal()
        {
            try
            {
                // The count-down animation is removed first. A running animation would otherwise
                // override the local value set next.
                BeginAnimation(BalanceShownProperty, null);
                BalanceShown = _finalBalance;
                // The cache is updated directly because the text is written explicitly on the next
                // line.
                _lastShownBalance = _finalBalance;
                BalanceText.Text = FormatCr(_finalBalance);
            }
            catch { }
        }

        /// <summary>Close [X] or OK — the user is acknowledging the card.</summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();

        /// <summary>A click outside the card dismisses it.</summary>
        private void Scrim_MouseDown(object sender, MouseButtonEventArgs e) => Dismiss();

        /// <summary>Clicks that begin on the card stop here instead of reading as an outside-click dismiss.</summary>
        private void Card_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => e.Handled = true;

        /// <summary>Animated close: settle the countdown (cancels in-flight balance animation), snap balance to final, fade out, tear down.</summary>
        public void Dismiss()
        {
            // A second dismiss request during fade-out, or a dismiss on a card that is not
            // visible, goes straight to teardown with no animation.
            if (_dismissing || Visibility is not Visibility.Visible) { Finish(); return; }
            _dismissing = true;
            // The generation is captured here, so a new presentation during the fade stops this
            // fade's Finish() from tearing the new card down.
            int gen = _generation;
            SnapBalanceToFinal();
            CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            TimeSpan span = TimeSpan.FromMilliseconds(180);
            // Scrim and card fade out from their current opacity, so dismissing mid-entrance does
            // not jump to full opacity first.
            Scrim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(Scrim.Opacity, 0, span));
            DoubleAnimation shrink = new DoubleAnimation(1, 0.985, span) { EasingFunction = ease };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, shrink.Clone());
            CardSlide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, 14, span) { EasingFunction = ease });
            DoubleAnimation fade = new DoubleAnimation(Card.Opacity, 0, span) { EasingFunction = ease };
            fade.Completed += (_, _) => { if (gen != _generation) return; Finish(); };
            Card.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        private void Finish()
        {
            _dismissing = false;
            Visibility = Visibility.Collapsed;
            OverlayHost.Unmount(this);
            // The id is cleared before MarkSeen, so a repeat Finish() passes null and does not
            // mark the row again.
            string recordId = _persistId; _persistId = null;    // the card is closed: the row is seen.
            PopupTrafficController.MarkSeen(recordId);
            PopupTrafficController.ReleaseTurn(TurnId);
            // The awaiter is released last, after the card is unmounted and its turn is released.
            TaskCompletionSource<bool> closed = _closed; _closed = null; closed?.TrySetResult(true);
        }
    }
}
