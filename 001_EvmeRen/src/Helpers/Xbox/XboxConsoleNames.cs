using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers.Xbox;

/// <summary>
/// Maps the device <c>type</c> token Xbox presence attaches to a session (e.g. "XboxSeriesX")
/// into display labels, the Xbox counterpart of <see cref="Psn.PsnConsoleNames"/>.
/// </summary>
public static class XboxConsoleNames
{
    public static bool IsXboxToken(string? consolePlatform) =>
        (consolePlatform ?? string.Empty).Trim().StartsWith("Xbox", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Human label; blank and unknown tokens give the generic "Xbox".</summary>
    public static string Friendly(string? consolePlatform)
    {
        var key = (consolePlatform ?? string.Empty).Trim();
        if (Is(key, "XboxSeriesX")) return Tr("Xbox Series X");
        if (Is(key, "XboxSeriesS")) return Tr("Xbox Series S");
        if (Is(key, "XboxOne")) return Tr("Xbox One");
        if (Is(key, "Xbox360")) return Tr("Xbox 360");
        return Tr("Xbox");
    }

    /// <summary>Short badge text for tiles (ASCII for known consoles).</summary>
    public static string ShortBadge(string? consolePlatform)
    {
        var key = (consolePlatform ?? string.Empty).Trim();
        if (Is(key, "XboxSeriesX")) return "XSX";
        if (Is(key, "XboxSeriesS")) return "XSS";
        if (Is(key, "XboxOne")) return "XB1";
        if (Is(key, "Xbox360")) return "360";
        return Tr("XBOX");
    }

    private static bool Is(string value, string token) =>
        string.Equals(value, token, System.StringComparison.OrdinalIgnoreCase);

    private static string Tr(string key) => LocalizationManager.Tr(key);
}
