using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Makes a <see cref="ScrollViewer"/> "bubble up" mouse-wheel scrolling when it can no longer
    /// scroll in the wheel's direction (i.e. it hit its top / bottom edge).
    ///
    /// Why this exists: nested ScrollViewers swallow wheel events. An inner ScrollViewer that doesn't
    /// own the visible scrollbar still receives the wheel and scrolls its own (possibly empty)
    /// range — the outer page never gets a chance.
    ///
    /// Opt in by attaching this property to a ScrollViewer:
    /// <code>
    ///   &lt;ScrollViewer my:BubbleScrollBehavior.Bubble="True" ...&gt;
    /// </code>
    ///
    /// When the wheel hits this ScrollViewer at its extent in its current direction we mark the
    /// event handled and re-raise a MouseWheel event on its visual parent so the parent-chain
    /// handlers — including the page's real outer ScrollViewer — get their turn. Re-entrancy is
    /// guarded so the synthetic event we send out doesn't push back into us.
    /// </summary>
    public static class BubbleScrollBehavior
    {
        /// <summary>
        /// Offsets within half a device-independent pixel of an edge count as at the edge, covering
        /// fractional scroll positions.
        /// </summary>
        private const double BoundaryEpsilonDip = 0.5;

        public static readonly DependencyProperty BubbleProperty =
            DependencyProperty.RegisterAttached(
                "Bubble",
                typeof(bool),
                typeof(BubbleScrollBehavior),
                new PropertyMetadata(false, OnBubbleChanged));

        public static void SetBubble(DependencyObject element, bool value) => element.SetValue(BubbleProperty, value);
        public static bool GetBubble(DependencyObject element) => (bool)element.GetValue(BubbleProperty);

        // Track elements we're currently re-raising onto so we don't loop on each one.
        private static readonly HashSet<DependencyObject> _reraising = new();

        private static void OnBubbleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement el) return;
            bool wasOn = (bool)e.OldValue;
            bool isOn  = (bool)e.NewValue;
            // Only real on/off transitions add or remove the handler, so it is never attached
            // twice.
            if (wasOn == isOn) return;

            if (isOn) el.PreviewMouseWheel += OnPreviewMouseWheel;
            else      el.PreviewMouseWheel -= OnPreviewMouseWheel;
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled) return;
            if (sender is not DependencyObject scrollViewer) return;

            // sender should be the ScrollViewer itself (because the property is set on it), but
            // walk down to find one in case the property sits on a container.
            ScrollViewer? sv = scrollViewer as ScrollViewer
                            ?? FindDescendantScrollViewer(scrollViewer);
            if (sv is null) return;

            // A wheel over a scrollbar that belongs to a different (nested) ScrollViewer is left
            // alone so that viewer scrolls its own content.
            var barOwner = OwningScrollViewerOfHoveredScrollBar(e.OriginalSource as DependencyObject);
            // A wheel over a nested viewer's own scrollbar returns before any edge test and is
            // left for that viewer.
            if (barOwner is not null && !ReferenceEquals(barOwner, sv)) return;

            // Edge test with a small tolerance; a viewer with nothing to scroll counts as
            // being at its edge.
            double maxOffset = sv.ScrollableHeight;
            bool atEdge;
            // A viewer with at most 0.5 DIP of scroll range is treated as at its edge in both
            // directions, so its wheel input always bubbles.
            if (maxOffset <= BoundaryEpsilonDip)
            {
                atEdge = true;
            }
            else if (e.Delta > 0)             // wheel up → trying to scroll toward top
            {
                // Positive Delta scrolls up, so only the top edge matters here.
                atEdge = sv.VerticalOffset <= BoundaryEpsilonDip;
            }
            else                              // wheel down → trying to scroll toward bottom
            {
                // Negative or zero Delta is tested against the bottom edge.
                atEdge = sv.VerticalOffset >= maxOffset - BoundaryEpsilonDip;
            }

            if (!atEdge) return;              // not at edge — let inner handle it naturally

            // At the edge — hand the wheel to the parent chain.
            HandOffToParent(scrollViewer, e);
        }

        // ---- Attached "WheelOnScrollBarOnly" ------------------------------------------------

        // The viewer scrolls only when the wheel is over its own scrollbar; everywhere else
        // the wheel is handed to the parent chain.
        public static readonly DependencyProperty WheelOnScrollBarOnlyProperty =
            DependencyProperty.RegisterAttached(
                "WheelOnScrollBarOnly", typeof(bool), typeof(BubbleScrollBehavior),
                new PropertyMetadata(false, OnWheelOnScrollBarOnlyChanged));

        public static void SetWheelOnScrollBarOnly(DependencyObject element, bool value) => element.SetValue(WheelOnScrollBarOnlyProperty, value);
        public static bool GetWheelOnScrollBarOnly(DependencyObject element) => (bool)element.GetValue(WheelOnScrollBarOnlyProperty);

        private static void OnWheelOnScrollBarOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement el) return;
            bool wasOn = (bool)e.OldValue, isOn = (bool)e.NewValue;
            if (wasOn == isOn) return;
            if (isOn) el.PreviewMouseWheel += OnPreviewMouseWheelScrollBarOnly;
            else      el.PreviewMouseWheel -= OnPreviewMouseWheelScrollBarOnly;
        }

        private static void OnPreviewMouseWheelScrollBarOnly(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled) return;
            if (sender is not DependencyObject scrollViewer) return;
            ScrollViewer? sv = scrollViewer as ScrollViewer
                            ?? FindDescendantScrollViewer(scrollViewer);
            if (sv is null) return;

            // Over this viewer's own scrollbar the event is left unhandled so the viewer's normal
            // scrolling applies.
            if (IsOverOwnScrollBar(sv, e.OriginalSource as DependencyObject)) return;   // over our own bar: this viewer scrolls

            // Not the bar — hand it up without this viewer consuming it.
            HandOffToParent(scrollViewer, e);
        }

        private static bool IsOverOwnScrollBar(ScrollViewer scrollViewer, DependencyObject? originalSource)
            => ReferenceEquals(OwningScrollViewerOfHoveredScrollBar(originalSource), scrollViewer);

        // Visual nodes use the visual parent; content elements such as a Run use the logical parent.
        private static DependencyObject? ParentOf(DependencyObject node)
            => node is Visual || node is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);

        // Walks up from the hovered element to the nearest ScrollViewer. Returns that viewer
        // only if the walk passed through a ScrollBar on the way, i.e. the wheel is over the
        // viewer's own scrollbar; otherwise null.
        private static ScrollViewer? OwningScrollViewerOfHoveredScrollBar(DependencyObject? originalSource)
        {
            bool passedScrollBar = false;
            for (var node = originalSource; node is not null; node = ParentOf(node))
            {
                if (node is ScrollBar) passedScrollBar = true;
                // The first ScrollViewer found ends the walk, so a scrollbar belonging to an outer
                // viewer beyond an inner one is never credited to it.
                if (node is ScrollViewer candidate) return passedScrollBar ? candidate : null;
            }
            return null;
        }

        /// <summary>
        /// Re-raise the wheel event one level up so an outer ScrollViewer (which owns the
        /// visible scrollbar and the actual content) can do the real scrolling. The re-raised
        /// event uses the same Delta so direction is preserved.
        /// </summary>
        private static void HandOffToParent(DependencyObject host, MouseWheelEventArgs e)
        {
            var parent = VisualTreeHelper.GetParent(host) as UIElement;
            // With no visual parent the event stays unhandled and the inner viewer scrolls as
            // usual.
            if (parent is null) return;            // nothing above us — drop it

            // The original event is marked handled before re-raising, so the inner ScrollViewer
            // does not also scroll on it.
            e.Handled = true;                       // we're the edge — stop the inner cascade

            // If this host is already re-raising, a re-entrant event is still handled but not
            // re-raised, which stops an endless loop.
            if (!_reraising.Add(host)) return;      // already re-raising from here, swallow
            try
            {
                // A new args object is needed because a routed event cannot be raised again once
                // handled; same device, timestamp and Delta keep the direction.
                var bubbled = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source      = host,
                };
                parent.RaiseEvent(bubbled);
            }
            finally
            {
                // Removed in finally so an exception in a parent handler cannot leave the host
                // blocked from future hand-offs.
                _reraising.Remove(host);
            }
        }

        private static ScrollViewer? FindDescendantScrollViewer(DependencyObject root)
        {
            // Make sure templated children exist before walking the visual tree.
            if (root is FrameworkElement fe) fe.ApplyTemplate();

            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                // Depth-first, so the first ScrollViewer in child order wins, even over a
                // shallower one in a later branch.
                if (child is ScrollViewer sv) return sv;
                var deeper = FindDescendantScrollViewer(child);
                if (deeper is not null) return deeper;
            }
            return null;
        }
    }
}
