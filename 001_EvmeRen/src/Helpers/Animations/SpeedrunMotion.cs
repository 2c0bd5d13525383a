using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Helpers.Animations
{
    public static class SpeedrunMotion
    {
        // Attached property -- set from XAML.
        public static readonly DependencyProperty DeltaKindProperty =
            DependencyProperty.RegisterAttached(
                "DeltaKind", typeof(object), typeof(SpeedrunMotion),
                new PropertyMetadata(null, OnDeltaKindChanged));

        public static object GetDeltaKind(DependencyObject obj) => obj.GetValue(DeltaKindProperty);
        public static void SetDeltaKind(DependencyObject obj, object value) => obj.SetValue(DeltaKindProperty, value);

        /// <summary>
        /// Plays once on an actual value transition. Never fires on first render (old value null).
        /// </summary>
        private static void OnDeltaKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element) return;
            if (e.OldValue == null)
            {
                // A prior Completed handler can fail to fire if the element is unloaded mid-flash,
                // leaving Opacity stuck below 1. On first render (old value null), restore opacity
                // to 1.0 so a stale intermediate state can't persist across panel rebinds.
                element.Opacity = 1.0;
                return;
            }
            // Equal values cause no replay, so a rebind with an unchanged delta does not flash.
            if (Equals(e.OldValue, e.NewValue)) return;            // WPF can re-raise the same value -- no replay
            // With motion turned off, opacity is forced to 1 so a flash cut off earlier cannot
            // leave the element dimmed.
            if (!Motion.Enabled) { element.Opacity = 1.0; return; }

            // Any running opacity animation is cleared first so the new flash always starts from
            // 0.45 instead of blending with the old one.
            element.BeginAnimation(UIElement.OpacityProperty, null);
            var flash = new DoubleAnimation(0.45, 1.0, new Duration(MotionTokens.Quick))
            {
                EasingFunction = MotionTokens.Decelerate(),
                FillBehavior = FillBehavior.Stop
            };
            Timeline.SetDesiredFrameRate(flash, 120);
            // FillBehavior.Stop puts the base value back when the flash ends; setting it to 1 here
            // makes sure that base value is fully opaque.
            flash.Completed += (_, _) => element.Opacity = 1.0;
            try { element.BeginAnimation(UIElement.OpacityProperty, flash); }
            catch { element.Opacity = 1.0; }
        }

        /// <summary>
        /// One-shot emphasis pulse. Always resets Opacity to 1.0 -- never stranded below it.
        /// </summary>
        public static void Pulse(FrameworkElement element)
        {
            if (element == null || !Motion.Enabled) return;
            try
            {
                // A render-transform origin of (0,0) would make the pulse grow from the top-left
                // corner, so it is moved to the centre unless the caller chose another origin.
                var (scale, _) = WindowMotion.EnsureTransforms(element);
                if (element.RenderTransformOrigin.X == 0 && element.RenderTransformOrigin.Y == 0)
                    element.RenderTransformOrigin = new Point(0.5, 0.5);

                var up = new DoubleAnimation(1.0, 1.06, new Duration(MotionTokens.Quick))
                {
                    AutoReverse = true,
                    EasingFunction = MotionTokens.Decelerate(),
                    FillBehavior = FillBehavior.Stop
                };
                Timeline.SetDesiredFrameRate(up, 120);
                // X and Y each get their own copy so that each Completed handler resets only its
                // own axis.
                var up2 = up.Clone();

                up.Completed += (_, _) => { scale.ScaleX = 1.0; };
                up2.Completed += (_, _) => { scale.ScaleY = 1.0; };

                scale.BeginAnimation(ScaleTransform.ScaleXProperty, up);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, up2);

                // Opacity falls to 0.6 and comes back up once, over Micro and then Micro again,
                // running at the same time as the scale pulse.
                var flash = new DoubleAnimation(1.0, 0.6, new Duration(MotionTokens.Micro))
                {
                    AutoReverse = true,
                    EasingFunction = MotionTokens.Decelerate(),
                    FillBehavior = FillBehavior.Stop
                };
                Timeline.SetDesiredFrameRate(flash, 120);
                flash.Completed += (_, _) => element.Opacity = 1.0;
                element.BeginAnimation(UIElement.OpacityProperty, flash);
            }
            catch
            {
                try { element.Opacity = 1.0; }
                catch { /* never throws into the caller */ }
            }
        }
    }
}
