using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EvmeRen.Helpers.Retro;

// Turns a scraped release-date string into a year for the release filter and into display text,
// falling back past whatever it can't read.
public static class ReleaseDateHelper
{
    /// <summary>
    /// Four digits not touching other digits, so "19951" gives no match while "Q3 1995" gives 1995.
    /// </summary>
    private static readonly Regex YearRegex = new(@"(?<!\d)(\d{4})(?!\d)", RegexOptions.Compiled);

    public static int? GetYear(this string? releaseDate)
    {
        if (string.IsNullOrWhiteSpace(releaseDate)) return null;

        // Year > 1 rejects a parse that produced DateTime.MinValue-like results. Invariant culture
        // is tried first so ISO and US-style strings read the same on every machine.
        if (DateTime.TryParse(releaseDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) && parsed.Year > 1)
            return parsed.Year;
        // Some scrapers hand back a date in the user's OS locale rather than invariant.
        if (DateTime.TryParse(releaseDate, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed) && parsed.Year > 1)
            return parsed.Year;

        // Last resort for strings like "circa 1994"; the 1000-2999 range keeps stray four-digit
        // numbers outside plausible years out.
        var match = YearRegex.Match(releaseDate);
        if (match.Success && int.TryParse(match.Value, out var year) && year >= 1000 && year <= 2999)
            return year;

        return null;
    }

    // The date formatted by DateDisplayHelper, or the trimmed raw string if it doesn't parse as a date.
    public static string Display(string? releaseDate)
    {
        if (string.IsNullOrWhiteSpace(releaseDate)) return string.Empty;

        // Tries the same two cultures in the same order as GetYear, so the shown date and the
        // filtered year come from one parse.
        if (DateTime.TryParse(releaseDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ||
            DateTime.TryParse(releaseDate, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
            return DateDisplayHelper.Date(parsed);

        return releaseDate.Trim();
    }
}
