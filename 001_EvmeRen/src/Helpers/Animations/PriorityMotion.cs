/*
 * Animates opacity and vertical slide for cards and rows, and holds the shared timing, frame-rate
 * and easing presets for that motion. FadeTo is the core: it animates Opacity from its current
 * on-screen value with FillBehavior.Stop, then writes the target as a local value on completion so
 * the end state sticks. BuildIn and BuildOutTo pair a FadeTo with RunDouble on the
 * TranslateTransform.Y from EnsureTransforms, using the same duration and easing. CancelFade and
 * SnapBuilt remove running animations and write plain values. Exceptions are swallowed, and FadeTo
 * still calls onComplete when its setup fails.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Helpers.Animations
{
    public static class PriorityMotion
    {
        /// <summary>Default desired frame rate for priority motion.</summary>
        public const int Fps = 120;

        /// <summary>Lower frame rate intended for fullscreen card construction.</summary>
        public const int FullScreenFps = 40;

        public static readonly TimeSpan BackdropIn = TimeSpan.FromMilliseconds(900);
        public static readonly TimeSpan BackdropOut = TimeSpan.FromMilliseconds(700);
        public static readonly TimeSpan BaseIn = TimeSpan.FromMilliseconds(220);
        public static readonly TimeSpan Build = TimeSpan.FromMilliseconds(420);
        public static readonly TimeSpan BuildOut = TimeSpan.FromMilliseconds(260);

        // Stagger between successive elements in the fullscreen call-outs.
        public const double StaggerMs = 55.0;

        /// <summary>Easing presets: cubic ease-out, quadratic ease-in-out and cubic ease-in.</summary>
        public static IEasingFunction EaseOut() => new CubicEase { EasingMode = EasingMode.EaseOut };
        public static IEasingFunction EaseInOut() => new QuadraticEase { EasingMode = EasingMode.EaseInOut };
        public static IEasingFunction EaseIn() => new CubicEase { EasingMode = EasingMode.EaseIn };

        /// <summary>
        /// The fps argument is applied only to the opacity animation; slides started through
        /// RunDouble always use Fps.
        /// </summary>
        public static void FadeTo(
            UIElement element,
            double to,
            TimeSpan duration,
            IEasingFunction? ease = null,
            TimeSpan? delay = null,
            Action? onComplete = null,
            int fps = Fps)
        {
            // A null element still runs the callback at once, so callers chained on onComplete are
            // not left waiting.
            if (element is null) { onComplete?.Invoke(); return; }
            try
            {
                // Opacity reads the current animated value, so a fade started mid-fade continues
                // from what is on screen instead of jumping.
                double from = element.Opacity;
                var anim = new DoubleAnimation(from, to, new Duration(duration))
                {
                    EasingFunction = ease ?? EaseOut(),
                    FillBehavior = FillBehavior.Stop
                };
                if (delay.HasValue) anim.BeginTime = delay.Value;
                Timeline.SetDesiredFrameRate(anim, fps);
                // FillBehavior.Stop releases the animated value at the end; writing to as a local
                // value keeps it, so a fade to 0 stays at 0 instead of snapping back.
                anim.Completed += (_, _) =>
                {
                    try { element.Opacity = to; } catch { }
                    onComplete?.Invoke();
                };
                element.BeginAnimation(UIElement.OpacityProperty, anim);
            }
            catch
            {
                // If setting up the animation throws, jump straight to the target and still report
                // completion.
                try { element.Opacity = to; } catch { }
                onComplete?.Invoke();
            }
        }

        public static void CancelFade(UIElement element)
        {
            if (element is null) return;
            try
            {
                // Capture the animated value, remove the animation, then write the value back, so
                // the element stays where it is instead of reverting to its base opacity.
                double current = element.Opacity;
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.Opacity = current;
            }
            catch { /* swallow */ }
        }

        /// <summary>Fast in-build for cards/rows: opacity 0->1 with 7dp slide-up.</summary>
        public static void BuildIn(FrameworkElement element, TimeSpan? duration = null, TimeSpan? delay = null, double fromY = 7.0)
        {
            if (element is null) return;
            try
            {
                var dur = duration ?? Build;
                var (_, trans) = EnsureTransforms(element);
                // The start state is set as local values before animating, so during any delay the
                // element sits invisible and 7 px low until the animation begins.
                element.Opacity = 0.0;
                trans.Y = fromY;
                // Fade and slide share the duration, easing and delay so they run in step; with
                // defaults, both take 420 ms, Y going from 7 to 0.
                FadeTo(element, 1.0, dur, EaseOut(), delay, fps: Fps);
                RunDouble(trans, TranslateTransform.YProperty, fromY, 0.0, dur, EaseOut(), delay);
            }
            catch { /* swallow */ }
        }

        public static void BuildOutTo(FrameworkElement element, TimeSpan? duration = null, Action? onComplete = null, double toY = 4.0)
        {
            if (element is null) { onComplete?.Invoke(); return; }
            try
            {
                var dur = duration ?? BuildOut;
                var (_, trans) = EnsureTransforms(element);
                FadeTo(element, 0.0, dur, EaseIn(), null, onComplete, fps: Fps);
                // The slide starts from the current Y, so an element still building in reverses
                // from where it is; onComplete is tied only to the fade.
                RunDouble(trans, TranslateTransform.YProperty, trans.Y, toY, dur, EaseIn());
            }
            catch { onComplete?.Invoke(); }
        }

        /// <summary>Helper: snap an element to its built-in resting state (no animation).</summary>
        public static void SnapBuilt(FrameworkElement element)
        {
            if (element is null) return;
            try
            {
                var (scale, trans) = EnsureTransforms(element);
                // Running animations are cleared first; otherwise they would keep overriding the
                // local resting values set below.
                element.BeginAnimation(UIElement.OpacityProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                trans.BeginAnimation(TranslateTransform.YProperty, null);
                element.Opacity = 1.0;
                scale.ScaleX = 1.0;
                scale.ScaleY = 1.0;
                trans.Y = 0.0;
            }
            catch { }
        }

        private static (ScaleTransform Scale, TranslateTransform Trans) EnsureTransforms(FrameworkElement element)
        {
            // Only an unfrozen group of exactly a scale followed by a translate is reused, since
            // frozen transforms cannot be animated; anything else is replaced and the origin is
            // centred so scaling grows from the middle.
            if (element.RenderTransform is TransformGroup tg && tg.Children.Count == 2
                && tg.Children[0] is ScaleTransform s0
                && tg.Children[1] is TranslateTransform t1
                && !tg.IsFrozen && !s0.IsFrozen && !t1.IsFrozen)
            {
                return (s0, t1);
            }
            var scale = new ScaleTransform(1.0, 1.0);
            var trans = new TranslateTransform(0.0, 0.0);
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(trans);
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            element.RenderTransform = group;
            return (scale, trans);
        }

        private static void RunDouble(IAnimatable target, DependencyProperty property, double from, double to, TimeSpan duration, IEasingFunction easing, TimeSpan? delay = null)
        {
            try
            {
                var anim = new DoubleAnimation(from, to, new Duration(duration))
                {
                    EasingFunction = easing,
                    FillBehavior = FillBehavior.Stop
                };
                if (delay.HasValue) anim.BeginTime = delay.Value;
                Timeline.SetDesiredFrameRate(anim, Fps);
                anim.Completed += (_, _) =>
                {
                    // The target is cast to DependencyObject to write the end value as a local
                    // value, which transforms support since they are both animatable and
                    // dependency objects.
                    try { ((DependencyObject)target).SetValue(property, to); } catch { }
                };
                target.BeginAnimation(property, anim);
            }
            catch { }
        }
    }
}
