/*
 * Immutable records describe the trophy page's room doors, showcase slots, artifact purchase
 * results and trinket cabinets, and computed properties derive counts, progress fractions and
 * flags on each read. Artwork is looked up in the running application's resources by key, so these
 * records hold keys rather than images.
 */
using EvmeRen.Models.Career;
using System.Collections.ObjectModel;
using System.Windows.Media;
using DrawingImage = System.Windows.Media.DrawingImage;

namespace EvmeRen.ViewModels.Pages;

public sealed record TrophyRoomDoor(
    TrophyRoomId RoomId,
    string Title,
    string Tagline,
    string ArtKey,
    Color AccentColor,
    bool IsAvailable,
    int FoundCount,
    int TotalCount,
    string LockedReason)
{
    /// <summary>
    /// Yields null when there is no current application, the key is not found, or the resource is
    /// not a DrawingImage.
    /// </summary>
    public DrawingImage? Art => System.Windows.Application.Current?.TryFindResource(ArtKey) as DrawingImage;

    public string CountText => $"{FoundCount} / {TotalCount}";

    /// <summary>
    /// A total of zero or less gives 0 rather than dividing; 3 found of 4 gives 0.75, and the value
    /// is not clamped.
    /// </summary>
    public double CompletionFraction => TotalCount <= 0 ? 0 : (double)FoundCount / TotalCount;

    /// <summary>
    /// An empty room is never complete.
    /// </summary>
    public bool IsComplete => TotalCount > 0 && FoundCount >= TotalCount;

    public bool ShowsLockedReason => !IsAvailable && !string.IsNullOrWhiteSpace(LockedReason);
}

public sealed record TrophyShowcaseSlot(
    string CategoryLabel,
    string Title,
    string Detail,
    string IconKey,
    Color AccentColor,
    bool IsFilled,
    ShowcaseSlotKind Kind = ShowcaseSlotKind.Achievement,
    string ItemId = "")
{
    /// <summary>
    /// An empty key skips the lookup.
    /// </summary>
    public DrawingImage? Art => string.IsNullOrEmpty(IconKey)
        ? null
        : System.Windows.Application.Current?.TryFindResource(IconKey) as DrawingImage;

    /// <summary>
    /// Reading this repeats the resource lookup.
    /// </summary>
    public bool HasArt => Art is not null;
}

public sealed record ArtifactPurchaseOutcome(bool Success, string Message);

public sealed record TrophyCabinet(
    string Title,
    string Blurb,
    Color AccentColor,
    ObservableCollection<TrophyTrinketSlot> Slots)
{
    /// <summary>
    /// The earned count is recomputed from the slots on every read.
    /// </summary>
    public string CountText
    {
        get
        {
            int done = 0;
            foreach (var s in Slots)
            {
                if (s.IsEarned) done++;
            }
            return $"{done} / {Slots.Count}";
        }
    }

    public double CompletionFraction
    {
        get
        {
            // An empty cabinet gives 0 instead of dividing by zero.
            if (Slots.Count == 0) return 0;
            int done = 0;
            foreach (var s in Slots)
            {
                if (s.IsEarned) done++;
            }
            return (double)done / Slots.Count;
        }
    }
}
