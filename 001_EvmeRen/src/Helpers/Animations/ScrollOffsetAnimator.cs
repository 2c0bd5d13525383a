using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EvmeRen.Helpers.Animations
{
    /// <summary>Attached DependencyProperty that ScrollViewer animations
    /// can target via BeginAnimation. Setting the property triggers a
    /// ScrollViewer.ScrollToVerticalOffset call on the bound scroller,
    /// which allows eased vertical scrolling.</summary>
    public static class ScrollOffsetAnimator
    {
        /// <summary>
        /// This is animated instead of VerticalOffset, which is read-only; each animated value is
        /// pushed to the scroller in OnOffsetChanged.
        /// </summary>
        public static readonly DependencyProperty OffsetProperty =
            DependencyProperty.RegisterAttached(
                "Offset",
                typeof(double),
                typeof(ScrollOffsetAnimator),
                new PropertyMetadata(0.0, OnOffsetChanged));

        public static double GetOffset(DependencyObject obj) => (double)obj.GetValue(OffsetProperty);
        public static void SetOffset(DependencyObject obj, double value) => obj.SetValue(OffsetProperty, value);

        private static void OnOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ScrollViewer sv)
                sv.ScrollToVerticalOffset((double)e.NewValue);
        }

        public static void AnimateTo(ScrollViewer scroller, double to, TimeSpan duration, IEasingFunction ease)
        {
            if (scroller is null) return;
            try
            {
                var from = scroller.VerticalOffset;
                // Sets the base value to the current offset so a cancelled animation does not
                // revert to a stale or zero offset.
                SetOffset(scroller, from);
                var anim = new DoubleAnimation(from, to, new Duration(duration))
                {
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.Stop
                };
                Timeline.SetDesiredFrameRate(anim, 120);
                anim.Completed += (_, _) =>
                {
                    // Makes sure the final offset lands exactly, since FillBehavior.Stop drops the
                    // animated value.
                    try { scroller.ScrollToVerticalOffset(to); } catch { }
                };
                scroller.BeginAnimation(OffsetProperty, anim);
            }
            catch
            {
                try { scroller.ScrollToVerticalOffset(to); } catch { }
            }
        }

        public static void Cancel(ScrollViewer scroller)
        {
            if (scroller is null) return;
            // Removing the animation stops scrolling at wherever the scroller currently is; the
            // base value is first set to the current animated offset so it is not reverted.
            try { SetOffset(scroller, GetOffset(scroller)); scroller.BeginAnimation(OffsetProperty, null); } catch { }
        }
    }
}
