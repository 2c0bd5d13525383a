using System;
using System.Globalization;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// Maps a search-result title to one of N stable "art" tiles
/// (PulseArt1..PulseArtN brushes). Deterministic:
/// same title + same tile count always yield the same tile, across runs and
/// machines (FNV-1a over lowercased chars — deliberately NOT
/// string.GetHashCode, which is randomized per process on .NET), so an
/// item's artwork never reshuffles while the window is open.
/// </summary>
public static class PulseArtPalette
{
    /// <summary>
    /// Number of PulseArt tile brushes defined in the resources. Changing the
    /// count means adding or removing brushes there as well.
    /// </summary>
    public const int TileCount = 12;

    // FNV-1a 32-bit constants.
    private const uint FnvOffsetBasis = 2166136261u;
    /// <summary>
    /// Changing either constant reassigns every title to a different tile.
    /// </summary>
    private const uint FnvPrime = 16777619u;

    /// <summary>
    /// 1-based tile index for a title, in the range 1..<see cref="TileCount"/>.
    /// Null/empty/whitespace titles yield tile 1.
    /// </summary>
    public static int IndexForTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return 1;

        uint hash = FnvOffsetBasis;
        foreach (var ch in title)
        {
            // Lowercased so that titles differing only in case share a tile.
            var c = char.ToLowerInvariant(ch);
            // Each UTF-16 unit is XORed in whole, not byte by byte as in byte-wise FNV-1a.
            hash ^= c;
            hash *= FnvPrime;
        }

        // The unsigned modulo can't go negative; the result is in 1..12.
        return (int)(hash % TileCount) + 1;
    }

    /// <summary>
    /// Resource-dictionary key for a title's art brush, e.g. "PulseArt7".
    /// Use as a <c>DynamicResource</c> key so tile colours follow theme swaps.
    /// </summary>
    public static string BrushKeyForTitle(string? title) =>
        "PulseArt" + IndexForTitle(title).ToString(CultureInfo.InvariantCulture);

    /// <summary>Brush key for an already-computed tile index (out-of-range
    /// indexes fall back to tile 1).</summary>
    public static string BrushKeyForIndex(int index)
    {
        if (index < 1 || index > TileCount)
            index = 1;
        return "PulseArt" + index.ToString(CultureInfo.InvariantCulture);
    }
}
