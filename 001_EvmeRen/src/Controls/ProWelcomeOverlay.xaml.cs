/*
 * Shows a full-surface Pro welcome card and plays its staged entrance. PresentAsync queues a turn
 * with PopupTrafficController; when the turn arrives, Open mounts the control through OverlayHost,
 * resets every animated property with ResetPose, sizes the card, starts the looping video and runs
 * RunSequence. Each exit path (continue, close, scrim click) goes through Dismiss, whose fade ends
 * in Finish: it hides and unmounts the control, releases the turn and completes the task the
 * caller is awaiting. A generation counter shared by Open, Dismiss and the animation callbacks
 * lets a reopen cancel the pending effects of an older run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using SysMediaElement = System.Windows.Controls.MediaElement;
using SysMedia = System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace EvmeRen.Controls
{
    /// <summary>
    /// Premium welcome shown when a user lands on Pro. It pops the card in, strikes in the crest
    /// and the title with a settle bounce, a short card shake, a crest ring pulse, an impact line
    /// and a shine sweep, then reveals seven Pro perks one by one. Founders get their own title
    /// and badge. Mounted via <see cref="OverlayHost"/> and queued through the popup traffic controller.
    /// </summary>
    public partial class ProWelcomeOverlay : UserControl
    {
        /// <summary>
        /// Turn key passed to both RequestTurn and ReleaseTurn; the two must match or the queue
        /// keeps the turn held.
        /// </summary>
        private const string TurnId = "ProWelcome";
        /// <summary>
        /// Opened by the learn-more button through AppLinkRouter.
        /// </summary>
        private const string ProPerksUrl = "https://pro-perks.example/pro";

        /// <summary>
        /// Chooses the founder title and badge in ApplyVariant and whether RunSequence animates the
        /// badge; set on each Open.
        /// </summary>
        private bool _isFounder;
        /// <summary>
        /// True while the exit fade runs, so a second dismiss skips the animation and finishes at
        /// once.
        /// </summary>
        private bool _dismissing;
        /// <summary>
        /// Raised on every Open. Callbacks capture it and do nothing if it has changed, so effects
        /// from an earlier showing cannot land on a newer one.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Completed by Finish, or by the next Open, to end the task Open returned; null between
        /// showings.
        /// </summary>
        private TaskCompletionSource<bool>? _closed;

        // ── Presentation entry (walkthrough / welcome-popup traffic pattern) ──

        public static ProWelcomeOverlay? Current { get; private set; }

        /// <summary>True when the user ticked "Don't show this again" before leaving; the caller persists
        /// the setting after the task completes. The current/founder variant is passed per-call.</summary>
        public static bool LastDontShowAgain { get; private set; }

        /// <summary>
        /// Queue into the shared welcome-popup traffic pipeline and complete when it has played (any exit:
        /// button, close, scrim). A failed open releases the turn immediately so the card can never
        /// strand the queue.
        /// </summary>
        public static Task PresentAsync(bool isFounder)
        {
            // RunContinuationsAsynchronously keeps the caller's await continuation from running
            // inline inside the animation or Finish call that completes this source.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                // The static flag makes the blocker registration happen once per process, however
                // many times the card is presented.
                if (!_blockerRegistered)
                {
                    _blockerRegistered = true;
                    // The blocker reports busy only while a current instance exists and is
                    // visible, which is from Open until Finish collapses it.
                    PopupTrafficController.RegisterBlocker("ProWelcomeOverlay", static () =>
                    {
                        ProWelcomeOverlay? current = Current;
                        return current is not null
                            && current.Visibility == Visibility.Visible;
                    });
                }
                // The callback runs when the queue grants the turn; until then nothing is created
                // or mounted.
                PopupTrafficController.RequestTurn(TurnId, () =>
                {
                    try
                    {
                        // An instance that is still current is reused, so Open restarts that
                        // instance's sequence with a new generation.
                        ProWelcomeOverlay overlay = Current ?? new ProWelcomeOverlay();
                        // done completes whenever Open's task ends, whether it faulted or not, so
                        // PresentAsync's task always finishes after the card closes.
                        overlay.Open(isFounder).ContinueWith(_ => done.TrySetResult(true), TaskScheduler.Default);
                    }
                    catch (Exception ex)
                    {
                        CrashLogger.Breadcrumb("ProWelcomeOverlay.Open (suppressed): " + ex.Message);
                        // Releasing here keeps a throwing Open from holding the turn and blocking
                        // later popups.
                        PopupTrafficController.ReleaseTurn(TurnId);
                        done.TrySetResult(true);
                    }
                },
                () =>
                {
                    // Same visibility test as the registered blocker.
                    ProWelcomeOverlay? current = Current;
                    return current is not null && current.Visibility == Visibility.Visible;
                },
                false, null, null, null);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("ProWelcomeOverlay.PresentAsync (suppressed): " + ex.Message);
                // A failure while queueing still completes the returned task, so the caller never
                // waits forever.
                done.TrySetResult(true);
            }
            return done.Task;
        }

        private static bool _blockerRegistered;

        /// <summary>
        /// Returns a task that Finish completes when this showing ends; it completes at once if the
        /// host cannot mount.
        /// </summary>
        private Task Open(bool isFounder)
        {
            _dismissing = false;
            int gen = ++_generation;
            // A caller still waiting on a previous showing is released before its completion
            // source is replaced.
            _closed?.TrySetResult(true);

            var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _closed = closed;

            // The second argument is passed through to OverlayHost unchanged.
            if (!OverlayHost.Mount(this, 99020))
            {
                CrashLogger.Breadcrumb("ProWelcomeOverlay: no MainWindow host — card not shown.");
                // Nothing will call Finish for a card that never mounted, so the turn is released
                // here.
                PopupTrafficController.ReleaseTurn(TurnId);
                closed.TrySetResult(true);
                return closed.Task;
            }

            Current = this;
            // Cleared before the card shows so a value from an earlier showing is not reported for
            // this one.
            LastDontShowAgain = false;
            _isFounder = isFounder;
            ApplyVariant();
            DontShowAgainCheck.IsChecked = false;
            // Must run before any RunSequence call: RiseIn animates from the offsets ResetPose
            // writes, and leftover held animations would otherwise pin old values.
            ResetPose();

            Visibility = Visibility.Visible;

            // Settle layout BEFORE the pop so the card's height is real when the fit scale and
            // the video canvas size are measured.
            UpdateLayout();
            SizeCard();
            StartBackgroundVideo();
            RunSequence(gen);
            return closed.Task;
        }

        private void ApplyVariant()
        {
            // Both keys are looked up through LocalizationManager, so the title follows the
            // current language.
            TitleText.Text = LocalizationManager.Instance[_isFounder ? "ProWelcome_TitleFounder" : "ProWelcome_Title"];
            FounderBadge.Visibility = _isFounder ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Example: a 1000×700 surface gives width min(600, max(360, 936)) = 600; if the card then
        /// measures 800 tall, available is 652 and the fit scale is 652/800 ≈ 0.815.
        /// </summary>
        private void SizeCard()
        {
            // Cap the card at 600px wide and fit its height to the surface with a render transform,
            // which shrinks visuals and layout together. No downscale above, nothing clipped.
            double w = ActualWidth > 0 ? ActualWidth : 1280;
            // 1280×800 stands in only while layout has not yet produced a size.
            double h = ActualHeight > 0 ? ActualHeight : 800;
            Card.Width = Math.Min(600, Math.Max(360, w - 64));
            // Second layout pass so the card's height reflects the width just set.
            UpdateLayout();
            // DesiredSize is used when ActualHeight is still zero.
            double cardH = Card.ActualHeight > 0 ? Card.ActualHeight : Card.DesiredSize.Height;
            double available = Math.Max(320, h - 48);
            // Scale is only ever reduced; a card that fits, or measures zero, stays at 1.0.
            double scale = cardH > available && cardH > 0 ? available / cardH : 1.0;
            CardFit.ScaleX = scale;
            CardFit.ScaleY = scale;
        }

        // ── Background video ──
        // A looping video plays behind the card; the scrim stays over it so legibility is
        // guaranteed regardless of footage.

        private void StartBackgroundVideo()
        {
            try
            {
                BackgroundVideo.Visibility = Visibility.Visible;
                // An empty or null path means no video file is available, so the element is
                // collapsed and the card shows without it.
                string? path = VideoBackgroundAsset.EnsureExtracted();
                if (string.IsNullOrEmpty(path)) { BackgroundVideo.Visibility = Visibility.Collapsed; return; }
                // The timeline repeats forever and drives the MediaElement through a clock rather
                // than Play calls, so StopBackgroundVideo stops and detaches that clock.
                var timeline = new SysMedia.MediaTimeline(new Uri(path, UriKind.Absolute))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                SysMedia.MediaClock clock = timeline.CreateClock();
                BackgroundVideo.Clock = clock;
                // Controller can be null, in which case the clock is attached but not started
                // here.
                clock.Controller?.Begin();
            }
            catch
            {
                // Degrade to the plain card — never surface a media error mid show.
                try { BackgroundVideo.Visibility = Visibility.Collapsed; } catch { }
            }
        }

        private void StopBackgroundVideo()
        {
            try
            {
                // Stops playback before the clock is detached; errors are swallowed because this
                // runs inside Finish.
                BackgroundVideo.Clock?.Controller?.Stop();
                BackgroundVideo.Clock = null;
            }
            catch { }
        }

        /// <summary>
        /// A playback failure after start hides the video the same way a start failure does.
        /// </summary>
        private void BackgroundVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            try { BackgroundVideo.Visibility = Visibility.Collapsed; } catch { }
        }

        // ── Interactions ──

        private void Continue_Click(object sender, RoutedEventArgs e) => Dismiss();
        private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();
        private void Scrim_MouseDown(object sender, MouseButtonEventArgs e) => Dismiss();

        private void LearnMore_Click(object sender, RoutedEventArgs e)
        {
            // Opening the link leaves the card shown; any error from the router is ignored.
            try { AppLinkRouter.Open(ProPerksUrl); } catch { }
        }

        public void Dismiss()
        {
            // Captured before any early return, so even a repeated or late dismiss records the
            // checkbox state the caller reads afterwards.
            LastDontShowAgain = DontShowAgainCheck?.IsChecked == true;
            // A repeated dismiss during the fade, or a dismiss while already hidden, skips the
            // animation and cleans up straight away.
            if (_dismissing || Visibility != Visibility.Visible) { Finish(); return; }
            _dismissing = true;
            // Captured so a fade that completes after a reopen does not finish the new showing.
            int gen = _generation;
            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            var exit = TimeSpan.FromMilliseconds(180);
            // Exit runs 180 ms: scrim and card fade to 0, the card shrinks to 0.985 and slides 14
            // px down, all starting from their current values.
            Scrim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(Scrim.Opacity, 0, exit));
            var shrink = new DoubleAnimation(CardScale.ScaleX, 0.985, exit) { EasingFunction = ease };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, shrink.Clone());
            CardSlide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, 14, exit) { EasingFunction = ease });
            var fade = new DoubleAnimation(Card.Opacity, 0, exit) { EasingFunction = ease };
            fade.Completed += (_, _) =>
            {
                // If Open ran during the fade, the newer showing owns cleanup and this callback
                // stops.
                if (gen != _generation) return;
                Finish();
            };
            Card.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// Order matters: the turn and host are released before the waiting task completes, so the
        /// next popup cannot be requested while this one is still mounted.
        /// </summary>
        private void Finish()
        {
            _dismissing = false;
            Visibility = Visibility.Collapsed;
            StopBackgroundVideo();
            // Cleared only when this instance is current, so a different current instance stays
            // registered.
            if (ReferenceEquals(Current, this)) Current = null;
            PopupTrafficController.ReleaseTurn(TurnId);
            OverlayHost.Unmount(this);
            _closed?.TrySetResult(true);
            _closed = null;
        }

        // ── The sequence ──

        private readonly List<Stagelet> _perks = new();

        /// <summary>
        /// Pairs a perk element with the scale and translate transforms that RevealPerks and
        /// ResetPose animate.
        /// </summary>
        private sealed class Stagelet
        {
            public required FrameworkElement Host { get; init; }
            public required ScaleTransform Scale { get; init; }
            public required TranslateTransform Move { get; init; }
        }

        public ProWelcomeOverlay()
        {
            InitializeComponent();
            // List position sets each perk's delay, so reordering these lines reorders the reveal.
            _perks.Add(new Stagelet { Host = Perk1, Scale = Perk1Scale, Move = Perk1Move });
            _perks.Add(new Stagelet { Host = Perk2, Scale = Perk2Scale, Move = Perk2Move });
            _perks.Add(new Stagelet { Host = Perk3, Scale = Perk3Scale, Move = Perk3Move });
            _perks.Add(new Stagelet { Host = Perk4, Scale = Perk4Scale, Move = Perk4Move });
            _perks.Add(new Stagelet { Host = Perk5, Scale = Perk5Scale, Move = Perk5Move });
            _perks.Add(new Stagelet { Host = Perk6, Scale = Perk6Scale, Move = Perk6Move });
            _perks.Add(new Stagelet { Host = Perk7, Scale = Perk7Scale, Move = Perk7Move });
            try
            {
                // The localized text is a format string that receives the formatted reward count.
                string rewardsBadge = LocalizationManager.Instance["ProWelcome_PerkRewards"];
                // N0 in the current culture adds grouping, for example 2,000 under en-US.
                PerkRewardsText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, rewardsBadge, 2000L.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
            }
            catch { PerkRewardsText.Text = LocalizationManager.Instance["ProWelcome_PerkRewardsPlain"]; }
        }
        /// <summary>
        /// Passing null to BeginAnimation drops each held animation; without that, values from a
        /// finished or cut-off run would override the local values set below.
        /// </summary>
        private void ResetPose()
        {
            Scrim.BeginAnimation(UIElement.OpacityProperty, null);
            Card.BeginAnimation(UIElement.OpacityProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CardSlide.BeginAnimation(TranslateTransform.YProperty, null);
            CardShake.BeginAnimation(TranslateTransform.XProperty, null);
            CardShake.BeginAnimation(TranslateTransform.YProperty, null);
            HeaderHost.BeginAnimation(UIElement.OpacityProperty, null);
            HeaderMove.BeginAnimation(TranslateTransform.YProperty, null);
            CrestGlow.BeginAnimation(UIElement.OpacityProperty, null);
            CrestRing.BeginAnimation(UIElement.OpacityProperty, null);
            CrestRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CrestRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Crest.BeginAnimation(UIElement.OpacityProperty, null);
            CrestScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CrestScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CrestMove.BeginAnimation(TranslateTransform.YProperty, null);
            FounderBadge.BeginAnimation(UIElement.OpacityProperty, null);
            FounderMove.BeginAnimation(TranslateTransform.YProperty, null);
            TitleText.BeginAnimation(UIElement.OpacityProperty, null);
            TitleScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            TitleScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            TitleMove.BeginAnimation(TranslateTransform.YProperty, null);
            ImpactLine.BeginAnimation(UIElement.OpacityProperty, null);
            ImpactLineScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            HeroShine.BeginAnimation(UIElement.OpacityProperty, null);
            HeroShineMove.BeginAnimation(TranslateTransform.XProperty, null);
            SubtitleText.BeginAnimation(UIElement.OpacityProperty, null);
            SubtitleMove.BeginAnimation(TranslateTransform.YProperty, null);
            ContinueButton.BeginAnimation(UIElement.OpacityProperty, null);
            ContinueMove.BeginAnimation(TranslateTransform.YProperty, null);
            FooterHost.BeginAnimation(UIElement.OpacityProperty, null);
            FooterMove.BeginAnimation(TranslateTransform.YProperty, null);
            Scrim.Opacity = 0;
            Card.Opacity = 0;
            CardScale.ScaleX = 0.965; CardScale.ScaleY = 0.965;
            CardSlide.Y = 26;
            CardShake.X = 0; CardShake.Y = 0;
            HeaderHost.Opacity = 0; HeaderMove.Y = -10;
            CrestGlow.Opacity = 0;
            CrestRing.Opacity = 0; CrestRingScale.ScaleX = 0.30; CrestRingScale.ScaleY = 0.30;
            // The crest starts 1.9 times its size and 70 px high so SoftStrike can drop and shrink
            // it into place.
            Crest.Opacity = 0; CrestScale.ScaleX = 1.9; CrestScale.ScaleY = 1.9; CrestMove.Y = -70;
            FounderBadge.Opacity = 0; FounderMove.Y = 12;
            // The title gets the same treatment, starting at 1.30 scale and 34 px up.
            TitleText.Opacity = 0; TitleScale.ScaleX = 1.30; TitleScale.ScaleY = 1.30; TitleMove.Y = -34;
            ImpactLine.Opacity = 0; ImpactLineScale.ScaleX = 0.15;
            // The shine sits off the left edge until OnHeadlineLanded sweeps it across.
            HeroShine.Opacity = 0; HeroShineMove.X = -220;
            SubtitleText.Opacity = 0; SubtitleMove.Y = 16;
            ContinueButton.Opacity = 0; ContinueMove.Y = 12;
            FooterHost.Opacity = 0; FooterMove.Y = 10;
            foreach (var s in _perks)
            {
                s.Host.BeginAnimation(UIElement.OpacityProperty, null);
                s.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                s.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                s.Move.BeginAnimation(TranslateTransform.XProperty, null);
                s.Host.Opacity = 0;
                s.Scale.ScaleX = 0.94; s.Scale.ScaleY = 0.94;
                // Each perk starts slightly small and 18 px left, matching the starting values in
                // RevealPerks.
                s.Move.X = -18;
            }
        }

        /// <summary>
        /// Everything is scheduled at once through BeginTime offsets measured from this call; only
        /// the landing effects wait for a Completed event, and those check gen.
        /// </summary>
        private void RunSequence(int gen)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            Scrim.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(230)));
            Card.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)) { EasingFunction = ease });

            // Card pops in from a slightly smaller, lower pose.
            var cardPop = new DoubleAnimation(0.965, 1, TimeSpan.FromMilliseconds(440)) { EasingFunction = ease };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, cardPop);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, cardPop.Clone());
            CardSlide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(26, 0, TimeSpan.FromMilliseconds(440)) { EasingFunction = ease });

            // The header fades in over 240 ms from 60 ms and rises from the −10 px ResetPose set.
            RiseIn(HeaderHost, HeaderMove, 60, 240, 280);

            // Crest glow fades in as the sticker lands behind it.
            CrestGlow.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240)) { BeginTime = TimeSpan.FromMilliseconds(140), EasingFunction = ease });

            // Crest and title each strike in and settle with a small bounce; the crest landing
            // also gives the card a light shake and pulses the ring.
            SoftStrike(Crest, CrestScale, CrestMove, 1.9, -70, TimeSpan.FromMilliseconds(140), 200, () =>
            {
                // The crest lands at 140 + 200 = 340 ms, then dips, shakes the card and pulses the
                // ring.
                if (gen != _generation) return;
                SettleBounce(CrestScale, 1.06);
                ShakeCard(4, 110);
                PulseCrestRing();
            });

            SoftStrike(TitleText, TitleScale, TitleMove, 1.30, -34, TimeSpan.FromMilliseconds(300), 180, () =>
            {
                // The title lands at 300 + 180 = 480 ms and then draws the impact line and shine.
                if (gen != _generation) return;
                SettleBounce(TitleScale, 1.04);
                OnHeadlineLanded();
            });

            // Only founders fade the badge in; otherwise it stays collapsed from ApplyVariant at
            // opacity 0.
            if (_isFounder)
                RiseIn(FounderBadge, FounderMove, 380, 240, 300);
            RiseIn(SubtitleText, SubtitleMove, 430, 260, 300);

            // Perks start at 470 ms, after the subtitle starts and before the continue button.
            RevealPerks();

            RiseIn(ContinueButton, ContinueMove, 660, 280, 320);
            RiseIn(FooterHost, FooterMove, 700, 280, 320);
        }

        private void PulseCrestRing()
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var d = TimeSpan.FromMilliseconds(560);
            // Ring fades from 0.9 to 0 while growing from 0.30 to 1.55 over 560 ms, a single
            // expanding pulse.
            CrestRing.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.9, 0, d) { EasingFunction = ease });
            var grow = new DoubleAnimation(0.30, 1.55, d) { EasingFunction = ease };
            CrestRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            CrestRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow.Clone());
        }

        private void OnHeadlineLanded()
        {
            // Impact line draws under the headline on the landing.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            ImpactLineScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.15, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
            // Opacity goes from its current value to 0.95 in 60 ms, then eases to 0.45 by 700 ms
            // and holds there.
            var lineOut = new DoubleAnimationUsingKeyFrames();
            lineOut.KeyFrames.Add(new LinearDoubleKeyFrame(0.95, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(60))));
            lineOut.KeyFrames.Add(new LinearDoubleKeyFrame(0.45, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(700))));
            ImpactLine.BeginAnimation(UIElement.OpacityProperty, lineOut);

            // One shine sweep across the hero card surface.
            var begin = TimeSpan.FromMilliseconds(110);
            var shineDur = TimeSpan.FromMilliseconds(620);
            // Shine starts 110 ms after landing: fully visible at 90 ms, held until 500 ms, gone
            // at 620 ms.
            var shineFade = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
            shineFade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            shineFade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(500))));
            shineFade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(shineDur)));
            HeroShine.BeginAnimation(UIElement.OpacityProperty, shineFade);
            // End point is at least 460 px; since SizeCard keeps the card 360–600 wide, the sweep
            // ends at 460–600 px.
            HeroShineMove.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-220, Math.Max(460, Card.Width), shineDur)
                {
                    BeginTime = begin,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                });
        }

        private void RevealPerks()
        {
            const int staggerMs = 50;
            for (int i = 0; i < _perks.Count; i++)
            {
                var s = _perks[i];
                // Perks start at 470, 520, … 770 ms for the seventh; the last scale animation ends
                // at 770 + 380 = 1150 ms.
                int at = 470 + i * staggerMs;
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

                s.Host.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240)) { BeginTime = TimeSpan.FromMilliseconds(at), EasingFunction = ease });
                s.Move.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(-18, 0, TimeSpan.FromMilliseconds(320)) { BeginTime = TimeSpan.FromMilliseconds(at), EasingFunction = ease });
                // BackEase with amplitude 0.30 overshoots slightly past 1 before settling.
                var anim = new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(380))
                {
                    BeginTime = TimeSpan.FromMilliseconds(at),
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.30 }
                };
                s.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
                s.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim.Clone());
            }
        }

        // Reveal language for a reward moment: oversized strike → settle bounce, a soft shake,
        // one crest ring pulse.

        private static void SoftStrike(UIElement element, ScaleTransform scale, TranslateTransform move,
                                       double from, double drop, TimeSpan begin, int durationMs, Action onLanded)
        {
            // Ease-in with power 3 starts slowly and accelerates, so the element hits its resting
            // place at full speed, which the landing effects answer.
            var ease = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 3 };
            var dur = TimeSpan.FromMilliseconds(durationMs);
            element.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(90)) { BeginTime = begin });
            var sx = new DoubleAnimation(from, 1, dur) { BeginTime = begin, EasingFunction = ease };
            var sy = new DoubleAnimation(from, 1, dur) { BeginTime = begin, EasingFunction = ease };
            var fall = new DoubleAnimation(drop, 0, dur) { BeginTime = begin, EasingFunction = ease };
            // Landing is tied to the vertical drop's completion; scale and drop share duration and
            // start, so both end together.
            fall.Completed += (_, _) => onLanded();
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, sx);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, sy);
            move.BeginAnimation(TranslateTransform.YProperty, fall);
        }

        /// <summary>Dip, overshoot, then settle at full size.</summary>
        private static void SettleBounce(ScaleTransform scale, double overshoot)
        {
            // Keyframes start from the current scale, 1 after a strike, and use no easing
            // function, so they move linearly.
            var keys = new DoubleAnimationUsingKeyFrames();
            keys.KeyFrames.Add(new EasingDoubleKeyFrame(0.96, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(55))));
            // For the crest: 0.96 at 55 ms, 1.06 at 125 ms, back to 1.0 at 215 ms.
            keys.KeyFrames.Add(new EasingDoubleKeyFrame(overshoot, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(125))));
            keys.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(215))));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, keys);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, keys.Clone());
        }

        /// <summary>Decaying horizontal + vertical shake on the card.</summary>
        private void ShakeCard(double amount, int ms)
        {
            // With amount 4 and 110 ms: X goes to −4 at 27.5 ms, 2.8 at 60.5 ms and 0 at 110 ms.
            var keysX = new DoubleAnimationUsingKeyFrames();
            keysX.KeyFrames.Add(new LinearDoubleKeyFrame(-amount, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.25))));
            keysX.KeyFrames.Add(new LinearDoubleKeyFrame(amount * 0.7, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.55))));
            keysX.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));
            // Y moves 2.4 down at 33 ms and returns to 0 at 93.5 ms, ending before X does.
            var keysY = new DoubleAnimationUsingKeyFrames();
            keysY.KeyFrames.Add(new LinearDoubleKeyFrame(amount * 0.6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.30))));
            keysY.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.85))));
            CardShake.BeginAnimation(TranslateTransform.XProperty, keysX);
            CardShake.BeginAnimation(TranslateTransform.YProperty, keysY);
        }

        /// <summary>
        /// Animates from the transform's current Y, so the starting offset comes from ResetPose and
        /// must be set before this is called.
        /// </summary>
        private static void RiseIn(UIElement element, TranslateTransform move, int beginMs, int fadeMs, int moveMs)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var begin = TimeSpan.FromMilliseconds(beginMs);
            element.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(fadeMs)) { BeginTime = begin, EasingFunction = ease });
            move.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(move.Y, 0, TimeSpan.FromMilliseconds(moveMs)) { BeginTime = begin, EasingFunction = ease });
        }
    }
}
