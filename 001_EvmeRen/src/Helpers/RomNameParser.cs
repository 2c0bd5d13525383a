/*
 * Turns a ROM file name into display, sort and lookup titles plus region, version, subtitle and
 * disc number, using the regexes below on the name without its extension. Parse strips every
 * bracketed tag for CleanTitle but only square-bracket tags for MatchTitle, so region and disc
 * tags stay in the match key. GroupMultiDiscFiles runs Parse on each path and gathers the files
 * whose disc number is above zero under GetMultiDiscGroupKey. It returns groups of two or more
 * ahead of single files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvmeRen.Models.Retro;

namespace EvmeRen.Helpers;

public class ParsedRomName
{
    public string RawFileName { get; set; } = string.Empty;
    public string CleanTitle { get; set; } = string.Empty;
    public string SortTitle { get; set; } = string.Empty;
    public string MatchTitle { get; set; } = string.Empty;
    public RegionCode Region { get; set; } = RegionCode.Unknown;
    public string? Subtitle { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Zero when the name carries no disc tag; GroupMultiDiscFiles treats only values above zero as
    /// discs.
    /// </summary>
    public int DiscNumber { get; set; }
}

public static class RomNameParser
{
    /// <summary>
    /// Matches one parenthesized token only, so a combined tag such as (USA, Europe) leaves the
    /// region Unknown; ExtractRegion uses the first match.
    /// </summary>
    private static readonly Regex RegionPattern = new(
        @"\((USA|US|U|Europe|EUR|E|Japan|JPN|J|World|W|France|F|Germany|G|Spain|S|Italy|I|Korea|K|China|C|Brazil|B|Australia|A|Canada)\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BracketInfoPattern = new(
        @"\s*[\(\[\{][^\)\]\}]*[\)\]\}]",
        RegexOptions.Compiled);

    private static readonly Regex VersionPattern = new(
        @"\((?:Rev\s*|v|V)[\d\.]+[a-z]?\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ArticlePattern = new(
        @"^(The|A|An)\s+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex MultipleSpaces = new(
        @"\s{2,}",
        RegexOptions.Compiled);

    // Square-bracket annotations (tags such as [v3.clean], [f1]) are ROM dump info, not part
    // of the game's real title, so the match key strips them.
    private static readonly Regex SquareBracketInfo = new(
        @"\s*\[[^\]]*\]",
        RegexOptions.Compiled);

    /// <summary>
    /// Captures the number in tags such as (Disc 2 of 3) or [CD1]; the optional "of N" part is
    /// ignored.
    /// </summary>
    private static readonly Regex DiscPattern = new(
        @"[\(\[]\s*(?:Disc|Disk|CD)\s*(\d+)\s*(?:of\s*\d+)?\s*[\)\]]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static ParsedRomName Parse(string fileName)
    {
        var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
        var parsed = new ParsedRomName { RawFileName = fileName };

        parsed.Region = ExtractRegion(nameWithoutExt);
        parsed.Version = ExtractVersion(nameWithoutExt);

        // Drops every (), [] and {} group, so "Final Fantasy VII (USA) (Disc 1)" becomes "Final
        // Fantasy VII".
        var title = BracketInfoPattern.Replace(nameWithoutExt, "").Trim();
        title = MultipleSpaces.Replace(title, " ").Trim();

        if (title.Contains(" - "))
        {
            // The limit of two keeps later " - " pieces in the subtitle: "A - B - C" gives title
            // "A" and subtitle "B - C".
            var parts = title.Split(" - ", 2, StringSplitOptions.None);
            title = parts[0].Trim();
            if (parts.Length > 1)
                parsed.Subtitle = parts[1].Trim();
        }

        parsed.DiscNumber = ExtractDiscNumber(nameWithoutExt);

        parsed.CleanTitle = title;

        var sortTitle = ArticlePattern.Replace(title, "").Trim();
        // Falls back to the full title if removing the leading article left nothing.
        parsed.SortTitle = string.IsNullOrEmpty(sortTitle) ? title : sortTitle;

        // Match key = the file name with square-bracket tags removed, used for name lookup.
        var matchTitle = SquareBracketInfo.Replace(nameWithoutExt, "");
        // For the example above, MatchTitle stays "Final Fantasy VII (USA) (Disc 1)" because only
        // square-bracket tags are removed.
        matchTitle = MultipleSpaces.Replace(matchTitle, " ").Trim();
        parsed.MatchTitle = matchTitle;

        return parsed;
    }

    public static bool IsMultiDisc(string fileName)
    {
        var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
        return DiscPattern.IsMatch(nameWithoutExt);
    }

    public static int ExtractDiscNumber(string name)
    {
        var match = DiscPattern.Match(name);
        if (match.Success && int.TryParse(match.Groups[1].Value, out var num))
            return num;
        return 0;
    }

    /// <summary>
    /// For "Final Fantasy VII (USA) (Disc 1)" the key is "final fantasy vii||usa", where the empty
    /// middle is the null subtitle.
    /// </summary>
    public static string GetMultiDiscGroupKey(ParsedRomName parsed)
    {
        // Disc tags are already gone from CleanTitle and Subtitle, so every disc of one release
        // (same title, subtitle and region) shares this key.
        return $"{parsed.CleanTitle}|{parsed.Subtitle}|{parsed.Region}".ToLowerInvariant().Trim();
    }

    public static List<List<string>> GroupMultiDiscFiles(IEnumerable<string> filePaths)
    {
        var groups = new Dictionary<string, List<(string Path, int Disc)>>(StringComparer.OrdinalIgnoreCase);
        var singles = new List<List<string>>();

        foreach (var path in filePaths)
        {
            var parsed = Parse(Path.GetFileName(path));
            if (parsed.DiscNumber > 0)
            {
                var key = GetMultiDiscGroupKey(parsed);
                if (!groups.ContainsKey(key))
                    groups[key] = new List<(string, int)>();
                groups[key].Add((path, parsed.DiscNumber));
            }
            else
            {
                singles.Add(new List<string> { path });
            }
        }

        var result = new List<List<string>>();
        foreach (var kvp in groups.Values)
        {
            // A disc-tagged file with no partner is returned on its own, after the singles
            // collected in input order.
            if (kvp.Count < 2)
                singles.Add(new List<string> { kvp[0].Path });
            else
                result.Add(kvp.OrderBy(d => d.Disc).Select(d => d.Path).ToList());
        }

        // Multi-disc groups, each ordered by disc number, come before every single-file entry.
        result.AddRange(singles);
        return result;
    }

    private static RegionCode ExtractRegion(string name)
    {
        var match = RegionPattern.Match(name);
        if (!match.Success) return RegionCode.Unknown;

        // Single letters map too, so "(J)" gives Japan; Canada matches only by its full name.
        return match.Groups[1].Value.ToUpperInvariant() switch
        {
            "USA" or "US" or "U" => RegionCode.USA,
            "EUROPE" or "EUR" or "E" => RegionCode.Europe,
            "JAPAN" or "JPN" or "J" => RegionCode.Japan,
            "WORLD" or "W" => RegionCode.World,
            "FRANCE" or "F" => RegionCode.France,
            "GERMANY" or "G" => RegionCode.Germany,
            "SPAIN" or "S" => RegionCode.Spain,
            "ITALY" or "I" => RegionCode.Italy,
            "KOREA" or "K" => RegionCode.Korea,
            "CHINA" or "C" => RegionCode.China,
            "BRAZIL" or "B" => RegionCode.Brazil,
            "AUSTRALIA" or "A" => RegionCode.Australia,
            "CANADA" => RegionCode.Canada,
            _ => RegionCode.Unknown
        };
    }

    private static string? ExtractVersion(string name)
    {
        var match = VersionPattern.Match(name);
        // "(Rev 1)" yields "Rev 1" and "(v1.1)" yields "v1.1".
        return match.Success ? match.Value.Trim('(', ')') : null;
    }
}
