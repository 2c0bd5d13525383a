/*
 * Turns store price quotes into display rows plus two summary strings. Rows orders quotes by
 * price, then by store name, and marks every row whose price equals the minimum. AllTimeLowText
 * and CheckedText each read one field across all quotes. All user-facing wording goes through the
 * localization lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse;

/// <summary>
/// Maps worker-supplied price quotes into sorted, display-ready rows. Cheapest store
/// first, and every row carrying the best price is flagged as cheapest.
/// </summary>
public static class PulsePriceTableMapper
{
    private static string Tr(string s) => LocalizationManager.Instance[s];

    public static List<PulsePriceRow> Rows(IReadOnlyList<PulsePriceQuote>? quotes)
    {
        var rows = new List<PulsePriceRow>();
        if (quotes == null || quotes.Count == 0)
            return rows;

        // Quotes with equal prices are sorted by store name using the current culture, ignoring
        // case.
        var ordered = quotes
            .OrderBy(q => q.PriceCents)
            .ThenBy(q => q.StoreName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // The list is sorted ascending, so the first price is the minimum. Every quote tied at
        // that price gets IsCheapest, not only the first.
        var best = ordered[0].PriceCents;

        foreach (var q in ordered)
        {
            var hasWas = PulseMoney.ShowWas(q.PriceCents, q.RetailCents);
            var hasDeal = q.SavingsPercent > 0;
            rows.Add(new PulsePriceRow
            {
                StoreName = q.StoreName ?? string.Empty,
                PriceText = q.PriceCents <= 0 ? Tr("FREE") : PulseMoney.FromCents(q.PriceCents),
                WasText = hasWas ? PulseMoney.FromCents(q.RetailCents) : string.Empty,
                HasWas = hasWas,
                DiscountText = hasDeal ? "-" + q.SavingsPercent.ToString(CultureInfo.InvariantCulture) + "%" : string.Empty,
                HasDiscount = hasDeal,
                DealUrl = q.DealUrl ?? string.Empty,
                HasLink = !string.IsNullOrWhiteSpace(q.DealUrl),
                IsCheapest = q.PriceCents == best,
            });
        }
        return rows;
    }

    /// <summary>"All-time low: $49.99" taken from the lowest historical-low any store reports,
    /// or empty when no store reports one.</summary>
    public static string AllTimeLowText(IReadOnlyList<PulsePriceQuote>? quotes)
    {
        if (quotes == null) return string.Empty;
        // The -1 sentinel stops Min from throwing when no quote has a historical low. Any negative
        // result therefore yields empty text.
        var low = quotes.Where(q => q.HistoricalLowCents.HasValue)
            .Select(q => q.HistoricalLowCents!.Value)
            .DefaultIfEmpty(-1)
            .Min();
        if (low < 0) return string.Empty;
        return string.Format(Tr("All-time low: {0}"), PulseMoney.FromCents(low));
    }

    /// <summary>"Prices checked 2 hours ago" computed from the newest fetched stamp among
    /// the quotes.</summary>
    public static string CheckedText(IReadOnlyList<PulsePriceQuote>? quotes)
    {
        if (quotes == null || quotes.Count == 0) return string.Empty;
        var fetched = quotes.Max(q => q.FetchedUtc);
        // If every quote carries the default timestamp, the age is meaningless and no text is
        // shown.
        if (fetched == default) return string.Empty;
        var age = DateTime.UtcNow - fetched;
        var mins = (int)age.TotalMinutes;
        var hours = (int)age.TotalHours;
        var days = Math.Max(1, (int)age.TotalDays);
        // Thresholds run in order: under 2 minutes shows "just now", under 60 shows minutes, under
        // 24 hours shows hours, and anything else shows days. For example, 150 seconds gives "2
        // minutes ago", 90 minutes gives "1 hour ago", and 50 hours gives "2 days ago".
        var when = age.TotalMinutes < 2
            ? Tr("just now")
            : age.TotalMinutes < 60
                ? string.Format(mins == 1 ? Tr("{0} minute ago") : Tr("{0} minutes ago"), mins)
                : age.TotalHours < 24
                    ? string.Format(hours == 1 ? Tr("{0} hour ago") : Tr("{0} hours ago"), hours)
                    : string.Format(days == 1 ? Tr("{0} day ago") : Tr("{0} days ago"), days);
        return string.Format(Tr("Prices checked {0}"), when);
    }
}
