/*
 * Animates gradient brushes in two ways. StartGradientAnimationForBrush moves a brush's start and
 * end points around a circle on every rendered frame, timed by one shared stopwatch so all brushes
 * show the same phase. StartGradientAnimationWithRotation instead drives a RotateTransform with a
 * repeating WPF animation. StartGradientAnimation wraps the first for a Border and acts only when
 * the border brush is linear.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Helpers
{
    public static class AnimationUtilities
    {
        // Shared stopwatch so all gradient animations are time-synced
        private static System.Diagnostics.Stopwatch? _sharedStopwatch;
        private static System.Diagnostics.Stopwatch SharedStopwatch
        {
            get
            {
                _sharedStopwatch ??= System.Diagnostics.Stopwatch.StartNew();
                return _sharedStopwatch;
            }
        }

        public static void StartGradientAnimation(Border gradientBorder)
        {
            if (gradientBorder.BorderBrush is LinearGradientBrush gradientBrush)
            {
                StartGradientAnimationForBrush(gradientBrush);
            }
        }

        public static void StartGradientAnimationForBrush(LinearGradientBrush gradientBrush)
        {
            // Skip animation when low-end or disable animations is on
            if (PerformanceSettings.DisableAnimations ||
                PerformanceSettings.ReduceBackground)
                return;

            // The rendering handler holds the brush only weakly, so a brush nothing else uses can
            // be collected. The handler then removes itself on the next frame.
            var weak = new System.WeakReference<LinearGradientBrush>(gradientBrush);
            EventHandler? handler = null;
            handler = (sender, e) =>
            {
                // If brush has been garbage collected, unsubscribe
                if (!weak.TryGetTarget(out var brush))
                {
                    System.Windows.Media.CompositionTarget.Rendering -= handler;
                    return;
                }

                double elapsedSeconds = SharedStopwatch.Elapsed.TotalSeconds;
                double cycleDuration = 4;
                // One turn every 4 seconds. At 1 second elapsed the angle is π/2, giving
                // StartPoint (0.5, 1.0) and EndPoint (0.5, 0.0); the end point is always
                // diametrically opposite the start.
                double angle = (elapsedSeconds % cycleDuration) / cycleDuration * 2 * System.Math.PI;

                double centerX = 0.5;
                double centerY = 0.5;
                double radius = 0.5;

                brush.StartPoint = new Point(
                    centerX + radius * System.Math.Cos(angle),
                    centerY + radius * System.Math.Sin(angle)
                );

                brush.EndPoint = new Point(
                    centerX + radius * System.Math.Cos(angle + System.Math.PI),
                    centerY + radius * System.Math.Sin(angle + System.Math.PI)
                );
            };

            System.Windows.Media.CompositionTarget.Rendering += handler;
        }

        public static System.Action StartCWCCWSparks(RadialGradientBrush cwBrush, RadialGradientBrush ccwBrush)
        {
            return () => { };
        }

        public static void StartGradientAnimationWithRotation(LinearGradientBrush gradientBrush)
        {
            // A centre of 0.5, 0.5 on a relative transform is the middle of the painted area.
            // Unlike the per-frame path, this one does not consult PerformanceSettings.
            var rotateTransform = new RotateTransform(0, 0.5, 0.5);
            gradientBrush.RelativeTransform = rotateTransform;

            var doubleAnimation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = new Duration(TimeSpan.FromSeconds(4)),
                RepeatBehavior = RepeatBehavior.Forever
            };

            // Caps this animation's updates at 20 frames per second.
            Timeline.SetDesiredFrameRate(doubleAnimation, 20);
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, doubleAnimation);
        }
    }
}
