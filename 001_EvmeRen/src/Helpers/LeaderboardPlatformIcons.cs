namespace EvmeRen.Helpers;

/// <summary>
/// Maps a board key to the icon key of its store; every other board shows the app icon.
/// </summary>
public static class LeaderboardPlatformIcons
{
    /// <summary>
    /// Matching is exact and case-sensitive, unlike the description lookup, so a differently cased
    /// key falls to "evmeren". Epic, itch, Battle.net and Riot have no ach_ boards here, and
    /// installed_total and installed_local intentionally fall through to the default.
    /// </summary>
    public static string PlatformKeyForBoard(string? boardKey)
        => boardKey switch
        {
            "ach_steam" or "owned_steam" or "playtime_steam" => "steam",
            "ach_xbox" or "owned_xbox" or "playtime_xbox" => "xbox",
            "ach_gog" or "owned_gog" or "playtime_gog" => "gog",
            "ach_ea" or "owned_ea" or "playtime_ea" => "ea",
            "ach_valdemex" or "owned_valdemex" or "playtime_valdemex" => "valdemex",
            "owned_epic" or "playtime_epic" => "epic",
            "owned_itch" or "playtime_itch" => "itch",
            "owned_battlenet" or "playtime_battlenet" => "battlenet",
            "owned_riot" or "playtime_riot" => "riot",
            "ach_psn" or "owned_psn" or "playtime_psn" => "psn",
            "ach_retro" or "ra_points" or "ra_hardcore" or "retro_games" or "emulated_systems" => "retroachievements",
            "installed_steam" => "steam",
            "installed_epic" => "epic",
            "installed_gog" => "gog",
            "installed_xbox" => "xbox",
            "installed_ea" => "ea",
            "installed_valdemex" => "valdemex",
            "installed_itch" => "itch",
            "installed_battlenet" => "battlenet",
            "installed_riot" => "riot",
            _ => "evmeren",
        };
}
