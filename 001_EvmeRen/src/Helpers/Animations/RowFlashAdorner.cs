/*
 * Briefly highlights an element with a green rounded rectangle drawn above it. Flash puts a
 * FlashAdorner on the element's adorner layer, starts its opacity keyframe animation, and removes
 * the adorner from the layer when that animation completes. The adorner holds one rectangle that
 * is measured and arranged to the adorned element's RenderSize. The brushes are shared by every
 * flash, and if the element has no adorner layer nothing is drawn.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace EvmeRen.Helpers.Animations
{
    /// <summary>Flash highlight on a row. Draws a temporary green rounded
    /// rectangle onto the target element's adorner layer, fades it in, holds
    /// it, fades it out, and then removes the adorner.</summary>
    internal static class RowFlashAdorner
    {
        /// <summary>
        /// Freezing makes each brush immutable, so one instance can be shared by every flash.
        /// </summary>
        private static Brush FreezeBrush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        private static readonly Brush EdgeBrush = FreezeBrush(Color.FromRgb(0x00, 0xC8, 0x53));
        /// <summary>
        /// Same green as the edge, with alpha 0x22 (34 of 255, about 13%), so the row stays
        /// readable under the fill.
        /// </summary>
        private static readonly Brush FillBrush = FreezeBrush(Color.FromArgb(0x22, 0x00, 0xC8, 0x53));

        public static void Flash(FrameworkElement? target)
        {
            if (target is null) return;
            try
            {
                var layer = AdornerLayer.GetAdornerLayer(target);
                // An element with no adorner layer above it, such as one not yet in a window, gets
                // no flash and no error.
                if (layer is null) return;

                var adorner = new FlashAdorner(target, EdgeBrush, FillBrush);
                layer.Add(adorner);

                // Removal waits for the animation's Completed event, so the adorner stays on the
                // layer for the full 1.4 s.
                adorner.Run(() =>
                {
                    try { layer.Remove(adorner); }
                    catch { /* swallow */ }
                });
            }
            catch { /* swallow */ }
        }

        // A non-hit-testable adorner that contains a single animated rectangle
        // sized to the adorned element's render size.
        private sealed class FlashAdorner : Adorner
        {
            private readonly VisualCollection _children;
            private readonly Rectangle _box;

            public FlashAdorner(UIElement adornedElement, Brush edge, Brush fill)
                : base(adornedElement)
            {
                // Clicks pass through the highlight to the row beneath it.
                IsHitTestVisible = false;
                _children = new VisualCollection(this);

                var box = new Rectangle
                {
                    RadiusX = 6,
                    RadiusY = 6,
                };
                box.Stroke = edge;
                box.StrokeThickness = 2.0;
                box.Fill = fill;
                // Starts invisible; the keyframe animation in Run brings it in.
                box.Opacity = 0.0;
                box.IsHitTestVisible = false;
                _box = box;
                _children.Add(_box);
            }

            protected override int VisualChildrenCount => _children?.Count ?? 0;

            protected override Visual GetVisualChild(int index)
            {
                if (_children is null) throw new ArgumentOutOfRangeException(nameof(index));
                return _children[index];
            }

            protected override Size MeasureOverride(Size constraint)
            {
                // The box is sized to the adorned element's rendered size, not to the layout
                // constraint.
                var size = AdornedElement.RenderSize;
                _box.Measure(size);
                return size;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                _box.Arrange(new Rect(new Point(0, 0), AdornedElement.RenderSize));
                return finalSize;
            }

            public void Run(Action onFinished)
            {
                var anim = new DoubleAnimationUsingKeyFrames();
                // Opacity trace: 0 at 0 ms, up to 1 by 120 ms, held at 1 until 700 ms, back to 0
                // by 1400 ms.
                anim.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120))));
                anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(700))));
                anim.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1400))));
                anim.Completed += (s, e) => { onFinished?.Invoke(); };
                try { Timeline.SetDesiredFrameRate(anim, 120); } catch { /* swallow */ }
                _box.BeginAnimation(UIElement.OpacityProperty, anim);
            }
        }
    }
}
