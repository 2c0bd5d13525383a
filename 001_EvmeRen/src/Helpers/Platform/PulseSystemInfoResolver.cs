using System.Globalization;
using EvmeRen.ViewModels.Retro;

namespace EvmeRen.Helpers.Platform;

/// <summary>
/// Builds the hover card for a store or system badge (Pulse game sheets) from the offline
/// SystemFactbook, with the badge's own logo as the card image.
/// </summary>
public static class PulseSystemInfoResolver
{
    /// <summary>Null when the token and display name match no known store or system.</summary>
    public static ConsoleInfoViewModel? Build(string? token, string? display)
    {
        if (!SystemLogoResolver.TryResolveKey(token, display, out var key, out var isStorefront)) return null;
        if (!SystemFactbook.TryGet(key, isStorefront, out var fact) || fact is null) return null;

        var logo = SystemLogoResolver.Resolve(token, display);
        return new ConsoleInfoViewModel
        {
            FullName = fact.FullName,
            ConsoleImagePath = logo.Length > 0 ? logo : null,
            Manufacturer = fact.Manufacturer,
            ReleaseYearText = fact.ReleaseYear is > 0 ? fact.ReleaseYear.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
            ReleaseDateText = FormatReleaseDate(fact),
            FlagshipTitle = fact.FlagshipTitle,
            History = fact.History
        };
    }

    // Day precision when known, else month, else the year alone.
    private static string FormatReleaseDate(SystemFact fact)
    {
        if (fact.ReleaseYear is not > 0) return string.Empty;
        int year = fact.ReleaseYear.Value;
        var culture = CultureInfo.CurrentCulture;
        try
        {
            if (fact.ReleaseMonth is >= 1 and <= 12)
            {
                int month = fact.ReleaseMonth.Value;
                if (fact.ReleaseDay is >= 1 && fact.ReleaseDay <= DateTime.DaysInMonth(year, month))
                    return new DateTime(year, month, fact.ReleaseDay.Value).ToString("MMMM d, yyyy", culture);
                return new DateTime(year, month, 1).ToString("MMMM yyyy", culture);
            }
        }
        catch { }
        return year.ToString(CultureInfo.InvariantCulture);
    }
}
