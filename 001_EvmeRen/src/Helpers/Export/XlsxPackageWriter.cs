/*
 * Builds an .xlsx workbook by hand from an in-memory model of sheets, rows, cells, tables, images
 * and links, writing each package part as an XML string into a zip archive. Write emits the
 * package-level parts first. It then writes each sheet's worksheet, its relationships, an optional
 * table, an optional drawing and the raw image bytes. Parts find each other through fixed names
 * (sheetN, tableN, drawingN, sNimgM) and relationship ids such as rIdLinkN or rIdImgN, so the code
 * that writes an id and the code that writes its target must stay in step. Each cell's style
 * number indexes the cellXfs list that XlsxStyleSheet.Build writes in the order of its constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace EvmeRen.Helpers.Export;

/// <summary>
/// Writes a minimal .xlsx package (a zipped set of XML parts) using only the BCL. Supports the
/// features the exporter uses: styled cells with a small built-in style set, column
/// widths, gridlines-off, a frozen title band, a formatted table (with autofilter) per page, and
/// anchored images (PNG, JPEG or BMP bytes supplied by the caller).
///
/// Strings go through inlineStr cells (no shared-string table), which keeps the writer small and
/// avoids a whole class of index bookkeeping; file size is irrelevant at this data size.
/// </summary>
internal static class XlsxPackageWriter
{
    // 1 px at 96 DPI = 9525 EMU. The anchored images are sized in screen pixels via the ext
    // cx/cy, which Excel displays with the same meaning.
    private const int EmuPerPixel = 9525;
    // Excel's default font (Calibri 11) has a maximum digit width of 7px, and a cell adds 5px
    // of padding split across both sides. Widths are stored in characters, so the px-to-char
    // conversion divides out that fixed overhead.
    private const double MaxDigitWidthPx = 7.0;
    /// <summary>
    /// With these two constants, ColumnWidthFor(100) gives (100 - 5) / 7 = 13.5714..., rounded up
    /// at the fourth decimal to 13.5715. RenderedWidthPx(100) then gives (int)(13.5715 * 7 + 5) =
    /// 100, because rounding up keeps the truncation from losing a pixel. Anything under 12 px
    /// clamps to one character, so RenderedWidthPx(3) is 12.
    /// </summary>
    private const double CellPaddingPx = 5.0;

    /// <summary>
    /// Column width in characters that Excel renders (by its fixed Calibri formula) as
    /// approximately <paramref name="px"/> pixels, so rules authored in pixels stay deterministic
    /// across every sheet.
    /// </summary>
    public static double ColumnWidthFor(int px) =>
        Math.Ceiling(Math.Max(1, (px - CellPaddingPx) / MaxDigitWidthPx) * 10000) / 10000;

    /// <summary>
    /// What a column authored in <paramref name="px"/> pixels renders as under Excel's column
    /// colWidth formula, for checking that a table's columns still sum to the page.
    /// </summary>
    public static int RenderedWidthPx(int px) => (int)(ColumnWidthFor(px) * MaxDigitWidthPx + CellPaddingPx);

    /// <summary>
    /// Creates or overwrites the file at path in one pass, and the archive is finished when both
    /// using declarations end. Sheets are numbered by list position from 1, the same numbering
    /// ContentTypes, Workbook and WorkbookRels use, so the list must not change between those calls
    /// and the loop. SheetNumber is set here before DrawingRels runs, because DrawingRels reads it
    /// to name media targets.
    /// </summary>
    public static void Write(string path, IReadOnlyList<XSheet> sheets)
    {
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create);

        // [Content_Types].xml must declare a type for every part, by extension or by explicit
        // override, so any new part written below needs a matching entry there.
        Put(zip, "[Content_Types].xml", ContentTypes(sheets));
        Put(zip, "_rels/.rels", RootRels());
        Put(zip, "xl/workbook.xml", Workbook(sheets));
        Put(zip, "xl/_rels/workbook.xml.rels", WorkbookRels(sheets));
        // Styles are shared by every sheet, so they are written once at the package level rather
        // than per sheet. This keeps per-sheet styling to choosing a style index.
        Put(zip, "xl/styles.xml", XlsxStyleSheet.Build());

        // tableCounter gives each table a workbook-wide id while the part name uses the sheet
        // number. If only sheets 2 and 5 have tables, this writes table2.xml with id 1 and
        // table5.xml with id 2.
        int tableCounter = 0;
        for (int i = 0; i < sheets.Count; i++)
        {
            var sheet = sheets[i];
            int sheetNo = i + 1;
            sheet.SheetNumber = sheetNo;
            Put(zip, $"xl/worksheets/sheet{sheetNo}.xml", Sheet(sheet));
            Put(zip, $"xl/worksheets/_rels/sheet{sheetNo}.xml.rels", SheetRels(sheet, sheetNo));

            if (sheet.Table != null)
            {
                tableCounter++;
                Put(zip, $"xl/tables/table{sheetNo}.xml", Table(sheet.Table, tableCounter));
            }

            // Drawing and media parts are written only for sheets with images, the same test
            // ContentTypes, Sheet and SheetRels use to reference them.
            if (sheet.Images.Count > 0)
            {
                Put(zip, $"xl/drawings/drawing{sheetNo}.xml", Drawing(sheet));
                Put(zip, $"xl/drawings/_rels/drawing{sheetNo}.xml.rels", DrawingRels(sheet));
                for (int imgIndex = 0; imgIndex < sheet.Images.Count; imgIndex++)
                {
                    var img = sheet.Images[imgIndex];
                    // The media name s{sheetNo}img{n}.{Kind} must equal the target DrawingRels
                    // writes. Kind also serves as the file extension, so only png, jpeg or bmp get
                    // a content type from ContentTypes. The bytes are copied as given.
                    var entry = zip.CreateEntry($"xl/media/s{sheetNo}img{imgIndex + 1}.{img.Kind}", CompressionLevel.Fastest);
                    using var stream = entry.Open();
                    stream.Write(img.Bytes, 0, img.Bytes.Length);
                }
            }
        }
    }

    /// <summary>
    /// Encodes each part as UTF-8 without a byte-order mark, matching the encoding named in every
    /// XML declaration these generators write.
    /// </summary>
    private static void Put(ZipArchive zip, string name, string xml)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var stream = entry.Open();
        var data = new UTF8Encoding(false).GetBytes(xml);
        stream.Write(data, 0, data.Length);
    }

    private static string ContentTypes(IReadOnlyList<XSheet> sheets)
    {
        var sb = new StringBuilder();
        sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
        sb.Append(@"<Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types"">");
        // Default entries cover every .rels and .xml part and the three image extensions. The
        // Overrides below give the typed parts their specific content types, and an Override wins
        // over a Default for its part name.
        sb.Append(@"<Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml""/>");
        sb.Append(@"<Default Extension=""xml"" ContentType=""application/xml""/>");
        sb.Append(@"<Default Extension=""png"" ContentType=""image/png""/>");
        sb.Append(@"<Default Extension=""jpeg"" ContentType=""image/jpeg""/>");
        sb.Append(@"<Default Extension=""bmp"" ContentType=""image/bmp""/>");
        sb.Append(@"<Override PartName=""/xl/workbook.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml""/>");
        sb.Append(@"<Override PartName=""/xl/styles.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml""/>");
        // The per-sheet overrides use the same conditions Write uses when creating table and
        // drawing parts, so a part is declared exactly when it exists.
        for (int i = 0; i < sheets.Count; i++)
        {
            int n = i + 1;
            sb.Append(@"<Override PartName=""/xl/worksheets/sheet").Append(n).Append(@".xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml""/>");
            if (sheets[i].Table != null)
                sb.Append(@"<Override PartName=""/xl/tables/table").Append(n).Append(@".xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.table+xml""/>");
            if (sheets[i].Images.Count > 0)
                sb.Append(@"<Override PartName=""/xl/drawings/drawing").Append(n).Append(@".xml"" ContentType=""application/vnd.openxmlformats-officedocument.drawing+xml""/>");
        }
        sb.Append("</Types>");
        return sb.ToString();
    }

    /// <summary>
    /// The package root has a single relationship, pointing at the workbook part.
    /// </summary>
    private static string RootRels() =>
        @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>" +
        @"<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships"">" +
        @"<Relationship Id=""rId1"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"" Target=""xl/workbook.xml""/>" +
        @"</Relationships>";

    private static string Workbook(IReadOnlyList<XSheet> sheets)
    {
        var sb = new StringBuilder();
        sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
        sb.Append(@"<workbook xmlns=""http://schemas.openxmlformats.org/spreadsheetml/2006/main"" " +
                  @"xmlns:r=""http://schemas.openxmlformats.org/officeDocument/2006/relationships""><sheets>");
        // sheetId and r:id both use the 1-based position, and rIdN must match the worksheet
        // relationship WorkbookRels writes for sheetN.xml. Names are cleaned by SafeSheetName and
        // then escaped, so Q1/Q2 appears as Q1 Q2.
        for (int i = 0; i < sheets.Count; i++)
            sb.Append(@"<sheet name=""").Append(Esc(SafeSheetName(sheets[i].Name))).Append(@""" sheetId=""").Append(i + 1)
              .Append(@""" r:id=""rId").Append(i + 1).Append(@"""/>");
        sb.Append("</sheets></workbook>");
        return sb.ToString();
    }

    private static string WorkbookRels(IReadOnlyList<XSheet> sheets)
    {
        var sb = new StringBuilder();
        sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
        sb.Append(@"<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships"">");
        for (int i = 0; i < sheets.Count; i++)
            sb.Append(@"<Relationship Id=""rId").Append(i + 1)
              .Append(@""" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"" Target=""worksheets/sheet")
              .Append(i + 1).Append(@".xml""/>");
        // The styles relationship uses a non-numeric id, so it cannot collide with the rId1..rIdN
        // worksheet ids whatever the sheet count.
        sb.Append(@"<Relationship Id=""rIdStyles"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles"" Target=""styles.xml""/>");
        sb.Append("</Relationships>");
        return sb.ToString();
    }

    private static string Sheet(XSheet sheet)
    {
        var sb = new StringBuilder();
        sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
        sb.Append(@"<worksheet xmlns=""http://schemas.openxmlformats.org/spreadsheetml/2006/main"" " +
                  @"xmlns:r=""http://schemas.openxmlformats.org/officeDocument/2006/relationships"">");

        // showGridLines=0 gives the flat dark-canvas look: cell fills are the only thing
        // visible.
        sb.Append(@"<sheetPr><tabColor rgb=""FF00C853""/></sheetPr>");
        sb.Append(@"<sheetViews><sheetView showGridLines=""0"" workbookViewId=""0"">");
        // With FreezeTopRows at 3 the pane splits after row 3 and scrolling starts at A4; with 0
        // no pane is written and nothing is frozen.
        if (sheet.FreezeTopRows > 0)
            sb.Append(@"<pane ySplit=""").Append(sheet.FreezeTopRows).Append(@""" topLeftCell=""A")
              .Append(sheet.FreezeTopRows + 1).Append(@""" activePane=""bottomLeft"" state=""frozen""/>");
        sb.Append("</sheetView></sheetViews>");
        sb.Append(@"<sheetFormatPr defaultRowHeight=""15""/>");

        // Column definitions are written only when widths were given. Each declared column gets a
        // custom width and the Canvas style, so its empty cells still show the page fill.
        if (sheet.ColumnWidthsPx.Count > 0)
        {
            sb.Append("<cols>");
            for (int i = 0; i < sheet.ColumnWidthsPx.Count; i++)
            {
                // Widths arrive in pixels. For example, 68 px becomes (68 - 5) / 7 = 9 characters,
                // written with up to four decimals in invariant culture so a comma-decimal locale
                // cannot corrupt the attribute.
                double chars = ColumnWidthFor(sheet.ColumnWidthsPx[i]);
                sb.Append(@"<col min=""").Append(i + 1).Append(@""" max=""").Append(i + 1)
                  .Append(@""" width=""").Append(chars.ToString("0.####", CultureInfo.InvariantCulture))
                  .Append(@""" customWidth=""1"" style=""").Append(XlsxStyleSheet.Canvas).Append(@"""/>");
            }
            // Columns beyond the declared ones still need the page colour so the canvas extends
            // past the last named column.
            sb.Append(@"<col min=""").Append(sheet.ColumnWidthsPx.Count + 1)
              .Append(@""" max=""16384"" width=""12"" style=""").Append(XlsxStyleSheet.Canvas).Append(@"""/>");
            sb.Append("</cols>");
        }

        sb.Append("<sheetData>");
        // Rows are numbered by list position, so list item r is always spreadsheet row r + 1. An
        // empty row still needs an XRow entry to keep the rows after it in place.
        for (int r = 0; r < sheet.Rows.Count; r++)
        {
            var row = sheet.Rows[r];
            sb.Append(@"<row r=""").Append(r + 1).Append('"');
            // Heights are given in pixels but ht is in points, and at 96 DPI a pixel is 0.75 pt,
            // so a 20 px row is written as 15.
            if (row.HeightPx.HasValue)
                sb.Append(@" ht=""").Append((row.HeightPx.Value * 0.75).ToString("0.##", CultureInfo.InvariantCulture))
                  .Append(@""" customHeight=""1""");
            sb.Append(">");
            for (int c = 0; c < row.Cells.Count; c++)
            {
                var cell = row.Cells[c];
                // Cells also take their column from list position: the third cell of the fifth row
                // becomes C5. A column can only be skipped by filling it with XCell.Blank.
                string reference = ColumnName(c) + (r + 1);
                // A number wins when both Number and Text are set. The round-trip R format in
                // invariant culture writes the shortest text that reads back to the same double,
                // e.g. 1234.5, never with a locale comma.
                if (cell.Number.HasValue)
                {
                    sb.Append(@"<c r=""").Append(reference).Append(@""" s=""").Append(cell.Style).Append(@""">")
                      .Append("<v>").Append(cell.Number.Value.ToString("R", CultureInfo.InvariantCulture)).Append("</v></c>");
                }
                else if (!string.IsNullOrEmpty(cell.Text))
                {
                    // Text is stored inline rather than through a shared-string table.
                    // xml:space=preserve keeps leading and trailing spaces that XML processing
                    // could otherwise drop.
                    sb.Append(@"<c r=""").Append(reference).Append(@""" s=""").Append(cell.Style).Append(@""" t=""inlineStr""><is><t xml:space=""preserve"">")
                      .Append(Esc(cell.Text)).Append("</t></is></c>");
                }
                else
                {
                    // Null or empty text still writes the cell so its fill and border show.
                    // XCell.Str called with null ends up here too, since it stores an empty
                    // string.
                    sb.Append(@"<c r=""").Append(reference).Append(@""" s=""").Append(cell.Style).Append(@"""/>");
                }
            }
            sb.Append("</row>");
        }
        sb.Append("</sheetData>");

        // Merge ranges are written as given, without escaping, so they must be plain A1-style
        // ranges such as A1:D1. The count is the list length.
        if (sheet.Merges.Count > 0)
        {
            sb.Append(@"<mergeCells count=""").Append(sheet.Merges.Count).Append(@""">");
            foreach (string merge in sheet.Merges) sb.Append(@"<mergeCell ref=""").Append(merge).Append(@"""/>");
            sb.Append("</mergeCells>");
        }

        // Each hyperlink's r:id is rIdLink plus its 1-based list position, the same id SheetRels
        // gives the URL, so both loops must walk Links in the same order.
        if (sheet.Links.Count > 0)
        {
            sb.Append("<hyperlinks>");
            for (int i = 0; i < sheet.Links.Count; i++)
                sb.Append(@"<hyperlink ref=""").Append(sheet.Links[i].Ref).Append(@""" r:id=""rIdLink").Append(i + 1).Append(@"""/>");
            sb.Append("</hyperlinks>");
        }

        // Drawing then tableParts: the element order in the schema is fixed and Excel will
        // refuse to open a file where these are out of sequence.
        if (sheet.Images.Count > 0) sb.Append(@"<drawing r:id=""rIdDraw""/>");
        // A sheet carries at most one table, reached through the fixed id rIdTable in this sheet's
        // own relationships.
        if (sheet.Table != null) sb.Append(@"<tableParts count=""1""><tablePart r:id=""rIdTable""/></tableParts>");

        sb.Append("</worksheet>");
        return sb.ToString();
    }

    /// <summary>
    /// Relationship ids are scoped to this sheet's rels part, which is why fixed ids like rIdDraw
    /// and rIdTable can repeat across sheets. The drawing and table entries use the same conditions
    /// Sheet uses for its drawing and tableParts elements. A sheet with none of these still gets an
    /// empty Relationships part.
    /// </summary>
    private static string SheetRels(XSheet sheet, int n)
    {
        var sb = new StringBuilder();
        sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
        sb.Append(@"<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships"">");
        if (sheet.Images.Count > 0)
            sb.Append(@"<Relationship Id=""rIdDraw"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing"" Target=""../drawings/drawing")
              .Append(n).Append(@".xml""/>");
        if (sheet.Table != null)
            sb.Append(@"<Relationship Id=""rIdTable"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/table"" Target=""../tables/table")
              .Append(n).Append(@".xml""/>");
        // URLs are escaped because a query string containing & would otherwise break the
        // attribute. TargetMode External tells the reader the target lies outside the package.
        for (int i = 0; i < sheet.Links.Count; i++)
            sb.Append(@"<Relationship Id=""rIdLink").Append(i + 1).Append(@""" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink"" Target=""")
              .Append(Esc(sheet.Links[i].Url)).Append(@""" TargetMode=""External""/>");
        sb.Append("</Relationships>");
        return sb.ToString();
    }

    private static string Table(XTable t, int id)
    {
        // The range is built from 1-based bounds: FirstCol 1, HeaderRow 3, LastCol 4 and LastRow
        // 10 give A3:D10. The same range also feeds the autofilter.
        string reference = ColumnName(t.FirstCol - 1) + t.HeaderRow + ":" + ColumnName(t.LastCol - 1) + t.LastRow;
        var sb = new StringBuilder();
        sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
        sb.Append(@"<table xmlns=""http://schemas.openxmlformats.org/spreadsheetml/2006/main"" id=""").Append(id)
          .Append(@""" name=""").Append(Esc(t.Name)).Append(@""" displayName=""").Append(Esc(t.Name)).Append(@""" ref=""").Append(reference)
          .Append(@""" totalsRowShown=""0"">");
        // The autofilter gives the header row its sort/filter dropdowns.
        sb.Append(@"<autoFilter ref=""").Append(reference).Append(@"""/>");
        // One tableColumn is written per entry in Columns, numbered from 1, with the count
        // attribute equal to the list length.
        sb.Append(@"<tableColumns count=""").Append(t.Columns.Count).Append(@""">");
        for (int i = 0; i < t.Columns.Count; i++)
            sb.Append(@"<tableColumn id=""").Append(i + 1).Append(@""" name=""").Append(Esc(t.Columns[i])).Append(@"""/>");
        sb.Append("</tableColumns></table>");
        return sb.ToString();
    }

    private static string Drawing(XSheet sheet)
    {
        var sb = new StringBuilder();
        sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
        sb.Append(@"<xdr:wsDr xmlns:xdr=""http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing"" ");
        sb.Append(@"xmlns:a=""http://schemas.openxmlformats.org/drawingml/2006/main"" ");
        sb.Append(@"xmlns:r=""http://schemas.openxmlformats.org/officeDocument/2006/relationships"">");
        // Each image gets a oneCellAnchor: its top-left corner is tied to a 0-based cell plus a
        // pixel offset converted to EMU. Its size comes from ext rather than a second cell, so
        // resizing rows or columns moves the picture without stretching it.
        for (int i = 0; i < sheet.Images.Count; i++)
        {
            var img = sheet.Images[i];
            // Drawing object ids start at 2 for the first image. The blip and hyperlink ids
            // rIdImgN and rIdHlN use the 1-based image position, which DrawingRels must produce
            // identically.
            int rId = i + 2;
            sb.Append(@"<xdr:oneCellAnchor>");
            sb.Append(@"<xdr:from><xdr:col>").Append(img.Col).Append("</xdr:col><xdr:colOff>").Append(img.OffsetXPx * EmuPerPixel)
              .Append("</xdr:colOff><xdr:row>").Append(img.Row).Append("</xdr:row><xdr:rowOff>").Append(img.OffsetYPx * EmuPerPixel).Append("</xdr:rowOff></xdr:from>");
            // Sizes are cast to long before multiplying by 9525 EMU per pixel, so a 120 x 40 px
            // image becomes cx 1143000 and cy 381000. The same numbers are repeated in the shape's
            // xfrm below.
            sb.Append(@"<xdr:ext cx=""").Append((long)img.WidthPx * EmuPerPixel).Append(@""" cy=""").Append((long)img.HeightPx * EmuPerPixel).Append(@"""/>");
            sb.Append(@"<xdr:pic><xdr:nvPicPr><xdr:cNvPr id=""").Append(rId).Append(@""" name=""Picture ").Append(rId).Append('"');
            // A clickable picture needs the hlinkClick child, so cNvPr is left open only when a
            // URL exists. The whitespace test is the one DrawingRels uses, which keeps the rIdHl
            // reference and its relationship in step.
            if (!string.IsNullOrWhiteSpace(img.HyperlinkUrl))
                sb.Append("><a:hlinkClick r:id=\"rIdHl").Append(i + 1).Append("\"/></xdr:cNvPr>");
            else
                sb.Append("/>");
            // noChangeAspect locks the ratio when the picture is resized in Excel. stretch with
            // fillRect scales the image to the ext box.
            sb.Append("<xdr:cNvPicPr><a:picLocks noChangeAspect=\"1\"/></xdr:cNvPicPr></xdr:nvPicPr>");
            sb.Append(@"<xdr:blipFill><a:blip r:embed=""rIdImg").Append(i + 1).Append(@"""/><a:stretch><a:fillRect/></a:stretch></xdr:blipFill>");
            sb.Append(@"<xdr:spPr><a:xfrm><a:off x=""0"" y=""0""/><a:ext cx=""").Append((long)img.WidthPx * EmuPerPixel)
              .Append(@""" cy=""").Append((long)img.HeightPx * EmuPerPixel).Append(@"""/></a:xfrm>")
              .Append(@"<a:prstGeom prst=""rect""><a:avLst/></a:prstGeom></xdr:spPr>");
            sb.Append("</xdr:pic><xdr:clientData/></xdr:oneCellAnchor>");
        }
        sb.Append("</xdr:wsDr>");
        return sb.ToString();
    }

    private static string DrawingRels(XSheet sheet)
    {
        var sb = new StringBuilder();
        sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
        sb.Append(@"<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships"">");
        // SheetNumber must already be set by Write. It builds targets such as ../media/s2img1.png
        // that match the entries Write creates.
        int sheetNo = sheet.SheetNumber;
        for (int i = 0; i < sheet.Images.Count; i++)
        {
            var img = sheet.Images[i];
            sb.Append(@"<Relationship Id=""rIdImg").Append(i + 1)
              .Append(@""" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/image"" Target=""../media/s")
              .Append(sheetNo).Append("img").Append(i + 1).Append('.').Append(img.Kind).Append(@"""/>");
            // Hyperlink relationships exist only for images with a non-blank URL. They share the
            // image's index so the drawing's rIdHl reference resolves.
            if (!string.IsNullOrWhiteSpace(img.HyperlinkUrl))
                sb.Append(@"<Relationship Id=""rIdHl").Append(i + 1)
                  .Append(@""" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink"" Target=""")
                  .Append(Esc(img.HyperlinkUrl)).Append(@""" TargetMode=""External""/>");
        }
        sb.Append("</Relationships>");
        return sb.ToString();
    }

    /// <summary>0-based column index to Excel letters (0 → A, 26 → AA).</summary>
    public static string ColumnName(int index)
    {
        var sb = new StringBuilder();
        // Works in bijective base 26, which has no zero digit. Index 27 shifts to 28, remainder 1
        // gives B, then 1 gives A, producing AB. A negative index never enters the loop and
        // returns an empty string.
        index++;
        while (index > 0)
        {
            int rem = (index - 1) % 26;
            sb.Insert(0, (char)('A' + rem));
            index = (index - 1) / 26;
        }
        return sb.ToString();
    }

    public static string SafeSheetName(string name)
    {
        // Excel forbids [ ] * ? / \ : in sheet names and caps them at 31 characters. Forbidden
        // characters become spaces, the result is trimmed again after cutting, and a name left
        // empty falls back to Sheet.
        if (string.IsNullOrWhiteSpace(name)) return "Sheet";
        var sb = new StringBuilder();
        foreach (char ch in name)
            sb.Append(ch is '[' or ']' or '*' or '?' or '/' or '\\' or ':' ? ' ' : ch);
        string cleaned = sb.ToString().Trim();
        if (cleaned.Length > 31) cleaned = cleaned.Substring(0, 31).Trim();
        return cleaned.Length == 0 ? "Sheet" : cleaned;
    }

    /// <summary>
    /// Replaces &amp; first so the entities produced by the later replacements are not escaped a
    /// second time. Quotes are escaped because the result also goes into attribute values.
    /// </summary>
    private static string Esc(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
         .Replace("\"", "&quot;").Replace("'", "&apos;");
}

/// <summary>
/// A cell holds a number, text or neither, and Style indexes cellXfs with Canvas as the default.
/// The factories set at most one of Text and Number.
/// </summary>
internal sealed class XCell
{
    public string? Text;
    public double? Number;
    public int Style = XlsxStyleSheet.Canvas;

    public static XCell Blank(int style = XlsxStyleSheet.Canvas) => new() { Style = style };
    public static XCell Str(string text, int style) => new() { Text = text ?? string.Empty, Style = style };
    public static XCell Num(double value, int style) => new() { Number = value, Style = style };
}

internal sealed class XRow
{
    /// <summary>
    /// Height in pixels. Null leaves the sheet's default height; otherwise Sheet converts the value
    /// to points.
    /// </summary>
    public double? HeightPx;
    public List<XCell> Cells = new();
}

/// <summary>
/// Kind is both the media file extension and the key for its content type, so it must be png, jpeg
/// or bmp. Bytes go into the package unchanged.
/// </summary>
internal sealed class XImage
{
    public int Col, Row;        // top-left anchor, 0-based
    /// <summary>
    /// Offsets and sizes are in pixels; Drawing multiplies them by 9525 to get EMU.
    /// </summary>
    public int OffsetXPx, OffsetYPx;
    public int WidthPx, HeightPx;
    public string? HyperlinkUrl;
    public byte[] Bytes = Array.Empty<byte>();
    public string Kind = "png";
}

/// <summary>
/// Describes a sheet's single table by 1-based bounds, with the first row as the header. Columns
/// gives the header names in order, and Name is written as both name and displayName.
/// </summary>
internal sealed class XTable
{
    public int HeaderRow;   // 1-based
    public int LastRow;     // 1-based, inclusive
    public int FirstCol;    // 1-based
    public int LastCol;     // 1-based, inclusive
    public string Name = "Table1";
    public List<string> Columns = new();
}

/// <summary>
/// Model for one worksheet. Any empty list leaves out its XML section (cols, mergeCells, hyperlinks
/// or drawing) rather than writing an empty one.
/// </summary>
internal sealed class XSheet
{
    public string Name = "Sheet1";
    public List<int> ColumnWidthsPx = new();
    public List<XRow> Rows = new();
    public List<XImage> Images = new();
    public List<XCellLink> Links = new();
    public List<string> Merges = new();
    public XTable? Table;
    public int FreezeTopRows;       // count of frozen rows (0 = none)

    /// <summary>1-based relationship number, assigned when the writer is about to emit the sheet.</summary>
    public int SheetNumber;
}

/// <summary>
/// Ref is written unescaped into the sheet's hyperlink element. Url is escaped and stored as an
/// external relationship target.
/// </summary>
internal sealed class XCellLink
{
    public string Ref = "A1";
    public string Url = string.Empty;
}

/// <summary>
/// Per-cell style indices into the package's styles.xml cellXfs list. Kept as named constants
/// rather than computed so the report lays out the same way every run and so a style change is
/// one edit in one place.
/// </summary>
internal static class XlsxStyleSheet
{
    // Dark canvas, the whole sheet.
    public const int Canvas = 0;
    // Notebook band rows: title text, small labels, values, big values, money values.
    public const int BandTitle = 1;
    public const int BandLabel = 2;
    public const int BandValue = 3;
    public const int BandValueBig = 4;
    public const int BandMoney = 5;
    // Table: a header row with an accent underline, and zebra-striped body rows.
    public const int Header = 6;
    public const int RowAText = 7;
    public const int RowBText = 8;
    public const int RowAMuted = 9;
    public const int RowBMuted = 10;
    public const int RowAMoney = 11;
    public const int RowBMoney = 12;
    public const int RowANumber = 13;
    public const int RowBNumber = 14;
    public const int RowAAccent = 15;
    public const int RowBAccent = 16;
    /// <summary>
    /// Footer and FooterLink sit on the canvas fill with no border, and FooterLink uses the
    /// underlined green font.
    /// </summary>
    public const int Footer = 17;
    public const int FooterLink = 18;
    /// <summary>
    /// The date styles display a numeric cell as m/d/yyyy, so the value must be an Excel date
    /// serial passed through XCell.Num; text in these cells shows as typed.
    /// </summary>
    public const int RowADate = 19;
    public const int RowBDate = 20;
    // Gold-tinted band cell.
    public const int BandGold = 21;
    public const int RowAGold = 22;
    public const int RowBGold = 23;

    // Row cells that hold text left-aligned; the other row styles are centred.
    public const int RowATitle = 24;
    public const int RowBTitle = 25;
    public const int RowATextCenter = 26;
    public const int RowBTextCenter = 27;

    // Custom number formats start at id 164 and must be declared in numFmts: money with
    // thousands separators and a short date.
    private const int MoneyFormatId = 164;
    private const int DateFormatId = 165;

    /// <summary>
    /// Writes styles.xml in schema order: numFmts, fonts, fills, borders, cellStyleXfs, cellXfs,
    /// cellStyles. Every list is referenced by position, so adding an entry means updating its
    /// count attribute and every index that points past it.
    /// </summary>
    public static string Build()
    {
        var sb = new StringBuilder();
        sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
        sb.Append(@"<styleSheet xmlns=""http://schemas.openxmlformats.org/spreadsheetml/2006/main"">");

        // numFmts: declare before cellXfs so xf numFmtId="165" resolves. 164/165 are the
        // custom-format ids Excel assigns by convention.
        sb.Append(@"<numFmts count=""2""><numFmt numFmtId=""" + MoneyFormatId + @""" formatCode=""&quot;$&quot;#,##0""/>" +
                  @"<numFmt numFmtId=""" + DateFormatId + @""" formatCode=""m/d/yyyy""/></numFmts>");

        // fonts: 0 body, 1 large bold title, 2 small bold muted label, 3 bold value, 4 big gold
        // total, 5-6 bold green, 7 bold gold, 8 muted, 9 link, 10 bold white, 11 bold green,
        // 12 bold gold, 13 small muted.
        sb.Append(@"<fonts count=""14"">");
        // Font writes its first argument as the point size, so these calls use each constant's
        // number: RowBMoney is 12, RowATextCenter 26, RowBMuted 10, RowBAccent 16 and RowAMoney
        // 11. List position is the font id, starting at 0 here.
        Font(sb, XlsxStyleSheet.RowBMoney, false, "FFFFFFFF");
        Font(sb, XlsxStyleSheet.RowATextCenter, true, "FFFFFFFF");
        Font(sb, XlsxStyleSheet.RowBMuted, true, "FF9A9A9A");
        Font(sb, XlsxStyleSheet.RowBAccent, true, "FFFFFFFF");
        Font(sb, 44, true, "FFE6A81E");
        Font(sb, XlsxStyleSheet.RowAMoney, true, "FF00C853");
        Font(sb, XlsxStyleSheet.RowBMoney, true, "FF00C853");
        Font(sb, XlsxStyleSheet.RowBMoney, true, "FFE6A81E");
        Font(sb, XlsxStyleSheet.RowBMuted, false, "FF9A9A9A");
        Font(sb, XlsxStyleSheet.RowAMoney, true, "FF00C853", underline: true);
        Font(sb, XlsxStyleSheet.RowBNumber, true, "FFFFFFFF");
        Font(sb, XlsxStyleSheet.RowBAccent, true, "FF00C853");
        Font(sb, XlsxStyleSheet.RowBAccent, true, "FFE6A81E");
        Font(sb, XlsxStyleSheet.RowAMoney, false, "FF9A9A9A");
        sb.Append(@"</fonts>");

        // fills: 0 none, 1 gray125, 2 canvas, then the band and row tints.
        sb.Append(@"<fills count=""6"">");
        // The first two fills are the pair the format reserves, none and gray125. Custom fills
        // start at index 2, which is why Canvas uses fill 2.
        sb.Append(@"<fill><patternFill patternType=""none""/></fill>");
        sb.Append(@"<fill><patternFill patternType=""gray125""/></fill>");
        SolidFill(sb, "FF111111"); // canvas
        SolidFill(sb, "FF0A0A0A"); // band labels and header row
        SolidFill(sb, "FF141414"); // band values and A rows
        SolidFill(sb, "FF1C1C1C"); // B rows
        sb.Append(@"</fills>");

        // borders: 0 none, 1 bottom accent line (table header), 2 thin all-round (table body cells)
        sb.Append(@"<borders count=""3"">");
        // Border 0 is empty and is used by the canvas, band and footer styles.
        sb.Append(@"<border><left/><right/><top/><bottom/><diagonal/></border>");
        sb.Append(@"<border><left/><right/><top/><bottom style=""thin""><color rgb=""").Append("FF00C853").Append(@"""/></bottom><diagonal/></border>");
        sb.Append(@"<border>");
        sb.Append(@"<left style=""thin""><color rgb=""FF2A2A2A""/></left>");
        sb.Append(@"<right style=""thin""><color rgb=""FF2A2A2A""/></right>");
        sb.Append(@"<top style=""thin""><color rgb=""FF2A2A2A""/></top>");
        sb.Append(@"<bottom style=""thin""><color rgb=""FF2A2A2A""/></bottom>");
        sb.Append(@"<diagonal/>");
        sb.Append(@"</border>");
        sb.Append(@"</borders>");

        // One master format record. The cellXfs entries write no xfId, so each falls back to this
        // entry 0.
        sb.Append(@"<cellStyleXfs count=""1""><xf numFmtId=""0"" fontId=""0"" fillId=""0"" borderId=""0""/></cellStyleXfs>");

        // cellXfs, in the order the index constants are defined.
        sb.Append(@"<cellXfs count=""28"">");
        // Arguments are number format, font, fill and border indices; Header, for example, uses
        // font 5, fill 3 and border 1, the green underline. The position in this list is the style
        // id, so the order must follow the constants above exactly.
        Xf(sb, 0, 0, 2, 0);                                                             // Canvas
        Xf(sb, 0, 1, 2, 0, vertical: true, horizontal: true);                           // BandTitle
        Xf(sb, 0, 2, 3, 0, vertical: true, horizontal: true, wrap: true);               // BandLabel
        Xf(sb, 0, 3, 4, 0, vertical: true, horizontal: true, wrap: true);               // BandValue
        Xf(sb, 0, 4, 4, 0, vertical: true, horizontal: true);                           // BandValueBig
        // The money format is "$"#,##0 with no decimals, so 1234.5 displays as $1,235 while the
        // stored value keeps its fraction.
        Xf(sb, MoneyFormatId, 11, 4, 0, vertical: true, horizontal: true);              // BandMoney
        Xf(sb, 0, 5, 3, 1, vertical: true, horizontal: true, wrap: true);               // Header
        // Text rows leave horizontal alignment unset, so they fall to Excel's general left
        // alignment. A rows use fill 4 and B rows fill 5 for the stripes.
        Xf(sb, 0, 0, 4, 2, vertical: true, wrap: true);                                 // RowAText
        Xf(sb, 0, 0, 5, 2, vertical: true, wrap: true);                                 // RowBText
        Xf(sb, 0, 13, 4, 2, vertical: true, horizontal: true, wrap: true);              // RowAMuted
        Xf(sb, 0, 13, 5, 2, vertical: true, horizontal: true, wrap: true);              // RowBMuted
        Xf(sb, MoneyFormatId, 6, 4, 2, vertical: true, horizontal: true);               // RowAMoney
        Xf(sb, MoneyFormatId, 6, 5, 2, vertical: true, horizontal: true);               // RowBMoney
        Xf(sb, 0, 0, 4, 2, vertical: true, horizontal: true);                           // RowANumber
        Xf(sb, 0, 0, 5, 2, vertical: true, horizontal: true);                           // RowBNumber
        Xf(sb, 0, 6, 4, 2, vertical: true, horizontal: true);                           // RowAAccent
        Xf(sb, 0, 6, 5, 2, vertical: true, horizontal: true);                           // RowBAccent
        Xf(sb, 0, 8, 2, 0, vertical: true, horizontal: true);                           // Footer
        Xf(sb, 0, 9, 2, 0, vertical: true, horizontal: true);                           // FooterLink
        Xf(sb, DateFormatId, 0, 4, 2, vertical: true, horizontal: true);                // RowADate
        Xf(sb, DateFormatId, 0, 5, 2, vertical: true, horizontal: true);                // RowBDate
        Xf(sb, 0, 12, 4, 0, vertical: true, horizontal: true);                          // BandGold
        Xf(sb, 0, 7, 4, 2, vertical: true, horizontal: true);                           // RowAGold
        Xf(sb, 0, 7, 5, 2, vertical: true, horizontal: true);                           // RowBGold
        Xf(sb, 0, 10, 4, 2, vertical: true, wrap: true);                                // RowATitle (left-aligned)
        Xf(sb, 0, 10, 5, 2, vertical: true, wrap: true);                                // RowBTitle (left-aligned)
        Xf(sb, 0, 0, 4, 2, vertical: true, horizontal: true, wrap: true);               // RowATextCenter
        Xf(sb, 0, 0, 5, 2, vertical: true, horizontal: true, wrap: true);               // RowBTextCenter
        sb.Append(@"</cellXfs>");

        // The built-in Normal style links cellStyleXfs entry 0 to the name Excel shows.
        sb.Append(@"<cellStyles count=""1""><cellStyle name=""Normal"" xfId=""0"" builtinId=""0""/></cellStyles>");
        sb.Append(@"</styleSheet>");
        return sb.ToString();
    }

    /// <summary>
    /// Every font is Segoe UI, and the colours passed in are fully opaque ARGB hex.
    /// </summary>
    private static void Font(StringBuilder sb, int size, bool bold, string argb, bool underline = false)
    {
        sb.Append(@"<font><sz val=""").Append(size).Append(@"""/>");
        if (bold) sb.Append("<b/>");
        if (underline) sb.Append("<u/>");
        sb.Append(@"<color rgb=""").Append(argb).Append(@"""/>");
        sb.Append(@"<name val=""Segoe UI""/></font>");
    }

    /// <summary>
    /// For a solid pattern the visible colour is fgColor; indexed 64 is the system default
    /// background.
    /// </summary>
    private static void SolidFill(StringBuilder sb, string argb) =>
        sb.Append(@"<fill><patternFill patternType=""solid""><fgColor rgb=""").Append(argb)
          .Append(@"""/><bgColor indexed=""64""/></patternFill></fill>");

    /// <summary>
    /// applyFont, applyFill and applyBorder are always written. A number format is applied only
    /// when it is not the general format 0. The alignment element appears only if a flag is set,
    /// otherwise the xf is self-closing.
    /// </summary>
    private static void Xf(StringBuilder sb, int numFmt, int font, int fill, int border,
                           bool vertical = false, bool horizontal = false, bool wrap = false)
    {
        sb.Append(@"<xf numFmtId=""").Append(numFmt).Append(@""" fontId=""").Append(font)
          .Append(@""" fillId=""").Append(fill).Append(@""" borderId=""").Append(border)
          .Append(@""" applyFont=""1"" applyFill=""1"" applyBorder=""1""");
        if (numFmt != 0) sb.Append(@" applyNumberFormat=""1""");
        if (vertical || horizontal || wrap)
        {
            sb.Append(@" applyAlignment=""1""><alignment");
            if (vertical) sb.Append(@" vertical=""center""");
            if (horizontal) sb.Append(@" horizontal=""center""");
            if (wrap) sb.Append(@" wrapText=""1""");
            sb.Append("/></xf>");
        }
        else sb.Append("/>");
    }
}
