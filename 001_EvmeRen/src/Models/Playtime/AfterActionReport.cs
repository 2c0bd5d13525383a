namespace EvmeRen.Models.Playtime;

/// <summary>
/// The after-action report of one play session: what the account earned, the level band it
/// climbed, the session's clocks and the game's achievement count. Built by
/// <see cref="EvmeRen.Services.Career.AfterActionReportService"/> when a session ends, shown by the
/// overlay and kept (the last dismissed one) in the report store.
/// </summary>
public class AfterActionReport
{
    public string GameId { get; set; } = "";
    public string GameName { get; set; } = "";
    public string ThumbnailPath { get; set; } = "";
    public string PlatformDisplay { get; set; } = "";

    public long CrStart { get; set; }
    public long CrEarned { get; set; }
    /// <summary>CR earned this session that went to the bank instead of the balance.</summary>
    public long CrHeld { get; set; }
    public long GsStart { get; set; }
    public long GsEarned { get; set; }
    public long XpStart { get; set; }
    public long XpEarned { get; set; }

    public int LevelStart { get; set; }
    public int LevelNow { get; set; }
    public int Prestige { get; set; }
    /// <summary>Width of the starting level's segment, and the XP into it at start and now.</summary>
    public long XpBandTotal { get; set; } = 1;
    public long XpIntoBandStart { get; set; }
    public long XpIntoBandNow { get; set; }
    /// <summary>After a level-up: the width of the current level's segment and the XP into it.</summary>
    public long XpNextBandTotal { get; set; } = 1;
    public long XpIntoNextBand { get; set; }

    public DateTime StartedLocal { get; set; }
    public DateTime EndedLocal { get; set; }
    public long SessionTotalSeconds { get; set; }
    public long SessionActiveSeconds { get; set; }
    public long AllTimeSeconds { get; set; }
    public long BestSessionSeconds { get; set; }
    public int LaunchCount { get; set; }
    /// <summary>This session's active time beat the game's previous best session.</summary>
    public bool BeatBest { get; set; }

    public int AchievementsUnlocked { get; set; }
    public int AchievementsTotal { get; set; }
    public int AchievementsEarnedThisSession { get; set; }
    public string LastAchievementName { get; set; } = "";
    public string LastAchievementIconPath { get; set; } = "";

    public DateTime GeneratedUtc { get; set; }

    public bool LevelledUp => LevelNow > LevelStart;
    public long IdleSeconds => Math.Max(0, SessionTotalSeconds - SessionActiveSeconds);
    public bool HasAchievements => AchievementsTotal > 0;
    public bool HasSessionAchievements => AchievementsEarnedThisSession > 0;
    /// <summary>Unlocked share of the game's achievements, a whole percent.</summary>
    public int AchievementPercent => AchievementsTotal <= 0 ? 0
        : (int)Math.Round(100.0 * Math.Min(AchievementsUnlocked, AchievementsTotal) / AchievementsTotal);

    /// <summary>Fill of the starting segment at start and now, 0 to 1.</summary>
    public double XpProgressStart => Fraction(XpIntoBandStart, XpBandTotal);
    public double XpProgressNow => Fraction(XpIntoBandNow, XpBandTotal);
    /// <summary>Fill of the current level's segment after a level-up, 0 to 1.</summary>
    public double XpProgressNext => Fraction(XpIntoNextBand, XpNextBandTotal);

    private static double Fraction(long part, long total)
        => total <= 0 ? 0 : Math.Clamp((double)part / total, 0, 1);
}
