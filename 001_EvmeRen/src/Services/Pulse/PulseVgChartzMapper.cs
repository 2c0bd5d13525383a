/*
 * Builds a sales-ranked chart from top-seller entries, keeping only those with a positive
 * units-sold figure. RowsFromTopSellers gathers the main list and then the optional supplemental
 * list through Collect, which uses one set of dedupe keys for both lists. It then sorts by units
 * sold, caps the list and maps each entry to a row numbered by its new position.
 */
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse;

public static class PulseVgChartzMapper
{
    /// <summary>
    /// Upper bound on the rows returned after sorting, so only the 500 highest unit counts are
    /// kept.
    /// </summary>
    public const int MaxRows = 500;

    public static List<PulseVgChartzRow> RowsFromTopSellers(
        IReadOnlyList<PulseTopSellerEntry> entries,
        IReadOnlyList<PulseTopSellerEntry> supplemental = null)
    {
        var rows = new List<PulseVgChartzRow>();
        var seen = new HashSet<string>();
        var withUnits = new List<PulseTopSellerEntry>();

        // Main entries are collected first, so when a title appears in both lists the main list's
        // entry is kept; e.g. main "Halo" at 1,000 units wins over a supplemental "halo" at 2,000.
        Collect(entries, seen, withUnits);
        Collect(supplemental, seen, withUnits);

        // Reading Value is safe here because Collect only admits entries with a positive
        // UnitsSold; the stable sort keeps collection order for equal counts.
        withUnits = withUnits
            .OrderByDescending(e => e.UnitsSold.Value)
            .ToList();
        if (withUnits.Count > MaxRows)
            withUnits = withUnits.Take(MaxRows).ToList();

        for (int i = 0; i < withUnits.Count; i++)
            rows.Add(Row(withUnits[i], i));
        return rows;
    }

    private static string DedupeKey(PulseTopSellerEntry e)
    {
        if (!string.IsNullOrWhiteSpace(e.NormalizedTitle))
            return "t:" + e.NormalizedTitle.Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(e.Title))
            return "t:" + e.Title.Trim().ToLowerInvariant();
        // Untitled entries are keyed by object identity, and the "u:" prefix keeps those keys
        // apart from the "t:" title keys.
        return "u:" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(e);
    }

    private static PulseVgChartzRow Row(PulseTopSellerEntry entry, int index)
    {
        var row = new PulseVgChartzRow
        {
            Rank = index + 1,
            Title = entry.Title ?? string.Empty,
            ImagePath = entry.CapsuleImageUrl ?? string.Empty,
            ArtTitle = entry.Title ?? string.Empty,
            ArtIndex = PulseArtPalette.IndexForTitle(entry.Title),
            IsAltRow = index % 2 == 1,
            ProductUrl = entry.ProductUrl ?? string.Empty,
        };
        row.UnitsSoldText = PulseUnitsSoldText.Text(entry.UnitsSold, entry.UnitsSoldIsEstimate);
        row.UnitsSoldTooltip = PulseUnitsSoldText.Tooltip(
            entry.UnitsSold,
            entry.UnitsSoldIsEstimate,
            entry.UnitsSoldSource,
            entry.UnitsSoldAsOfUtc,
            entry.UnitsSoldScope);

        if (row.ProductUrl.Length == 0 && !string.IsNullOrWhiteSpace(entry.SteamAppId))
        {
            row.ProductUrl = "https://store.steampowered.com/app/" + System.Uri.EscapeDataString(entry.SteamAppId);
        }

        return row;
    }

    private static void Collect(
        IReadOnlyList<PulseTopSellerEntry> source,
        HashSet<string> seen,
        List<PulseTopSellerEntry> withUnits)
    {
        if (source == null)
            return;

        foreach (var e in source)
        {
            if (e == null || !e.UnitsSold.HasValue || e.UnitsSold.Value <= 0)
                continue;
            if (!seen.Add(DedupeKey(e)))
                continue;
            withUnits.Add(e);
        }
    }
}
