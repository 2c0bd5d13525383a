/*
 * Tells whether two game records sit on different Xbox consoles, and builds a name-key suffix that
 * sets Xbox 360 titles apart. Both rely on the private Xbox check and on
 * XboxEditionLabel.IsXbox360 for the edition.
 */
using System;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.GameAdding;

public static class ConsoleEditionGuard
{
    private const string Xbox360KeySuffix = "|xbox360";
    private const string XboxPlatform     = "Xbox";

    public static bool AreDifferentConsoles(string platformA, string editionA,
                                            string platformB, string editionB)
    {
        // Only two Xbox records can differ, so any other platform pair, including null or blank
        // ones, counts as the same console.
        if (!IsXbox(platformA) || !IsXbox(platformB)) return false;
        return XboxEditionLabel.IsXbox360(editionA) != XboxEditionLabel.IsXbox360(editionB);
    }

    public static bool AreDifferentConsoles(GameData? a, GameData? b)
    {
        if (a == null || b == null) return false;
        return AreDifferentConsoles(
            a.Platform, a.EffectivePlatformEdition,
            b.Platform, b.EffectivePlatformEdition);
    }

    /// <summary>
    /// The platform is trimmed and compared without regard to case, so " xbox " passes. Non-360 or
    /// non-Xbox games get an empty suffix, which leaves their keys unchanged.
    /// </summary>
    public static string NameKeySuffix(string? platform, string? edition)
        => IsXbox(platform) && XboxEditionLabel.IsXbox360(edition)
            ? Xbox360KeySuffix
            : string.Empty;

    public static string NameKeySuffix(GameData? game)
        => game == null ? string.Empty : NameKeySuffix(game.Platform, game.EffectivePlatformEdition);

    private static bool IsXbox(string? platform)
        => !string.IsNullOrWhiteSpace(platform)
        && string.Equals(platform.Trim(), XboxPlatform, StringComparison.OrdinalIgnoreCase);
}
