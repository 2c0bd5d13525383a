using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>
    /// Subtle pulse-refresh bubble shown while the background refresh runs.
    ///
    /// Animations are limited to opacity fades and a small vertical drift on a
    /// separate TranslateTransform; no rotation or scaling. All timelines are
    /// capped at 60 frames per second.
    /// </summary>
    public partial class PulseRefreshBubble : UserControl
    {
        private const int AnimationFrameRate = 60;

        /// <summary>Fade in on show.</summary>
        private static readonly TimeSpan FadeInTime = TimeSpan.FromMilliseconds(180);
        /// <summary>Fade out on hide.</summary>
        private static readonly TimeSpan FadeOutTime = TimeSpan.FromMilliseconds(280);
        /// <summary>Cross-fade per half on a message swap.</summary>
        private static readonly TimeSpan TextSwapTime = TimeSpan.FromMilliseconds(110);

        private Storyboard? _running;

        public PulseRefreshBubble()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fade the bubble in showing the given single-line message.
        /// </summary>
        public void Show(string text)
        {
            try
            {
                // Clear any swap animation still running on the text before resetting it.
                MessageText.BeginAnimation(OpacityProperty, null);
                // Opacity is reset to 1 so a Show right after an interrupted Swap never leaves the
                // text half faded or hidden.
                MessageText.Text = text ?? string.Empty;
                MessageText.Opacity = 1.0;
                // Zero begin time fades in at once; any pending HideAfter storyboard is replaced
                // inside RunFade.
                RunFade(toOpacity: 1.0, toY: 0.0, FadeInTime, TimeSpan.Zero);
            }
            catch
            {
                // A refresh bubble must never break the Pulse window.
            }
        }

        /// <summary>
        /// Swap the message with a short opacity cross-fade.
        /// </summary>
        public void Swap(string text)
        {
            // Swap changes only the text opacity, so it works whether or not the bubble itself is
            // showing.
            try
            {
                string next = text ?? string.Empty;
                DoubleAnimation fadeOut = new DoubleAnimation
                {
                    To = 0.0,
                    Duration = new Duration(TextSwapTime),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
                };

                // Once the text has faded out, replace it and fade it back in.
                fadeOut.Completed += (s, e) =>
                {
                    try
                    {
                        // The new text is set only after the fade-out ends, so the old message
                        // never jumps to the new one while still visible.
                        MessageText.Text = next;
                        DoubleAnimation fadeIn = new DoubleAnimation
                        {
                            To = 1.0,
                            Duration = new Duration(TextSwapTime),
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                        };
                        Timeline.SetDesiredFrameRate(fadeIn, AnimationFrameRate);
                        MessageText.BeginAnimation(OpacityProperty, fadeIn);
                    }
                    catch
                    {
                    }
                };
                Timeline.SetDesiredFrameRate(fadeOut, AnimationFrameRate);
                MessageText.BeginAnimation(OpacityProperty, fadeOut);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fade out after the given hold.
        /// </summary>
        public void HideAfter(TimeSpan hold)
        {
            // The hold becomes the storyboard BeginTime, so a Show called during the hold cancels
            // the pending fade-out.
            try
            {
                // The bubble fades out while drifting up slightly.
                RunFade(toOpacity: 0.0, toY: -6.0, FadeOutTime, hold);
            }
            catch
            {
            }
        }

        // Runs the control's opacity and the Drift offset together in one
        // storyboard, replacing any storyboard still running.
        private void RunFade(double toOpacity, double toY, TimeSpan duration, TimeSpan beginTime)
        {
            // Stopping the previous storyboard first keeps two fades from fighting over Opacity
            // and the Drift offset.
            double currentOpacity = Opacity;
            double currentY = Drift.Y;
            _running?.Stop(this);
            _running = null;
            Opacity = currentOpacity;
            Drift.Y = currentY;

            CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            DoubleAnimation opacity = new DoubleAnimation
            {
                To = toOpacity,
                BeginTime = beginTime,
                Duration = new Duration(duration),
                EasingFunction = ease,
            };
            DoubleAnimation drift = new DoubleAnimation
            {
                To = toY,
                BeginTime = beginTime,
                Duration = new Duration(duration),
                EasingFunction = ease,
            };
            Storyboard.SetTarget(opacity, this);
            Storyboard.SetTargetProperty(opacity, new PropertyPath(OpacityProperty));
            Storyboard.SetTarget(drift, Drift);
            Storyboard.SetTargetProperty(drift, new PropertyPath(TranslateTransform.YProperty));

            // Both animations share duration, begin time and easing, so the fade and the drift
            // stay in step.
            Storyboard sb = new Storyboard { Children = { opacity, drift } };
            Timeline.SetDesiredFrameRate(sb, AnimationFrameRate);
            _running = sb;
            // Controllable so the later Stop(this) in RunFade can halt it.
            sb.Begin(this, isControllable: true);
        }
    }
}
