namespace EvmeRen.Services.CloudLb;

/// <summary>
/// The achievements already seen in the trophy lab; registered at start-up.
/// </summary>
public sealed class TrophyLabSeenAchievementsService
{
}
