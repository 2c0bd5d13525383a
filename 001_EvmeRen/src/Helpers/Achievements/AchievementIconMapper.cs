using System;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace EvmeRen.Helpers.Achievements;

/// <summary>
/// Locked achievement / shell glyphs with a numeric SemanticIcon category
/// key, plus a brand badge when the category / platform / app context ties
/// to a specific service.
/// </summary>
public static class AchievementIconMapper
{
    public const string EvmeRenLogoPack = "pack://application:,,,/img/ssbuttonlogo_blended.png";
    public const string SteamLogoPack = "pack://application:,,,/img/steam_square.png";
    public const string SteamFilterChipLogoPack = "pack://application:,,,/img/steam-smallbutton.png";
    public const string EpicLogoPack = "pack://application:,,,/img/epiclogo.png";
    public const string EpicFilterChipLogoPack = "pack://application:,,,/img/epicgameslogo2.png";
    public const string GogLogoPack = "pack://application:,,,/img/goglogo.png";
    public const string XboxLogoPack = "pack://application:,,,/img/xboxlogo.png";
    public const string EaLogoPack = "pack://application:,,,/img/EAgold.png";
    public const string ValdemexLogoPack = "pack://application:,,,/img/oldVallaraButton.png";
    public const string ItchLogoPack = "pack://application:,,,/img/itchbutton.png";
    public const string BattlenetLogoPack = "pack://application:,,,/img/BNET.png";
    public const string BattlenetWideLogoPack = "pack://application:,,,/img/bnetwide.png";
    public const string RiotLogoPack = "pack://application:,,,/img/riotbutton.png";
    public const string RiotWideLogoPack = "pack://application:,,,/img/riotwide.png";
    public const string PsnLogoPack = "pack://application:,,,/img/psbuttoncolored.png";
    public const string PsnBoxLogoPack = "pack://application:,,,/img/psbox.png";
    // Trophy tier images, from the locked look up to platinum.
    public const string TrophyLockedPack = "pack://application:,,,/img/2.png";
    public const string TrophyBronzePack = "pack://application:,,,/img/7.png";
    public const string TrophySilverPack = "pack://application:,,,/img/8.png";
    public const string TrophyGoldPack = "pack://application:,,,/img/9.png";
    public const string TrophyPlatinumPack = "pack://application:,,,/img/10.png";
    public const string DiscordLogoPack = "pack://application:,,,/img/discord_logo.png";
    // RetroAchievements mark: the badge for RetroAchievements contexts.
    public const string RetroAchievementsLogoPack = "pack://application:,,,/img/retroachievements_logo.png";

    /// <summary>
    /// Tests run in order on the uppercased key, so the first match wins. For example,
    /// "DAILY_STEAM" maps to the globe because the platform test comes before the calendar test.
    /// Null and empty input map to the trophy, and anything unmatched maps to the medal.
    /// </summary>
    public static string GeometryKeyFor(string keyOrCategory)
    {
        // Uppercasing with the invariant culture keeps matching the same under every UI culture.
        var k = (keyOrCategory ?? string.Empty).ToUpperInvariant();
        if (k.Length == 0)
            return "Icon.Trophy";
        if (k.Contains("FLAME"))
            return "Icon.Flame";
        if (k.StartsWith("LEVEL"))
            return "Icon.Star";
        if (k.StartsWith("SPEND") || k.Contains("PURCHASE"))
            return "Icon.Coin";
        if (k.Contains("STORE") || k.Contains("WALLET"))
            return "Icon.Wallet";
        if (k.StartsWith("PLATFORM") || k.Contains("STEAM") || k.Contains("EPIC") || k.Contains("GOG")
            || k.Contains("XBOX") || k.Contains("VALDEMEX") || k.Contains("EA_") || k.Contains("ITCH")
            || k.Contains("CONNECTED") || k.Contains("PLATFORMS") || k.Contains("LIBRARY"))
            return "Icon.Globe";
        if (k.StartsWith("ADD") || k.StartsWith("LAUNCH"))
            return "Icon.Controller";
        if (k.StartsWith("BACKLOG") || k.StartsWith("DAILY") || k.Contains("CALENDAR"))
            return "Icon.Calendar";
        if (k.Contains("CHALLENGE"))
            return "Icon.Shield";
        if (k.Contains("COMPLETIONIST") || k.Contains("LEGEND") || k.Contains("MASTER") || k.Contains("TROPHY"))
            return "Icon.Trophy";
        return "Icon.Medal";
    }

    /// <summary>Resolves the achievement geometry from application resources, falling back to the trophy.</summary>
    public static Geometry ResolveGeometry(string keyOrCategory)
    {
        var geometryKey = GeometryKeyFor(keyOrCategory);
        // Falls back to the trophy resource, then to Geometry.Empty. The result is never null,
        // even with no running Application.
        if (Application.Current?.TryFindResource(geometryKey) is Geometry geometry)
            return geometry;
        return Application.Current?.TryFindResource("Icon.Trophy") as Geometry ?? Geometry.Empty;
    }

    /// <summary>
    /// Returns a brand-badge pack URI when the caller context (platform,
    /// category, achievement key) mentions a known catalog provider id /
    /// game-service name. Null means the caller should fall back to the
    /// geometry chain. The comparison uppercases the whole string and looks
    /// for substrings; callers are free to pass either the platform name,
    /// the achievement key string, or a free-form label.
    /// </summary>
    public static string? ResolveBrandLogoPack(params string[] contexts)
    {
        // Contexts are tried in argument order, and the first one that yields a badge wins. Null
        // or empty entries are skipped.
        if (contexts is null) return null;
        foreach (var raw in contexts)
        {
            var hit = ResolveBrandLogoForOne(raw);
            if (hit is not null) return hit;
        }
        return null;
    }

    /// <summary>
    /// Chip-oriented brand badge: Steam and Epic get their filter-chip
    /// artwork, anything else the brand badge or the app logo.
    /// </summary>
    public static string? ResolvePcPlatformChipLogo(string? platform)
    {
        // Only exact "Steam" and "Epic", ignoring case and surrounding spaces, get the chip
        // artwork. Every other value gets the substring brand match, and anything with no brand
        // falls back to the app logo, so the result is never null.
        var p = (platform ?? string.Empty).Trim();
        if (string.Equals(p, "Steam", StringComparison.OrdinalIgnoreCase))
            return SteamFilterChipLogoPack;
        if (string.Equals(p, "Epic", StringComparison.OrdinalIgnoreCase))
            return EpicFilterChipLogoPack;
        return ResolveBrandLogoPack(p) ?? EvmeRenLogoPack;
    }

    private static string? ResolveBrandLogoForOne(string? context)
    {
        var k = (context ?? string.Empty).ToUpperInvariant();
        if (k.Length == 0) return null;

        // Order matters because several brand tests are substring matches. The first matching
        // brand wins, so a context naming two services gets the earlier one.
        if (k.Contains("DISCORD")) return DiscordLogoPack;

        // Xbox before Steam/anything else because 'XBOX' can appear in
        // platform names such as 'Xbox Live'.
        if (k.Contains("XBOX")) return XboxLogoPack;
        if (k.Contains("STEAM")) return SteamLogoPack;
        if (k.Contains("EPIC")) return EpicLogoPack;
        if (k.Contains("GOG")) return GogLogoPack;
        // EA is matched only as a whole token ("EA", a leading "EA_" or an inner "_EA_") so words
        // that merely contain "EA" do not match.
        if (k.StartsWith("EA_") || k.Contains("_EA_") || k == "EA") return EaLogoPack;
        if (k.Contains("VALDEMEX") || k.Contains("VALLARA_")) return ValdemexLogoPack;
        if (k.Contains("ITCH")) return ItchLogoPack;
        if (k.Contains("BATTLENET") || k.Contains("BLIZZARD") || k.Contains("BNET")) return BattlenetLogoPack;
        // Riot: the id plus known title substrings.
        if (k.Contains("RIOT") || k.Contains("LEAGUE OF LEGENDS") || k.Contains("VALORANT") || k.Contains("TEAMFIGHT"))
            return RiotLogoPack;
        // PlayStation: PSN and PS4/PS5 contexts; retro and older Sony
        // platforms are excluded inside the matcher.
        if (IsPlayStationNetworkContext(k)) return PsnLogoPack;

        // RetroAchievements: anchored to 'RETROACHIEVEMENT' / 'RETRO' /
        // the bare 'RA' id / the 'RA_' key prefix.
        if (k.Contains("RETROACHIEVEMENT") || k.Contains("RETRO") || k == "RA" || k.StartsWith("RA_"))
            return RetroAchievementsLogoPack;

        // Generic 'we're inside EvmeRen' contexts: catch-all / CONNECT buckets.
        if (k.Contains("ALL_PLATFORM") || k.Contains("PLATFORMS") || k.Contains("CONNECTOR") ||
            k.StartsWith("CONNECT_") || k.Contains("EVMEREN") || k.Contains("EVMEREN"))
        {
            return EvmeRenLogoPack;
        }

        return null;
    }

    /// <summary>
    /// Expects the context already uppercased. Exclusions run before positive matches, so "PS3" or
    /// "PSP" never gets a badge even when "PSN" also appears.
    /// </summary>
    private static bool IsPlayStationNetworkContext(string k)
    {
        if (k.Length == 0) return false;
        // Retro and older Sony platforms never get the PSN badge.
        if (k.Contains("RETRO") || k.Contains("SONY") || k.Contains("PORTABLE")
            || k.Contains("VITA") || k.Contains("PSX") || k.Contains("PS1")
            || k.Contains("PS2") || k.Contains("PS3") || k.Contains("PSP")
            || k.Contains("PS ONE") || k.Contains("PLAYSTATION 1")
            || k.Contains("PLAYSTATION 2") || k.Contains("PLAYSTATION 3"))
        {
            return false;
        }

        // Bare 'PLAYSTATION' gets no PSN badge.
        if (k == "PLAYSTATION")
            return false;

        // PSN as a whole token.
        if (k == "PSN" || k.StartsWith("PSN_") || k.Contains("_PSN") || k.StartsWith("PSN ") || k.EndsWith(" PSN") || k.Contains(" PSN "))
            return true;

        // PS4 and PS5 qualify even without "PSN" or "PLAYSTATION" in the text.
        if (k.Contains("PS4") || k.Contains("PS5"))
            return true;

        // Any other string with 'PLAYSTATION' in it.
        return k.Contains("PLAYSTATION");
    }

    /// <summary>
    /// Returns the first candidate cover that resolves to an existing file
    /// on disk (absolute, or relative to the app base directory). Empty
    /// string means 'no usable cover': callers fall back to the geometry
    /// chain + brand badge.
    /// </summary>
    public static string FirstUsableCover(params string?[] paths)
    {
        // Tries candidates in order and returns the first path that exists on disk. Blank entries
        // and pack URIs are skipped.
        if (paths is null) return string.Empty;
        foreach (var candidate in paths)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            if (candidate.StartsWith("pack:", StringComparison.OrdinalIgnoreCase))
                continue;   // pack URIs are not files on disk
            try
            {
                // Relative paths are resolved against the app base directory, not the current
                // working directory.
                var path = Path.IsPathRooted(candidate)
                    ? candidate
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, candidate);
                if (File.Exists(path)) return path;
            }
            catch { /* surprising chars: try the next candidate */ }
        }
        return string.Empty;
    }
}
