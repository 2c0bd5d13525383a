using System.Windows;
using System.Windows.Media;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// One cell in the Trophy Trinket Rack ledger, resolved for display. The shelf art and lore
/// lines are derived here from the row's own fields and the theme's icon resources, so the
/// render is a pure read of this row.
/// </summary>
public sealed record TrophyTrinketSlot(
    string Name,
    string Detail,
    string StatusLine,
    string IconKey,
    bool IsEarned,
    bool IsSecret,
    Color GlowColor)
{
    /// <summary>
    /// The object's own vector art, resolved from the current application resources by its
    /// icon key. Null when no matching drawing is found.
    /// </summary>
    public DrawingImage? Art => Application.Current?.TryFindResource(IconKey) as DrawingImage;

    /// <summary>
    /// This object's lore entry (category + story + find rate), looked up by its art key. Null
    /// if a drawing has no matching <see cref="Models.Career.TrophyObjectLore"/> entry.
    /// </summary>
    private Models.Career.TrophyObjectLoreEntry? Lore => Models.Career.TrophyObjectLore.For(IconKey);

    /// <summary>Object category for the card's pixel caps label.</summary>
    public string CategoryText => Lore?.Category ?? "Artifact";

    /// <summary>The object's story paragraph. Empty when there is no lore entry.</summary>
    public string StoryText => Lore?.Story ?? string.Empty;

    /// <summary>True only when a full card is showing and there's a story to render.</summary>
    public bool HasStory => ShowsFullCard && !string.IsNullOrWhiteSpace(StoryText);

    /// <summary>The object's recovery record/chance line.</summary>
    public string FindRateText => Models.Career.TrophyObjectLore.FindRateTextFor(IconKey);

    /// <summary>True only when a full card is showing and there's a record/chance line to render.</summary>
    public bool HasFindRate => ShowsFullCard && !string.IsNullOrWhiteSpace(FindRateText);

    /// <summary>
    /// Secret objects never show a full card until earned; until then the lore lines
    /// (story and find rate) are reported as absent.
    /// </summary>
    public bool ShowsFullCard => !IsSecret || IsEarned;
}
