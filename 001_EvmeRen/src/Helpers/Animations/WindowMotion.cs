using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EvmeRen.Helpers.Animations
{
    /// <summary>
    /// Entrance/exit animation for windows: the entrance fades the window content in and
    /// scales it from 0.96 (0.92 when expressive) to 1; the exit plays a quick fade and shrink
    /// before the window actually closes.
    /// Set per-window via `anim:WindowMotion.Animated="True"` (+ optional
    /// `anim:WindowMotion.Expressive="True"`); Window.Content is the animated root.
    /// </summary>
    public static class WindowMotion
    {
        public static readonly DependencyProperty AnimatedProperty =
            DependencyProperty.RegisterAttached(
                "Animated", typeof(bool), typeof(WindowMotion),
                new PropertyMetadata(false, OnAnimatedChanged));

        public static readonly DependencyProperty ExpressiveProperty =
            DependencyProperty.RegisterAttached(
                "Expressive", typeof(bool), typeof(WindowMotion),
                new PropertyMetadata(false));

        /// <summary>
        /// True while the exit animation runs. It is used to swallow further close requests.
        /// </summary>
        private static readonly DependencyProperty IsClosingProperty =
            DependencyProperty.RegisterAttached(
                "IsClosing", typeof(bool), typeof(WindowMotion),
                new PropertyMetadata(false));

        /// <summary>
        /// Holds the dialog result across the cancelled close until the real close happens.
        /// </summary>
        private static readonly DependencyProperty SavedDialogResultProperty =
            DependencyProperty.RegisterAttached(
                "SavedDialogResult", typeof(bool?), typeof(WindowMotion),
                new PropertyMetadata(null));

        public static bool GetAnimated(DependencyObject obj) =>
            (bool)obj.GetValue(AnimatedProperty);

        public static void SetAnimated(DependencyObject obj, bool value) =>
            obj.SetValue(AnimatedProperty, value);

        public static bool GetExpressive(DependencyObject obj) =>
            (bool)obj.GetValue(ExpressiveProperty);

        public static void SetExpressive(DependencyObject obj, bool value) =>
            obj.SetValue(ExpressiveProperty, value);

        private static void OnAnimatedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Window window || (bool)e.NewValue is false) return;
            // Both handlers are static methods, so nothing per-window is captured here.
            window.Loaded += OnWindowLoaded;
            window.Closing += OnWindowClosing;
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Window window) return;
            // Content that is not a FrameworkElement, or that is null, gets no entrance animation.
            if (window.Content is not FrameworkElement root) return;

            // With animations disabled, show the window at its resting state immediately.
            if (!Motion.Enabled)
            {
                root.Opacity = 1;
                return;
            }

            var (scale, transform) = EnsureTransforms(root);
            bool expressive = GetExpressive(window);

            TimeSpan duration = expressive ? MotionTokens.Expressive : MotionTokens.Base;
            // The expressive variant starts smaller and uses the Expressive duration. Scale
            // therefore grows from 0.92 instead of 0.96.
            double startScale = expressive ? 0.92 : 0.96;

            var easeOutCubic = new CubicEase { EasingMode = EasingMode.EaseOut };

            // Start fully transparent and shrunk.
            root.Opacity = 0;
            scale.ScaleX = startScale;
            scale.ScaleY = startScale;

            var opacityAnim = new DoubleAnimation(0, 1, new Duration(duration)) { EasingFunction = easeOutCubic, FillBehavior = FillBehavior.Stop };

            // FillBehavior.Stop releases the property, so set the final value explicitly.
            opacityAnim.Completed += (_, _) => root.Opacity = 1;

            // Requests up to 120 fps so the short motion stays smooth on high-refresh displays.
            Timeline.SetDesiredFrameRate(opacityAnim, 120);

            var scaleAnimX = new DoubleAnimation(startScale, 1, new Duration(duration)) { EasingFunction = easeOutCubic, FillBehavior = FillBehavior.Stop };
            // Only the X animation restores both axes. This relies on X and Y sharing the same
            // duration and easing.
            scaleAnimX.Completed += (_, _) => { scale.ScaleX = 1; scale.ScaleY = 1; };
            Timeline.SetDesiredFrameRate(scaleAnimX, 120);

            var scaleAnimY = new DoubleAnimation(startScale, 1, new Duration(duration)) { EasingFunction = easeOutCubic, FillBehavior = FillBehavior.Stop };
            Timeline.SetDesiredFrameRate(scaleAnimY, 120);

            root.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimX);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimY);
        }

        private static void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            if (sender is not Window window) return;

            // A close request during the running exit animation is ignored.
            if ((bool)window.GetValue(IsClosingProperty))
            {
                e.Cancel = true;
                return;
            }

            // See matching comment in OnWindowLoaded above.
            if (!Motion.Enabled) return;

            if (window.Content is not FrameworkElement root) return;

            var (scale, _) = EnsureTransforms(root);

            // Capture DialogResult before canceling so it can be restored when the
            // window really closes.
            bool? dialogResult = null;
            // Reading DialogResult can throw. In that case null is kept and the later close falls
            // back to Close().
            try { dialogResult = window.DialogResult; } catch { }
            window.SetValue(SavedDialogResultProperty, dialogResult);

            // The first close is always cancelled so the exit animation can play. The real close
            // happens in the Completed handler.
            e.Cancel = true;
            window.SetValue(IsClosingProperty, true);

            var easeIn = new CubicEase { EasingMode = EasingMode.EaseIn };
            TimeSpan duration = MotionTokens.Quick;

            // Starts from the current opacity, so closing during the entrance animation does not
            // jump back to 1.
            var opacityAnim = new DoubleAnimation(root.Opacity, 0, new Duration(duration)) { EasingFunction = easeIn, FillBehavior = FillBehavior.Stop };

            opacityAnim.Completed += (_, _) =>
            {
                // Keep the content invisible once the animation releases the property.
                root.Opacity = 0;

                // Close the window through the dispatcher, restoring the saved dialog result.
                _ = window.Dispatcher.BeginInvoke(() =>
                {
                    window.SetValue(IsClosingProperty, false);
                    // Unsubscribes before closing so the final close is not cancelled and animated
                    // again. If another handler vetoes that close, the window is restored below.
                    window.Closing -= OnWindowClosing;
                    var result = (bool?)window.GetValue(SavedDialogResultProperty);
                    try
                    {
                        // Assigning DialogResult closes a modal dialog and preserves its result.
                        // If the window was not shown as a dialog, the assignment throws and the
                        // catch closes it directly.
                        if (result.HasValue)
                            window.DialogResult = result;
                        else
                            window.Close();
                    }
                    catch
                    {
                        try { window.Close(); } catch { }
                    }

                    // The window is still shown when the close was vetoed: make the content
                    // visible again and animate the next close.
                    if (PresentationSource.FromVisual(window) != null)
                    {
                        root.Opacity = 1;
                        scale.ScaleX = 1;
                        scale.ScaleY = 1;
                        window.Closing += OnWindowClosing;
                    }
                },
                DispatcherPriority.Send);
            };

            Timeline.SetDesiredFrameRate(opacityAnim, 120);

            // Shrinks only slightly, to 0.97, from whatever scale is current.
            var scaleAnimX = new DoubleAnimation(scale.ScaleX, 0.97, new Duration(duration)) { EasingFunction = easeIn, FillBehavior = FillBehavior.Stop };
            Timeline.SetDesiredFrameRate(scaleAnimX, 120);
            var scaleAnimY = new DoubleAnimation(scale.ScaleY, 0.97, new Duration(duration)) { EasingFunction = easeIn, FillBehavior = FillBehavior.Stop };
            Timeline.SetDesiredFrameRate(scaleAnimY, 120);

            root.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimX);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimY);
        }

        /// <summary>
        /// Ensures root has a ScaleTransform + TranslateTransform in a TransformGroup
        /// so they can animate independently. On repeated calls the existing
        /// TransformGroup is reused and its pair returned.
        /// </summary>
        internal static (ScaleTransform Scale, TranslateTransform Translate) EnsureTransforms(FrameworkElement element)
        {
            // Reuses an existing group of two or more children, so repeated opens and closes do
            // not stack new transforms.
            if (element.RenderTransform is TransformGroup existingGroup &&
                existingGroup.Children.Count >= 2)
            {
                var existingScale = existingGroup.Children[0] as ScaleTransform ?? new ScaleTransform(1, 1);
                var existingTranslate = existingGroup.Children.Count > 1 ? existingGroup.Children[1] as TranslateTransform ?? new TranslateTransform() : new TranslateTransform();
                return (existingScale, existingTranslate);
            }

            var scale = new ScaleTransform(1, 1);
            var translate = new TranslateTransform();
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(translate);
            element.RenderTransform = group;
            // Centers the origin so scaling happens around the middle of the content, not its
            // top-left corner.
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            return (scale, translate);
        }
    }
}
