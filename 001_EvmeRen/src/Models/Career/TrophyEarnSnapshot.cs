namespace EvmeRen.Models.Career;

/// <summary>
/// Engine-neutral snapshot a trophy's <c>earn</c> DSL runs against, flattened into one type so a
/// trophy DSL mentions exactly one vocabulary (<c>levelGte 25</c>, <c>gameScore &lt; 100</c>).
/// </summary>
/// <param name="Level">Current credit-economy rank (1-based).</param>
/// <param name="PrestigeTier">Current prestige tier (0-based).</param>
/// <param name="GamesAdded">Library size.</param>
/// <param name="GamesLaunched">Library games launched at least once.</param>
/// <param name="GamesCompleted">Library games marked finished.</param>
/// <param name="PlaytimeHours">Summed library playtime, in <b>hours</b>.</param>
/// <param name="AppHours">This install's own uptime, in <b>hours</b> — distinct from <see cref="PlaytimeHours"/> (summed <i>library</i> game time).</param>
/// <param name="LifetimeCrEarned">Lifetime credits earned.</param>
/// <param name="LifetimeCrSpent">Lifetime credits spent.</param>
/// <param name="CreditsHeld">Credits currently held.</param>
/// <param name="GameScore">Summed library game score.</param>
/// <param name="PlatformsLinked">Platform connections ever set up.</param>
/// <param name="GameAchievements">Count of consolidated game achievements in the game-achievement library — 0 when none was gathered.</param>
/// <param name="BestGlobalRank">Best (lowest) rank across the player's connected platforms. Nullable: <c>null</c> when no rank is available.</param>
public sealed record TrophyEarnSnapshot(
    int Level, int PrestigeTier,
    int GamesAdded, int GamesLaunched, int GamesCompleted, double PlaytimeHours, double AppHours,
    long LifetimeCrEarned, long LifetimeCrSpent, long CreditsHeld, long GameScore,
    int PlatformsLinked, long GameAchievements, long? BestGlobalRank)
{
    /// <summary>A neutral snapshot for a brand-new, empty library/session.</summary>
    public static readonly TrophyEarnSnapshot Empty = new(
        Level: 1, PrestigeTier: 0,
        GamesAdded: 0, GamesLaunched: 0, GamesCompleted: 0, PlaytimeHours: 0, AppHours: 0,
        LifetimeCrEarned: 0, LifetimeCrSpent: 0, CreditsHeld: 0, GameScore: 0,
        PlatformsLinked: 0, GameAchievements: 0, BestGlobalRank: null);
}
