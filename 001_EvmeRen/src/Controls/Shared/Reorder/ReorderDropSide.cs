namespace EvmeRen.Controls.Shared.Reorder;

/// <summary>Which side of a destination slot a dragged card is dropped on; Unchanged inside the
/// slot's dead band, where the card keeps its current place.</summary>
internal enum ReorderDropSide
{
    Unchanged,
    Before,
    After,
}
