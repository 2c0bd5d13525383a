using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Services;

namespace EvmeRen.Helpers.Animations
{
    /// <summary>
    /// Page-level navigation animation helpers.
    /// </summary>
    /// <remarks>
    /// The outgoing page does a small (0.97) scale-down and is hidden once that animation
    /// completes; the incoming page starts at 0.96 scale, transparent and offset, and pops in.
    ///
    /// Direction conventions (incoming start offset):
    ///   <see cref="Direction.Forward"/>  - +40 px horizontally
    ///   <see cref="Direction.Back"/>     - -40 px horizontally
    ///   <see cref="Direction.FadeUp"/>   - +10 px vertically (small bump-up)
    /// All transitions respect <see cref="Motion.Enabled"/>; when off, pages snap.
    /// </remarks>
    public static class PageMotion
    {
        /// <summary>
        /// Offsets are set in Navigate: Forward starts +40 px right, Back -40 px left, FadeUp 10 px
        /// low; any other value falls to FadeUp.
        /// </summary>
        public enum Direction { Forward, Back, FadeUp }

        /// <summary>Page-to-page or modal navigation.</summary>
        public static void Navigate(FrameworkElement? outgoing, FrameworkElement incoming,
            Direction direction = Direction.FadeUp, Action? onComplete = null)
        {
            // Returning on null also skips onComplete, so a caller waiting on it never hears back.
            if (incoming == null) return;

            // Fetched before the motion check so both the snap and animated paths work on the same
            // transform pair.
            var (scale, trans) = EnsurePageTransforms(incoming);

            if (!Motion.Enabled)
            {
                // Snap path (reduced motion): hide outgoing immediately, show incoming.
                if (outgoing != null) { outgoing.Visibility = Visibility.Hidden; outgoing.IsEnabled = false; }
                // The snap path must undo whatever an animated Navigate left behind: zero opacity,
                // 0.96 scale or a slide offset.
                incoming.Visibility = Visibility.Visible;
                incoming.IsEnabled = true;
                incoming.Opacity = 1.0;
                incoming.IsHitTestVisible = true;
                scale.ScaleX = 1.0; scale.ScaleY = 1.0;
                trans.X = 0.0; trans.Y = 0.0;
                onComplete?.Invoke();
                return;
            }

            // Phase 1: outgoing scale-out.
            if (outgoing != null && outgoing.Visibility == Visibility.Visible)
            {
                // Hit testing is cut at once so clicks during the 0.97 scale-out cannot land on
                // the leaving page.
                outgoing.IsHitTestVisible = false;
                var (outScale, _) = EnsurePageTransforms(outgoing);
                Motion.ScaleOut(outScale, outgoing, MotionTokens.Quick,
                    MotionTokens.Accelerate(), 0.97,
                    () =>
                    {
                        // Hide only after the animation has completed.
                        outgoing.Dispatcher.Invoke(() =>
                        {
                            // The completion callback may not arrive on the UI thread, so the hide
                            // is marshalled through the dispatcher.
                            outgoing.Visibility = Visibility.Hidden;
                            outgoing.IsEnabled = false;
                            // Reset transform so the next time this page is shown it
                            // doesn't render at the scale-down end state.
                            Motion.Reset(outScale, null, outgoing);
                            outgoing.Opacity = 1.0;
                        });
                    });
            }

            // Phase 2: incoming directional slide + fade-in.
            incoming.Visibility = Visibility.Visible;
            // A page hidden by an earlier outgoing phase was disabled, so it is re-enabled before
            // it is shown again.
            incoming.IsEnabled = true;
            incoming.IsHitTestVisible = true;
            incoming.Opacity = 0.0;
            // The incoming start state is written before PopIn so the first rendered frame is
            // already transparent, shrunk and offset.
            scale.ScaleX = 0.96; scale.ScaleY = 0.96;
            switch (direction)
            {
                case Direction.Forward:
                    trans.X = 40; trans.Y = 0;
                    break;
                case Direction.Back:
                    trans.X = -40; trans.Y = 0;
                    break;
                case Direction.FadeUp:
                default:
                    trans.X = 0; trans.Y = 10;
                    break;
            }
            Motion.PopIn(scale, trans, incoming, MotionTokens.Base);

            // onComplete runs from a timer rather than from the animation, so it fires after
            // MotionTokens.Base even if PopIn finishes early or is replaced.
            if (onComplete != null)
            {
                // Invoke onComplete once the incoming transition's duration has elapsed.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = MotionTokens.Base };
                // The timer is stopped in its first tick so onComplete runs once only.
                timer.Tick += (_, _) => { timer.Stop(); onComplete(); };
                timer.Start();
            }
        }

        public static void Show(FrameworkElement incoming, Direction direction = Direction.FadeUp,
            Action? onComplete = null) => Navigate(null, incoming, direction, onComplete);

        // We always look for an existing TransformGroup (or a lone ScaleTransform to wrap)
        // before standing up a fresh one.
        private static (ScaleTransform Scale, TranslateTransform Trans) EnsurePageTransforms(FrameworkElement element)
        {
            // An existing group is reused only when its first two children are a scale then a
            // translate; any other group is replaced.
            if (element.RenderTransform is TransformGroup tg && tg.Children.Count >= 2)
            {
                if (tg.Children[0] is ScaleTransform sg && tg.Children[1] is TranslateTransform tgTrans)
                    return (sg, tgTrans);
            }
            // A lone ScaleTransform is kept and wrapped, so anything already bound to it keeps
            // animating the same object.
            if (element.RenderTransform is ScaleTransform oldScale)
            {
                var newTrans = new TranslateTransform();
                var newGroup = new TransformGroup();
                newGroup.Children.Add(oldScale);
                newGroup.Children.Add(newTrans);
                element.RenderTransform = newGroup;
                return (oldScale, newTrans);
            }
            var fresh = new ScaleTransform(1.0, 1.0);
            var freshTrans = new TranslateTransform();
            var group = new TransformGroup();
            group.Children.Add(fresh);
            group.Children.Add(freshTrans);
            element.RenderTransform = group;
            // The centre origin is set only on a fresh group and only when the origin is still the
            // default, so a chosen origin survives.
            if (element.RenderTransformOrigin.X == 0.0 && element.RenderTransformOrigin.Y == 0.0)
                element.RenderTransformOrigin = new Point(0.5, 0.5);
            return (fresh, freshTrans);
        }
    }
}
