using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers;

/// <summary>
/// Dynamic, language-aware search placeholder copy. Pure and stateless, fail-safe (never
/// throws — returns a bare count or empty string on any anomaly).
/// </summary>
public static class SearchPlaceholderTextBuilder
{
    /// <summary>Platform names spelled out at most; more than this collapses to no name.</summary>
    public const int MaxNamedPlatforms = 3;

    /// <summary>
    /// Builds the placeholder line: <c>SEARCH {N} {QUALIFIER} GAMES...</c> e.g.
    /// <c>SEARCH 3 NINTENDO 64 AND PS1 INSTALLED GAMES...</c>. No qualifier when nothing is
    /// narrowing (plain library).
    /// </summary>
    /// <param name="visibleCount">Current FILTERED result count.</param>
    /// <param name="libraryCount">Whole library size.</param>
    /// <param name="platformKeys">Active platform keys (possibly null/empty).</param>
    /// <param name="viewFilter">Active view tab key; null/empty == Library (no qualifier).</param>
    /// <param name="narrowingLabel">Static word naming what is narrowed (e.g. GENRE / RETRO),
    /// or null.</param>
    public static string Build(int visibleCount,
                               int libraryCount,
                               IReadOnlyCollection<string>? platformKeys,
                               string? viewFilter,
                               string? narrowingLabel = null)
    {
        try
        {
            var qualifier = BuildQualifier(platformKeys, viewFilter, narrowingLabel);
            // The filtered count is shown only when something narrows the view; otherwise the
            // whole library size, e.g. 120 games with no filter reads "SEARCH 120 GAMES...".
            var count = (HasPlatforms(platformKeys) || !string.IsNullOrWhiteSpace(narrowingLabel) || BuildViewWord(viewFilter).Length > 0)
                ? visibleCount
                : libraryCount;
            return string.IsNullOrEmpty(qualifier)
                ? string.Format(Tr("SEARCH {0} GAMES..."), count)
                : string.Format(Tr("SEARCH {0} {1} GAMES..."), count, qualifier);
        }
        catch
        {
            // Any formatting failure, such as a bad translated format string, falls back to the
            // library count, then to empty.
            try { return string.Format(Tr("SEARCH {0} GAMES..."), libraryCount); }
            catch { return string.Empty; }
        }
    }

    // "PLATFORM[ AND PLATFORM[, PLATFORM, AND PLATFORM]] [VIEW]"; empty when nothing to name.
    private static string BuildQualifier(IReadOnlyCollection<string>? platformKeys, string? viewFilter, string? narrowingLabel)
    {
        var platforms = BuildPlatformWords(platformKeys, narrowingLabel);
        var view = BuildViewWord(viewFilter);

        if (platforms.Length == 0) return view;
        if (view.Length == 0) return platforms;
        return platforms + " " + view;
    }

    /// <summary>
    /// 0 keys -> string.Empty; 1 key -> "PS1"; 2 -> "N64 AND PS1"; 3 -> "N64, PS1, AND DS";
    /// &gt;3 -> string.Empty (caller prints the bare count). Names come from
    /// PlatformDisplayNameConverter.ToDisplayName, uppercased and sorted Ordinal for a stable
    /// line. When narrowingLabel is set it takes the first name slot.
    /// </summary>
    private static string BuildPlatformWords(IReadOnlyCollection<string>? platformKeys, string? narrowingLabel)
    {
        var label = (narrowingLabel ?? string.Empty).Trim().ToUpperInvariant();
        var keyCount = platformKeys != null ? platformKeys.Count : 0;

        // No narrowing at all (platform chips + label) -> nothing to name.
        if (keyCount + (label.Length > 0 ? 1 : 0) == 0) return string.Empty;

        // Count once up front: >MaxNamedPlatforms platforms collapses to the bare count.
        if (keyCount + (label.Length > 0 ? 1 : 0) > MaxNamedPlatforms) return string.Empty;

        var names = (platformKeys ?? Array.Empty<string>())
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => PlatformDisplayNameConverter.ToDisplayName(k).ToUpperInvariant())
            .Where(n => n.Length > 0)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

        // The label goes first, ahead of the sorted platform names.
        if (label.Length > 0)
            names.Insert(0, label);

        return names.Count switch
        {
            0 => string.Empty,
            1 => names[0],
            2 => string.Format(Tr("{0} AND {1}"), names[0], names[1]),
            3 => string.Format(Tr("{0}, {1}, AND {2}"), names[0], names[1], names[2]),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Active view tab -> its localized word (e.g. INSTALLED); Library/unknown -> empty.
    /// </summary>
    private static string BuildViewWord(string? viewFilter)
    {
        // Keys match exactly after trimming; casing must match the tab key.
        return (viewFilter ?? string.Empty).Trim() switch
        {
            "Installed" => Tr("INSTALLED").ToUpperInvariant(),
            "NotInstalled" => Tr("NOT INSTALLED").ToUpperInvariant(),
            "Backlog" => Tr("BACKLOG").ToUpperInvariant(),
            "Completed" => Tr("COMPLETED").ToUpperInvariant(),
            "Hidden" => Tr("HIDDEN").ToUpperInvariant(),
            _ => string.Empty
        };
    }

    private static bool HasPlatforms(IReadOnlyCollection<string>? keys) => keys != null && keys.Count > 0;

    private static string Tr(string key) => LocalizationManager.Tr(key);
}
