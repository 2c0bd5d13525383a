using System;
using System.Collections.Generic;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Single source of truth for platform presentation. The retro screen needs the *full*
/// name — manufacturer prefixed — in several contexts: banner, library-root row header,
/// recently-played card subtitle.
///
/// The platform catalog holds the manufacturer separately from the name (so platforms
/// can be re-grouped or re-labelled in one place); the composition rule lives here.
/// </summary>
public static class RetroPlatformDisplayName
{
    /// <summary>Explicit full-name overrides. Checked before any composition rule.</summary>
    private static readonly Dictionary<string, string> Overrides =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["snes"]      = "Super Nintendo Entertainment System",
            ["atari2600"] = "Atari 2600 VCS",
        };

    /// <summary>
    /// Platforms where prepending the manufacturer would read awkwardly or duplicate
    /// what's already in the name. Most platforms compose as "{Manufacturer} {Name}".
    /// </summary>
    private static readonly HashSet<string> NoMakerPrefix =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // ScummVM is a cross-platform engine, not authored by one company.
            "scummvm",
        };

    /// <summary>
    /// Full display label for <paramref name="platform"/>: an explicit override if one exists,
    /// otherwise the name prefixed with the manufacturer where that reads naturally.
    /// </summary>
    public static string Full(RetroPlatform? platform)
    {
        if (platform == null) return string.Empty;
        // BrandCase is applied after composing, so overrides are brand-cased as well.
        return BrandCase(Compose(platform));
    }

    private static string Compose(RetroPlatform platform)
    {
        if (Overrides.TryGetValue(platform.Id, out var explicitName)) return explicitName;

        var name = (platform.Name         ?? string.Empty).Trim();
        var maker = (platform.Manufacturer ?? string.Empty).Trim();

        // With no name, the manufacturer alone is shown, or an empty string when both are blank.
        if (string.IsNullOrEmpty(name)) return maker;
        if (string.IsNullOrEmpty(maker))  return name;
        if (NoMakerPrefix.Contains(platform.Id)) return name;

        // 'Various' is the catalog's "no single manufacturer" sentinel — prefixing it
        // would read as "Various DOS". Same idea for grouped makers separated by '/':
        // prefixing just one of them would be wrong.
        if (maker.Equals("Various", StringComparison.OrdinalIgnoreCase)) return name;
        // For example, a maker "Sega/Yamaha" leaves the name unprefixed.
        if (maker.Contains('/')) return name;

        // Already carries the maker in its name — don't double up.
        if (name.Contains(maker, StringComparison.OrdinalIgnoreCase)) return name;

        return maker + " " + name;
    }

    /// <summary>
    /// Tight in-chrome label for a stored system name, using the catalog's
    /// <see cref="RetroPlatform.ShortCode"/> when the name resolves to a platform that has one.
    /// Otherwise the trimmed input is returned unchanged.
    /// </summary>
    /// <remarks>
    /// The short code is routed through <see cref="BrandCase"/> so the catalog value itself
    /// stays untouched.
    /// </remarks>
    public static string Short(string? storedSystemName)
    {
        var trimmed = (storedSystemName ?? string.Empty).Trim();
        if (trimmed.Length == 0) return string.Empty;

        try
        {
            var catalog = App.Services?.GetService<RetroPlatformCatalog>();
            var platform = catalog?.FindByAlias(trimmed);
            if (platform != null && !string.IsNullOrWhiteSpace(platform.ShortCode))
                return BrandCase(platform.ShortCode);
        }
        catch { }

        return trimmed;
    }

    /// <summary>
    /// Short label for a stored system name; when the catalog has no short code for it,
    /// the name is passed through <see cref="LocalizationManager.Tr"/> instead.
    /// </summary>
    public static string ShortLocalized(string? storedSystemName)
    {
        var trimmed = (storedSystemName ?? string.Empty).Trim();
        if (trimmed.Length == 0) return string.Empty;
        var key = Short(trimmed);
        // Short() returns the input verbatim when the catalog has no result —
        // translate that instead.
        if (!string.Equals(key, trimmed, StringComparison.Ordinal)) return key;
        return LocalizationManager.Tr(trimmed);
    }

    /// <summary>
    /// Apply canonical platform-name capitalization at presentation time, so the
    /// underlying catalog values keep their stored casing.
    /// </summary>
    public static string BrandCase(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        // Word-boundary replace handles every "Sega X" composition
        // without sweeping up longer words that merely start with "Sega".
        return System.Text.RegularExpressions.Regex.Replace(text, @"\bSega\b", "SEGA");
    }
}
