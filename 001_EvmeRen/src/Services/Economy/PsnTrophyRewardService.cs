using EvmeRen.Models.Platform;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Economy;

/// <summary>
/// Client access to the remotely configured CR-per-trophy-grade rates.
/// The rates are only read here; nothing is granted from this class.
/// </summary>
public static class PsnTrophyRewardService
{
    // Bundled fallback rates, used when no remote config value is available.
    public static long Bronze => Rate("reward.trophy_bronze", 10);
    /// <summary>
    /// Each property reads remote config on every access; nothing is cached.
    /// </summary>
    public static long Silver => Rate("reward.trophy_silver", 25);
    public static long Gold => Rate("reward.trophy_gold", 50);
    public static long Platinum => Rate("reward.trophy_platinum", 100);

    /// <summary>Current CR paid for a parsed trophy grade.</summary>
    public static long For(PsnTrophyGrade grade) => grade switch
    {
        PsnTrophyGrade.Platinum => Platinum,
        PsnTrophyGrade.Gold => Gold,
        PsnTrophyGrade.Silver => Silver,
        _ => Bronze,
    };

    /// <summary>Current CR paid for a <c>TrophyType</c> string from the Sony API.</summary>
    public static long For(string? sonyGrade) => For(ParseGrade(sonyGrade));

    /// <summary>Parse a <c>TrophyType</c> string from the Sony API into a grade.</summary>
    public static PsnTrophyGrade ParseGrade(string? sonyGrade)
    {
        // Case and whitespace insensitive; null, empty or unknown grades pay Bronze.
        string g = (sonyGrade ?? "").Trim().ToLowerInvariant();
        return g switch
        {
            "platinum" => PsnTrophyGrade.Platinum,
            "gold" => PsnTrophyGrade.Gold,
            "silver" => PsnTrophyGrade.Silver,
            _ => PsnTrophyGrade.Bronze,
        };
    }

    /// <summary>
    /// Any lookup failure, a missing container or a missing provider returns the bundled fallback,
    /// so the rate getters never throw.
    /// </summary>
    private static long Rate(string key, long fallback)
    {
        try
        {
            IRemoteConfigProvider? provider = App.Services?.GetService<IRemoteConfigProvider>();
            return provider?.GetLong(key, fallback) ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }
}
