using System.Windows.Media;

namespace EvmeRen.Models.Playtime;

/// <summary>
/// One library game's card on the Records &amp; Milestones page: its tracked playtime counters from
/// <see cref="EvmeRen.Services.Career.GamePlaytimeService"/> (or the library's playtime when it has
/// no sessions yet) and its cover.
/// </summary>
public class GameMilestoneCard
{
    public string GameId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public ImageSource? CoverImage { get; set; }
    public long TotalSeconds { get; set; }
    public long ActiveSeconds { get; set; }
    public int LaunchCount { get; set; }
    public long BestSessionSeconds { get; set; }
    public DateTime FirstPlayedUtc { get; set; }
    public DateTime LastPlayedUtc { get; set; }
    public int AchievementsUnlockedForGame { get; set; }
}
