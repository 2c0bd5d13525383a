using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Helpers.Export;

/// <summary>
/// Lays out the Completed page's .xlsx export for <see cref="XlsxPackageWriter"/>: one sheet with a
/// title band (wordmark, count and total value), then a filterable table of the completions with
/// the same columns as the CSV export.
/// </summary>
internal static class CompletedWorkbookBuilder
{
    private const int BandRows = 3;

    public static List<XSheet> Build(List<CompletedGame> rows, byte[]? wordmark)
    {
        var columns = new[] { "Title", "System", "Developer", "Publisher", "Genre", "Released", "Completed",
            "Years Late", "100%", "Difficulty", "Region", "Value" }.Select(LocalizationManager.Tr).ToList();
        var sheet = new XSheet
        {
            Name = XlsxPackageWriter.SafeSheetName(LocalizationManager.Tr("Completed")),
            ColumnWidthsPx = new List<int> { 260, 140, 150, 150, 110, 90, 90, 80, 60, 90, 80, 90 },
            FreezeTopRows = BandRows + 1,
        };

        var band = new XRow { HeightPx = 48 };
        band.Cells.Add(XCell.Str(wordmark == null ? "EvmeRen" : string.Empty, XlsxStyleSheet.BandTitle));
        band.Cells.Add(XCell.Str(LocalizationManager.Tr("Games completed"), XlsxStyleSheet.BandLabel));
        band.Cells.Add(XCell.Num(rows.Count, XlsxStyleSheet.BandValueBig));
        band.Cells.Add(XCell.Str(LocalizationManager.Tr("Total value"), XlsxStyleSheet.BandLabel));
        band.Cells.Add(XCell.Num((double)rows.Sum(g => g.Value), XlsxStyleSheet.BandMoney));
        sheet.Rows.Add(band);
        sheet.Rows.Add(new XRow());
        sheet.Rows.Add(new XRow());
        if (wordmark is { Length: > 0 })
            sheet.Images.Add(new XImage { Col = 0, Row = 0, OffsetXPx = 8, OffsetYPx = 8, WidthPx = 160, HeightPx = 32, Bytes = wordmark });

        var header = new XRow();
        foreach (var c in columns) header.Cells.Add(XCell.Str(c, XlsxStyleSheet.Header));
        sheet.Rows.Add(header);

        for (int i = 0; i < rows.Count; i++)
        {
            var g = rows[i];
            bool a = i % 2 == 0;
            var row = new XRow();
            row.Cells.Add(XCell.Str(g.GameTitle, a ? XlsxStyleSheet.RowATitle : XlsxStyleSheet.RowBTitle));
            row.Cells.Add(XCell.Str(g.System, a ? XlsxStyleSheet.RowAText : XlsxStyleSheet.RowBText));
            row.Cells.Add(XCell.Str(g.Developer, a ? XlsxStyleSheet.RowAMuted : XlsxStyleSheet.RowBMuted));
            row.Cells.Add(XCell.Str(g.Publisher, a ? XlsxStyleSheet.RowAMuted : XlsxStyleSheet.RowBMuted));
            row.Cells.Add(XCell.Str(ValueTextLocalizer.Localize(g.Genre), a ? XlsxStyleSheet.RowAText : XlsxStyleSheet.RowBText));
            // Unknown release dates stay blank rather than 1/1/0001.
            row.Cells.Add(g.HasKnownReleaseDate
                ? XCell.Num(g.ReleaseDate.ToOADate(), a ? XlsxStyleSheet.RowADate : XlsxStyleSheet.RowBDate)
                : XCell.Blank(a ? XlsxStyleSheet.RowAText : XlsxStyleSheet.RowBText));
            row.Cells.Add(XCell.Num(g.CompletedDate.ToOADate(), a ? XlsxStyleSheet.RowADate : XlsxStyleSheet.RowBDate));
            row.Cells.Add(XCell.Num(g.YearsLate, a ? XlsxStyleSheet.RowANumber : XlsxStyleSheet.RowBNumber));
            row.Cells.Add(XCell.Str(LocalizationManager.Tr(g.HundredPercent ? "Yes" : "No"),
                g.HundredPercent ? (a ? XlsxStyleSheet.RowAGold : XlsxStyleSheet.RowBGold) : (a ? XlsxStyleSheet.RowATextCenter : XlsxStyleSheet.RowBTextCenter)));
            row.Cells.Add(XCell.Str(ValueTextLocalizer.Localize(g.Difficulty), a ? XlsxStyleSheet.RowAText : XlsxStyleSheet.RowBText));
            row.Cells.Add(XCell.Str(ValueTextLocalizer.Localize(g.Region), a ? XlsxStyleSheet.RowAText : XlsxStyleSheet.RowBText));
            row.Cells.Add(XCell.Num((double)g.Value, a ? XlsxStyleSheet.RowAMoney : XlsxStyleSheet.RowBMoney));
            sheet.Rows.Add(row);
        }

        int headerRow = BandRows + 1;
        sheet.Table = new XTable
        {
            HeaderRow = headerRow,
            // A table needs at least one body row; an empty export keeps one blank row.
            LastRow = headerRow + Math.Max(1, rows.Count),
            FirstCol = 1,
            LastCol = columns.Count,
            Name = "Completed",
            Columns = columns,
        };
        return new List<XSheet> { sheet };
    }
}
