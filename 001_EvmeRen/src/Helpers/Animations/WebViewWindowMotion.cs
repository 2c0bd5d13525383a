/*
 * Adds a fade-and-scale open and close motion to a window's root content element when motion is
 * enabled. Attach hooks Loaded to PlayOpen, which fades the root in from 0 while scaling it up to
 * full size around its center. It hooks Closing to OnClosing, which cancels the first close, fades
 * and shrinks the root, and then has CloseNow call Close again through the dispatcher. A
 * per-window MotionState shared by these closures lets that second Closing pass through.
 * DialogResult is captured before the animation and written back before the real close, and errors
 * are logged and fall back to closing immediately.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Helpers.Animations
{
    // Framework-motion only (Opacity + Scale on the root element) for the WebView modal group.
    // No WebView2 animation; never modifies the WebView control.
    public static class WebViewWindowMotion
    {
        /// <summary>
        /// Wire open + close motion on a modal WebView window. No-op-safe: any failure
        /// falls back to playing normally without animation.
        /// </summary>
        public static void Attach(Window window)
        {
            if (window is null) return;

            // One state object per attached window, captured by the Closing handler, so its flags
            // persist between the cancelled first close and the re-issued one.
            var state = new MotionState();

            window.Loaded += (_, _) => PlayOpen(window);
            window.Closing += (_, e) => OnClosing(window, state, e);
        }

        private static readonly TimeSpan OpenDuration = TimeSpan.FromMilliseconds(190);
        private static readonly TimeSpan CloseDuration = TimeSpan.FromMilliseconds(150);
        /// <summary>
        /// Open grows from 96.5% to full size and close shrinks to 94%; for a 400px-wide root that
        /// is about 386px at the first frame and 376px at the last.
        /// </summary>
        private const double OpenFromScale = 0.965;
        private const double CloseToScale = 0.94;

        private static void PlayOpen(Window window)
        {
            try
            {
                if (!Motion.Enabled) return;
                if (window.Content is not FrameworkElement root) return;

                // Reuses a ScaleTransform already on the root, otherwise replaces the root's
                // RenderTransform with a new one.
                var scale = EnsureCenterScale(root);

                // Initial states.
                root.Opacity = 0;
                // These local values are what shows before the first frame and what the properties
                // fall back to once the FillBehavior.Stop animations end.
                scale.ScaleX = OpenFromScale;
                scale.ScaleY = OpenFromScale;

                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                var durationTimeSpan = new Duration(OpenDuration);

                var fadeIn = new DoubleAnimation(0, 1, durationTimeSpan)
                {
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.Stop
                };
                // Without this handler the opacity would drop back to the local 0 set above when
                // the fade ends, leaving the window invisible.
                fadeIn.Completed += (_, _) =>
                {
                    try
                    {
                        // Release the animation so the local value takes effect.
                        root.BeginAnimation(UIElement.OpacityProperty, null);
                        root.Opacity = 1.0;
                    }
                    catch
                    {
                        // Animation teardown must never block the app.
                    }
                };

                var scaleXIn = new DoubleAnimation(OpenFromScale, 1, durationTimeSpan)
                {
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.Stop
                };
                // Only the X animation has a handler; it resets both axes, relying on the X and Y
                // animations sharing one duration and ease so they finish together.
                scaleXIn.Completed += (_, _) =>
                {
                    try
                    {
                        scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                        scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                        scale.ScaleX = 1.0;
                        scale.ScaleY = 1.0;
                    }
                    catch
                    {
                        // Animation teardown must never block the app.
                    }
                };

                var scaleYIn = new DoubleAnimation(OpenFromScale, 1, durationTimeSpan)
                {
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.Stop
                };

                root.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXIn);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYIn);
            }
            catch (Exception ex)
            {
                Breadcrumb($"PlayOpen failed: {ex.Message}");
            }
        }

        private static void OnClosing(Window window, MotionState state, CancelEventArgs e)
        {
            // Closing runs twice: the first pass is cancelled to animate, and the second comes
            // from CloseNow after ReadyToClose is set.
            if (state.ReadyToClose) return;                    // second pass — let it close
            if (!Motion.Enabled) return;                       // no animation, close normally
            e.Cancel = true;
            // Further Close requests during the animation are also cancelled but do not start a
            // second animation.
            if (state.Animating) return;
            state.Animating = true;

            // Preserve DialogResult (ShowDialog window may set it before Closing fires).
            bool? savedResult = null;
            // Captured before the cancelled close so CloseNow can write it back before the real
            // Close.
            try { savedResult = window.DialogResult; } catch { }

            try
            {
                if (window.Content is not FrameworkElement root)
                {
                    CloseNow(window, state, savedResult);
                    return;
                }

                var scale = EnsureCenterScale(root);
                var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
                var durationTimeSpan = new Duration(CloseDuration);

                // Fade and scale start from the current values, so closing during the open
                // animation continues from wherever the root is.
                var fadeOut = new DoubleAnimation(root.Opacity, 0, durationTimeSpan)
                {
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.Stop
                };
                // Only the fade triggers the real close; the scale animations just run alongside
                // it with the same duration.
                fadeOut.Completed += (_, _) => CloseNow(window, state, savedResult);

                var scaleXOut = new DoubleAnimation(scale.ScaleX, CloseToScale, durationTimeSpan)
                {
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.Stop
                };
                var scaleYOut = new DoubleAnimation(scale.ScaleY, CloseToScale, durationTimeSpan)
                {
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.Stop
                };

                root.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXOut);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYOut);
            }
            catch (Exception ex)
            {
                Breadcrumb($"OnClosing failed: {ex.Message}");
                CloseNow(window, state, savedResult);
            }
        }

        private static void CloseNow(Window window, MotionState state, bool? savedResult)
        {
            // Deferred through the dispatcher so Close is not called again from inside the Closing
            // handler on the fallback paths.
            window.Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    state.ReadyToClose = true;

                    // Restore DialogResult just before re-calling Close.
                    try
                    {
                        if (savedResult.HasValue)
                            window.DialogResult = savedResult;
                    }
                    catch { /* may throw if not shown modally */ }

                    window.Close();
                }
                catch (Exception ex)
                {
                    Breadcrumb($"CloseNow failed: {ex.Message}");
                    try
                    {
                        // The flag is set again because the exception may have occurred before the
                        // first assignment, and without it this Close would be cancelled again.
                        state.ReadyToClose = true;
                        window.Close();
                    }
                    catch { /* safety net — force-close */ }
                }
            }));
        }

        /// <summary>
        /// Reuses or installs a single center-origin ScaleTransform on the root so scale
        /// grows/shrinks from the middle.
        /// </summary>
        private static ScaleTransform EnsureCenterScale(FrameworkElement root)
        {
            // CenterX and CenterY are zeroed because RenderTransformOrigin now centers the scale,
            // and any leftover center offset would shift it away from the middle.
            if (root.RenderTransform is ScaleTransform existing)
            {
                existing.CenterX = 0;
                existing.CenterY = 0;
                root.RenderTransformOrigin = new Point(0.5, 0.5);
                return existing;
            }

            var scale = new ScaleTransform(1, 1);
            root.RenderTransform = scale;
            root.RenderTransformOrigin = new Point(0.5, 0.5);
            return scale;
        }

        private sealed class MotionState
        {
            /// <summary>
            /// Set on the first cancelled close and never cleared, so one animation runs per
            /// window.
            /// </summary>
            public bool Animating;       // guard re-entrancy
            public bool ReadyToClose;    // second pass — let Closing through
        }

        private static void Breadcrumb(string message)
        {
            try
            {
                // Every message carries a prefix naming this class so its entries can be picked
                // out in the crash log.
                CrashLogger.Breadcrumb($"[WebViewWindowMotion] {message}");
            }
            catch
            {
                // Breadcrumb logging must never throw into animation closures.
            }
        }
    }
}
