using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Services.Core;

namespace EvmeRen.Controls
{
    /// <summary>Full-size modal card that appears when the player reaches a new prestige tier, presenting the
    /// tier's emblem and the Prestige Token earned with it. Cards are queued and shown one at a time.
    /// </summary>
    public partial class PrestigeUpOverlay : UserControl
    {
        internal const string ModalKind = "PrestigeUp";
        private const string TurnId = "PrestigeUp";

        public PrestigeUpOverlay()
        {
            InitializeComponent();
            // The instance is exposed only once it has loaded. Until then PumpQueue finds no
            // overlay and leaves requests queued.
            Loaded += (_, __) => Current = this;

            // Keep the card's text in the language the app is currently using.
            EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () =>
            {
                // A hidden card is not retranslated. Show repaints from the latest values anyway.
                if (Visibility != Visibility.Visible) return;
                RepaintLocalizedText(_lastTier, _lastTokenBalance);
            });
        }

        /// <summary>
        /// Re-runs only the strings whose value depends on the active language. Deliberately leaves the
        /// entrance animation, the emblem image, and the progress-bar geometry untouched, so retranslating
        /// while the card is on screen does not replay any motion.
        /// </summary>
        private void RepaintLocalizedText(int tier, long tokenBalance)
        {
            try
            {
                // Tiers are clamped to 1 through 11, and 11 selects the master wording. For
                // example, a tier of 14 shows "PRESTIGE MASTER".
                int clampedTier = tier < 1 ? 1 : (tier > 11 ? 11 : tier);
                bool isMaster = clampedTier >= 11;

                TierText.Text = isMaster ? EvmeRen.Helpers.Localization.LocalizationManager.Tr("PRESTIGE MASTER") : string.Format(System.Globalization.CultureInfo.CurrentCulture, EvmeRen.Helpers.Localization.LocalizationManager.Tr("PRESTIGE {0}"), clampedTier);
                EmblemNameText.Text = EvmeRen.Helpers.PrestigeTitleHelper.Title(clampedTier);

                BlurbText.Text = isMaster
                    ? EvmeRen.Helpers.Localization.LocalizationManager.Tr("You have reached the highest prestige in EvmeRen. Your emblem now sits beside your name everywhere in the app, and you can equip any icon you have earned from the Master Prestige page. Your level keeps climbing and nothing you have earned is ever reset.")
                    : EvmeRen.Helpers.Localization.LocalizationManager.Tr("Your new emblem now sits beside your name everywhere in EvmeRen. Spend your Prestige Token in the store on any page or background, and keep levelling towards the next emblem. Your level, XP, Credits, GameScore and achievements are never reset.");
                // With a balance of 0 or less, the total is left off and only the earned line
                // shows. A balance of 1234 is formatted as "1,234" under an en-US culture.
                TokenText.Text = tokenBalance > 0
                    ? string.Format(System.Globalization.CultureInfo.CurrentCulture, EvmeRen.Helpers.Localization.LocalizationManager.Tr("You earned 1 Prestige Token - you now have {0}"), tokenBalance.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))
                    : EvmeRen.Helpers.Localization.LocalizationManager.Tr("You earned 1 Prestige Token");
                // The translation is upper-cased with the invariant culture, so the casing does
                // not depend on the active language's rules.
                LetsGoButton.Content = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Let's Go!").ToUpperInvariant();
            }
            catch { }
        }

        /// <summary>The overlay instance hosted in the window, once it has loaded. Queued cards are shown on it.</summary>
        public static PrestigeUpOverlay? Current { get; private set; }

        private int _lastTier = 1;
        private long _lastTokenBalance;
        private bool _dismissing;
        private int _generation;

        /// <summary>Raised after the card has finished dismissing itself, so the host can release its own
        /// modal bookkeeping once the player chooses to continue.</summary>
        public event EventHandler? Closed;

        /// <summary>
        /// Cached emblem images by tier. Frozen, so every card reaching the same tier shares one decode;
        /// a tier whose image failed to load is cached as null.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, BitmapImage?> _emblemCache = new();

        private sealed class PersistPayload
        {
            public int Tier { get; set; }
            public long Tokens { get; set; }
        }

        /// <summary>Reconstructs the card from its saved reason, independent of the request queue that first
        /// displayed it, so a session that ended mid-display still brings it back next launch.</summary>
        public static void RegisterModalReplay()
        {
            EvmeRen.Services.Core.PopupTrafficController.RegisterReplayer(ModalKind, (payloadJson, entryId) =>
            {
                PersistPayload? p;
                try { p = System.Text.Json.JsonSerializer.Deserialize<PersistPayload>(payloadJson ?? string.Empty); }
                catch { p = null; }
                // A payload that is unreadable, empty or below tier 1 can never be shown. It is
                // marked seen so it does not replay on every launch.
                if (p == null || p.Tier < 1) { EvmeRen.Services.Core.PendingModalStore.MarkSeen(entryId); return; }
                // The stored id is passed through so Present reuses the existing entry instead of
                // adding a new one.
                Present(Math.Max(1, p.Tier), p.Tokens, entryId);
            });
        }

        private static string BuildPayload(int tier, long tokenBalance)
        {
            // If serialization fails, an empty payload is stored. Replay then fails to parse it
            // and marks the entry seen.
            try { return System.Text.Json.JsonSerializer.Serialize(new PersistPayload { Tier = tier, Tokens = tokenBalance }); }
            catch { return string.Empty; }
        }

        /// <summary>True while a prestige card is already on screen, so a second tier change landing on the
        /// back of the first waits its turn instead of covering the card already up.</summary>
        private static bool _showing;

        /// <summary>Cards waiting for their display turn.</summary>
        private static readonly Queue<(int Tier, long TokenBalance, string PersistId)> _pending = new();

        /// <summary>
        /// Present the prestige card for the given tier with the given token balance. Guards against
        /// being called off the UI thread by bouncing through the dispatcher. Safe to call repeatedly:
        /// a request that lands while another card is still on screen waits in <see cref="_pending"/>
        /// rather than being dropped or doubling.
        /// </summary>
        public static void Present(int tier, long tokenBalance, string? persistId = null)
        {
            // Tiers below 1 are dropped before anything is persisted, which matches the replay
            // rule that discards such payloads.
            if (tier < 1) return;

            var app = Application.Current;
            if (app == null) return;
            if (!app.Dispatcher.CheckAccess())
            {
                // This re-enters on the UI thread with the same arguments, so the queue and
                // persistence are only touched from one thread.
                app.Dispatcher.BeginInvoke(new Action(() => Present(tier, tokenBalance, persistId)));
                return;
            }

            // Record before queuing, so a card still waiting for its display turn can be brought back next launch.
            string id = string.IsNullOrEmpty(persistId) ? PendingModalStore.Add(ModalKind, BuildPayload(tier, tokenBalance)) : persistId;
            _pending.Enqueue((tier, tokenBalance, id));
            PumpQueue();
        }

        /// <summary>
        /// Shows the next queued card once nothing is already on screen, requesting a display turn first.
        /// If showing fails, the turn is released and the queue waits for the next request.
        /// </summary>
        private static void PumpQueue()
        {
            // An empty queue, a card already up, or no loaded overlay all leave requests waiting.
            // The Loaded handler does not pump, so waiting cards show on the next Present.
            if (_showing || _pending.Count == 0) return;
            var overlay = Current;
            if (overlay == null) return;

            // This is set before the turn is requested, so a Present arriving while the turn is
            // pending queues behind this card instead of dequeuing another.
            _showing = true;
            (int Tier, long TokenBalance, string PersistId) next = _pending.Dequeue();
            // The handler removes itself on first run. Otherwise the same overlay instance would
            // collect one handler per card, and a single close would release the turn and mark
            // entries seen several times.
            EventHandler? onClosed = null;
            onClosed = (_, __) =>
            {
                overlay.Closed -= onClosed;
                _showing = false;
                // The entry is marked seen only after the player has dismissed the card, so a
                // session ending mid-display replays it on the next launch.
                PopupTrafficController.MarkSeen(next.PersistId);
                PopupTrafficController.ReleaseTurn(TurnId);
                PumpQueue();
            };

            PopupTrafficController.RequestTurn(TurnId, () =>
            {
                try
                {
                    overlay.Closed += onClosed;
                    overlay.Show(next.Tier, next.TokenBalance);
                }
                catch (Exception ex)
                {
                    // A failed show is logged and its handler detached. The turn is released so
                    // other popups are not blocked, but the dequeued card is not re-queued.
                    EvmeRen.Helpers.CrashLogger.Breadcrumb($"prestige card show (suppressed): {ex.Message}");
                    try { overlay.Closed -= onClosed; } catch { }
                    _showing = false;
                    PopupTrafficController.ReleaseTurn(TurnId);
                }
            }, () => Current?.Visibility == Visibility.Visible, true, null, null, next.PersistId);
        }

        /// <summary>
        /// The click is marked handled so clicks on the card stay within it.
        /// </summary>
        private void Card_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

        private void Close_Click(object sender, RoutedEventArgs e) => Hide();

        private void LetsGo_Click(object sender, RoutedEventArgs e) => Hide();

        public void Show(int tier, long tokenBalance)
        {
            _dismissing = false;
            // Each show bumps the generation so that completion handlers from an earlier show or
            // dismissal see a different value and do nothing. Without it, a stale drop or fade
            // could trigger impact, text reveal or collapse on the new card.
            int generation = ++_generation;

            int clampedTier = tier < 1 ? 1 : (tier > 11 ? 11 : tier);

            // Icon art for this tier, decoded once per tier and frozen; a failed load simply shows nothing.
            EmblemImage.Source = LoadEmblem(clampedTier);
            // These are kept so a language change while the card is up can repaint the same tier
            // and balance.
            _lastTier = tier;
            _lastTokenBalance = tokenBalance;
            RepaintLocalizedText(tier, tokenBalance);

            // Reset so repeat shows start from a clean idle state.
            EmblemImage.BeginAnimation(OpacityProperty, null);
            EmblemScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            EmblemScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Shockwave.BeginAnimation(OpacityProperty, null);
            ShockScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            ShockScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CardShake.BeginAnimation(TranslateTransform.XProperty, null);
            CardShake.BeginAnimation(TranslateTransform.YProperty, null);
            TierText.BeginAnimation(OpacityProperty, null);
            TierMove.BeginAnimation(TranslateTransform.YProperty, null);
            EmblemNameText.BeginAnimation(OpacityProperty, null);
            BlurbText.BeginAnimation(OpacityProperty, null);
            BlurbMove.BeginAnimation(TranslateTransform.YProperty, null);
            TokenChip.BeginAnimation(OpacityProperty, null);
            TokenMove.BeginAnimation(TranslateTransform.YProperty, null);
            TokenScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            TokenScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            EmblemImage.Opacity = 0;
            // These start values match the first frame of each entrance animation, such as the
            // emblem at 3.4x scale dropping to 1, so nothing flickers before its BeginTime.
            EmblemScale.ScaleX = 3.4; EmblemScale.ScaleY = 3.4;
            Shockwave.Opacity = 0;
            ShockScale.ScaleX = 0.25; ShockScale.ScaleY = 0.25;
            CardShake.X = 0; CardShake.Y = 0;
            TierText.Opacity = 0; TierMove.Y = 14;
            EmblemNameText.Opacity = 0;
            BlurbText.Opacity = 0; BlurbMove.Y = 12;
            TokenChip.Opacity = 0; TokenMove.Y = 12;
            TokenScale.ScaleX = 1.0; TokenScale.ScaleY = 1.0;

            Visibility = Visibility.Visible;
            // This forces a layout pass while visible so ActualWidth and ActualHeight are real
            // before the card is positioned.
            UpdateLayout();

            // Centre the card over the overlay, capping its height so it fits the available space.
            double actualWidth = ActualWidth > 0 ? ActualWidth : 1200;
            double actualHeight = ActualHeight > 0 ? ActualHeight : 800;
            // The card is capped 48 px below the overlay height, but never below 360. An 800 px
            // overlay gives 752.
            Card.MaxHeight = Math.Max(360, actualHeight - 48);
            // A second layout pass lets the new height cap take effect before the card size is
            // read.
            UpdateLayout();
            double actualCardWidth = Card.ActualWidth > 0 ? Card.ActualWidth : Card.Width > 0 ? Card.Width : 470;
            double actualCardHeight = Card.ActualHeight > 0 ? Card.ActualHeight : Card.DesiredSize.Height > 0 ? Card.DesiredSize.Height : Math.Min(640, actualHeight - 56);
            // The card is centred, with the left edge kept at 12 px or more and the top at 24 px
            // or more. A 470 px card in a 1200 px overlay sits at left 365, and a 600 px card in
            // 800 sits at top 100.
            Canvas.SetLeft(Card, Math.Max(12, (actualWidth - actualCardWidth) / 2));
            Canvas.SetTop(Card, Math.Max(24, (actualHeight - actualCardHeight) / 2));
            // Scaling and shaking are applied about the card's centre.
            Card.RenderTransformOrigin = new Point(0.5, 0.5);

            AnimateIn();
            RunSequence(generation);
        }

        /// <summary>Decode and freeze the prestige icon once per tier.
        /// Returns null if the resource cannot be resolved.</summary>
        private static BitmapImage? LoadEmblem(int tier)
        {
            // A cached null counts as a hit, so a tier whose image failed is not retried.
            if (_emblemCache.TryGetValue(tier, out var cached)) return cached;
            BitmapImage? img = null;
            try
            {
                var icon = new EvmeRen.Helpers.RankIconResolver.RankIcon(EvmeRen.Helpers.RankIconResolver.RankIconKind.Prestige, tier);
                img = new BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri(icon.PackUri, UriKind.Absolute);
                // OnLoad decodes the image straight away. Together with Freeze, this lets one
                // frozen bitmap be shared by every card of that tier.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                img.EndInit();
                img.Freeze();
            }
            catch { img = null; }
            _emblemCache[tier] = img;
            return img;
        }

        private void AnimateIn()
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            Card.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease });

            var s = new DoubleAnimation(0.92, 1.0, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, s);
            // A separate clone animates Y, so X and Y each get their own timeline.
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, s.Clone());
        }

        private void RunSequence(int gen)
        {
            var begin = TimeSpan.FromMilliseconds(180);
            var quick = TimeSpan.FromMilliseconds(110);

            // The drop.
            EmblemImage.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, quick) { BeginTime = begin });

            // An ease-in with power 4 accelerates the drop, so the emblem lands hard at impact.
            var powerEase = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 4 };

            var scaleX = new DoubleAnimation(3.4, 1, TimeSpan.FromMilliseconds(240)) { BeginTime = begin, EasingFunction = powerEase };
            var scaleY = new DoubleAnimation(3.4, 1, TimeSpan.FromMilliseconds(240)) { BeginTime = begin, EasingFunction = powerEase };

            // Only the X animation triggers the impact, so the impact runs once rather than twice.
            // The generation check stops a drop from a replaced or dismissed card from starting
            // the impact sequence on the current one.
            scaleX.Completed += (_, __) => { if (gen == _generation) OnImpact(gen); };
            EmblemScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
            EmblemScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
        }

        private void OnImpact(int gen)
        {
            // Impact squash-stretch-settle
            var squash = new DoubleAnimationUsingKeyFrames();
            // Key times are offsets from the start of the impact: squash to 0.90, overshoot to
            // 1.06, then settle at 1.00 after 215 ms.
            squash.KeyFrames.Add(new EasingDoubleKeyFrame(0.90, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(60))));
            squash.KeyFrames.Add(new EasingDoubleKeyFrame(1.06, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(135))));
            squash.KeyFrames.Add(new EasingDoubleKeyFrame(1.00, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(215))));
            EmblemScale.BeginAnimation(ScaleTransform.ScaleXProperty, squash);
            EmblemScale.BeginAnimation(ScaleTransform.ScaleYProperty, squash.Clone());

            // Shockwave
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var dur = TimeSpan.FromMilliseconds(520);
            Shockwave.BeginAnimation(OpacityProperty, new DoubleAnimation(0.9, 0, dur) { EasingFunction = ease });
            ShockScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.25, 2.3, dur) { EasingFunction = ease });
            ShockScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.25, 2.3, dur) { EasingFunction = ease });

            // Impact shake, damped oscillation about zero.
            var shakeX = new DoubleAnimationUsingKeyFrames();
            // The shake swings either side of zero and ends at zero, so the card comes back to its
            // centred position.
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(-6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(40))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(95))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(-2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(155))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(225))));
            var shakeY = new DoubleAnimationUsingKeyFrames();
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(4, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(40))));
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(-3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(95))));
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(165))));
            CardShake.BeginAnimation(TranslateTransform.XProperty, shakeX);
            CardShake.BeginAnimation(TranslateTransform.YProperty, shakeY);

            RevealText(gen);
        }

        private void RevealText(int gen)
        {
            // Text reveal is skipped if a newer show or a dismissal has started since the impact
            // began.
            if (gen != _generation) return;

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            // Tier label
            TierText.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240)) { BeginTime = begin(60), EasingFunction = ease });
            TierMove.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(280)) { BeginTime = begin(60), EasingFunction = ease });

            // Emblem name
            EmblemNameText.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { BeginTime = begin(180), EasingFunction = ease });

            // Description prose
            BlurbText.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)) { BeginTime = begin(300), EasingFunction = ease });
            BlurbMove.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(320)) { BeginTime = begin(300), EasingFunction = ease });

            // Token balance chip
            var chip = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { BeginTime = begin(460), EasingFunction = ease };
            // The pop is chained after the fade-in, so the scale bounce plays once the chip is
            // fully visible.
            chip.Completed += (_, __) => { if (gen == _generation) PopChip(); };
            TokenChip.BeginAnimation(OpacityProperty, chip);
            TokenMove.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(300)) { BeginTime = begin(460), EasingFunction = ease });

            // Each BeginTime is an offset from the impact, so the labels appear in order: tier,
            // name, description, then the chip.
            static TimeSpan begin(int ms) => TimeSpan.FromMilliseconds(ms);
        }

        private void PopChip()
        {
            var pop = new DoubleAnimationUsingKeyFrames();
            pop.KeyFrames.Add(new EasingDoubleKeyFrame(1.10, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            pop.KeyFrames.Add(new EasingDoubleKeyFrame(1.00, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
            TokenScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            TokenScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop.Clone());
        }

        /// <summary>Animate this card out and then let the host know it can release its own modal bookkeeping. If the
        /// card is already dismissing or not visible, it is collapsed at once and <see cref="Closed"/> is raised.</summary>
        public void Hide()
        {
            // If a dismissal is already running, or the card is not visible, there is no animation
            // to wait for. Collapsing at once and raising Closed still lets the queue release its
            // turn and move on.
            if (_dismissing || Visibility != Visibility.Visible)
            {
                Visibility = Visibility.Collapsed;
                Closed?.Invoke(this, EventArgs.Empty);
                return;
            }
            _dismissing = true;
            // Dismissal also bumps the generation. That cancels any pending impact, chip pop or
            // text reveal from the show still in progress, and lets a later Show invalidate this
            // fade's completion.
            int gen = ++_generation;
            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            var fade = new DoubleAnimation(Card.Opacity, 0, TimeSpan.FromMilliseconds(130)) { EasingFunction = ease };
            var shrink = new DoubleAnimation(1, 0.94, TimeSpan.FromMilliseconds(130)) { EasingFunction = ease };
            fade.Completed += (_, __) =>
            {
                // A newer Show or Hide has taken over, so this fade must not collapse the card or
                // raise Closed a second time.
                if (gen != _generation) return;
                Card.BeginAnimation(OpacityProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                // Opacity and scale go back to the XAML start values (0 and 0.92) so the next
                // AnimateIn begins from the same idle state.
                Card.Opacity = 0; CardScale.ScaleX = 0.92; CardScale.ScaleY = 0.92;
                Visibility = Visibility.Collapsed;
                _dismissing = false;
                Closed?.Invoke(this, EventArgs.Empty);
            };
            Card.BeginAnimation(OpacityProperty, fade);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, shrink.Clone());
        }
    }
}
