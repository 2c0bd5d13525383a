namespace EvmeRen.Models.Pulse;

/// <summary>
/// One "check it out" or similar-games tile: a game the player does not own, with the reason it
/// was picked and its price.
/// </summary>
public sealed class PulseRecommendation
{
    public string Title { get; set; } = string.Empty;
    public string NormalizedTitle { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public string ArtTitle { get; set; } = string.Empty;
    public int ArtIndex { get; set; } = 1;
    public string Reason { get; set; } = string.Empty;
    /// <summary>True when the pick came from a studio the player plays.</summary>
    public bool MatchedMaker { get; set; }
    public bool HasPrice { get; set; }
    public string PriceText { get; set; } = string.Empty;
    public int? PriceCents { get; set; }
    public string Url { get; set; } = string.Empty;
    public string StoreDisplay { get; set; } = string.Empty;
    public bool IsOwned { get; set; }
    public string OwnedChipText { get; set; } = string.Empty;
}
