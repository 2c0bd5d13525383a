namespace EvmeRen.Models.Pulse;

/// <summary>The backend's top sellers response: the snapshot rows plus source/region metadata.</summary>
public sealed class PulseTopSellersResponse
{
    public bool Ok { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    /// <summary>
    /// These flags say the served source and region came from a fallback, not exactly what was
    /// asked for.
    /// </summary>
    public bool SourceFallback { get; set; }
    public bool RegionFallback { get; set; }
    public DateTime? PeriodStartUtc { get; set; }
    public DateTime? PeriodEndUtc { get; set; }
    public List<PulseTopSellerEntry> TopSellers { get; set; } = new List<PulseTopSellerEntry>();
    /// <summary>
    /// Nullable, unlike TopSellers: a response without this list leaves it null rather than empty.
    /// </summary>
    public List<PulseTopSellerEntry>? UnitsLeaders { get; set; }
    /// <summary>
    /// The server's own time, for reading the period values relative to the server.
    /// </summary>
    public DateTime ServerUtc { get; set; }
}

/// <summary>One store's position for a charted title.</summary>
public sealed class PulseTopSellerBreakdownEntry
{
    public string Source { get; set; } = string.Empty;
    public int Rank { get; set; }
}

/// <summary>One store chip on a top sellers row.</summary>
public sealed class PulseTopSellerStoreChip
{
    public string SourceKey { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public int Rank { get; set; }
}
