namespace EvmeRen.Models.Playtime;

/// <summary>
/// A weekly playtime goal: minutes a week for one game, or overall (<see cref="IsOverall"/>, empty
/// game id, named "Overall"). Kept by <see cref="EvmeRen.Services.Career.GoalCoachingService"/>.
/// </summary>
public class GameplayGoal
{
    public string Id { get; set; } = "";
    public string GameId { get; set; } = "";
    public string GameName { get; set; } = "";
    public int WeeklyMinutesTarget { get; set; }
    public DateTime CreatedUtc { get; set; }
    public bool IsOverall { get; set; }
}

/// <summary>The goal file: the goals, the ISO week last stamped and the time of the last save.</summary>
public class GoalCoachingData
{
    public List<GameplayGoal> Goals { get; set; } = new();
    /// <summary>ISO week key ("2025-W07") of the last load that stamped the week.</summary>
    public string LastWeekKey { get; set; } = "";
    public DateTime LastModifiedAt { get; set; }
}
