namespace EvmeRen.Models.Playtime;

/// <summary>
/// One play suggestion of the career profile ("weekend", "resume", "near_milestone", "neglected",
/// "from_library"), built by <see cref="EvmeRen.Services.Career.GameRecommendationService"/>.
/// Cards are ranked by <see cref="SortWeight"/>, highest first; the cover image is decoded for the
/// cards that are kept.
/// </summary>
public class RecommendationCard
{
    /// <summary>The game's internal id.</summary>
    public string GameId { get; set; } = "";
    public string Name { get; set; } = "";
    public string CoverPath { get; set; } = "";
    public System.Windows.Media.ImageSource? CoverImage { get; set; }
    public string Kind { get; set; } = "";
    public string Reason { get; set; } = "";
    public string CtaText { get; set; } = "";
    public int SortWeight { get; set; }
}
