/*
 * Reads the dat text one trimmed line at a time, collecting the current game's crc, title and
 * value of the requested field, and writes them into three lookup tables each time a new game
 * header appears and once more at the end. Callers then look up a value by crc, by exact title, or
 * by lowercase title with bracketed tags removed. When games sharing such a base title disagree on
 * the value, that key holds a marker, and BaseName answers null for it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Parses a ClrMamePro-style libretro-database <c>.dat</c> into a <see cref="CategoryIndex"/> keyed by <c>rom crc</c>
/// and by <c>comment</c>/<c>name</c> title.
/// </summary>
public static class ClrMameProDatParser
{
    /// <summary>
    /// Stored in ByBaseName once two games with the same base title carry different values;
    /// BaseName returns null for it.
    /// </summary>
    internal const string AmbiguousMarker = "\0AMBIGUOUS";

    private static readonly Regex CrcRegex = new(
        @"\bcrc\s+([0-9A-Fa-f]+)",
        RegexOptions.Compiled);

    private static readonly Regex QuotedRegex = new(
        "\"([^\"]*)\"",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches one tag opened by "(" or "[" and closed by ")" or "]", so a mixed pair like "(x]" is
    /// removed too.
    /// </summary>
    private static readonly Regex ParenTagRegex = new(
        @"[\(\[][^\)\]]*[\)\]]",
        RegexOptions.Compiled);

    private static readonly Regex WhitespaceRegex = new(
        @"\s+",
        RegexOptions.Compiled);

    /// <summary>
    /// Builds the key that ByBaseName uses, e.g. "Sonic (USA) [!]" becomes "Sonic" plus spaces,
    /// which collapse and trim to "sonic".
    /// </summary>
    public static string StripRegion(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return string.Empty;
        string result = ParenTagRegex.Replace(title, " ");
        result = WhitespaceRegex.Replace(result, " ").Trim();
        return result.ToLowerInvariant();
    }

    public static CategoryIndex Parse(string datText, string field)
    {
        var index = new CategoryIndex();
        if (string.IsNullOrWhiteSpace(datText) || string.IsNullOrWhiteSpace(field)) return index;

        // Escaping makes any regex characters in the field name literal; both patterns are rebuilt
        // on every call.
        var fieldQuoted = new Regex(
            Regex.Escape(field) + @"\s+""([^""]*)""",
            RegexOptions.Compiled);
        var fieldUnquoted = new Regex(
            Regex.Escape(field) + @"\s+(\S+)",
            RegexOptions.Compiled);

        string? currentValue = null;
        string? currentCrc = null;
        string? currentTitle = null;

        // Writes nothing unless a field value was found, so a game with a crc but no value adds no
        // entries. ByCrc and ByName overwrite on duplicate keys, so the last game wins.
        void emitAndReset()
        {
            if (!string.IsNullOrEmpty(currentValue))
            {
                if (!string.IsNullOrEmpty(currentCrc))
                    index.ByCrc[currentCrc] = currentValue;

                if (!string.IsNullOrEmpty(currentTitle))
                {
                    index.ByName[currentTitle] = currentValue;

                    string baseName = StripRegion(currentTitle);
                    if (baseName.Length > 0)
                    {
                        // Example: "Tetris (USA)" with "Puzzle", then "Tetris (Japan)" with
                        // "puzzle", keeps the entry because the comparison ignores case; a later
                        // "Action" turns it into the marker, and it stays that way.
                        if (index.ByBaseName.TryGetValue(baseName, out var existing))
                        {
                            if (existing != AmbiguousMarker
                                && !string.Equals(existing, currentValue, StringComparison.OrdinalIgnoreCase))
                            {
                                index.ByBaseName[baseName] = AmbiguousMarker;
                            }
                        }
                        else
                        {
                            index.ByBaseName[baseName] = currentValue;
                        }
                    }
                }
            }

            currentValue = null;
            currentCrc = null;
            currentTitle = null;
        }

        // Trim also strips the "\r" left behind by "\r\n" line endings.
        foreach (string rawLine in datText.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0) continue;

            // Flushes the previous game before starting a new one; lines before the first header
            // are flushed as an entry of their own.
            if (line.StartsWith("game (", StringComparison.Ordinal) ||
                line.StartsWith("game(", StringComparison.Ordinal) ||
                line.Equals("game", StringComparison.Ordinal))
            {
                emitAndReset();
                continue;
            }

            // Any line starting with "rom" is consumed here, and the last crc seen in a game
            // overwrites earlier ones.
            if (line.StartsWith("rom", StringComparison.Ordinal))
            {
                var crcMatch = CrcRegex.Match(line);
                if (crcMatch.Success)
                    currentCrc = crcMatch.Groups[1].Value.Trim().ToLowerInvariant();
                continue;
            }

            // The first quoted comment or name line in a game becomes its title, and later ones
            // are ignored.
            if (currentTitle is null &&
                (line.StartsWith("comment ", StringComparison.Ordinal) ||
                 line.StartsWith("comment\t", StringComparison.Ordinal) ||
                 line.StartsWith("name ", StringComparison.Ordinal) ||
                 line.StartsWith("name\t", StringComparison.Ordinal)))
            {
                var titleMatch = QuotedRegex.Match(line);
                if (titleMatch.Success)
                {
                    currentTitle = titleMatch.Groups[1].Value.Trim();
                    continue;
                }
            }

            // Only the first usable field line counts. The quoted form is tried first, then the
            // first non-space token; an empty quoted value leaves the slot open for a later line.
            if (currentValue is null &&
                (line.StartsWith(field + " ", StringComparison.Ordinal) ||
                 line.StartsWith(field + "\t", StringComparison.Ordinal)))
            {
                var quoted = fieldQuoted.Match(line);
                if (quoted.Success)
                {
                    string v = quoted.Groups[1].Value.Trim();
                    if (v.Length > 0) currentValue = v;
                    continue;
                }

                var unquoted = fieldUnquoted.Match(line);
                if (unquoted.Success)
                {
                    string v = unquoted.Groups[1].Value.Trim();
                    if (v.Length > 0) currentValue = v;
                }
            }
        }

        // Flushes the last game, which has no header after it to trigger the write.
        emitAndReset();
        return index;
    }

    public sealed class CategoryIndex
    {
        public Dictionary<string, string> ByCrc { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> ByName { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> ByBaseName { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public string? Crc(string? crcLower) =>
            string.IsNullOrEmpty(crcLower) ? null :
                (ByCrc.TryGetValue(crcLower, out var v) ? v : null);

        public string? Name(string? title) =>
            string.IsNullOrEmpty(title) ? null :
                (ByName.TryGetValue(title, out var v) ? v : null);

        public string? BaseName(string? baseLower)
        {
            if (string.IsNullOrEmpty(baseLower)) return null;
            if (!ByBaseName.TryGetValue(baseLower, out var v)) return null;
            // Ambiguous base titles give null, the same result as a missing key.
            if (v == AmbiguousMarker) return null;
            return v;
        }
    }
}
