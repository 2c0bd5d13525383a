using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Controls.PublicProfile;

namespace EvmeRen.Controls.Shared.Reorder
{
    // Drag choreography for a wrapped reorder board.
    //
    // The dragged card follows the cursor it was *grabbed at* (glued, offset preserved)
    // the whole way. Every *other* card animates to open a gap at where it would be
    // dropped; releasing locks the layout to that order.
    //
    // While dragging, the board's decision frame is frozen so hit-testing is resolved
    // against the drag-start geometry rather than the scaled carried card.
    //
    // Hit-testing is delegated to the board (SlotRectFor / DropSlotAtPoint / ChildUnder) so
    // this works for either the wall layout (row geometry) or the free-hang layout
    // (tile geometry) without knowing which. The board owns rendering/geometry;
    // this class owns input and ordering only.
    internal sealed class ReorderDragController
    {
        private readonly IReorderBoard _board;

        private const double DragThreshold = 5; // px of travel before a press becomes a drag
        private const double AutoScrollEdge = 88; // px from the viewport edge where scrolling kicks in
        private const double AutoScrollMaxSpeed = 22; // px per frame, at the very edge
        // Dead band around a slot's midline. Inside it the card keeps its
        // current slot instead of thrashing across the boundary.
        private const double DropDeadBand = 10;

        // Press → (maybe) drag.
        private UIElement _pressed;
        private Point _pressPoint;
        private bool _armed;

        // Active drag.
        private UIElement _dragged;
        private Vector _grabOffset; // pointer position minus card origin, at grab time
        private Point _pointer; // latest pointer position, panel space
        private List<UIElement> _orderBeforeDrag; // restored on Escape
        private ScrollViewer _scroller;
        private bool _frameHooked;
        private double _carriedWidth; // the carried card's own size, frozen for the drag
        private double _carriedHeight;

        internal event Action<IReadOnlyList<UIElement>> OrderChanged;

        internal ReorderDragController(IReorderBoard board) => _board = board;

        internal bool IsDragging => _dragged != null;
        internal UIElement Dragged => _dragged;

        // ---------------------------------------------------------------- input

        internal void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!_board.AllowReorder || _board.DragOrder.Count < 2) return;

            UIElement hit = _board.ChildUnder(e.OriginalSource as DependencyObject);
            if (hit == null) return; // not on a card (gap, header, chrome) → not a drag

            // A scrollbar inside a card keeps its own mouse handling.
            if (IsOnScrollBar(e.OriginalSource as DependencyObject, hit)) return;

            _pressed = hit;
            // Stored in board-surface space, the same space that OnPreviewMouseMove measures in,
            // so the threshold distance compares like with like.
            _pressPoint = e.GetPosition(_board.Surface);
            _armed = true;
        }

        // Walk up from the real hit target to the card. If a ScrollBar is on the way,
        // the press belongs to it — a drag must not steal it.
        private static bool IsOnScrollBar(DependencyObject source, UIElement tile)
        {
            DependencyObject node = source;
            while (node != null)
            {
                if (node is ScrollBar) return true;
                if (ReferenceEquals(node, tile)) return false;
                // Content elements such as Run are not Visuals, and VisualTreeHelper.GetParent
                // throws on them, so the walk switches to the logical parent for those nodes.
                node = node is Visual || node is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(node)
                    : LogicalTreeHelper.GetParent(node);
            }
            return false;
        }

        internal void OnPreviewMouseMove(MouseEventArgs e)
        {
            // If the button was released outside any up event, the arm is dropped here. An active
            // drag is left for OnFrame to end, because OnFrame polls the button state itself.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                if (_dragged == null)
                {
                    _armed = false;
                    _pressed = null;
                }
                return;
            }
            // Once dragging, the per-frame handler does the work. The move is only swallowed here,
            // so the cards under the pointer get no hover or drag handling.
            if (_dragged != null)
            {
                e.Handled = true;
                return;
            }
            if (!_armed || _pressed == null) return;

            Point p = e.GetPosition(_board.Surface);
            // Euclidean travel. For example, (3,4) from the press point is exactly 5 px and starts
            // a drag, while (3,3) is about 4.24 px and does not.
            if ((p - _pressPoint).Length < DragThreshold) return;

            BeginDrag(p);
            e.Handled = true;
        }

        /// <summary>
        /// Stores _pressed as the dragged card, snapshots the order for Escape, freezes the board
        /// geometry, lifts the card visually and takes mouse capture, focus and the per-frame hook.
        /// Any early return leaves _dragged null, so no drag is active.
        /// </summary>
        private void BeginDrag(Point point)
        {
            _dragged = _pressed;
            _armed = false;
            if (_dragged == null) return;

            // The pressed card must be one of the board's drag slots.
            if (IndexOf(_board.DragOrder, _dragged) < 0) { _dragged = null; return; }

            _orderBeforeDrag = new List<UIElement>(_board.DragOrder);
            Rect slot = _board.SlotRectFor(_dragged);
            if (slot.IsEmpty) { _dragged = null; _orderBeforeDrag = null; return; }

            // Taken against the slot's layout rect, not the rendered position. Keeping this offset
            // constant is what holds the grabbed point under the cursor.
            _grabOffset = new Vector(point.X - slot.X, point.Y - slot.Y);
            _pointer = point;
            // The carried card scales to 1.03; its natural size is what the board
            // keeps using while the decision frame is frozen.
            _carriedWidth = slot.Width;
            _carriedHeight = slot.Height;

            _board.FreezeDecisionFrame();
            _board.SetFrozenCarriedSize(_dragged, new Size(_carriedWidth, _carriedHeight));

            // Draws the carried card above its siblings. It is reset to 0 only once the release
            // glide completes, or at once when the card has no slot.
            Panel.SetZIndex(_dragged, 999);
            _dragged.Opacity = 0.97;
            ReorderMotion.AnimateScale(_dragged, 1.03, 180);

            // Take direct control of the carried card's translate without moving it:
            // drop any running X/Y animations and keep their current values.
            TranslateTransform carriedTranslate = ReorderMotion.EnsureTranslate(_dragged);
            // Reading X and Y returns the current animated values. Clearing the animations and
            // then writing them back removes the animation without a visible jump.
            double tx = carriedTranslate.X;
            double ty = carriedTranslate.Y;
            carriedTranslate.BeginAnimation(TranslateTransform.XProperty, null);
            carriedTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            carriedTranslate.X = tx;
            carriedTranslate.Y = ty;

            // Auto-scroll the panel the board lives in.
            _scroller = FindScroller();
            SetCursor(Cursors.SizeAll);

            // Escape is delivered to the focused element, so focus the surface
            // together with capturing the mouse.
            _board.Surface.Focusable = true;
            _board.Surface.Focus();

            // Capture so we keep receiving moves even off the board.
            Mouse.Capture(_board.Surface, CaptureMode.SubTree);
            HookFrames();

            ReapplyDraggedPosition();
            _board.RedrawDragChrome();
        }

        private void HookFrames()
        {
            // Guards against subscribing twice, which would run OnFrame twice per frame.
            if (_frameHooked) return;
            // The controller drives the carried translate and the slot targeting per frame.
            CompositionTarget.Rendering += OnFrame;
            _frameHooked = true;
        }
        private void UnhookFrames()
        {
            if (!_frameHooked) return;
            CompositionTarget.Rendering -= OnFrame;
            _frameHooked = false;
        }

        /// <summary>
        /// Polled once per rendered frame instead of driven by mouse events, so auto-scroll and gap
        /// movement continue while the pointer is held still.
        /// </summary>
        private void OnFrame(object sender, EventArgs e)
        {
            if (_dragged == null) { UnhookFrames(); return; }

            if (IndexOf(_board.DragOrder, _dragged) < 0) { CancelDragBecauseChildLeft(); return; }
            // A release that was never delivered, for example one lost along with capture, still
            // ends the drag as a commit.
            if (Mouse.LeftButton != MouseButtonState.Pressed) { EndDrag(commit: true); return; }

            _pointer = Mouse.GetPosition(_board.Surface);
            AutoScroll();
            ReapplyDraggedPosition();
            UpdateTargetSlot();
        }

        // Glue the dragged card to the cursor's grab point, relative to the card's *live*
        // layout origin. Re-derived every frame because the gap beneath it moves.
        internal void ReapplyDraggedPosition()
        {
            if (_dragged == null) return;
            if (IndexOf(_board.DragOrder, _dragged) < 0) return;
            Rect slot = _board.SlotRectFor(_dragged);
            if (slot.IsEmpty) return;

            TranslateTransform t = ReorderMotion.EnsureTranslate(_dragged);
            // Example: pointer (300,120), grab offset (40,20) and slot origin (200,80) give a
            // translate of (60,20), which puts the card origin at (260,100).
            t.X = _pointer.X - _grabOffset.X - slot.X;
            t.Y = _pointer.Y - _grabOffset.Y - slot.Y;
        }

        // Move the carried card to the drop slot under the pointer. Near a slot's midline
        // the dead band keeps the card where it is.
        private void UpdateTargetSlot()
        {
            if (_dragged == null || _orderBeforeDrag == null) return;
            // The drop slots and the drag order must line up one to one. If they disagree, for
            // example during a rebuild, this frame is skipped instead of choosing a wrong index.
            if (_board.DropSlotCount != _board.DragOrder.Count) return;

            int current = IndexOf(_board.DragOrder, _dragged);
            int original = IndexOf(_orderBeforeDrag, _dragged);
            if (current < 0 || original < 0) return;

            Point pointer = _pointer;
            int slot = _board.DropSlotAtPoint(pointer);
            if (slot < 0) return;

            int target;
            if (slot == original)
            {
                target = original;
            }
            else
            {
                if (_board.DropRect(slot).IsEmpty) return;
                // The slot index counts the carried card's original place, but the order it moves
                // within does not. Slots past the original therefore shift down by one. For
                // example, with original 1 and slot 3, baseIndex is 2.
                int baseIndex = slot > original ? slot - 1 : slot;
                switch (_board.DropSideOf(slot, pointer, DropDeadBand))
                {
                    case ReorderDropSide.After:
                        target = baseIndex + 1;
                        break;
                    case ReorderDropSide.Before:
                        target = baseIndex;
                        break;
                    default:
                        // Inside the dead band, the card stays put if it already sits on either
                        // side of this slot. Otherwise it goes before the slot.
                        target = current == baseIndex || current == baseIndex + 1 ? current : baseIndex;
                        break;
                }
            }

            int last = _board.DragOrder.Count - 1;
            if (target > last) target = last;
            if (target < 0) target = 0;
            if (target == current) return;

            // Reorders the data first, then lets the board animate the other cards into the new
            // gap and redraw its indicator.
            _board.MoveSlot(current, target);
            _board.RepackWithMotion();
            _board.RedrawDragChrome();
        }

        private void AutoScroll()
        {
            if (_scroller == null || _dragged == null) return;
            if (_scroller.ScrollableHeight <= 0) return;

            Point p = Mouse.GetPosition(_scroller);
            double height = _scroller.ViewportHeight;
            if (height <= 0) return;

            double delta = 0;
            // The speed grows linearly toward the edge. With edge 88 and max speed 22, a pointer
            // 44 px inside the top scrolls -11 px per frame, and at 0 px it scrolls -22 px.
            // Positions above the viewport (negative Y) go past the maximum.
            if (p.Y < AutoScrollEdge) delta = -(AutoScrollEdge - p.Y) / AutoScrollEdge * AutoScrollMaxSpeed;
            else if (p.Y > height - AutoScrollEdge) delta = (p.Y - (height - AutoScrollEdge)) / AutoScrollEdge * AutoScrollMaxSpeed;

            // Avoids sub-pixel jitter right at the boundary of the scroll zone.
            if (Math.Abs(delta) < 0.5) return;

            double next = _scroller.VerticalOffset + delta;
            if (next < 0) next = 0;
            if (next > _scroller.ScrollableHeight) next = _scroller.ScrollableHeight;
            _scroller.ScrollToVerticalOffset(next);
        }

        internal void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            _armed = false;
            _pressed = null;
            if (_dragged == null) return;
            EndDrag(commit: true);
            e.Handled = true;
        }

        internal void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (_dragged != null && e.Key == Key.Escape)
            {
                EndDrag(commit: false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Despite its name, this commits the current order instead of restoring the start order,
        /// so an external interruption keeps what the user had arranged.
        /// </summary>
        internal void CancelIfDragging()
        {
            if (_dragged == null) return;
            EndDrag(commit: true);
        }

        /// <summary>
        /// Shared end path for release, Escape and CancelIfDragging. _dragged is cleared first, so
        /// re-entrant calls and OnFrame see no active drag.
        /// </summary>
        private void EndDrag(bool commit)
        {
            UIElement card = _dragged;
            _dragged = null;
            _armed = false;
            _pressed = null;

            UnhookFrames();
            _board.Surface.ReleaseMouseCapture();
            SetCursor(null);
            // Give the keyboard back on release; a board that stays focusable after a
            // drag would steal further keys.
            _board.Surface.Focusable = false;

            // Release the frozen frame so the drop lands against live geometry.
            _board.ReleaseDecisionFrame();
            _board.SetFrozenCarriedSize(null, default);

            if (card == null)
            {
                _orderBeforeDrag = null;
                _board.RedrawDragChrome();
                return;
            }

            // Cancel restores the order the drag began from; commit keeps the current
            // order and only checks whether it differs from the start.
            bool orderChanged = false;
            if (!commit && _orderBeforeDrag != null)
            {
                _board.RestoreOrder(_orderBeforeDrag);
                _board.RepackWithMotion();
            }
            else if (_orderBeforeDrag != null)
            {
                IReadOnlyList<UIElement> now = _board.DragOrder;
                // Compares by reference, position by position. An order that is merely the same
                // length is not treated as unchanged.
                for (int i = 0; i < now.Count && orderChanged == false; i++)
                    orderChanged = i >= _orderBeforeDrag.Count || ReferenceEquals(now[i], _orderBeforeDrag[i]) == false;
            }
            _orderBeforeDrag = null;

            int dropIndex = IndexOf(_board.DragOrder, card);
            Rect target = dropIndex >= 0 ? _board.SlotRectFor(card) : Rect.Empty;
            TranslateTransform translate = ReorderMotion.EnsureTranslate(card);

            if (target.IsEmpty == false)
            {
                // Glide into the released slot on the same spring the gaps use.
                double ox = _pointer.X - _grabOffset.X - target.X;
                double oy = _pointer.Y - _grabOffset.Y - target.Y;
                translate.X = ox;
                translate.Y = oy;
                ReorderMotion.AnimateTranslate(translate, ox, oy, 0, 0, 460, (_, _) =>
                {
                    // Leave the z-index alone if this card has been picked up again meanwhile.
                    if (ReferenceEquals(card, _dragged) == false) Panel.SetZIndex(card, 0);
                });
            }
            else
            {
                // The card has no slot any more: reset its offset at once.
                translate.BeginAnimation(TranslateTransform.XProperty, null);
                translate.BeginAnimation(TranslateTransform.YProperty, null);
                translate.X = 0;
                translate.Y = 0;
                Panel.SetZIndex(card, 0);
            }
            card.Opacity = 1;
            ReorderMotion.AnimateScale(card, 1, 260);

            // Settle the drag chrome now rather than waiting for a later motion tick.
            _board.RedrawDragChrome();

            if (orderChanged)
                OrderChanged?.Invoke(new List<UIElement>(_board.DragOrder));
        }

        // A carried card whose child instance is removed or rebuilt must not stay bound
        // to a detached UIElement.
        internal void OnChildRemoved(UIElement child)
        {
            if (ReferenceEquals(child, _dragged)) CancelDragBecauseChildLeft();
        }

        // Teardown for a carried card that left the board: unhook the per-frame work,
        // release pointer capture, restore the cursor, drop keyboard focus and the
        // frozen decision frame. The order is left as it is.
        private void CancelDragBecauseChildLeft()
        {
            _dragged = null;
            _armed = false;
            _pressed = null;
            _orderBeforeDrag = null;
            UnhookFrames();
            _board.Surface.ReleaseMouseCapture();
            SetCursor(null);
            _board.Surface.Focusable = false;
            _board.ReleaseDecisionFrame();
            _board.SetFrozenCarriedSize(null, default);
        }

        private static int IndexOf(IReadOnlyList<UIElement> list, UIElement element)
        {
            if (element == null) return -1;
            for (int i = 0; i < list.Count; i++) if (ReferenceEquals(list[i], element)) return i;
            return -1;
        }

        private void SetCursor(Cursor cursor)
        {
            if (_board.Surface is FrameworkElement fe) fe.Cursor = cursor;
        }

        private ScrollViewer FindScroller()
        {
            DependencyObject node = _board.Surface;
            while (node != null)
            {
                if (node is ScrollViewer sv) return sv;
                node = VisualTreeHelper.GetParent(node);
            }
            return null;
        }
    }

    // Shared motion primitives for reordering: spring translate glides and scale
    // animations on a child's own Scale+Translate transform group.
    internal static class ReorderMotion
    {
        // One spring for every reorder glide. Never instantiate a new ProfileSpringEase
        // at a call site.
        internal static readonly ProfileSpringEase Spring = CreateSpring();

        private static ProfileSpringEase CreateSpring()
        {
            ProfileSpringEase ease = new ProfileSpringEase { EasingMode = EasingMode.EaseIn };
            ease.Freeze();
            return ease;
        }

        // Glide a child from a transient offset (fromX, fromY) to (toX, toY) by animating
        // its own TranslateTransform with the shared spring.
        internal static void AnimateTranslate(TranslateTransform translate, double fromX, double fromY,
            double toX, double toY, int milliseconds, EventHandler completed = null)
        {
            Duration duration = new Duration(TimeSpan.FromMilliseconds(milliseconds));
            DoubleAnimation ax = new DoubleAnimation(fromX, toX, duration) { EasingFunction = Spring };
            DoubleAnimation ay = new DoubleAnimation(fromY, toY, duration) { EasingFunction = Spring };
            if (completed != null) ax.Completed += completed;
            translate.BeginAnimation(TranslateTransform.XProperty, ax);
            translate.BeginAnimation(TranslateTransform.YProperty, ay);
        }

        // Scale a child uniformly on its own ScaleTransform.
        internal static void AnimateScale(UIElement child, double to, int milliseconds)
        {
            ScaleTransform scale = EnsureScale(child);
            Duration duration = new Duration(TimeSpan.FromMilliseconds(milliseconds));
            // Scale eases out on a plain cubic — a lift/settle, not a leap bounce.
            DoubleAnimation a = new DoubleAnimation(to, duration)
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = EasingMode.EaseOut } };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }

        // Slide a child by a transient offset: jump to (delta) at once, then spring to 0.
        internal static void SlideFrom(UIElement child, Vector delta, int milliseconds)
        {
            // Offsets of half a pixel or less are ignored, so settled children start no animation.
            if (Math.Abs(delta.X) <= 0.5 && Math.Abs(delta.Y) <= 0.5) return;
            TranslateTransform t = EnsureTranslate(child);
            t.BeginAnimation(TranslateTransform.XProperty, null);
            t.BeginAnimation(TranslateTransform.YProperty, null);
            t.X = delta.X;
            t.Y = delta.Y;
            AnimateTranslate(t, delta.X, delta.Y, 0, 0, milliseconds);
        }

        /// <summary>
        /// Reuses the child's transform only in the exact Scale-then-Translate shape. Anything else
        /// is replaced, which discards any other RenderTransform the child had.
        /// </summary>
        internal static TransformGroup EnsureTransform(UIElement child)
        {
            if (child.RenderTransform is TransformGroup group && group.Children.Count == 2
                && group.Children[0] is ScaleTransform && group.Children[1] is TranslateTransform) return group;
            group = new TransformGroup();
            group.Children.Add(new ScaleTransform(1, 1));
            group.Children.Add(new TranslateTransform());
            child.RenderTransform = group;
            // Scales around the centre, so the 1.03 lift grows the card evenly instead of from its
            // top-left corner.
            if (child is FrameworkElement fe) fe.RenderTransformOrigin = new Point(0.5, 0.5);
            return group;
        }

        internal static TranslateTransform EnsureTranslate(UIElement child)
            => (TranslateTransform)EnsureTransform(child).Children[1];

        internal static ScaleTransform EnsureScale(UIElement child)
            => (ScaleTransform)EnsureTransform(child).Children[0];
    }
}
