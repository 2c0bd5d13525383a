using System.Text;

namespace EvmeRen.Helpers;

/// <summary>
/// Splits a search box text into qualifier filters and free text. A word of the form
/// key:value with a known key (region, dev, year, tag, genre) becomes the filter "key:value";
/// a value may be quoted to hold spaces (dev:"Square Enix"). Everything else is free text.
/// </summary>
public static class SearchQueryParser
{
    private static readonly string[] Qualifiers = { "region", "dev", "year", "tag", "genre" };

    public static ParsedSearchQuery Parse(string? text)
    {
        var result = new ParsedSearchQuery();
        var free = new List<string>();
        foreach (var token in Tokenize(text ?? string.Empty))
        {
            int colon = token.IndexOf(':');
            string key = colon > 0 ? token.Substring(0, colon).ToLowerInvariant() : string.Empty;
            string value = colon > 0 ? token.Substring(colon + 1).Trim() : string.Empty;
            if (value.Length > 0 && Array.IndexOf(Qualifiers, key) >= 0)
                result.Filters.Add(key + ":" + value);
            else
                free.Add(token);
        }
        result.FreeText = string.Join(" ", free);
        return result;
    }

    // Whitespace-separated words; double quotes group a run of words and are dropped.
    private static IEnumerable<string> Tokenize(string text)
    {
        var sb = new StringBuilder();
        bool quoted = false;
        foreach (char c in text)
        {
            if (c == '"') { quoted = !quoted; continue; }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
                continue;
            }
            sb.Append(c);
        }
        if (sb.Length > 0) yield return sb.ToString();
    }
}
