using System.Text.Json.Serialization;

namespace EvmeRen.Models.Playtime;

/// <summary>
/// The report of one finished play session, built by
/// <see cref="EvmeRen.Services.Career.AfterActionReportService"/>, kept on disk by
/// <see cref="EvmeRen.Services.Career.AfterActionReportStore"/> and shown by the after-action
/// overlay: the game, what the session earned, the level band, the session's times and the game's
/// achievement line.
/// </summary>
public class AfterActionReport
{
    public string GameId { get; set; } = "";
    public string GameName { get; set; } = "";
    public string? ThumbnailPath { get; set; }
    public string? PlatformDisplay { get; set; }

    public long CrStart { get; set; }
    public long CrEarned { get; set; }
    /// <summary>Credits of the session that went to the rollover bank past the daily limit.</summary>
    public long CrHeld { get; set; }
    public long GsStart { get; set; }
    public long GsEarned { get; set; }
    public long XpStart { get; set; }
    public long XpEarned { get; set; }

    public int LevelStart { get; set; }
    public int LevelNow { get; set; }
    public int Prestige { get; set; }
    /// <summary>XP from the starting level to the next one (at least 1).</summary>
    public long XpBandTotal { get; set; }
    public long XpIntoBandStart { get; set; }
    public long XpIntoBandNow { get; set; }
    /// <summary>After a level-up: XP from the level reached to the one after it.</summary>
    public long XpNextBandTotal { get; set; }
    public long XpIntoNextBand { get; set; }

    public DateTime StartedLocal { get; set; }
    public DateTime EndedLocal { get; set; }
    public long SessionTotalSeconds { get; set; }
    public long SessionActiveSeconds { get; set; }
    public long AllTimeSeconds { get; set; }
    public long BestSessionSeconds { get; set; }
    public int LaunchCount { get; set; }
    public bool BeatBest { get; set; }

    public int AchievementsUnlocked { get; set; }
    public int AchievementsTotal { get; set; }
    public int AchievementsEarnedThisSession { get; set; }
    public string? LastAchievementName { get; set; }
    public string? LastAchievementIconPath { get; set; }

    public DateTime GeneratedUtc { get; set; }

    [JsonIgnore] public bool LevelledUp => LevelNow > LevelStart;
    [JsonIgnore] public long IdleSeconds => Math.Max(0, SessionTotalSeconds - SessionActiveSeconds);
    [JsonIgnore] public bool HasAchievements => AchievementsTotal > 0;
    [JsonIgnore] public bool HasSessionAchievements => AchievementsEarnedThisSession > 0;

    /// <summary>Whole percent of the game's achievements unlocked, 0 without any.</summary>
    [JsonIgnore]
    public int AchievementPercent => AchievementsTotal > 0
        ? (int)Math.Round(Math.Clamp(AchievementsUnlocked, 0, AchievementsTotal) * 100.0 / AchievementsTotal)
        : 0;

    /// <summary>The level meter's fill (0 to 1) at the session's start.</summary>
    [JsonIgnore] public double XpProgressStart => Fraction(XpIntoBandStart, XpBandTotal);
    /// <summary>The level meter's fill (0 to 1) in the starting band at the session's end.</summary>
    [JsonIgnore] public double XpProgressNow => Fraction(XpIntoBandNow, XpBandTotal);
    /// <summary>After a level-up, the meter's fill (0 to 1) in the band of the level reached.</summary>
    [JsonIgnore] public double XpProgressNext => Fraction(XpIntoNextBand, XpNextBandTotal);

    private static double Fraction(long part, long total)
        => total <= 0 ? 0 : Math.Clamp((double)part / total, 0, 1);
}
