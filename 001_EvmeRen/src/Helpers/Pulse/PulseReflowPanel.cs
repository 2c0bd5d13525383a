using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using EvmeRen.Controls.Shared.Reorder;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// Arranges <see cref="UIElement"/> children in a reflow grid of up to three columns.
/// </summary>
public class PulseReflowPanel : Panel, IReorderBoard
{
    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap),
        typeof(double),
        typeof(PulseReflowPanel),
        new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Marks a child as pinned: it keeps its child index in the pack and is never reordered.</summary>
    public static readonly DependencyProperty IsFixedOccupantProperty = DependencyProperty.RegisterAttached(
        "IsFixedOccupant",
        typeof(bool),
        typeof(PulseReflowPanel),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public static void SetIsFixedOccupant(UIElement element, bool value) =>
        element.SetValue(IsFixedOccupantProperty, value);

    public static bool GetIsFixedOccupant(UIElement element) =>
        (bool)element.GetValue(IsFixedOccupantProperty);

    // ── drag: carried tile keeps its layout width (the lift must not change it) ──

    internal UIElement? FrozenSizeElement { get; set; }
    internal Size FrozenSize { get; set; }

    /// <summary>
    /// Freezing applies only with a positive size, so an unset FrozenSize falls back to normal
    /// measuring.
    /// </summary>
    private bool IsFrozen(UIElement element) =>
        FrozenSizeElement != null && ReferenceEquals(element, FrozenSizeElement)
        && FrozenSize.Width > 0 && FrozenSize.Height > 0;

    // ── the order ──

    private readonly List<UIElement> _order = new();

    internal IReadOnlyList<UIElement> Order => _order;

    internal void SyncOrderWithChildren()
    {
        var children = InternalChildren;
        // The list is walked backwards so that RemoveAt does not skip the entry that shifts into
        // the freed index.
        for (int i = _order.Count - 1; i >= 0; i--)
        {
            var element = _order[i];
            if (element == null || !children.Contains(element) || GetIsFixedOccupant(element))
                _order.RemoveAt(i);
        }

        foreach (UIElement child in children)
        {
            if (child == null) continue;        // reorderables only; fixed occupants stay unordered
            if (GetIsFixedOccupant(child)) continue;
            if (_order.Contains(child)) continue;
            _order.Add(child);
        }
    }

    internal void SetOrder(IReadOnlyList<UIElement>? order)
    {
        var children = InternalChildren;
        var next = new List<UIElement>(children.Count);

        if (order != null)
            foreach (UIElement element in order)
            {
                if (element == null) continue;
                if (!children.Contains(element)) continue;
                if (GetIsFixedOccupant(element)) continue;
                // Duplicates and foreign or pinned elements in the given order are dropped.
                // Children it leaves out are appended after it in child order.
                if (next.Contains(element)) continue;
                next.Add(element);
            }

        foreach (UIElement child in children)
        {
            if (child == null) continue;            // reorderables only
            if (GetIsFixedOccupant(child)) continue;
            if (next.Contains(child)) continue;
            next.Add(child);
        }

        _order.Clear();
        _order.AddRange(next);
        InvalidateMeasure();
        InvalidateArrange();
    }

    internal void MoveSlot(int from, int to)
    {
        // An out-of-range source is ignored. The target is clamped into range, so a move past the
        // end lands last.
        if (from < 0 || from >= _order.Count) return;
        if (to < 0) to = 0;
        if (to >= _order.Count) to = _order.Count - 1;
        if (from == to) return;
        UIElement element = _order[from];
        _order.RemoveAt(from);
        _order.Insert(to, element);
        InvalidateMeasure();
        InvalidateArrange();
    }

    /// <summary>The ordered members with every fixed occupant inserted at its
    /// own child index.</summary>
    private List<UIElement> BuildPackList()
    {
        var list = new List<UIElement>(_order.Count + 4);
        list.AddRange(_order);
        var children = InternalChildren;
        for (int i = 0; i < children.Count; i++)
        {
            UIElement child = children[i];
            if (child == null || !GetIsFixedOccupant(child)) continue;
            // Inserting at the child index rebuilds the pack so a pinned child sits where it sits
            // among the children. The index is clamped to the list length, so when fewer members
            // come before it, it lands at the end. For example, with two ordered members, a fixed
            // child at index 5 goes in at position 2.
            list.Insert(Math.Min(i, list.Count), child);
        }
        return list;
    }

    // ── measure & arrange ──

    protected override Size MeasureOverride(Size availableSize)
    {
        SyncOrderWithChildren();
        _slots.Clear();
        double gap = Math.Max(0.0, Gap);

        // An infinite or non-positive width means there is no width to split. Every tile stacks in
        // its own row at UnconstrainedTileWidth, and the reported width is the widest row.
        bool flowsHorizontally = double.IsPositiveInfinity(availableSize.Width)
            || availableSize.Width <= 0;
        double width = flowsHorizontally ? 0 : availableSize.Width;

        int tilesPerRow = flowsHorizontally
            ? 1
            : TilesPerRow(width, gap, MinColumnWidth);
        double unit = flowsHorizontally
            ? UnconstrainedTileWidth
            : RowTileWidth(tilesPerRow, wholeRow: false, tilesPerRow, width, gap);

        var packList = BuildPackList();

        var tileRows = new List<List<(UIElement element, bool wholeRow)>>();
        var row = (List<(UIElement element, bool wholeRow)>?)null;
        double rowSpan = 0;
        bool rowHasWhole = false;

        foreach (UIElement child in packList)
        {
            if (child == null) continue;
            if (child.Visibility == Visibility.Collapsed)
            {
                child.Measure(new Size(0, 0));
                continue;
            }

            bool wants = WantsWholeRow(child);
            double span = PackingSpan(child, tilesPerRow);
            child.Measure(new Size(
                !flowsHorizontally && wants ? width : unit,
                MeasureHeightFor(child)));
            // Nothing measures: it still owns its order entry (it may be hidden
            // right now and shown later), but it gets no slot. While a carried
            // tile holds a row open the slot stays so the row keeps its imprint.
            if (child.DesiredSize.Height <= 0 && !IsFrozen(child)) continue;

            if (flowsHorizontally)
            {
                tileRows.Add(new List<(UIElement element, bool wholeRow)> { (child, wants) });
                continue;
            }

            // A new row starts when any of these holds: the open row already holds a whole-row
            // tile, this tile wants a whole row, the row is at its tile count, or this tile's span
            // would push the row past the column count. The 0.001 slack lets fractional spans such
            // as 1.5 + 1.5 fill a three-column row exactly without spilling.
            if (row is { Count: > 0 } &&
                (rowHasWhole || wants || row.Count >= tilesPerRow || rowSpan + span > tilesPerRow + 0.001))
            {
                tileRows.Add(row);
                row = null;
            }
            if (row == null)
            {
                row = new List<(UIElement element, bool wholeRow)>();
                rowSpan = 0;
                rowHasWhole = false;
            }
            row.Add((child, wants));
            rowSpan += span;
            if (wants) rowHasWhole = true;
        }
        if (row is { Count: > 0 }) tileRows.Add(row);

        double totalWidth = 0;
        double totalHeight = 0;
        foreach (var members in tileRows)
        {
            bool wholeRow = members.Count == 1 && members[0].wholeRow;
            double rowWidth = flowsHorizontally
                ? UnconstrainedTileWidth
                : RowTileWidth(members.Count, wholeRow, tilesPerRow, width, gap);
            double rowWidthApply = Math.Max(0, rowWidth);
            // Rows do not stack by a running y. A row starts under the deepest gap-inclusive
            // bottom among packed slots that overlap any of its members' columns. This is what
            // lets an expanded slot push down only the rows beneath its own column span.
            double rowTop = RowTopUnderColumns(members.Count, rowWidthApply, gap);

            double x = 0;
            int firstSlot = _slots.Count;
            double innerHeight = 0;
            double[] extraOf = new double[members.Count];
            for (int m = 0; m < members.Count; m++)
            {
                UIElement child = members[m].element;
                double w = Math.Max(0, rowWidth);
                bool frozen = IsFrozen(child);
                // Members are measured again at their final row width. The first measure used the
                // unit width, and a row of two in three columns gets a half width instead.
                child.Measure(new Size(frozen ? FrozenSize.Width : w, MeasureHeightFor(child)));
                double baseH = frozen ? FrozenSize.Height : child.DesiredSize.Height;
                // An expanded tile never raises its row's resting height: only
                // its own slot grows by the surfaced amount kept in extraOf.
                double extra = frozen ? 0 : ExpansionExtraFor(child);
                // Expansion can never exceed the measured height, so the resting height stays
                // non-negative. For example, baseH 300 with extra 120 rests at 180, and the slot
                // is later sized 180 plus its own 120.
                if (extra > baseH) extra = baseH;
                extraOf[m] = extra;
                double restingH = baseH - extra;
                if (restingH > innerHeight) innerHeight = restingH;
                _slots.Add(new Slot { Element = child, X = x, Y = rowTop, Width = w });
                x += w + gap;
            }
            for (int i = firstSlot; i < _slots.Count; i++)
            {
                var s = _slots[i];
                // Every slot in the row gets the row's shared resting height plus only its own
                // expansion. Siblings therefore line up and only the expanded tile reaches lower.
                s.Height = innerHeight + extraOf[i - firstSlot];
                _slots[i] = s;
                double colBottom = s.Y + s.Height;
                if (colBottom > totalHeight) totalHeight = colBottom;
            }

            // x carries one trailing gap after the last member, so it is subtracted.
            totalWidth = Math.Max(totalWidth, x - gap);
        }

        _packedForWidth = width;
        return new Size(flowsHorizontally ? totalWidth : width, Math.Max(0, totalHeight));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // If this pass gave different width than what we packed, remap the cached
        // columns so tiles keep correct X positions (no extra Measure needed).
        if (_slots.Count > 0 && _packedForWidth > 0 && Math.Abs(_packedForWidth - finalSize.Width) > 0.5)
        {
            // Slots are rescaled proportionally instead of repacked. For example, packed at 900
            // and arranged at 600, the scale is 0.667 and a slot at X 308 moves to about 205.
            // Measure is then invalidated so the next pass repacks at the real width.
            double scale = finalSize.Width / _packedForWidth;
            for (int i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                s.X *= scale;
                s.Width *= scale;
                _slots[i] = s;
            }
            _packedForWidth = finalSize.Width;
            InvalidateMeasure();
        }

        OnBeforeArrangeSlots(finalSize);
        foreach (var slot in _slots)
        {
            var rect = IsFrozen(slot.Element)
                ? new Rect(slot.X, slot.Y, FrozenSize.Width, FrozenSize.Height)
                : new Rect(slot.X, slot.Y, slot.Width, slot.Height);
            slot.Element.Arrange(rect);
            // Record the settled position and animate the distance the slide
            // changed it by, so membership churn never lands as an instant jump.
            OnChildArranged(slot.Element, rect);
        }

        return finalSize;
    }

    private struct Slot
    {
        public UIElement Element;
        public double X;
        public double Y;
        public double Width;
        public double Height;
    }

    private readonly List<Slot> _slots = new();
    private double _packedForWidth = -1;

    internal int SlotCount => _slots.Count;
    internal UIElement? SlotElement(int index) =>
        index < 0 || index >= _slots.Count ? null : _slots[index].Element;
    internal Rect SlotRect(int index) => index < 0 || index >= _slots.Count
        ? Rect.Empty
        : new Rect(_slots[index].X, _slots[index].Y, _slots[index].Width, _slots[index].Height);
    internal int SlotIndexOf(UIElement element)
    {
        for (int i = 0; i < _slots.Count; i++)
            if (ReferenceEquals(_slots[i].Element, element)) return i;
        return -1;
    }

    // ── reorder ──

    private readonly ReorderDragController _drag;

    public PulseReflowPanel()
    {
        _drag = new ReorderDragController(this);
        // The panel re-raises the controller's committed order as its own event.
        _drag.OrderChanged += order => OrderChanged?.Invoke(order);
    }

    /// <summary>Fires after a drop round-trip with the committed order — hosts
    /// save it into their own settings.</summary>
    public event Action<IReadOnlyList<UIElement>>? OrderChanged;

    /// <summary>When set and false, reordering is disabled regardless of
    /// <see cref="IsReorderEnabled"/> — for field-gated hosts (e.g. dashboard
    /// edit mode) whose boards must never drag unless a flag is on, without
    /// mutating that flag externally.</summary>
    public Func<bool>? ReorderGate { get; set; }

    public bool IsReorderEnabled { get; set; } = true;

    private readonly List<Rect> _dropRects = new();

    // ── interaction pacing during the drag ──
    // During a drag, drop decisions resolve against frozen rects rather than
    // the live, animating layout.

    /// <summary>Capture the geometry a drop decision resolves against, once, at
    /// the instant the decision frame begins.</summary>
    public void FreezeDecisionFrame()
    {
        _dropRects.Clear();
        // Drop rects are indexed by order position, not by slot index. A member with no slot gets
        // Rect.Empty and is skipped by hit testing.
        for (int i = 0; i < Order.Count; i++)
            _dropRects.Add(SlotRect(SlotIndexOf(Order[i])));
    }

    /// <summary>Release the frozen decision geometry; hit testing follows the
    /// live packed rects again.</summary>
    public void ReleaseDecisionFrame() => _dropRects.Clear();

    // ── IReorderBoard ──

    public UIElement Surface => this;

    public IReadOnlyList<UIElement> DragOrder => Order;

    /// <summary>How many members the frozen decision frame holds.</summary>
    public int DropSlotCount => _dropRects.Count;

    /// <summary>Frozen member <paramref name="index"/>'s rect; Empty out of range.</summary>
    public Rect DropRect(int index) =>
        index >= 0 && index < _dropRects.Count ? _dropRects[index] : Rect.Empty;

    /// <summary>The member a dragged-to point resolves to: the one under it,
    /// else the one in the same visual band, else the nearest rect. Reads the
    /// frozen decision geometry — never the live pack.</summary>
    public int DropSlotAtPoint(Point point)
    {
        for (int i = 0; i < _dropRects.Count; i++)
            if (_dropRects[i].Contains(point)) return i;

        int bestBand = -1;
        double bestMargin = double.MaxValue;
        for (int i = 0; i < _dropRects.Count; i++)
        {
            var rect = _dropRects[i];
            if (rect.IsEmpty) continue;
            if (!RowBandOf(i, out double top, out double bottom)) continue;
            if (point.Y < top || point.Y > bottom) continue;
            // The margin is zero when the point lies horizontally within the rect. Otherwise it is
            // the distance to the nearer edge, so the closest member in the band wins.
            double margin = point.X < rect.X ? rect.X - point.X
                : point.X > rect.X + rect.Width ? point.X - (rect.X + rect.Width) : 0;
            if (margin >= bestMargin) continue;
            bestMargin = margin;
            bestBand = i;
        }
        if (bestBand >= 0) return bestBand;

        int best = -1;
        double bestDist = double.MaxValue;
        for (int i = 0; i < _dropRects.Count; i++)
        {
            var rect = _dropRects[i];
            if (rect.IsEmpty) continue;
            double dx = rect.X + rect.Width / 2 - point.X;
            double dy = rect.Y + rect.Height / 2 - point.Y;
            // Squared distance is enough to compare, so no square root is taken.
            double dist = dx * dx + dy * dy;
            if (dist >= bestDist) continue;
            bestDist = dist;
            best = i;
        }
        return best;
    }

    /// <summary>Which side the carry sits relative to <paramref name="slot"/>:
    /// within its visual row compares horizontal centers, outside it compares vertical centers.</summary>
    ReorderDropSide IReorderBoard.DropSideOf(int slot, Point point, double deadBand)
    {
        var target = DropRect(slot);
        // A member with no frozen rect never changes side.
        if (target.IsEmpty) return ReorderDropSide.Unchanged;
        if (RowBandOf(slot, out double rowTop, out double rowBottom)
            && point.Y >= rowTop && point.Y <= rowBottom)
        {
            double mid = target.X + target.Width / 2;
            if (point.X > mid + deadBand) return ReorderDropSide.After;
            if (point.X < mid - deadBand) return ReorderDropSide.Before;
            return ReorderDropSide.Unchanged;
        }

        double midY = target.Y + target.Height / 2;
        if (point.Y > midY + deadBand) return ReorderDropSide.After;
        if (point.Y < midY - deadBand) return ReorderDropSide.Before;
        return ReorderDropSide.Unchanged;
    }

    /// <summary>The target member's frozen visual row — members sharing its top coordinate — inflated by half the gap, so hovering the gap between two rows still resolves to the row under the carry. False only for an unresolvable slot.</summary>
    private bool RowBandOf(int slot, out double top, out double bottom)
    {
        top = 0;
        bottom = 0;
        if (slot < 0 || slot >= _dropRects.Count) return false;
        var target = _dropRects[slot];
        if (target.IsEmpty) return false;

        top = target.Y;
        bottom = target.Y + target.Height;
        for (int i = 0; i < _dropRects.Count; i++)
        {
            var rect = _dropRects[i];
            // Members whose tops differ by at most 0.5 count as one visual row, and the band
            // extends to the tallest of them.
            if (rect.IsEmpty || Math.Abs(rect.Y - target.Y) > RowTopTolerance) continue;
            double rectBottom = rect.Y + rect.Height;
            if (rectBottom > bottom) bottom = rectBottom;
        }

        // Widening by half a gap on each side makes adjacent bands meet, so the space between rows
        // still resolves to a row.
        double halfGap = Math.Max(0, Gap) / 2.0;
        top -= halfGap;
        bottom += halfGap;
        return true;
    }

    const double RowTopTolerance = 0.5;
    private UIElement? _landing;

    /// <summary>The surface gate the shared drag controller evaluates.</summary>
    public bool AllowReorder => IsReorderEnabled && (ReorderGate?.Invoke() ?? true);

    /// <summary>A slot's laid-out rect, Empty for a non-slot.</summary>
    public Rect SlotRectFor(UIElement? element) => element == null ? Rect.Empty : SlotRect(SlotIndexOf(element));

    void IReorderBoard.MoveSlot(int from, int to) => MoveSlot(from, to);

    public void RestoreOrder(IReadOnlyList<UIElement>? order) => SetOrder(order);

    public void RepackWithMotion() { InvalidateMeasure(); InvalidateArrange(); }

    public void RedrawDragChrome() => InvalidateVisual();

    /// <summary>Freeze the carried tile's layout size so the lift cannot reflow it.</summary>
    public void SetFrozenCarriedSize(UIElement element, Size size)
    {
        FrozenSizeElement = element;
        FrozenSize = size;
        InvalidateMeasure();
        InvalidateArrange();
    }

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

    /// <summary>The direct child <paramref name="source"/> sits in, walking the
    /// visual tree (logical tree for non-visuals); null for a fixed occupant or
    /// a source outside the panel.</summary>
    public UIElement? ChildUnder(DependencyObject source)
    {
        var children = InternalChildren;
        for (DependencyObject? node = source; node != null;
             node = node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node is UIElement element && children.Contains(element))
                return GetIsFixedOccupant(element) ? null : element;
        }
        return null;
    }

    /// <summary>Reacts to one arranged member's new rect: re-pin the dragged
    /// tile on its slot, or animate the distance a slide moved it by so
    /// membership churn never lands as an instant jump. First sightings settle
    /// without motion.</summary>
    private void OnChildArranged(UIElement child, Rect rect)
    {
        if (child == null) return;

        // The new position is recorded before any early return. The next slide then measures from
        // where the tile actually was last arranged, including while it was carried.
        bool tracked = _lastPos.TryGetValue(child, out var previous);
        _lastPos[child] = rect.TopLeft;

        if (ReferenceEquals(child, _drag.Dragged))
        {
            // The carried tile follows the pointer: reseat its offset against
            // the rect its slot just landed on.
            _landing = child;
            _drag.ReapplyDraggedPosition();
            return;
        }
        // The tile that was carried last settles once without a slide, because its position came
        // from the pointer rather than a reflow.
        if (ReferenceEquals(child, _landing)) { _landing = null; return; }
        if (!tracked) return;
        // Width-driven membership reflows (sidebar snap, responsive span change) are
        // not slide animations: settle the whole layout.
        if (_arrangeWidthChanged) return;
        // A direct reposition (tab switch): the settle towards the new column
        // must not be animated or chained into a membership-style slide.
        if (IsDirectRepositionActive) return;
        // The delta is old minus new, so the slide starts at the previous spot and runs to the new
        // one.
        Vector delta = new(previous.X - rect.X, previous.Y - rect.Y);
        // Moves within half a unit are not animated.
        if (Math.Abs(delta.X) <= RowTopTolerance && Math.Abs(delta.Y) <= RowTopTolerance) return;
        ReorderMotion.SlideFrom(child, delta, SlideMilliseconds);
    }

    const int SlideMilliseconds = 420;
    private readonly Dictionary<UIElement, Point> _lastPos = new();
    private double _lastArrangeWidth = -1;
    private bool _arrangeWidthChanged = true;

    private void OnBeforeArrangeSlots(Size finalSize)
    {
        // The first arrange counts as a width change, so the initial layout settles without
        // slides.
        _arrangeWidthChanged = _lastArrangeWidth < 0 ||
            Math.Abs(_lastArrangeWidth - finalSize.Width) > 0.5;
        _lastArrangeWidth = finalSize.Width;

        // A width change under a live drag must be refused rather than
        // half-followed.
        if (_drag.IsDragging && (_arrangeWidthChanged || Math.Abs(_packedForWidth - finalSize.Width) > 0.5))
            _drag.CancelIfDragging();
    }

    // User-driven direct repositioning (tab switch): slides a child must not be
    // animated against during its settle towards the new column.
    readonly HashSet<UIElement> _directRepositionSources = new();
    readonly Dictionary<UIElement, DateTime> _directRepositionStartedUtc = new();

    /// <summary>Wallclock cap on a direct reposition: covers the case where the
    /// source child stays visible the whole time and no hook retires the flag;
    /// by max-age the settle has long finished, so re-enabling membership
    /// slides is safe.</summary>
    static readonly TimeSpan DirectRepositionMaxAge = TimeSpan.FromSeconds(5);

    /// <summary>Mark a child as being positioned directly by the user (tab
    /// switch etc). While active, membership-style slide animations are
    /// skipped. The flag retires when the source child stops being visible
    /// (collapsed / removed) or after the wallclock cap, whichever comes first.</summary>
    public void BeginDirectReposition(UIElement source)
    {
        if (source == null) return;
        // HashSet.Add returns false for a child already marked, so the visibility handler is
        // attached only once per marking.
        if (_directRepositionSources.Add(source))
        {
            _directRepositionStartedUtc[source] = DateTime.UtcNow;
            source.IsVisibleChanged += OnDirectRepositionSourceVisibilityChanged;
        }
    }

    /// <summary>Explicitly retire the direct reposition flag for a child. Use
    /// when the host knows the settle tween has finished (Completed event).</summary>
    public void EndDirectReposition(UIElement source)
    {
        if (source == null) return;
        if (_directRepositionSources.Remove(source))
            source.IsVisibleChanged -= OnDirectRepositionSourceVisibilityChanged;
        // The timestamp is removed even if the child was not in the set, keeping both collections
        // in step.
        _directRepositionStartedUtc.Remove(source);
    }

    private void OnDirectRepositionSourceVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is UIElement element && !(bool)e.NewValue)
            EndDirectReposition(element);
    }

    internal bool IsDirectRepositionActive
    {
        get
        {
            if (_directRepositionSources.Count == 0) return false;
            // Max-age expiry is lazy: retire expired entries before any
            // animation decision.
            List<UIElement>? expired = null;
            var cutoff = DateTime.UtcNow - DirectRepositionMaxAge;
            foreach (var pair in _directRepositionStartedUtc)
                if (pair.Value < cutoff) (expired ??= new()).Add(pair.Key);
            if (expired != null)
                foreach (var element in expired) EndDirectReposition(element);
            return _directRepositionSources.Count > 0;
        }
    }

    protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
    {
        base.OnVisualChildrenChanged(visualAdded, visualRemoved);
        // A removed child drops its tracked position, its reposition mark and its landing state,
        // and the drag controller is told, so no reference to it outlives its removal.
        if (visualRemoved is not UIElement removed) return;
        _lastPos.Remove(removed);
        EndDirectReposition(removed);
        if (ReferenceEquals(removed, _landing)) _landing = null;
        _drag.OnChildRemoved(removed);
    }

    // ── the drag plate ──

    public Color PlateAccentColor
    {
        get => (Color)GetValue(PlateAccentColorProperty);
        set => SetValue(PlateAccentColorProperty, value);
    }
    public double PlateCornerRadius
    {
        get => (double)GetValue(PlateCornerRadiusProperty);
        set => SetValue(PlateCornerRadiusProperty, value);
    }
    public static readonly DependencyProperty PlateAccentColorProperty =
        DependencyProperty.Register(nameof(PlateAccentColor), typeof(Color),
            typeof(PulseReflowPanel), new FrameworkPropertyMetadata(
                Color.FromRgb(0x00, 0xC8, 0x53), FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PlateCornerRadiusProperty =
        DependencyProperty.Register(nameof(PlateCornerRadius), typeof(double),
            typeof(PulseReflowPanel), new FrameworkPropertyMetadata(
                14.0, FrameworkPropertyMetadataOptions.AffectsRender));

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var dragged = _drag.Dragged;
        if (dragged == null) return;
        int slot = SlotIndexOf(dragged);
        if (slot < 0) return;
        var plate = SlotRect(slot);
        if (plate.IsEmpty) return;

        // Layout slots are margin-inclusive: the plate frames only the
        // card's own area inside its margin.
        if (dragged is FrameworkElement framed)
        {
            var m = framed.Margin;
            plate = new Rect(plate.X + m.Left, plate.Y + m.Top,
                Math.Max(0, plate.Width - m.Left - m.Right),
                Math.Max(0, plate.Height - m.Top - m.Bottom));
        }
        // A plate a pixel or less across after removing the margin is not drawn.
        if (plate.Width <= 1 || plate.Height <= 1) return;

        // Plate fill/stroke alphas are fixed constants.
        Color c = PlateAccentColor;
        // The brushes and pen are frozen, since they are built fresh on every render and never
        // change afterwards.
        var fill = new SolidColorBrush(Color.FromArgb(28, c.R, c.G, c.B)); fill.Freeze();
        var stroke = new SolidColorBrush(Color.FromArgb(119, c.R, c.G, c.B)); stroke.Freeze();
        var pen = new Pen(stroke, 1); pen.Freeze();
        double radius = Math.Max(0, PlateCornerRadius);

        drawingContext.DrawRoundedRectangle(fill, pen, plate, radius, radius);
    }

    // ── columns ──

    internal const double RowColumns = 3d;
    internal const double UnconstrainedTileWidth = 560d;
    internal const double FullRowSpan = 3d;
    private const double ColumnOverlapTolerance = 0.5;

    public static void SetColumnSpan(UIElement element, double value) => element.SetValue(ColumnSpanProperty, value);
    public static double GetColumnSpan(UIElement element) => (double)element.GetValue(ColumnSpanProperty);

    /// <summary>Minimum column width (dp) before adding another column.</summary>
    public double MinColumnWidth
    {
        get => (double)GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.RegisterAttached(
        "ColumnSpan", typeof(double), typeof(PulseReflowPanel),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsParentMeasure));
    public static readonly DependencyProperty MinColumnWidthProperty = DependencyProperty.Register(
        nameof(MinColumnWidth), typeof(double), typeof(PulseReflowPanel),
        new FrameworkPropertyMetadata(300.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Balanced column width with three columns leaving two gaps from the panel width.</summary>
    internal static double OneColumnWidth(double panelWidth, double gap) =>
        Math.Max(0, (panelWidth - gap * 2) / 3.0);

    /// <summary>Balanced column width with two columns leaving one gap from the panel width.</summary>
    internal static double OneAndAHalfColumnWidth(double panelWidth, double gap) =>
        Math.Max(0, (panelWidth - gap) / 2.0);

    /// <summary>Three tiles per row when a third of the width meets the
    /// minimum column width, else two when a half does, else one.</summary>
    internal static int TilesPerRow(double panelWidth, double gap, double minColumnWidth)
    {
        if (panelWidth <= 0) return 1;
        // A NaN or non-positive minimum becomes 0, which always yields three columns for a
        // positive width. For example, with a gap of 16: a width of 1000 gives thirds of 322.7 (at
        // least 300), so 3 columns. A width of 800 gives thirds of 256 but halves of 392, so 2
        // columns.
        double threshold = minColumnWidth > 0 && !double.IsNaN(minColumnWidth) ? minColumnWidth : 0;
        if (OneColumnWidth(panelWidth, gap) >= threshold) return 3;
        if (OneAndAHalfColumnWidth(panelWidth, gap) >= threshold) return 2;
        return 1;
    }

    /// <summary>The width a row's members receive: the panel width for a whole
    /// row or a single column, a third for a row of three in three columns,
    /// else a half.</summary>
    internal static double RowTileWidth(int memberCount, bool wholeRow, int tilesPerRow,
        double panelWidth, double gap)
    {
        if (wholeRow || tilesPerRow <= 1) return Math.Max(0, panelWidth);
        // Only a full three-tile row in three columns gets thirds. A shorter row in three columns
        // is widened to halves, so two tiles fill the width.
        if (tilesPerRow >= 3 && memberCount >= 3) return OneColumnWidth(panelWidth, gap);
        return OneAndAHalfColumnWidth(panelWidth, gap);
    }

    /// <summary>The span a member claims in its row's weight: whole-row
    /// members take the full row, below three columns everyone else takes one,
    /// otherwise the member's span capped at <see cref="RowColumns"/>.</summary>
    internal static double PackingSpan(UIElement element, int tilesPerRow)
    {
        double span;
        try { span = GetColumnSpan(element); } catch { span = 1; }
        if (double.IsNaN(span) || span <= 0) span = 1;
        // A full-row span claims the whole row's weight whatever the column count, which forces
        // the row break above.
        if (span >= FullRowSpan - 0.001) return tilesPerRow;
        // Below three columns, fractional spans are ignored and every tile weighs one.
        if (tilesPerRow < 3) return 1;
        return span > RowColumns ? RowColumns : span;
    }

    /// <summary>True for a ColumnSpan of a full row (three) or more.</summary>
    internal static bool WantsWholeRow(UIElement element)
    {
        try { return GetColumnSpan(element) >= FullRowSpan - 0.001; }
        catch { return false; }
    }

    public static readonly DependencyProperty MaxTileHeightProperty = DependencyProperty.RegisterAttached(
        "MaxTileHeight", typeof(double), typeof(PulseReflowPanel),
        new FrameworkPropertyMetadata(double.PositiveInfinity, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static void SetMaxTileHeight(UIElement element, double value) =>
        element.SetValue(MaxTileHeightProperty, value);
    public static double GetMaxTileHeight(UIElement element) =>
        (double)element.GetValue(MaxTileHeightProperty);
    // ── the expansion layer ──

    public static readonly DependencyProperty ExpansionExtraHeightProperty = DependencyProperty.RegisterAttached(
        "ExpansionExtraHeight", typeof(double), typeof(PulseReflowPanel),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static void SetExpansionExtraHeight(UIElement element, double value) =>
        element.SetValue(ExpansionExtraHeightProperty, value);
    public static double GetExpansionExtraHeight(UIElement element) =>
        (double)element.GetValue(ExpansionExtraHeightProperty);

    /// <summary>Surfaced expansion amount (dp), clamped non-negative and
    /// non-NaN/infinite.</summary>
    internal static double ExpansionExtraFor(UIElement element)
    {
        double value;
        try { value = GetExpansionExtraHeight(element); }
        catch { return 0; }
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0) return 0;
        return value;
    }

    /// <summary>Effective measure height for one member: its resting cap plus
    /// any expansion surface, unbounded when no cap is set.</summary>
    internal static double MeasureHeightFor(UIElement element)
    {
        double cap;
        try { cap = GetMaxTileHeight(element); }
        catch { return double.PositiveInfinity; }
        if (double.IsNaN(cap) || cap <= 0 || double.IsInfinity(cap)) return double.PositiveInfinity;
        // The measure height is the cap plus the expansion, so the surfaced amount is not clipped
        // by the resting cap.
        return cap + ExpansionExtraFor(element);
    }

    /// <summary>The y a row's tiles start at: the greatest gap-inclusive
    /// bottom among already-packed slots above any of the row's members.</summary>
    private double RowTopUnderColumns(int memberCount, double tileWidth, double gap)
    {
        double top = 0;
        double memberX = 0;
        for (int m = 0; m < memberCount; m++)
        {
            double floor = BottomOfColumnsAbove(memberX, tileWidth, gap);
            if (floor > top) top = floor;
            memberX += tileWidth + gap;
        }
        return top;
    }

    /// <summary>The lowest gap-inclusive bottom among already-packed slots
    /// that overlap the given horizontal span.</summary>
    private double BottomOfColumnsAbove(double x, double width, double gap)
    {
        double bottom = 0;
        double right = x + width;
        for (int i = 0; i < _slots.Count; i++)
        {
            var slot = _slots[i];
            if (slot.Width <= 0) continue;
            // Edges that touch within the tolerance do not count as overlap. Without this,
            // rounding would make neighbouring columns push each other down.
            if (slot.X + slot.Width <= x + ColumnOverlapTolerance) continue;
            if (slot.X >= right - ColumnOverlapTolerance) continue;
            double slotBottom = slot.Y + slot.Height + gap;
            if (slotBottom > bottom) bottom = slotBottom;
        }
        return bottom;
    }
}
