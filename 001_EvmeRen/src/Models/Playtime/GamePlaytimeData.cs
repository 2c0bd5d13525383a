namespace EvmeRen.Models.Playtime;

/// <summary>
/// The playtime file: one record per game id and the most recent closed sessions, oldest first.
/// </summary>
public class GamePlaytimeData
{
    public Dictionary<string, GamePlaytimeRecord> Records { get; set; } = new(StringComparer.Ordinal);
    public List<GamePlaySession> Sessions { get; set; } = new();
    public DateTime LastUpdated { get; set; }
}
