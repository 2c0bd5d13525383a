using System;

namespace EvmeRen.Helpers;

/// <summary>
/// Shared lifetime-playtime milestone ladder (values in HOURS) used by both the game
/// details panel and the MDRF card strip, so the "Next …H" percentage shown
/// on the masthead and the playtime amounts on the cards always move together.
/// </summary>
public static class PlaytimeMilestones
{
    /// <summary>Track-target ladders (MainViewModel XP ring) in HOURS: 1h … 1000h cap.</summary>
    public static readonly long[] TiersHours = { 1, 5, 10, 25, 50, 100, 250, 500, 1000 };

    /// <summary>First tier strictly greater than <paramref name="hours"/>; top tier once maxed.</summary>
    public static long NextTier(double hours)
    {
        foreach (var t in TiersHours)
            if (hours < t) return t;
        // Past the top tier this keeps returning 1000, so callers must check IsMaxed.
        return TiersHours[^1];
    }

    /// <summary>The tier just below <see cref="NextTier"/> (baseline floor); 0 at the bottom of the ladder.</summary>
    public static long PrevTier(double hours)
    {
        long prev = 0;
        foreach (var t in TiersHours)
        {
            // e.g. 30h gives prev 25 and next 50; exactly 25h gives prev 25 and next 50.
            if (hours < t) return prev;
            prev = t;
        }
        return prev;
    }

    /// <summary>True when the playtime is at or past the 1000h top tier (ladder complete).</summary>
    public static bool IsMaxed(double hours) => hours >= TiersHours[^1];

    /// <summary>
    /// 0–1 fraction of the way through the current tier bucket — the same maths the
    /// masthead uses for its "Next …H" percentage and the MDRF card fills use for the
    /// playtime amounts. Always 1.0 once maxed.
    /// </summary>
    public static double ProgressFraction(double hours)
    {
        if (IsMaxed(hours)) return 1.0;
        long prev = PrevTier(hours), next = NextTier(hours);
        double span = next - prev;
        // e.g. 30h gives (30-25)/25 = 0.2; under 1h, prev is 0, so 0.5h gives 0.5.
        return span <= 0 ? 0.0 : Math.Clamp((hours - prev) / span, 0.0, 1.0);
    }
}
