using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// The deal row's rules: the sort picker's orders and the "+N more deals" footer.
/// </summary>
public static class PulseDealRowRules
{
    /// <summary>The feed's own order (best deal first).</summary>
    public const string RecommendedId = "recommended";
    public const string DiscountId = "discount";
    public const string PriceId = "price";

    /// <summary>
    /// Sorts deal tiles in place: biggest discount first, or lowest sale price first. The
    /// recommended (feed) order and unknown ids leave the list as it is; ties keep their order.
    /// </summary>
    public static void SortInPlace(List<PulseDealTile> deals, string sortId)
    {
        if (deals == null || deals.Count < 2) return;
        List<PulseDealTile> sorted;
        switch (sortId)
        {
            case DiscountId: sorted = deals.OrderByDescending(d => d.SavingsPercent).ToList(); break;
            case PriceId: sorted = deals.OrderBy(d => d.SalePriceCents).ToList(); break;
            default: return;
        }
        deals.Clear();
        deals.AddRange(sorted);
    }

    /// <summary>"+N more deals" for the deals past the shown ones; empty when there are none.</summary>
    public static string MoreDealsLabel(int shown, int total)
    {
        int more = total - shown;
        if (more <= 0) return string.Empty;
        return more == 1
            ? LocalizationManager.Tr("+1 more deal")
            : string.Format(LocalizationManager.Tr("+{0} more deals"), more);
    }
}
