using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers;

/// <summary>
/// Leaderboard rows whose values are provided or measured by EvmeRen rather than
/// verified by the store.
/// </summary>
public static class LeaderboardTrust
{
    /// <summary>
    /// True for boards whose values the store does not confirm: tracked playtime, ownership from
    /// stores without verified lists, EA/Valdemex achievements, all PlayStation boards, and every
    /// installed count. Unknown keys are treated as verified.
    /// </summary>
    public static bool IsSelfReported(string? boardKey) => boardKey switch
    {
        "playtime_xbox" or "playtime_epic" or "playtime_gog"
        or "playtime_ea" or "playtime_valdemex" or "playtime_itch"
        or "playtime_battlenet" or "playtime_riot" => true,

        "owned_ea" or "owned_valdemex" or "owned_itch"
        or "owned_battlenet" or "owned_riot" => true,

        "ach_ea" or "ach_valdemex" => true,

        "ach_psn" or "owned_psn" or "playtime_psn" => true,

        "installed_total"
        or "installed_steam" or "installed_epic" or "installed_gog"
        or "installed_xbox" or "installed_ea" or "installed_valdemex"
        or "installed_itch" or "installed_battlenet" or "installed_riot"
        or "installed_local" => true,

        _ => false,
    };

    /// <summary>
    /// A subset of self-reported boards, covering only the tracked non-Steam playtimes. It selects
    /// which note wording is shown.
    /// </summary>
    private static bool IsMeasuredByEvmeRen(string? boardKey) => boardKey switch
    {
        "playtime_xbox" or "playtime_epic" or "playtime_gog"
        or "playtime_ea" or "playtime_valdemex" or "playtime_itch"
        or "playtime_battlenet" or "playtime_riot" => true,
        _ => false,
    };

    /// <summary>
    /// Any board outside the measured set, including keys that are not self-reported at all, gets
    /// the "Provided" wording.
    /// </summary>
    public static string SelfReportedNote(string? boardKey) =>
        IsMeasuredByEvmeRen(boardKey)
            ? LocalizationManager.Tr("Measured by EvmeRen, not verified by the store.")
            : LocalizationManager.Tr("Provided by EvmeRen, not verified by the store.");
}
