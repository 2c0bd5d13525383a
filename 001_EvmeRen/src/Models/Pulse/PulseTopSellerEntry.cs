namespace EvmeRen.Models.Pulse;

/// <summary>One row of the backend's <c>topSellers</c> snapshot, deserialized straight from the
/// camelCase wire shape. <c>NormalizedTitle</c> is the join key when diffing snapshots.
/// <para><c>SteamAppId</c> / <c>ExternalProductId</c> / <c>ProductUrl</c> are nullable: absent
/// props leave them null.</para></summary>
public sealed class PulseTopSellerEntry
{
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Used to match the same title between two snapshots, where the display Title may differ.
    /// </summary>
    public string NormalizedTitle { get; set; } = string.Empty;
    /// <summary>
    /// Starts at zero when the value is absent from the data.
    /// </summary>
    public int Rank { get; set; }
    public string? CapsuleImageUrl { get; set; }
    public int? PriceCents { get; set; }
    /// <summary>
    /// Kept apart from PriceCents, so a free title can carry a null price.
    /// </summary>
    public bool IsFree { get; set; }
    public string? SteamAppId { get; set; }
    public string? ExternalProductId { get; set; }
    public string? ProductUrl { get; set; }

    /// <summary>How many sources actually charted this title. Absent in an older cached snapshot
    /// deserializes to 0.</summary>
    public int ChartedStoreCount { get; set; }

    /// <summary>Which stores charted this title and at what position. Null for rows persisted
    /// before this prop existed.</summary>
    public List<PulseTopSellerBreakdownEntry>? Breakdown { get; set; }

    /// <summary>Units sold figure — nullable: rows persisted before this prop existed leave it unset.</summary>
    public long? UnitsSold { get; set; }

    /// <summary>True when <see cref="UnitsSold"/> is an estimate rather than an explicit figure —
    /// nullable for the same cache back-compat reason.</summary>
    public bool? UnitsSoldIsEstimate { get; set; }

    /// <summary>Source key backing <see cref="UnitsSold"/>; null when <see cref="UnitsSold"/> is null.</summary>
    public string? UnitsSoldSource { get; set; }

    /// <summary>The chart date the units-sold figure is as-of, UTC.</summary>
    public DateTime? UnitsSoldAsOfUtc { get; set; }

    /// <summary>Whose lifetime the units figure covers ("steam", "pc" or "all"); null on a cached
    /// snapshot persisted before the scope prop existed.</summary>
    public string? UnitsSoldScope { get; set; }

    /// <summary>The https page backing the figure; null → link omitted.</summary>
    public string? UnitsSoldSourceUrl { get; set; }

    /// <summary>USD cents revenue figure; null when no source reported one.</summary>
    public long? RevenueUsdCents { get; set; }

    /// <summary>True when <see cref="RevenueUsdCents"/> is an estimate rather than an explicit
    /// store-reported figure. Nullable — rows persisted before the revenue prop existed leave it null.</summary>
    public bool? RevenueIsEstimate { get; set; }

    /// <summary>Source key backing <see cref="RevenueUsdCents"/>; null when revenue is null.</summary>
    public string? RevenueSource { get; set; }

    /// <summary>The chart date the revenue figure is as-of, UTC.</summary>
    public DateTime? RevenueAsOfUtc { get; set; }
}
