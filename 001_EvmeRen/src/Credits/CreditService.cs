using EvmeRen.Services.Career;

namespace EvmeRen.Credits;

/// <summary>
/// Answers claim questions for the achievement toast. The claimed state itself is kept by
/// <see cref="AchievementEngine"/>; this reads it there.
/// </summary>
public sealed class CreditService
{
    public static CreditService Instance { get; } = new();

    public bool IsAchievementAlreadyClaimed(string achievementId) =>
        !string.IsNullOrEmpty(achievementId)
        && App.Services?.GetService<AchievementEngine>()?.IsAchievementClaimed(achievementId) == true;
}
