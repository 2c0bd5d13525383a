using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Controls.Shared.Reorder;
using EvmeRen.Models.Profile;

namespace EvmeRen.Controls.PublicProfile
{
    /// <summary>
    /// The profile panel grid: <see cref="Columns"/> equal-width columns into
    /// which the cards are packed densely. A card's height is its own measured
    /// height (clamped to <see cref="MinCellHeight"/>..<see cref="MaxCellHeight"/>),
    /// and each card goes to the column whose bottom is currently highest, so
    /// no row waits for its tallest card.
    ///
    /// Dragging is handled by the shared <see cref="ReorderDragController"/>;
    /// this board supplies the slot geometry, the decision-frame pack used while
    /// a drag is live, the card slide animation and the landing-slot highlight.
    /// </summary>
    public sealed class ProfilePanelBoard : Panel, IReorderBoard
    {
        /// <summary>Whether a left press on a card may start a reorder.
        /// <c>false</c> makes the board view-only (e.g. when the profile leaves
        /// editor mode).</summary>
        public bool AllowReorder { get; set; } = true;

        private bool _animateThisArrange;

        /// <summary>Per-slot card heights as the packing saw them, in slot-index
        /// order — so a reflow at a new width re-packs WITHOUT another measure
        /// pass.</summary>
        private double[] _packedHeights;

        /// <summary>The shared drag gesture controller; the board answers its
        /// hit-test and slot geometry questions.</summary>
        private readonly ReorderDragController _drag;

        /// <summary>The slot order frozen when a drag starts (the DECISION FRAME).
        /// While a drag is live the drop-zone matrix is packed from THIS order,
        /// so the zones the drag decides against don't move under the cursor.
        /// Null when no drag is frozen.</summary>
        private List<UIElement> _orderBeforeDrag;

        /// <summary>Total card-motion duration.</summary>
        private const int SlideMilliseconds = 420;

        public int Columns
        {
            get => _columns;
            set
            {
                if (_columns == value) return;
                _columns = value;
                // The new column count takes effect on the next measure. Values below 1 are
                // treated as 1 at pack time.
                InvalidateMeasure();
            }
        }
        private int _columns = 3;

        /// <summary>Re-pack on the next layout pass and let the still cards
        /// glide from their previous positions into their new slots; the
        /// carried card is left where the drag holds it.</summary>
        private void RepackWithMotion()
        {
            _animateThisArrange = true;
            InvalidateMeasure();
            InvalidateArrange();
        }


        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
            // A new card is appended to the slot order; a removed card leaves
            // it, and removing the carried card cancels the drag.
            if (visualAdded is UIElement added && !_order.Contains(added))
                _order.Add(added);
            if (visualRemoved is UIElement removed)
            {
                _order.Remove(removed);
                _lastPos.Remove(removed);
                // The slot order and last positions are cleaned before cancelling, so the
                // controller never sees the departed card in DragOrder.
                if (removed == _dragged) CancelDragBecauseChildLeft(); // knocked out mid-drag
            }
        }

        /// <summary>The children in slot order — the live order, never the
        /// frozen decision frame.</summary>
        public IReadOnlyList<UIElement> SlotOrder => _order;

        /// <summary>Brings the slot order in line with the children: children
        /// that left are dropped, new ones are appended, and the remembered
        /// positions of departed children are forgotten.</summary>
        private void SyncOrderWithChildren()
        {
            var kids = InternalChildren;
            // Fast common path: nothing added or removed since the last sync.
            if (_order.Count == kids.Count)
            {
                var inSync = true;
                for (var i = 0; i < _order.Count; i++)
                    if (!kids.Contains(_order[i])) { inSync = false; break; }
                if (inSync) return;
            }

            // Set-only reconcile: drop slots whose child left and append
            // children that aren't in the current order, preserving the
            // existing order of everything else.
            var synced = new List<UIElement>(kids.Count);
            for (var i = 0; i < _order.Count; i++) if (kids.Contains(_order[i])) synced.Add(_order[i]);
            // New children go to the end in their child-collection order. Existing cards keep
            // their relative slot order even if the visual children were reordered.
            foreach (UIElement c in kids) if (!synced.Contains(c)) synced.Add(c);
            _order.Clear();
            _order.AddRange(synced);

            // _lastPos is a bare last-seen bank; anything not currently in the
            // tree is dead weight. Collect first, then remove — iterating .Keys
            // and removing in the same foreach is illegal.
            var deadPos = new List<UIElement>();
            foreach (var k in _lastPos.Keys) if (!kids.Contains(k)) deadPos.Add(k);
            foreach (var d in deadPos) _lastPos.Remove(d);
        }

        /// <summary>
        /// Measures every card at the column width with unbounded height,
        /// clamps the heights, packs them into the slot rects (and, while a
        /// drag is live, the frozen drop-zone rects), then re-measures each
        /// card at its slot height. An unbounded or degenerate width falls back
        /// to the last packed width, or 1280 before any pack.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            SyncOrderWithChildren();
            _slotRects.Clear();
            _dropRects.Clear();
            int n = _order.Count;
            if (n == 0) return new Size(0, 0);

            _columnCount = Columns < 1 ? 1 : Columns;
            // INFINITY (or any degenerate probe) borrows the last packed width,
            // or the profile's canonical width before any pack.
            double width = double.IsInfinity(availableSize.Width) || availableSize.Width <= 1
                ? (_packedForWidth > 1 ? _packedForWidth : 1280.0) : availableSize.Width;

            _cellWidth = width / _columnCount;
            // Each card measures at its natural height inside its column width.
            var heights = new double[n];
            for (int i = 0; i < n; i++)
            {
                var c = _order[i];
                c.Measure(new Size(_cellWidth, double.PositiveInfinity));
                double h = c.DesiredSize.Height;
                if (h < MinCellHeight) h = MinCellHeight;
                if (h > MaxCellHeight) h = MaxCellHeight;
                heights[i] = h;
            }

            double used = Pack(_slotRects, heights, n);
            // The count check skips the drop-zone pack when a card was added or removed after the
            // freeze. In that case the frozen order no longer lines up with the heights array, and
            // DropSlotCount stays zero.
            if (_dragged != null && _orderBeforeDrag != null && _orderBeforeDrag.Count == n)
            {
                // While a drag is live the drop-zone matrix is packed from the
                // FROZEN order (the DECISION FRAME), using each card's current
                // height; the live order and the slot rects are untouched.
                var frozenHeights = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // Frozen slot i maps back to the card's current live index so the drop zones
                    // keep each card's real height even after MoveSlot has reordered the live
                    // list. A card that is missing from the live order falls back to the minimum
                    // height, which keeps the frame packable.
                    int live = _order.IndexOf(_orderBeforeDrag[i]);
                    frozenHeights[i] = live >= 0 ? heights[live] : MinCellHeight;
                }
                Pack(_dropRects, frozenHeights, n);
            }
            // This second measure passes each card its slot height. A card taller than
            // MaxCellHeight is therefore constrained to the clamped height rather than its natural
            // one.
            for (int i = 0; i < n; i++)
                _order[i].Measure(new Size(_cellWidth, _slotRects[i].Height));

            _packedForWidth = width;
            _packedHeights = heights;
            return new Size(width, used);
        }

        /// <summary>Dense pack: each card goes to the column whose bottom is
        /// highest (ties to the leftmost such column), so no row stops at the
        /// tallest card; returns the bottom of the deepest column.</summary>
        private double Pack(List<Rect> into, double[] heights, int count)
        {
            into.Clear();
            var frontier = new double[_columnCount];
            for (int i = 0; i < count; i++)
            {
                int col = 0;
                for (int c = 1; c < _columnCount; c++)
                    if (frontier[c] < frontier[col] - 0.5) col = c;
                into.Add(new Rect(col * _cellWidth, frontier[col], _cellWidth, heights[i]));
                frontier[col] += heights[i];
            }
            double used = 0;
            for (int c = 0; c < _columnCount; c++)
                if (frontier[c] > used) used = frontier[c];
            return used;
        }

        /// <summary>Places each child in its packed slot rect. A width change
        /// since the last measure re-packs the known heights at the new width;
        /// before any measure a plain row-major cell grid is used. Cards slide
        /// from their previous positions when a motion repack was requested.</summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            int n = _order.Count;
            if (n == 0) return finalSize;

            _columnCount = Columns < 1 ? 1 : Columns;
            // The row count is used only by the fallback grid below. For example, 7 cards in 3
            // columns gives (7 + 2) / 3 = 3 rows.
            _rowCount = (n + _columnCount - 1) / _columnCount; // ceil
            _cellWidth = finalSize.Width / _columnCount;

            // The final width is the packing's only changing input (heights are
            // unchanged), so a new width re-packs without another measure first.
            if (_slotRects.Count == n && _packedHeights != null && _packedHeights.Length == n
                && Math.Abs(_packedForWidth - finalSize.Width) > 0.5)
            {
                Pack(_slotRects, _packedHeights, n);
                _packedForWidth = finalSize.Width;
                // The repack reused heights that were measured at the old width. This pass
                // re-measures the cards so text that wraps differently at the new width gets its
                // true height.
                InvalidateMeasure(); // catch up against the new bounds, top-down
            }

            if (_slotRects.Count != n)
            {
                // Fallback cell grid — only until MeasureOverride has run, or
                // when the child count disagrees with the packed rects.
                double cellHeight = _rowCount > 0 ? finalSize.Height / _rowCount : MinCellHeight;
                _slotRects.Clear();
                for (int i = 0; i < n; i++)
                {
                    _slotRects.Add(new Rect((i % _columnCount) * _cellWidth, (i / _columnCount) * cellHeight, _cellWidth, cellHeight));
                }
            }

            for (int i = 0; i < n; i++)
            {
                var child = _order[i];
                Rect rect = SlotRect(i);
                child.Arrange(rect);

                // The carried card and non-animated passes just record the position. That way the
                // next motion repack has a starting point to slide from, and the carried card is
                // never pulled toward its slot.
                if (child == _dragged || !_animateThisArrange)
                {
                    _lastPos[child] = rect.Location;
                    continue;
                }
                SlideFromPreviousPosition(child, rect.Location);
            }
            // The motion flag is consumed by exactly one arrange. Later layout passes that come
            // from resizing place the cards without sliding.
            _animateThisArrange = false;

            // The carried card keeps following the drag rather than its slot.
            if (_dragged != null)
                UpdateDraggedCardPosition();
            return finalSize;
        }

        /// <summary>One grid cell's rectangle — the slot's packed rect when
        /// one exists, else a row-major cell of the minimum height.</summary>
        private Rect SlotRect(int slot)
        {
            // Slot -1, which is what SlotRectFor returns for an element that is not in the order,
            // also drops through to the computed grid. That produces a rect one column to the left
            // of column 0.
            if (slot >= 0 && slot < _slotRects.Count) return _slotRects[slot];
            int col = _columnCount > 0 ? slot % _columnCount : 0;
            int row = _columnCount > 0 ? slot / _columnCount : 0;
            return new Rect(col * _cellWidth, row * MinCellHeight, _cellWidth, MinCellHeight);
        }

        /// <summary>Number of slots in the frozen drop-zone matrix (zero when
        /// no drag is live).</summary>
        internal int DropSlotCount => _dropRects.Count;

        /// <summary>The frozen drop-zone cell <paramref name="index"/>'s
        /// rectangle (empty when out of range).</summary>
        internal Rect DropRect(int index) =>
            index >= 0 && index < _dropRects.Count ? _dropRects[index] : Rect.Empty;

        /// <summary>Nearest drop-zone slot to a panel point: the containing
        /// slot when the point is over one, else the slot whose center is
        /// nearest. -1 when no frozen drag is live.</summary>
        internal int DropSlotAtPoint(Point point)
        {
            // A point inside a zone wins outright. Because the packed zones don't overlap, at most
            // one can contain it.
            for (int i = 0; i < _dropRects.Count; i++)
                if (_dropRects[i].Contains(point)) return i;

            int best = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < _dropRects.Count; i++)
            {
                var r = _dropRects[i];
                double dx = r.X + r.Width / 2 - point.X;
                double dy = r.Y + r.Height / 2 - point.Y;
                // Squared distance is enough to find the minimum, since square root preserves the
                // ordering.
                double d = dx * dx + dy * dy;
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        private readonly List<UIElement> _order = new List<UIElement>();
        private readonly Dictionary<UIElement, Point> _lastPos = new Dictionary<UIElement, Point>();

        public double MinCellHeight { get; set; } = 170.0;
        public double MaxCellHeight { get; set; } = 1400.0;

        private int _columnCount = 3;
        private int _rowCount = 1;
        private double _cellWidth = 1.0;

        /// <summary>Width the rows were packed at (-1 = never) — a reflow at a
        /// NEW width re-packs in place.</summary>
        private double _packedForWidth = -1;

        /// <summary>Packed slot rects, in slot-index order.</summary>
        private readonly List<Rect> _slotRects = new List<Rect>();

        /// <summary>The frozen drop-zone matrix: the pack of the order frozen
        /// at drag start, recorded while a drag is live.</summary>
        private readonly List<Rect> _dropRects = new List<Rect>();
        /// <summary>
        /// This is called after every arrange while a drag is live.
        /// </summary>
        private void UpdateDraggedCardPosition() => _drag.ReapplyDraggedPosition();

        /// <summary>The dragged child left the visual tree (host removed it or
        /// something else evicted it) — abort the gesture without letting the
        /// orphaned card ride the cursor.</summary>
        private void CancelDragBecauseChildLeft()
        {
            var dragged = _drag.Dragged;
            if (dragged != null) _drag.OnChildRemoved(dragged);
        }




        public event Action<IReadOnlyList<UIElement>> OrderChanged;
        private UIElement _dragged => _drag.Dragged;

        public ProfilePanelBoard()
        {
            _drag = new ReorderDragController(this);
            _drag.OrderChanged += order => OrderChanged?.Invoke(order);
        }

        // Mouse and keyboard input is handed to the shared drag controller.
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            _drag.OnPreviewMouseLeftButtonDown(e);
        }
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            _drag.OnPreviewMouseMove(e);
        }
        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            _drag.OnPreviewMouseLeftButtonUp(e);
        }
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            _drag.OnPreviewKeyDown(e);
        }

        UIElement IReorderBoard.Surface => this;
        IReadOnlyList<UIElement> IReorderBoard.DragOrder => _order;
        Rect IReorderBoard.SlotRectFor(UIElement element) => SlotRect(_order.IndexOf(element));
        int IReorderBoard.DropSlotCount => DropSlotCount;
        Rect IReorderBoard.DropRect(int index) => DropRect(index);
        int IReorderBoard.DropSlotAtPoint(Point point) => DropSlotAtPoint(point);
        /// <summary>
        /// The slot order is copied so that later MoveSlot calls on the live order leave the frame
        /// unchanged. The measure pass invalidated here builds the drop-zone rects from that copy.
        /// </summary>
        void IReorderBoard.FreezeDecisionFrame()
        {
            _orderBeforeDrag = new List<UIElement>(_order);
            InvalidateMeasure();
        }
        /// <summary>
        /// The drop rects stay until the next measure, because MeasureOverride clears them and
        /// rebuilds only while a frame is frozen.
        /// </summary>
        void IReorderBoard.ReleaseDecisionFrame() => _orderBeforeDrag = null;
        void IReorderBoard.MoveSlot(int from, int to)
        {
            // from and to are indices into the live order. Both must be in range, or List will
            // throw. The value of to is read after the removal, so it addresses the shortened
            // list.
            var moved = _order[from];
            _order.RemoveAt(from);
            _order.Insert(to, moved);
        }
        void IReorderBoard.RestoreOrder(IReadOnlyList<UIElement> order)
        {
            _order.Clear();
            _order.AddRange(order);
        }
        void IReorderBoard.RepackWithMotion() => RepackWithMotion();
        void IReorderBoard.RedrawDragChrome() => InvalidateVisual();
        void IReorderBoard.SetFrozenCarriedSize(UIElement element, Size size) { }
        UIElement IReorderBoard.ChildUnder(DependencyObject source)
        {
            DependencyObject current = source;
            while (current != null)
            {
                // The walk returns the nearest ancestor that owns a slot, so presses on any
                // descendant of a card resolve to that card. It returns null when no card is
                // found.
                if (current is UIElement element && _order.Contains(element)) return element;
                // Only Visual and Visual3D may be passed to VisualTreeHelper.GetParent. Content
                // elements such as text runs are walked through the logical tree instead.
                if (current is Visual or System.Windows.Media.Media3D.Visual3D)
                    current = VisualTreeHelper.GetParent(current);
                else
                    current = LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>Slides a card from its last known position to its new one.
        /// A card seen for the first time has no previous position and snaps
        /// into place.</summary>
        private void SlideFromPreviousPosition(UIElement child, Point newPosition)
        {
            if (_lastPos.TryGetValue(child, out Point oldPosition))
            {
                // The offset is old minus new, so for example a card moving from (0, 300) to (400,
                // 0) starts displaced by (-400, 300) and then animates back to zero.
                ReorderMotion.SlideFrom(child,
                    new Vector(oldPosition.X - newPosition.X, oldPosition.Y - newPosition.Y),
                    SlideMilliseconds);
            }
            // The new position is recorded even when no slide ran, so a first-seen card has a
            // start point for the next motion repack.
            _lastPos[child] = newPosition;
        }

        /// <summary>Tints and outlines the carried card's landing slot in the
        /// profile's accent color, inset by the card's own margin and rounded
        /// like the profile's panels.</summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var dragged = _drag.Dragged;
            if (dragged == null) return;
            // The carried card's live slot index is the landing slot, because the controller moves
            // it in the live order while it is dragged.
            int target = _order.IndexOf(dragged);
            if (target < 0) return;
            Rect landing = SlotRect(target);
            // Inset by the card's own margin; degenerate slots are skipped.
            if (dragged is FrameworkElement df)
            {
                Thickness m = df.Margin;
                landing = new Rect(landing.X + m.Left, landing.Y + m.Top,
                                   Math.Max(0, landing.Width - m.Left - m.Right),
                                   Math.Max(0, landing.Height - m.Top - m.Bottom));
            }
            // The margin inset can shrink a small slot to nothing. Drawing is skipped for anything
            // one pixel or less in either dimension.
            if (landing.Width <= 1 || landing.Height <= 1) return;

            var accent = PublicProfileCustomization.Current.AccentColor;
            // Alpha 0x1C is 28 out of 255, about 11 %, and the outline's 0x77 is 119 out of 255,
            // about 47 %. Freezing the brushes and pen lets WPF share them without change
            // tracking.
            var fill = new SolidColorBrush(Color.FromArgb(0x1C, accent.R, accent.G, accent.B)); fill.Freeze(); // 11 %
            var line = new SolidColorBrush(Color.FromArgb(0x77, accent.R, accent.G, accent.B)); line.Freeze();
            var pen = new Pen(line, 1) { }; pen.Freeze();
            // The band uses the largest of the profile's panel corner radii so
            // the outline wraps the panel it targets.
            var corner = PublicProfileCustomization.Current.PanelCorner;
            double r = Math.Max(Math.Max(corner.TopLeft, corner.TopRight),
                                Math.Max(corner.BottomLeft, corner.BottomRight));
            drawingContext.DrawRoundedRectangle(fill, pen, landing, r, r);
        }
    }
}
