namespace EvmeRen.Models.Playtime;

/// <summary>
/// A snapshot of library play statistics (owned against played, games never launched, games
/// gathering dust, the most and least played, completions a week), built by
/// <see cref="EvmeRen.Services.Career.GameplayInsightsService"/> for the backlog stats tab.
/// </summary>
public class GameplayInsights
{
    public int OwnedCount { get; set; }
    public int PlayedCount { get; set; }
    public int NeverLaunchedCount { get; set; }
    /// <summary>Played games last played 30 (90) or more days ago.</summary>
    public int DustyCount30 { get; set; }
    public int DustyCount90 { get; set; }
    /// <summary>Played share of the owned games, 0 to 1.</summary>
    public double OwnedVsPlayedRatio { get; set; }
    public string? MostPlayedGameName { get; set; }
    public double MostPlayedHours { get; set; }
    public string? LeastPlayedGameName { get; set; }
    public double LeastPlayedHours { get; set; }
    public double CompletionVelocityPerWeek { get; set; }
    /// <summary>Games untouched longest, oldest first (never launched ones lead).</summary>
    public List<DustGameRow> DustCollectors { get; set; } = new();

    /// <summary>A game gathering dust: never launched (days = int.MaxValue) or idle 30+ days.</summary>
    public sealed record DustGameRow(string GameId, string Name, string? CoverPath, double LifetimeHours,
        DateTime? LastPlayedUtc, int DaysSinceLastPlayed);
}
