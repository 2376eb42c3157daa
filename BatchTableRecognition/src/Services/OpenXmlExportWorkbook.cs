/*
 * Builds an .xlsx workbook in memory and writes it to a stream in one pass. Callers create named
 * worksheets with CreateSheet, fill them through the OpenXmlExportElements extensions (rows,
 * inline-text cells, merges, column widths), then call Write. Write serializes every sheet into
 * its own part, in creation order, beside one shared stylesheet. The style constants are indices
 * into the cell formats that CreateStylesheet builds, so the two must change together. Row and
 * column positions passed to the extensions are zero-based and become one-based spreadsheet
 * references.
 */
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SpreadsheetColor = DocumentFormat.OpenXml.Spreadsheet.Color;

namespace BatchTableRecognition.Services;

internal sealed class OpenXmlExportWorkbook
{
    /// <summary>
    /// Kept in creation order, which Write uses for both part order and sheet ids; names are not
    /// checked for duplicates here.
    /// </summary>
    private readonly List<(string Name, Worksheet Sheet)> sheets = [];

    internal const string DefaultFontName = "Calibri";
    internal const double DefaultFontSize = 11;
    /// <summary>
    /// Each style index is 1 + wrapped*3 + status, where status 0 is text, 1 is error and 2 is
    /// empty; index 0 is the plain default format.
    /// </summary>
    internal const uint TextStyle = 1;
    internal const uint ErrorStyle = 2;
    internal const uint EmptyStyle = 3;
    internal const uint WrappedTextStyle = 4;
    internal const uint WrappedErrorStyle = 5;
    internal const uint WrappedEmptyStyle = 6;

    internal Worksheet CreateSheet(string name)
    {
        Worksheet worksheet = new(new SheetData());
        sheets.Add((name, worksheet));
        return worksheet;
    }

    internal void Write(Stream stream)
    {
        using SpreadsheetDocument document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);
        WorkbookPart workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();

        WorkbookStylesPart stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
        stylesPart.Stylesheet = CreateStylesheet();

        Sheets workbookSheets = workbookPart.Workbook.AppendChild(new Sheets());
        foreach ((string name, Worksheet worksheet) in sheets)
        {
            WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            using Stream worksheetStream = worksheetPart.GetStream(FileMode.Create, FileAccess.Write);
            // Writing the worksheet tree straight to the part stream with Entitize keeps line
            // breaks in cell text as character references instead of normalizing them, and UTF-8
            // is written without a byte order mark.
            using (XmlWriter writer = XmlWriter.Create(worksheetStream, new()
            {
                Encoding = new UTF8Encoding(false),
                NewLineHandling = NewLineHandling.Entitize,
                CloseOutput = true
            }))
                worksheet.WriteTo(writer);

            workbookSheets.Append(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = (uint)workbookSheets.ChildElements.Count + 1,
                Name = name
            });
        }
        workbookPart.Workbook.Save();
    }

    private static Stylesheet CreateStylesheet()
    {
        Fonts fonts = new(new Font(new FontSize { Val = DefaultFontSize }, new FontName { Val = DefaultFontName }), new Font(new FontSize { Val = DefaultFontSize }, new SpreadsheetColor { Rgb = "FFFF0000" }, new FontName { Val = DefaultFontName }))
        {
            Count = 2
        };

        // Fills 0 and 1 hold the none and gray125 patterns that spreadsheet applications reserve
        // for those slots, so the solid fill for empty cells sits at index 2.
        Fills fills = new(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 }), new Fill(new PatternFill(new ForegroundColor { Rgb = "FFC0C0C0" }, new BackgroundColor { Indexed = 64U }) { PatternType = PatternValues.Solid }))
        {
            Count = 3
        };

        Borders borders = new(new Border()) { Count = 1 };
        CellStyleFormats cellStyleFormats = new(new CellFormat()) { Count = 1 };
        // Index 0 stays a bare default format; the loop then appends six formats, so wrapped=1
        // with status=1 lands at 1 + 3 + 1 = 5, matching WrappedErrorStyle.
        CellFormats cellFormats = new(new CellFormat());
        for (uint wrapped = 0; wrapped < 2; wrapped++)
        {
            for (uint status = 0; status < 3; status++)
            {
                CellFormat cellFormat = new()
                {
                    NumberFormatId = 49U,
                    ApplyNumberFormat = true,
                    FontId = status == 1 ? 1U : 0U,
                    ApplyFont = true,
                    FillId = status == 2 ? 2U : 0U,
                    ApplyFill = true,
                    BorderId = 0,
                    FormatId = 0
                };
                if (wrapped == 1)
                {
                    cellFormat.Alignment = new Alignment { WrapText = true };
                    cellFormat.ApplyAlignment = true;
                }
                cellFormats.Append(cellFormat);
            }
        }
        cellFormats.Count = (uint)cellFormats.ChildElements.Count;

        return new Stylesheet(fonts, fills, borders, cellStyleFormats, cellFormats, new CellStyles(new CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 }) { Count = 1 });
    }
}

internal static class OpenXmlExportElements
{
    internal static Row AppendRow(this Worksheet sheet, int index)
    {
        // The row position is zero-based here and one-based in the file; checked makes a negative
        // index throw OverflowException instead of wrapping. Rows are added in call order, not
        // sorted.
        Row row = new() { RowIndex = checked((uint)index + 1) };
        sheet.GetFirstChild<SheetData>()!.Append(row);
        return row;
    }

    internal static Cell AppendTextCell(this Row row, int column)
    {
        Cell cell = new()
        {
            CellReference = Reference((int)row.RowIndex!.Value - 1, column),
            DataType = CellValues.InlineString,
            StyleIndex = OpenXmlExportWorkbook.TextStyle,
            InlineString = new InlineString(new Text(string.Empty))
        };
        row.Append(cell);
        return cell;
    }

    internal static void SetText(this Cell cell, string text)
    {
        cell.DataType = CellValues.InlineString;
        // SpreadsheetML reads _xHHHH_ as an escaped character, so an underscore that starts such a
        // pattern is written as _x005F_; for example "a_x0041_" becomes "a_x005F_x0041_" and reads
        // back unchanged.
        string escaped = System.Text.RegularExpressions.Regex.Replace(text, @"_(?=x[0-9a-fA-F]{4}_)", "_x005F_");
        // Preserve keeps leading and trailing spaces; the cell's style index is left as it was.
        cell.InlineString = new InlineString(new Text(escaped) { Space = SpaceProcessingModeValues.Preserve });
    }

    internal static void Merge(this Worksheet sheet, int firstRow, int lastRow, int firstColumn, int lastColumn)
    {
        MergeCells mergeCells = sheet.GetFirstChild<MergeCells>() ?? sheet.AppendChild(new MergeCells());
        // Bounds are zero-based and inclusive: Merge(0, 1, 0, 2) yields A1:C2.
        mergeCells.Append(new MergeCell { Reference = $"{Reference(firstRow, firstColumn)}:{Reference(lastRow, lastColumn)}" });
    }

    internal static void SetColumnWidth(this Worksheet sheet, int column, int width)
    {
        // Columns must precede SheetData in a worksheet, hence the insert; each call appends a new
        // one-column entry, so setting one column twice leaves two entries.
        Columns columns = sheet.GetFirstChild<Columns>()
            ?? sheet.InsertBefore(new Columns(), sheet.GetFirstChild<SheetData>());
        columns.Append(new Column
        {
            Min = (uint)(column + 1),
            Max = (uint)(column + 1),
            Width = width / 256D,
            CustomWidth = true
        });
    }

    private static string Reference(int row, int column)
    {
        string columnName = string.Empty;
        // Bijective base 26 with no zero digit: column 27 gives number 28, letter B from (28-1)%26
        // = 1, then number (28-1)/26 = 1 gives A, so "AB".
        for (int number = column + 1; number > 0; number = (number - 1) / 26)
        {
            char letter = (char)('A' + (number - 1) % 26);
            columnName = letter + columnName;
        }
        return columnName + (row + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
