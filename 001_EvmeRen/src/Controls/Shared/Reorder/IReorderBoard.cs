/*
 * Contract for a board whose children can be dragged into a new order. It exposes the current drag
 * order, the slot and drop geometry, and hit testing, along with operations that move, restore and
 * repack slots and freeze a decision frame. DropSideOf is a default method built only on DropRect.
 */
namespace EvmeRen.Controls.Shared.Reorder;

internal interface IReorderBoard
{
    System.Windows.UIElement Surface { get; }
    System.Collections.Generic.IReadOnlyList<System.Windows.UIElement> DragOrder { get; }
    bool AllowReorder { get; }

    System.Windows.Rect SlotRectFor(System.Windows.UIElement element);
    int DropSlotCount { get; }
    System.Windows.Rect DropRect(int index);
    int DropSlotAtPoint(System.Windows.Point point);

    void FreezeDecisionFrame();
    void ReleaseDecisionFrame();

    void MoveSlot(int from, int to);
    void RestoreOrder(System.Collections.Generic.IReadOnlyList<System.Windows.UIElement> order);
    void RepackWithMotion();
    void RedrawDragChrome();
    void SetFrozenCarriedSize(System.Windows.UIElement element, System.Windows.Size size);
    System.Windows.UIElement ChildUnder(System.Windows.DependencyObject source);

    /// <summary>Drop side for one destination slot: points within <paramref name="deadBand"/>
    /// of the slot's vertical midpoint are classified as unchanged.</summary>
    ReorderDropSide DropSideOf(int slot, System.Windows.Point point, double deadBand)
    {
        // Example: a rect with Y 100 and Height 40 has its midpoint at 120; with deadBand 4, a
        // point at Y 125 gives After, Y 115 gives Before, and Y 122 gives Unchanged.
        var r = DropRect(slot);
        // An empty rect has no usable midpoint, so it counts as Unchanged.
        if (r.IsEmpty) return ReorderDropSide.Unchanged;

        double mid = r.Y + r.Height / 2.0;
        if (point.Y > mid + deadBand) return ReorderDropSide.After;
        if (point.Y < mid - deadBand) return ReorderDropSide.Before;
        return ReorderDropSide.Unchanged;
    }
}
