/*
 * Turns combined top-seller chart entries into display rows for a list view, filling in localized
 * text, art, price, store link, sales and revenue figures, and per-store chart badges. Rows walks
 * the entries and hands each one to Row. Row builds a single row and calls ApplyBreakdown to fill
 * the store chips, the best-position label and the breakdown tooltip. It then assembles the row's
 * overall tooltip from those pieces. FriendlyName maps store keys to display names and is public,
 * so other code can use the same names.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse;

public static class PulseTopSellersMapper
{
    private static string Tr(string english) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(english);
    /// <summary>
    /// Keys are matched case-insensitively, so "STEAM" and "steam" both give "Steam"; the display
    /// names still pass through Tr when looked up.
    /// </summary>
    private static readonly Dictionary<string, string> FriendlyStoreNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["steam"] = "Steam",
        ["gog"] = "GOG",
        ["itch"] = "itch.io",
        ["xbox"] = "Xbox",
        ["vgchartz"] = "VGChartz",
        ["wikipedia"] = "Wikipedia",
    };

    public static List<PulseTopSellerRow> Rows(IReadOnlyList<PulseTopSellerEntry> entries)
    {
        var rows = new List<PulseTopSellerRow>();
        if (entries == null)
            return rows;

        // The index passed on is the position in entries with nulls counted, so a skipped null
        // entry still advances the alternating-row shading.
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (entry == null)
                continue;
            rows.Add(Row(entry, i));
        }
        return rows;
    }

    private static PulseTopSellerRow Row(PulseTopSellerEntry entry, int index)
    {
        var row = new PulseTopSellerRow
        {
            Rank = entry.Rank,
            Title = entry.Title ?? string.Empty,
            ImagePath = entry.CapsuleImageUrl ?? string.Empty,
            ArtTitle = entry.Title ?? string.Empty,
            ArtIndex = PulseArtPalette.IndexForTitle(entry.Title),
            IsAltRow = index % 2 == 1,
            IsFree = entry.IsFree,
            ChartedStoreCount = entry.ChartedStoreCount,
        };

        // Free wins over any price: a free entry shows the translated "FREE" even if PriceCents is
        // set; with neither, the price text is empty and is left out of the row tooltip.
        row.PriceText = entry.IsFree
            ? Tr("FREE")
            : entry.PriceCents.HasValue
                ? PulseMoney.FromCents(entry.PriceCents.Value)
                : string.Empty;

        var productUrl = entry.ProductUrl ?? string.Empty;
        // An explicit ProductUrl is kept; only when it is empty does a non-blank Steam app id
        // supply a store page URL, with the id escaped for use in the path.
        if (productUrl.Length == 0 && !string.IsNullOrWhiteSpace(entry.SteamAppId))
        {
            productUrl = "https://store.steampowered.com/app/" + System.Uri.EscapeDataString(entry.SteamAppId);
        }
        row.ProductUrl = productUrl;

        // Must run before RowTooltip is assembled below, because that tooltip reads
        // BreakdownTooltip.
        ApplyBreakdown(row, entry.Breakdown);

        row.UnitsSoldText = PulseUnitsSoldText.Text(entry.UnitsSold, entry.UnitsSoldIsEstimate);
        row.UnitsSoldTooltip = PulseUnitsSoldText.Tooltip(
            entry.UnitsSold,
            entry.UnitsSoldIsEstimate,
            entry.UnitsSoldSource,
            entry.UnitsSoldAsOfUtc,
            entry.UnitsSoldScope);

        row.RevenueText = PulseRevenueText.Text(entry.RevenueUsdCents, entry.RevenueIsEstimate);
        row.RevenueTooltip = PulseRevenueText.Tooltip(
            entry.RevenueUsdCents,
            entry.RevenueIsEstimate,
            entry.RevenueSource,
            entry.RevenueAsOfUtc);

        var parts = new List<string>();
        if (row.UnitsSoldText.Length > 0)
            parts.Add(row.UnitsSoldText);
        if (row.BreakdownTooltip.Length > 0)
            parts.Add(row.BreakdownTooltip);
        if (row.PriceText.Length > 0)
            parts.Add(row.PriceText);
        // The click hint is always added last, so the row tooltip is never empty even when units,
        // breakdown and price texts are all blank.
        parts.Add(Tr("Open this game's store page"));
        row.RowTooltip = string.Join(" · ", parts);

        return row;
    }

    private static void ApplyBreakdown(PulseTopSellerRow row, List<PulseTopSellerBreakdownEntry> breakdown)
    {
        if (breakdown == null || breakdown.Count == 0)
        {
            row.BestPositionText = "#" + row.Rank.ToString(CultureInfo.InvariantCulture);
            row.BreakdownTooltip = Tr("This game's own position on the combined chart");
            return;
        }

        // Entries without a source are dropped, and OrderBy is stable, so equal ranks keep their
        // input order; e.g. Steam #25, GOG #120, itch #4 sorts to itch #4, Steam #25, GOG #120,
        // and the chips follow that order.
        var entries = breakdown
            .Where(b => b != null && !string.IsNullOrWhiteSpace(b.Source))
            .OrderBy(b => b.Rank)
            .ToList();
        // Like the empty-breakdown branch above, this falls back to the row's own combined-chart
        // rank, e.g. "#7".
        if (entries.Count == 0)
        {
            row.BestPositionText = "#" + row.Rank.ToString(CultureInfo.InvariantCulture);
            row.BreakdownTooltip = Tr("This game's own position on the combined chart");
            return;
        }

        foreach (var entry in entries)
        {
            row.StoreBadges.Add(new PulseTopSellerStoreChip
            {
                SourceKey = entry.Source,
                FriendlyName = FriendlyName(entry.Source),
                Rank = entry.Rank,
            });
        }

        // The lowest rank number is the best placement, which gives "#4 on itch.io" in the example
        // above.
        var best = entries[0];
        row.BestPositionText = string.Format(Tr("#{0} on {1}"), best.Rank, FriendlyName(best.Source));

        if (entries.Count == 1)
        {
            var only = entries[0];
            row.BreakdownTooltip = $"{FriendlyName(only.Source)} #{only.Rank}";
        }
        else
        {
            // "Charted on 3 stores: Steam #25, GOG #120, itch.io #4"
            var parts = string.Join(", ", entries.Select(e => $"{FriendlyName(e.Source)} #{e.Rank}"));
            // The store count comes from the entry's ChartedStoreCount, not from how many
            // breakdown entries survived the filter.
            row.BreakdownTooltip = string.Format(Tr("Charted on {0} stores:"), row.ChartedStoreCount) + " " + parts;
        }
    }

    public static string FriendlyName(string sourceKey)
    {
        if (!string.IsNullOrWhiteSpace(sourceKey)
            && FriendlyStoreNames.TryGetValue(sourceKey, out var name))
        {
            return Tr(name);
        }
        // Unknown keys are returned unchanged and untranslated; a null key becomes an empty
        // string.
        return sourceKey ?? string.Empty;
    }
}
