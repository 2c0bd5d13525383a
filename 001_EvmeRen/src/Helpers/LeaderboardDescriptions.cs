/*
 * Maps leaderboard keys to an English description and its translation. GetEnglish looks the key up
 * in a fixed table and returns an empty string for a null, empty or unknown key, or for one whose
 * value is blank. Get translates a non-empty English text through LocalizationManager.Tr and
 * passes the empty string through untouched. Callers can therefore test the length of the result
 * to decide whether to show a description at all. The table is built once in the static
 * initializer and is only read afterwards.
 */
using System;
using System.Collections.Generic;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers;

/// <summary>
/// Holds no state besides the read-only table. Keys appear in both underscore form
/// ("speedrun_most_wr") and colon form ("speedrun:wr"), and some pairs share the same text, so each
/// spelling a caller may pass resolves to its own entry.
/// </summary>
public static class LeaderboardDescriptions
{
    /// <summary>
    /// The English sentence itself is the key handed to Tr, so editing any description text also
    /// changes which translation is found for it. Whatever Tr returns is passed back unchecked,
    /// with no fallback to English when a translation is empty.
    /// </summary>
    public static string Get(string? key)
    {
        // Get("XP") matches "xp" through the ignore-case comparer and translates "Total experience
        // points (XP) earned.". Get("nope") returns string.Empty and never calls Tr.
        var english = GetEnglish(key);
        return english.Length == 0 ? string.Empty : LocalizationManager.Tr(english);
    }

    /// <summary>
    /// The null-or-empty test comes before TryGetValue because Dictionary throws
    /// ArgumentNullException on a null key. The blank-value test makes an entry holding an empty
    /// string behave like a missing key.
    /// </summary>
    public static string GetEnglish(string? key)
        => !string.IsNullOrEmpty(key) && ByKey.TryGetValue(key, out var s) && !string.IsNullOrEmpty(s)
            ? s : string.Empty;

    /// <summary>
    /// OrdinalIgnoreCase lets keys that differ only in case hit the same entry. It also means that
    /// adding two keys that differ only in case throws while the table is built, and every later
    /// use of the class then fails with TypeInitializationException. Some texts state fixed counts
    /// ("all ten platforms", "nine PC storefronts"). No code derives those numbers, so they stay as
    /// written when platforms are added or removed.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ByKey =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["cr_current"] = "The players holding the most Credits (CR) right now. Money-bought CR doesn't count.",
            ["cr_earned"] = "Total Credits earned through play, all-time. Pro stipend and purchased CR are excluded.",
            ["cr_spent"] = "Total Credits spent in the store, all-time.",
            ["master"] = "Combines how well you place on every other leaderboard into one overall score. It's the single number that shows how you stack up across everything you do in EvmeRen.",
            ["gs_alltime"] = "Your all-time GameScore — the master measure of everything you've done on EvmeRen.",
            ["gs_seasonal"] = "GameScore earned during the current season only; resets when a new season starts.",
            ["level"] = "The highest account level reached.",
            ["xp"] = "Total experience points (XP) earned.",
            ["ach_app"] = "Number of EvmeRen app achievements unlocked.",
            ["ach_normal"] = "EvmeRen app achievements unlocked in the Normal tier.",
            ["ach_hard"] = "EvmeRen app achievements unlocked in the Hard tier.",
            ["ach_legendary"] = "EvmeRen app achievements unlocked in the Legendary tier.",
            ["ach_confidential"] = "The rarest, hidden EvmeRen achievements unlocked.",
            ["ach_pc"] = "In-game achievements and PlayStation trophies unlocked across all ten supported platforms.",
            ["ach_steam"] = "In-game achievements unlocked on Steam.",
            ["ach_xbox"] = "In-game achievements unlocked on Xbox.",
            ["ach_gog"] = "In-game achievements unlocked on GOG.",
            ["ach_ea"] = "In-game achievements unlocked on EA.",
            ["ach_valdemex"] = "In-game achievements unlocked on Valdemex.",
            ["ach_retro"] = "RetroAchievements unlocked across your emulated games.",
            ["ra_points"] = "Total RetroAchievements points earned.",
            ["ra_hardcore"] = "Games fully mastered in RetroAchievements hardcore mode.",
            ["owned"] = "Every game you own across all ten platforms, PlayStation included. Retro ROMs are not counted here.",
            ["backlog"] = "Owned games you haven't installed yet — the size of your backlog.",
            ["library"] = "Your PC library only — every game you own on the nine PC storefronts. PlayStation is counted on Most Platform Games instead.",
            ["platforms"] = "Number of gaming accounts linked (Steam, Xbox, GOG, Epic, EA, Valdemex, itch.io, Battle.net and PlayStation).",
            ["items"] = "Number of EvmeRen store items owned.",
            ["owned_steam"] = "Games owned on Steam.",
            ["owned_epic"] = "Games owned on Epic.",
            ["owned_gog"] = "Games owned on GOG.",
            ["owned_xbox"] = "Games owned on Xbox.",
            ["owned_ea"] = "Games owned on EA.",
            ["owned_valdemex"] = "Games owned on Valdemex.",
            ["owned_itch"] = "Games owned on itch.io.",
            ["owned_battlenet"] = "Games owned on Battle.net.",
            ["owned_riot"] = "Riot Games titles in your library.",
            ["owned_psn"] = "Games owned on PlayStation.",
            ["ach_psn"] = "Trophies earned across your PlayStation games.",
            ["retro_games"] = "Retro games in your library — every ROM you've added to the app.",
            ["games_total"] = "Every game you own — PC, console and retro combined.",
            ["friend_count"] = "Number of EvmeRen friends.",
            ["emulated_systems"] = "Distinct retro consoles you've played.",
            ["single_platform"] = "The largest library you own on any one store.",
            ["played_games"] = "Games you've actually played, not just ones you own.",
            ["platforms_played"] = "How many different platforms you've played a game on.",
            ["longest_session"] = "Your longest unbroken play session in a single game.",
            ["launches"] = "Total number of times you've launched a game through EvmeRen.",
            ["ach_hunter"] = "Every achievement you have unlocked, added together: EvmeRen app achievements, PlayStation trophies, Platform achievements and Retro achievements.",
            ["installed_total"] = "How many games you have installed right now, across every storefront EvmeRen tracks. Retro ROMs and PlayStation are not counted — PlayStation has no PC install state to measure.",
            ["installed_steam"] = "Games you currently have installed on Steam.",
            ["installed_epic"] = "Games you currently have installed on Epic.",
            ["installed_gog"] = "Games you currently have installed on GOG.",
            ["installed_xbox"] = "Games you currently have installed on Xbox.",
            ["installed_ea"] = "Games you currently have installed on EA.",
            ["installed_valdemex"] = "Games you currently have installed on Valdemex.",
            ["installed_itch"] = "Games you currently have installed on itch.io.",
            ["installed_battlenet"] = "Games you currently have installed on Battle.net.",
            ["installed_riot"] = "Riot Games titles you currently have installed.",
            ["installed_local"] = "Non-store games you've added to EvmeRen and currently have installed.",
            ["best_rig"] = "How powerful your gaming PC is — graphics memory counts most, then system memory, with drive space as a tie-breaker. Measured automatically; it does not affect your overall EvmeRen score.",
            ["pc_storage"] = "Total drive capacity across every disk in your PC — not how much space your games use.",
            ["completed"] = "Games you've marked as completed.",
            ["perfect"] = "Games you've completed to 100%.",
            ["completion_pct"] = "Your overall completion percentage across your library.",
            ["completion_100_rate"] = "Share of your completed games finished to 100% (needs at least 5 completions).",
            ["purist_score"] = "How often you complete games without outside help (needs at least 5 completions).",
            ["rarity_weighted_score"] = "Your completions weighted by how rare each one is.",
            ["speed"] = "Your fastest verified game completion, start to finish.",
            ["apptime"] = "Total time spent in the EvmeRen app.",
            ["games_added"] = "Games you've added to your library.",
            ["active_clicks"] = "Your overall activity across the app.",
            ["playtime"] = "Total time played across all the games in your library.",
            ["playtime_steam"] = "Total hours played on Steam.",
            ["playtime_xbox"] = "Total hours played on Xbox, measured by EvmeRen.",
            ["playtime_epic"] = "Total hours played on Epic, measured by EvmeRen.",
            ["playtime_gog"] = "Total hours played on GOG, measured by EvmeRen.",
            ["playtime_ea"] = "Total hours played on EA, measured by EvmeRen.",
            ["playtime_valdemex"] = "Total hours played on Valdemex, measured by EvmeRen.",
            ["playtime_itch"] = "Total hours played on itch.io, measured by EvmeRen.",
            ["playtime_battlenet"] = "Total hours played on Battle.net, measured by EvmeRen.",
            ["playtime_riot"] = "Total hours played on Riot Games, measured by EvmeRen.",
            ["playtime_psn"] = "Total hours played on PlayStation, as reported by your console.",
            ["speedrun_pb"] = "Your best personal-best speedrun time.",
            ["speedrun_most_wr"] = "Number of speedrun world records you hold.",
            ["speedrun_most_golds"] = "Number of gold-split speedrun segments you've set.",
            ["speedrun_most_categories"] = "Distinct speedrun categories you've run.",
            ["speedrun_most_attempts"] = "Total speedrun attempts you've logged.",
            ["speedrun_fastest_aggregate"] = "Your combined best times across categories.",
            ["speedrun_runner_of_week"] = "This week's standout speedrunner.",
            ["speedrun:score"] = "Your overall speedrun score across all your runs.",
            ["speedrun:wr"] = "Number of speedrun world records you hold.",
            ["speedrun:golds"] = "Number of gold-split speedrun segments you've set.",
            ["speedrun:categories"] = "How many different speedrun categories you've run.",
            ["speedrun:active"] = "How active you've been speedrunning recently.",
            ["speedrun:fastest"] = "Your combined best times across categories.",
        };
}
