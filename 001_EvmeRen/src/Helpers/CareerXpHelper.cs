namespace EvmeRen.Helpers;

/// <summary>
/// The career XP curve and the prestige ladder. Within a band (the XP from level 1 to level 55,
/// the server's "xpTo55", 500,000 by default) the cumulative XP of a level grows with the square
/// of the levels climbed, so level 55 costs exactly the band. Past 55 the level has no maximum:
/// every further level costs what level 55 did. Prestige 1 is earned at level 56 and each further
/// tier every <see cref="LevelsPerPrestige"/> levels after it; the level itself never resets.
/// </summary>
public static class CareerXpHelper
{
    /// <summary>XP from level 1 to level 55 when the server names no band.</summary>
    public const long DefaultXpTo55 = 500_000;

    /// <summary>The last level with its own rank art; the first prestige comes one level later.</summary>
    public const int MaxRankLevel = 55;

    public const int FirstPrestigeLevel = MaxRankLevel + 1;

    public const int LevelsPerPrestige = 10;

    /// <summary>The band (XP from level 1 to 55) of a prestige cycle; the same for every tier.</summary>
    public static long XpTo55(int prestige) => DefaultXpTo55;

    /// <summary>Cumulative XP at which <paramref name="level"/> starts, in the default band.</summary>
    public static long XpForLevel(int level) => XpForLevelInBand(level, DefaultXpTo55);

    /// <summary>
    /// Cumulative XP at which <paramref name="level"/> starts when reaching level 55 costs
    /// <paramref name="xpTo55"/>. Level 1 (and anything below) starts at 0; a band of 0 or less
    /// falls back to the default band.
    /// </summary>
    public static long XpForLevelInBand(int level, long xpTo55)
    {
        if (level <= 1) return 0;
        var band = xpTo55 > 0 ? xpTo55 : DefaultXpTo55;
        const long steps = MaxRankLevel - 1;
        if (level <= MaxRankLevel)
        {
            long climbed = level - 1;
            return (long)Math.Round((double)band * climbed * climbed / (steps * steps));
        }
        // Past 55 each level costs the step into level 55.
        long lastStep = band - XpForLevelInBand(MaxRankLevel - 1, band);
        return band + (level - MaxRankLevel) * lastStep;
    }

    /// <summary>The prestige tier a level has earned: 0 up to level 55, 1 at 56, one more every <see cref="LevelsPerPrestige"/> levels.</summary>
    public static int PrestigeForLevel(int level)
    {
        if (level < FirstPrestigeLevel) return 0;
        return 1 + (level - FirstPrestigeLevel) / LevelsPerPrestige;
    }

    /// <summary>The first level that earns <paramref name="tier"/>; tier 0 or less is level 1.</summary>
    public static int LevelForPrestige(int tier)
    {
        if (tier <= 0) return 1;
        return FirstPrestigeLevel + (tier - 1) * LevelsPerPrestige;
    }
}
