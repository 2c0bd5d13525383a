using System.Globalization;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Pulse;

namespace EvmeRen.Models.Pulse;

/// <summary>
/// Display rules for the Top Sellers units-sold figures — shared by both surfaces: no figure
/// → empty text (row never mounts the sub-line), never "0 sold".
/// </summary>
public static class PulseUnitsSoldText
{
    /// <summary>Runtime translation via the shared localization manager.</summary>
    private static string Tr(string english) => LocalizationManager.Tr(english);

    public static string Text(long? unitsSold, bool? isEstimate)
    {
        // Null, zero or negative counts give empty text, so "0 sold" can never appear.
        if (unitsSold is not > 0) return string.Empty;
        // The "{0} sold" template is translated before formatting, so languages can place the
        // number anywhere.
        var abbrev = string.Format(CultureInfo.CurrentCulture, Tr("{0} sold"), Abbreviate(unitsSold.Value));
        return isEstimate == true ? abbrev + " (" + Tr("estimated") + ")" : abbrev;
    }

    /// <summary>
    /// Tooltip naming the source, the scope and, when known, the as-of date: a figure labeled
    /// <i>estimated</i> is an estimate; a <i>Publisher-reported</i> figure is what the source
    /// said.
    /// </summary>
    public static string Tooltip(long? unitsSold, bool? isEstimate, string? sourceKey, DateTime? asOfUtc, string? scope = null)
    {
        // The tooltip uses the same positive-only gate as Text, so it exists only with a visible
        // sub-line.
        if (unitsSold is not > 0) return string.Empty;
        var source = string.IsNullOrWhiteSpace(sourceKey) ? string.Empty
            : PulseTopSellersMapper.FriendlyName(sourceKey);
        if (source.Length == 0) source = Tr("an undisclosed source");
        var estimated = isEstimate == true;
        // An empty date string also counts as no as-of, so the caveat is left out rather than
        // ending dangling.
        var asOf = asOfUtc.HasValue ? Helpers.DateDisplayHelper.Date(asOfUtc.Value) : string.Empty;
        var hasAsOf = asOf.Length > 0;
        // Scope-aware copy: all-platform lifetime figures say so; "pc" names PC copies.
        if (string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase))
        {
            return hasAsOf
                ? string.Format(CultureInfo.CurrentCulture,
                    estimated ? Tr("Estimated total units sold across all platforms, via {0}, as of {1}") : Tr("Total units sold across all platforms, via {0}, as of {1}"), source, asOf)
                : string.Format(CultureInfo.CurrentCulture,
                    estimated ? Tr("Estimated total units sold across all platforms, via {0}") : Tr("Total units sold across all platforms, via {0}"), source);
        }
        if (string.Equals(scope, "pc", StringComparison.OrdinalIgnoreCase))
        {
            return hasAsOf
                ? string.Format(CultureInfo.CurrentCulture,
                    estimated ? Tr("Estimated PC copies sold, via {0}, as of {1}") : Tr("PC copies sold, via {0}, as of {1}"), source, asOf)
                : string.Format(CultureInfo.CurrentCulture,
                    estimated ? Tr("Estimated PC copies sold, via {0}") : Tr("PC copies sold, via {0}"), source);
        }
        // Unknown or missing scope uses the same wording as the revenue tooltip.
        return hasAsOf
            ? string.Format(CultureInfo.CurrentCulture,
                estimated ? Tr("Estimated figure via {0}, as of {1}") : Tr("Publisher-reported figure via {0}, as of {1}"), source, asOf)
            : string.Format(CultureInfo.CurrentCulture,
                estimated ? Tr("Estimated figure via {0}") : Tr("Publisher-reported figure via {0}"), source);
    }

    /// <summary>1.2B / 1.25M / 4.5K / 812 — unit-count abbreviation (up to two decimals, current
    /// culture).</summary>
    private static string Abbreviate(long units)
    {
        // The double copy only picks the band; division below also uses double, so the two
        // decimals are rounded.
        var abs = Math.Abs((double)units);
        // Example: 1250000 units becomes 1.25 then "1.25M"; 4500 becomes "4.5K" with culture
        // digits.
        if (abs >= 1_000_000_000) return (units / 1_000_000_000d).ToString("0.##", CultureInfo.CurrentCulture) + "B";
        if (abs >= 1_000_000) return (units / 1_000_000d).ToString("0.##", CultureInfo.CurrentCulture) + "M";
        if (abs >= 1_000) return (units / 1_000d).ToString("0.##", CultureInfo.CurrentCulture) + "K";
        // Below a thousand, N0 prints the whole number with culture grouping, like 812.
        return units.ToString("N0", CultureInfo.CurrentCulture);
    }
}
