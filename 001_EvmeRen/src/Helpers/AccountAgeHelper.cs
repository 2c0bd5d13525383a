/*
 * Turns an account "member since" value into a short localized age label such as "2 YEARS", "3
 * WEEKS" or "TODAY". The string overload parses through TryParseCreationDate and passes the date
 * to the DateTime overload. That overload reports only the largest whole unit that fits, trying
 * years, then months, then weeks, then days. DescribeYears formats a year count that is already
 * known, using the same year strings. Input that is unparseable, future or too early gives an
 * empty string, not an exception.
 */
using System;
using System.Globalization;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers;

public static class AccountAgeHelper
{
    /// <summary>
    /// Exact formats are tried in this order, so an ambiguous "03/04/2020" matches "MM/dd/yyyy"
    /// first and reads as March 4. Month-year forms such as "MM/yyyy" parse to day 1 of that month.
    /// </summary>
    private static readonly string[] KnownFormats =
    {
        "MM/dd/yyyy", "M/d/yyyy",
        "yyyy-MM-dd", "yyyy/MM/dd",
        "dd/MM/yyyy",
        "MMMM d, yyyy", "MMM d, yyyy", "d MMMM yyyy",
        "MM/yyyy", "M/yyyy", "yyyy/MM",
    };

    /// <summary>
    /// A parsed date in any earlier year is rejected, along with input that has no date part and so
    /// parses to year 1.
    /// </summary>
    private const int EarliestPlausibleYear = 1980;

    public static string Describe(string? memberSince)
    {
        // Any exception from parsing or localization becomes an empty string, so callers can bind
        // the result directly.
        try
        {
            if (!TryParseCreationDate(memberSince, out DateTime created)) return string.Empty;
            return Describe(created);
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string Describe(DateTime created)
    {
        // Only calendar dates in local time are compared, so the time of day never changes the
        // unit.
        DateTime now   = DateTime.Now.Date;
        DateTime start = created.Date;
        if (start > now) return string.Empty;

        int years = now.Year - start.Year;
        // Steps back a year if the anniversary hasn't arrived yet. Start 2020-06-15 and now
        // 2023-03-01 give 3, and 2023-06-15 is after now, so the label is "2 YEARS".
        if (start.AddYears(years) > now) years--;
        if (years >= 1)
            return years == 1
                ? LocalizationManager.Tr("1 YEAR")
                : string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} YEARS"), years);

        int months = (now.Year - start.Year) * 12 + now.Month - start.Month;
        // AddMonths clamps to the month's last day. Start 2024-01-31 and now 2024-02-29 give 1
        // month, because 2024-02-29 is not after now.
        if (start.AddMonths(months) > now) months--;
        if (months >= 1)
            return months == 1
                ? LocalizationManager.Tr("1 MONTH")
                : string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} MONTHS"), months);

        int days  = (int)(now - start).TotalDays;
        // Integer division, so 13 days gives 1 week and 6 days falls through to the day label.
        int weeks = days / 7;
        if (weeks >= 1)
            return weeks == 1
                ? LocalizationManager.Tr("1 WEEK")
                : string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} WEEKS"), weeks);

        if (days >= 1)
            return days == 1
                ? LocalizationManager.Tr("1 DAY")
                : string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} DAYS"), days);

        return LocalizationManager.Tr("TODAY");
    }

    public static string DescribeYears(int years)
    {
        // Zero or negative counts give an empty string rather than "0 YEARS".
        if (years <= 0) return string.Empty;
        return years == 1
            ? LocalizationManager.Tr("1 YEAR")
            : string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} YEARS"), years);
    }

    public static bool TryParseCreationDate(string? memberSince, out DateTime created)
    {
        created = default;
        string raw = (memberSince ?? string.Empty).Trim();
        if (raw.Length == 0) return false;
        if (string.Equals(raw, "N/A", StringComparison.OrdinalIgnoreCase)) return false;

        // Input made only of digits, commas, periods and spaces, such as "2019" or "1,234", is
        // treated as a bare number and rejected. Any other character, such as '/', '-' or a
        // letter, ends the scan.
        bool everyNumberIsYearOnly = true;
        bool anyDigit = false;
        foreach (char ch in raw)
        {
            if (char.IsDigit(ch)) { anyDigit = true; continue; }
            if (ch == ',' || ch == '.' || ch == ' ') continue;
            everyNumberIsYearOnly = false;
            break;
        }
        if (!anyDigit) return false;
        if (everyNumberIsYearOnly) return false;

        DateTimeStyles invStyle = DateTimeStyles.AllowLeadingWhite
                                | DateTimeStyles.AllowTrailingWhite
                                | DateTimeStyles.AllowInnerWhite
                                | DateTimeStyles.NoCurrentDateDefault;

        // The first attempt that succeeds wins: exact invariant, exact current culture, then
        // free-form invariant and current culture. A failed attempt still overwrites created, so
        // it is only meaningful when the method returns true.
        if (!DateTime.TryParseExact(raw, KnownFormats, CultureInfo.InvariantCulture, invStyle, out created)
         && !DateTime.TryParseExact(raw, KnownFormats, CultureInfo.CurrentCulture,   invStyle, out created)
         && !DateTime.TryParse     (raw,                CultureInfo.InvariantCulture, invStyle, out created)
         && !DateTime.TryParse     (raw,                CultureInfo.CurrentCulture,   invStyle, out created))
            return false;

        if (created.Year < EarliestPlausibleYear) return false;

        return true;
    }
}
