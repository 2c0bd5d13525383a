namespace EvmeRen.Models.Playtime;

/// <summary>
/// A game's tracked playtime totals, summed from live accruals and closed sessions by
/// <see cref="EvmeRen.Services.Career.GamePlaytimeService"/>.
/// </summary>
public class GamePlaytimeRecord
{
    public string GameId { get; set; } = "";
    public long TotalSeconds { get; set; }
    public long ActiveSeconds { get; set; }
    public int LaunchCount { get; set; }
    /// <summary>The longest single session, in seconds.</summary>
    public long BestSessionSeconds { get; set; }
    public DateTime FirstPlayedUtc { get; set; }
    public DateTime LastPlayedUtc { get; set; }
}
