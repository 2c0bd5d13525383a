using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers.Psn;

/// <summary>
/// Maps the <c>consolePlatform</c> token PSN attaches to each games/trophies row
/// into human-readable shelf and tile labels, in one place so callers cannot
/// drift apart.
/// </summary>
public static class PsnConsoleNames
{
    /// <summary>Stable human label used for shelf grouping and display names.</summary>
    public static string Friendly(string? consolePlatform)
    {
        var key = (consolePlatform ?? string.Empty).Trim();
        if (key.Length == 0)
        {
            // Blank tokens fall back to the generic label, just like unknown ones.
            return Tr("PlayStation");
        }

        if (Is(key, "PS5")) return Tr("PlayStation 5");
        if (Is(key, "PS4")) return Tr("PlayStation 4");
        if (Is(key, "PS3")) return Tr("PlayStation 3");
        if (Is(key, "PSVITA") || Is(key, "PS_VITA") || Is(key, "VITA")) return Tr("PlayStation Vita");
        if (Is(key, "PSPC") || Is(key, "PC")) return Tr("PlayStation on PC");
        if (Is(key, "PSNOW") || Is(key, "PS_NOW")) return Tr("PlayStation Plus streaming");
        if (Is(key, "MOBILE") || Is(key, "PSAPP")) return Tr("PlayStation App");

        return Tr("PlayStation");
    }

    /// <summary>Short badge text for tiles (stays ASCII for known consoles).</summary>
    public static string ShortBadge(string? consolePlatform)
    {
        var key = (consolePlatform ?? string.Empty).Trim();
        if (Is(key, "PS5")) return "PS5";
        if (Is(key, "PS4")) return "PS4";
        if (Is(key, "PS3")) return "PS3";
        // Unknown consoles get the localized generic badge, so only PS5, PS4 and PS3 badges stay
        // fixed ASCII.
        return Tr("PLAYSTATION");
    }

    private static bool Is(string value, string token) =>
        string.Equals(value, token, System.StringComparison.OrdinalIgnoreCase);

    private static string Tr(string key) => LocalizationManager.Tr(key);
}
