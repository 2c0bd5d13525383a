using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Controls.Rooms
{
    // The panel behind the wall's card column: stacks its children vertically
    // (StackPanel semantics, each child at its DesiredSize.Height) and slides
    // siblings that moved on reflow from their old position into the new one.
    public sealed class FurnitureReorderPanel : Panel
    {
        /// <summary>
        /// Arranged Y of each child from the previous arrange pass. It is the source of the
        /// slide-from offset.
        /// </summary>
        private readonly Dictionary<UIElement, double> _previousY = new Dictionary<UIElement, double>();

        // The column exposes its slots so the wall's packing reads them
        // rather than re-deriving the height sum.
        private readonly System.Collections.Generic.List<double> _slotHeights = new System.Collections.Generic.List<double>();
        private readonly System.Collections.Generic.List<double> _slotTops = new System.Collections.Generic.List<double>();

        // Sibling slide duration, 0.28s.
        private static readonly Duration SlideDuration =
            new Duration(TimeSpan.FromMilliseconds(280));

        public UIElement DraggedChild { get; set; }
        public IReadOnlyList<double> SlotHeights => _slotHeights;
        public IReadOnlyList<double> SlotTops => _slotTops;

        protected override Size MeasureOverride(Size availableSize)
        {
            // With an unbounded width the panel reports a width of 0. Children are still measured
            // with unbounded height, so each one reports its natural height.
            double width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
            double height = 0;
            foreach (UIElement child in InternalChildren)
            {
                if (child == null) continue;
                child.Measure(new Size(width, double.PositiveInfinity));
                height += child.DesiredSize.Height;
            }
            return new Size(width, height);
        }

        // Every child whose arranged position moved gets a transient Y offset to its
        // old slot, then animates Y back to 0.
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Rebuilt on every arrange, so SlotTops and SlotHeights always describe the latest
            // pass, in child order.
            _slotHeights.Clear();
            _slotTops.Clear();
            double y = 0;
            HashSet<UIElement> seen = new HashSet<UIElement>();
            foreach (UIElement child in InternalChildren)
            {
                if (child == null) continue;
                double height = child.DesiredSize.Height;
                child.Arrange(new Rect(0, y, finalSize.Width, height));
                _slotTops.Add(y);
                _slotHeights.Add(height);
                seen.Add(child);
                SlideIntoPlace(child, y);
                y += height;
            }

            // Prunes removed children so the map does not keep detached elements alive. Counting
            // entries first skips the scan when nothing can be stale.
            if (_previousY.Count > seen.Count)
            {
                List<UIElement> stale = new List<UIElement>();
                foreach (var kv in _previousY) if (!seen.Contains(kv.Key)) stale.Add(kv.Key);
                foreach (UIElement s in stale) _previousY.Remove(s);
            }

            return new Size(finalSize.Width, y);
        }

        private void SlideIntoPlace(UIElement child, double newY)
        {
            bool known = _previousY.TryGetValue(child, out double oldY);
            _previousY[child] = newY;
            // A child's first arrange has no old position, so it appears in place without sliding.
            if (!known) return;
            // The carried card's position is owned by the drag; a passive slide here
            // would fight it.
            if (child == DraggedChild) return;

            // Example: a child moving from 200 to 120 gets delta 80. It is drawn at 200 at once
            // and eases to 120.
            double delta = oldY - newY;
            if (Math.Abs(delta) < 0.5)
            {
                // No real movement: just drop any leftover Y slide.
                ClearSlide(child);
                return;
            }

            var translate = EnsureTranslate(child);
            if (translate == null) return;
            translate.BeginAnimation(TranslateTransform.YProperty, null);
            translate.Y = delta;
            DoubleAnimation anim = new DoubleAnimation
            {
                From = delta,
                To = 0,
                Duration = SlideDuration,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop,
            };
            // FillBehavior.Stop returns Y to its base value. The handler sets that base to 0 so
            // the child rests in its arranged slot.
            anim.Completed += (_, _) =>
            {
                translate.BeginAnimation(TranslateTransform.YProperty, null);
                translate.Y = 0;
            };
            translate.BeginAnimation(TranslateTransform.YProperty, anim);
        }

        public static void ClearSlide(UIElement child)
        {
            // Only acts on a bare TranslateTransform. A child using the controller's
            // TransformGroup keeps its translate.
            if (child.RenderTransform is TranslateTransform existing)
            {
                existing.BeginAnimation(TranslateTransform.YProperty, null);
                existing.Y = 0;
            }
        }

        public static TranslateTransform EnsureTranslate(UIElement child)
        {
            if (child.RenderTransform is TranslateTransform existing) return existing;
            if (child.RenderTransform == null || child.RenderTransform == System.Windows.Media.Transform.Identity)
            {
                TranslateTransform t = new TranslateTransform();
                child.RenderTransform = t;
                return t;
            }
            // Returns null when the child already has another transform, and SlideIntoPlace then
            // skips the slide instead of replacing it.
            return null;
        }
    }
}
