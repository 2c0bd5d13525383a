using LocalizationManager = EvmeRen.Helpers.Localization.LocalizationManager;

namespace EvmeRen.Models.Pulse;

/// <summary>
/// One row of the Pulse Top Sellers surface — built by the view model from a
/// <see cref="PulseTopSellerEntry"/> (already-cached data only; never fetched per row).
/// </summary>
public sealed class PulseTopSellerRow
{
    public int Rank { get; set; }
    public string Title { get; set; } = string.Empty;
    public bool IsFree { get; set; }
    /// <summary>Alternate row background (every other visible row) — binding target for the
    /// view's DataTrigger background.</summary>
    public bool IsAltRow { get; set; }
    /// <summary>How many sources charted this title, for the view's store-coverage tooltip.</summary>
    public int ChartedStoreCount { get; set; }
    /// <summary>True when the row has a product page to open on a row click.</summary>
    public bool HasProductUrl => ProductUrl.Length > 0;

    /// <summary>Local path of the cached capsule art, or empty when none is cached yet — the
    /// template falls back to the text-on-a-sign placeholder with the title.</summary>
    public string ImagePath { get; set; } = string.Empty;

    public string ArtTitle { get; set; } = string.Empty;
    public int ArtIndex { get; set; } = 1;
    public string PriceText { get; set; } = string.Empty;

    /// <summary>Store chips shown on the row.</summary>
    public List<PulseTopSellerStoreChip> StoreBadges { get; set; } = [];

    public string BreakdownTooltip { get; set; } = string.Empty;

    public string BestPositionText { get; set; } = string.Empty;

    public string ProductUrl { get; set; } = string.Empty;

    /// <summary>Pre-built units sold sub-line text; empty otherwise — the view shows the line
    /// only when this is non-empty.</summary>
    public string UnitsSoldText { get; set; } = string.Empty;

    /// <summary>Pre-built tooltip for the sold line; empty when there's nothing to show.</summary>
    public string UnitsSoldTooltip { get; set; } = string.Empty;

    /// <summary>Revenue display text; empty when there is no figure.</summary>
    public string RevenueText { get; set; } = string.Empty;

    /// <summary>Pre-built revenue tooltip; empty when no text.</summary>
    public string RevenueTooltip { get; set; } = string.Empty;

    /// <summary>Per-row tooltip; empty = tooltip unset.</summary>
    public string RowTooltip { get; set; } = string.Empty;
}
