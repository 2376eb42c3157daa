/*
 * Writes recognized table cells into .xlsx workbooks along two independent paths. ExportTable and
 * ExportTables build a fresh workbook with one sheet per non-empty table. Each sheet is pre-filled
 * as a full grid; each cell's text goes at its origin, spans become merges, and rows and columns
 * are sized from ProportionalExcelTableLayout. The result is written to a temporary file and moved
 * onto the target. The incremental path needs Start first: AddAnchorRow and AddTableRows then
 * append a one-time header and per-file rows to the "Anchors" and "Tables" sheets, and TrySave
 * writes everything to the path captured by Start. Both paths check Excel's row and column limits
 * and pass text through NormalizeCellText; _emptyCount is shared between them.
 */
using DocumentFormat.OpenXml.Spreadsheet;

using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Localization;

namespace BatchTableRecognition.Services;

public class ExcelExportService
{
    // Excel .xlsx 工作表限制：最多 1,048,576 行 × 16,384 列，单元格文本限 32,767 字符。
    // OpenXmlExportWorkbook 不强制这些上限（导出超限时会生成 Excel 打不开的文件），此处集中做客户端预检。
    private const int ExcelMaxRows = 1048576;
    private const int ExcelMaxColumns = 16384;
    private const int ExcelMaxCellTextLength = 32767;

    /// <summary>
    /// Created only by Start and used by the incremental methods; ExportTables builds its own local
    /// workbook and never touches this field.
    /// </summary>
    private OpenXmlExportWorkbook? workbook;
    private Worksheet? anchorSheet;
    private Worksheet? tableSheet;
    /// <summary>
    /// Zero-based position of the next row to append on the anchor sheet. It counts the header row
    /// too, and AddRow and AddAnchorRow share it, so their rows interleave.
    /// </summary>
    private int rowAnchorIndex;
    private int rowTableIndex;
    private string? path;

    /// <summary>
    /// Copied from OpenXmlExportWorkbook in Start and used only by the incremental path;
    /// WriteTableSheet uses the wrapped styles directly.
    /// </summary>
    private uint errorStyle;
    private uint textStyle;
    private uint emptyStyle;
    /// <summary>
    /// Incremented only by PickStyle when a cell is an empty value; reset by Start and by each
    /// ExportTables call that passes validation.
    /// </summary>
    private int _emptyCount;
    /// <summary>
    /// Set once per Start, so the Tables header's column layout comes from the first AddTableRows
    /// call that has any rows.
    /// </summary>
    private bool headerWritten;
    private bool anchorHeaderWritten;

    public int EmptyCellCount => _emptyCount;

    public void ExportTable(
        string excelPath,
        IEnumerable<TableCell> cells,
        string? sheetName = null,
        ExcelExportLayoutOptions? layoutOptions = null)
    {
        // The default sheet name is filled in before the null check on cells;
        // CreateUniqueSheetName still sanitizes it later.
        sheetName ??= LocalizationService.Current["Ui.BatchExcelExportService.CreateBatches.Text01"];

        ArgumentNullException.ThrowIfNull(cells);

        // A single-table export always overwrites an existing file at excelPath.
        ExportTables(
            excelPath,
            [(sheetName, cells)],
            overwrite: true,
            layoutOptions);
    }

    public void ExportTables(
        string excelPath,
        IEnumerable<(string SheetName, IEnumerable<TableCell> Cells)> tables,
        bool overwrite = true,
        ExcelExportLayoutOptions? layoutOptions = null)
    {
        ArgumentNullException.ThrowIfNull(tables);

        // With no explicit options, the layout comes from ExcelExportLayoutOptions.FromSettings.
        var layout = layoutOptions ?? ExcelExportLayoutOptions.FromSettings();

        // Each cell sequence is materialized once, because WriteTableSheet enumerates it several
        // times (two Max passes and a sort). A null Cells throws ArgumentNullException naming
        // tables, and tables with zero cells are dropped without creating a sheet.
        var materializedTables = tables
            .Select(table => (
                SheetName: table.SheetName,
                Cells: table.Cells?.ToList()
                    ?? throw new ArgumentNullException(nameof(tables))))
            .Where(table => table.Cells.Count > 0)
            .ToList();

        // Thrown when every table was empty, before any file is touched.
        if (materializedTables.Count == 0)
        {
            throw new InvalidOperationException(
                LocalizationService.Current["Ui.ExcelExportService.ExportTables.Text01"]);
        }

        // The reset happens only after validation, so a rejected call leaves the previous count as
        // it was; afterwards the count covers all sheets of this export.
        _emptyCount = 0;

        var exportWorkbook = new OpenXmlExportWorkbook();
        // Case-insensitive because Excel treats sheet names that differ only in case as
        // duplicates; requests "Data" and "data" become "Data" and "data_2".
        var usedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var table in materializedTables)
        {
            var targetSheetName = CreateUniqueSheetName(
                table.SheetName,
                usedSheetNames);

            var sheet = exportWorkbook.CreateSheet(targetSheetName);
            WriteTableSheet(
                sheet,
                table.Cells,
                layout);
        }

        // A random 32-hex-digit GUID keeps concurrent exports to the same target from sharing a
        // temporary file, and CreateNew fails rather than reuse an existing one.
        var temporaryPath = excelPath + $".{Guid.NewGuid():N}.tmp";

        try
        {
            using (var temporaryStream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.ReadWrite))
            {
                exportWorkbook.Write(temporaryStream);
                // The data is flushed to disk before the move, so the file that appears at
                // excelPath is complete.
                temporaryStream.Flush(flushToDisk: true);
            }

            // With overwrite false, File.Move throws if excelPath already exists.
            File.Move(temporaryPath, excelPath, overwrite);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this delete only
            // runs when writing or moving failed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private void WriteTableSheet(
        Worksheet sheet,
        List<TableCell> cellList,
        ExcelExportLayoutOptions options)
    {
        if (cellList.Count == 0)
        {
            throw new InvalidOperationException(
                LocalizationService.Current["Ui.ExcelExportService.ExportTables.Text01"]);
        }

        // The grid extends to the farthest span end, with spans below 1 counted as 1; a cell at
        // row 3 with RowSpan 2 needs 5 rows.
        var rowCount = cellList.Max(cell =>
            cell.RowIndex + Math.Max(1, cell.RowSpan));

        var columnCount = cellList.Max(cell =>
            cell.ColumnIndex + Math.Max(1, cell.ColumnSpan));

        // Excel limits are checked before the size test below, using a localized label in place of
        // the sheet name.
        EnsureWorksheetCapacity(
            rowCount,
            columnCount,
            LocalizationService.Current["Ui.ExcelExportService.WriteTableSheet.Text01"]);

        // Reached when every cell has a negative index, for example all cells at RowIndex -1 with
        // span 1, which gives a row count of 0.
        if (rowCount <= 0 || columnCount <= 0)
        {
            throw new InvalidOperationException(
                LocalizationService.Current["Ui.ExcelExportService.WriteTableSheet.Text02"]);
        }

        // Every grid position gets a cell up front, so the origin can later be found by column
        // position and merged regions have cells underneath them.
        for (var rowPosition = 0;
             rowPosition < rowCount;
             rowPosition++)
        {
            var row = OpenXmlExportElements.AppendRow(
                sheet,
                rowPosition);

            for (var columnPosition = 0;
                 columnPosition < columnCount;
                 columnPosition++)
            {
                var emptyCell = OpenXmlExportElements.AppendTextCell(
                    row,
                    columnPosition);

                emptyCell.StyleIndex = OpenXmlExportWorkbook.WrappedTextStyle;
            }
        }

        // The sheet was just created in ExportTables, so this array holds exactly the rows
        // appended above, indexed by row position.
        var rows = sheet
            .GetFirstChild<SheetData>()!
            .Elements<Row>()
            .ToArray();

        // Holds each grid position already claimed by an earlier cell or by its span.
        var occupied = new HashSet<(int RowIndex, int ColumnIndex)>();
        var writtenCells = new List<TableCell>();

        // Row-major order lets upper-left cells claim space first. A later cell whose origin lies
        // inside an earlier span, or that repeats an origin, is skipped, and its text does not
        // appear.
        foreach (var cell in cellList.OrderBy(cell => cell.RowIndex).ThenBy(cell => cell.ColumnIndex))
        {
            var rowIndex = cell.RowIndex;
            var columnIndex = cell.ColumnIndex;

            if (rowIndex < 0
                || columnIndex < 0
                || occupied.Contains((rowIndex, columnIndex)))
            {
                continue;
            }

            // A span below 1 is treated as 1, and the Min keeps the span from reaching past the
            // grid.
            var rowSpan = Math.Min(
                Math.Max(
                    1,
                    cell.RowSpan),
                rowCount - rowIndex);

            var columnSpan = Math.Min(
                Math.Max(
                    1,
                    cell.ColumnSpan),
                columnCount - columnIndex);

            // Rows are shrunk before columns, so a tall cell gives up height before width. The
            // loops stop at 1×1, which is always free because the check above already rejected an
            // occupied origin.
            while (rowSpan > 1
                   && SpanOverlaps(
                       occupied,
                       rowIndex,
                       columnIndex,
                       rowSpan,
                       columnSpan))
            {
                rowSpan--;
            }

            // For example, a 2×2 cell at (0,0) with (1,1) already taken first loses a row and ends
            // up 1×2, because (0,0) and (0,1) are free.
            while (columnSpan > 1
                   && SpanOverlaps(
                       occupied,
                       rowIndex,
                       columnIndex,
                       rowSpan,
                       columnSpan))
            {
                columnSpan--;
            }

            // The final, possibly shrunk rectangle is claimed so that later cells cannot overlap
            // it.
            for (var row = rowIndex;
                 row < rowIndex + rowSpan;
                 row++)
            {
                for (var column = columnIndex;
                     column < columnIndex + columnSpan;
                     column++)
                {
                    occupied.Add((row, column));
                }
            }

            // The origin cell is found by its position among the pre-filled cells of that row.
            var xmlCell = rows[rowIndex]
                .Elements<Cell>()
                .ElementAt(columnIndex);

            var normalizedText = NormalizeCellText(cell.Text);
            OpenXmlExportElements.SetText(
                xmlCell,
                normalizedText);
            // Style flags are read from the source cell; an empty value also increments
            // _emptyCount here.
            xmlCell.StyleIndex = PickStyle(
                cell,
                OpenXmlExportWorkbook.WrappedEmptyStyle,
                OpenXmlExportWorkbook.WrappedErrorStyle,
                OpenXmlExportWorkbook.WrappedTextStyle);

            // The copy carries the shrunk span and normalized text into the layout calculation;
            // only the listed properties are set on it.
            writtenCells.Add(new TableCell
            {
                RowIndex = rowIndex,
                ColumnIndex = columnIndex,
                RowSpan = rowSpan,
                ColumnSpan = columnSpan,
                BoundingBox = cell.BoundingBox,
                Text = normalizedText
            });

            // Only cells spanning more than one position are merged; the end indices are
            // inclusive, so a 2×3 span at (1,1) merges rows 1–2 and columns 1–3.
            if (rowSpan > 1
                || columnSpan > 1)
            {
                OpenXmlExportElements.Merge(
                    sheet,
                    rowIndex,
                    rowIndex + rowSpan - 1,
                    columnIndex,
                    columnIndex + columnSpan - 1);
            }
        }

        // Sizes are computed from the placed cells rather than the input, so skipped and shrunk
        // cells do not distort them.
        var layout = ProportionalExcelTableLayout.Calculate(
            writtenCells,
            rowCount,
            columnCount,
            options);

        for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            // Flagging the row height as custom keeps the computed height rather than an automatic
            // one.
            rows[rowIndex].CustomHeight = true;
            rows[rowIndex].Height = layout.RowHeights[rowIndex];
        }

        for (var columnIndex = 0;
             columnIndex < columnCount;
             columnIndex++)
        {
            // Each layout width is multiplied by 256 and rounded to an integer before it is passed
            // on; a width of 12.5 becomes 3200.
            OpenXmlExportElements.SetColumnWidth(
                sheet,
                columnIndex,
                (int)Math.Round(
                    layout.ColumnWidths[columnIndex] * 256));
        }
    }

    /// <summary>
    /// Returns true at the first claimed position inside the rectangle; a span of zero rows or
    /// columns checks nothing and returns false.
    /// </summary>
    private static bool SpanOverlaps(
        HashSet<(int RowIndex, int ColumnIndex)> occupied,
        int firstRow,
        int firstColumn,
        int rowSpan,
        int columnSpan)
    {
        for (var row = firstRow;
             row < firstRow + rowSpan;
             row++)
        {
            for (var column = firstColumn;
                 column < firstColumn + columnSpan;
                 column++)
            {
                if (occupied.Contains((row, column)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static string CreateUniqueSheetName(
        string? requestedName,
        ISet<string> usedNames)
    {
        // A null, empty or whitespace name falls back to the localized default.
        var trimmedName = string.IsNullOrWhiteSpace(requestedName)
            ? LocalizationService.Current["Ui.ExcelExportService.CreateUniqueSheetName.Text01"]
            : requestedName.Trim();

        // These are the characters Excel does not allow in sheet names; each is replaced with an
        // underscore.
        foreach (var invalidCharacter in new[]
                 {
                     ':',
                     '\\',
                     '/',
                     '?',
                     '*',
                     '[',
                     ']'
                 })
        {
            trimmedName = trimmedName.Replace(
                invalidCharacter,
                '_');
        }

        // Control characters and lone surrogates are removed, and then leading and trailing
        // apostrophes, which Excel rejects at the edges of a sheet name.
        trimmedName = NormalizeCellText(trimmedName)
            .Trim('\'');

        // Reached when the name consisted only of removed characters, such as "''".
        if (trimmedName.Length == 0)
        {
            trimmedName = LocalizationService.Current["Ui.ExcelExportService.CreateUniqueSheetName.Text01"];
        }

        // Excel limits sheet names to 31 characters.
        trimmedName = trimmedName.Length <= 31
            ? trimmedName
            : trimmedName[..31];

        // Truncation can leave an apostrophe at the new end, so it is trimmed again.
        trimmedName = trimmedName.TrimEnd('\'');

        var candidate = trimmedName;
        var suffix = 2;

        // Add both tests and records the name, using the set's case-insensitive comparer. On a
        // clash, suffixes "_2", "_3" and so on are tried, with the prefix cut so the total stays
        // at 31 or fewer; a used 31-character name becomes its first 29 characters plus "_2".
        while (!usedNames.Add(candidate))
        {
            var suffixText = $"_{suffix++}";
            var prefixLength = Math.Min(
                trimmedName.Length,
                31 - suffixText.Length);

            candidate = trimmedName[..prefixLength] + suffixText;
        }

        return candidate;
    }

    /// <summary>
    /// An empty value takes precedence over the abnormal flag. Callers pass either the wrapped or
    /// the plain style set, and only the empty branch counts.
    /// </summary>
    private uint PickStyle(TableCell cell, uint empty, uint abnormal, uint normal)
    {
        if (cell.IsEmptyValue)
        {
            _emptyCount++;
            return empty;
        }

        if (cell.IsAbnormal)
        {
            return abnormal;
        }

        return normal;
    }

    private static string NormalizeCellText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // 下限 32_765：任何补出的 surrogate pair 总占 2 个 UTF-16 code unit，pair 开头剩 ≥ 2 才安全补入整对。
        var builder = new System.Text.StringBuilder(Math.Min(text.Length, ExcelMaxCellTextLength));

        // Output stops at 32,767 UTF-16 units, so a 40,000-character string keeps only its first
        // 32,767.
        for (var i = 0; i < text.Length && builder.Length < ExcelMaxCellTextLength; i++)
        {
            var ch = text[i];

            // A high surrogate with no following low surrogate is dropped. A complete pair that
            // would push past the limit is also skipped; at length 32,766 it would need two more
            // units.
            if (char.IsHighSurrogate(ch))
            {
                // 合法的完整 surrogate pair 整对保留，只过滤孤立 surrogate。
                if (i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])
                    && builder.Length <= ExcelExportService.ExcelMaxCellTextLength - 2)
                {
                    builder.Append(ch);
                    builder.Append(text[++i]);
                }
            }
            else if (!char.IsLowSurrogate(ch)
                     && (ch == '\t' || ch == '\n' || ch == '\r'
                         || (ch >= ' ' && ch != '\uFFFE' && ch != '\uFFFF')))
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    // OpenXmlExportElements.AppendRow/AppendTextCell 不做上限检查，超限会写出 Excel 打不开的文件，故在此预检。
    private static void EnsureWorksheetCapacity(int nextRowCount, int columnCount, string sheetName)
    {
        // Columns are checked before rows. The limits are inclusive, so exactly 16,384 columns or
        // 1,048,576 rows still pass.
        if (columnCount > ExcelMaxColumns)
        {
            throw new InvalidOperationException(
                LocalizationService.Current.Format(
                    "Ui.ExcelExportService.EnsureWorksheetCapacity.Text01",
                    ("p0", sheetName),
                    ("p1", ExcelMaxColumns)));
        }

        if (nextRowCount > ExcelMaxRows)
        {
            throw new InvalidOperationException(
                LocalizationService.Current.Format(
                    "Ui.ExcelExportService.EnsureWorksheetCapacity.Text02",
                    ("p0", sheetName),
                    ("p1", ExcelMaxRows)));
        }
    }

    /// <summary>归一化文本后写入单元格（超限写坏单元格 XML 会导致整份工作簿无法读取）。</summary>
    private static void SetText(DocumentFormat.OpenXml.Spreadsheet.Cell cell, string value)
    {
        OpenXmlExportElements.SetText(cell, NormalizeCellText(value));
    }

    /// <summary>
    /// Must run before the add methods and TrySave. Calling it again discards the previous workbook
    /// unsaved and restarts both sheets from row 0.
    /// </summary>
    public void Start(
        string excelPath)
    {
        path = excelPath;

        workbook = new OpenXmlExportWorkbook();
        anchorSheet = workbook.CreateSheet("Anchors");
        tableSheet = workbook.CreateSheet("Tables");

        rowAnchorIndex = 0;
        rowTableIndex = 0;

        anchorHeaderWritten = false;
        headerWritten = false;

        // The incremental sheets use the plain styles, not the wrapped ones used by
        // WriteTableSheet.
        textStyle = OpenXmlExportWorkbook.TextStyle;
        errorStyle = OpenXmlExportWorkbook.ErrorStyle;
        emptyStyle = OpenXmlExportWorkbook.EmptyStyle;

        _emptyCount = 0;
    }

    [Obsolete]
    public void AddRow(
        string fileName,
        IEnumerable<TableCell> cells)
    {
        // Writes the file name in column 0, then the cells in row-major order, on the same rows
        // counter as AddAnchorRow.
        var row = OpenXmlExportElements.AppendRow(
            anchorSheet!,
            rowAnchorIndex++);

        var columnIndex = 0;

        SetText(
            OpenXmlExportElements.AppendTextCell(
                row,
                columnIndex++),
            Path.GetFileName(fileName));

        foreach (var value in cells
                         .OrderBy(c => c.RowIndex)
                         .ThenBy(c => c.ColumnIndex))
        {
            var cell = OpenXmlExportElements.AppendTextCell(
                row,
                columnIndex++);

            SetText(cell, value.Text);

            cell.StyleIndex =
                value.IsAbnormal
                    ? errorStyle
                    : textStyle;
        }
    }

    public void AddAnchorRow(
        string file,
        List<TableCell> tableCells,
        IReadOnlyList<string>? anchorNames = null)
    {
        // The first call needs room for both the header and the data row; with rowAnchorIndex at 0
        // that is 2 rows. The extra column holds the file name.
        var requiredRowCount = rowAnchorIndex + (anchorHeaderWritten ? 1 : 2);
        var requiredColumnCount = tableCells.Count + 1;
        EnsureWorksheetCapacity(
            requiredRowCount,
            requiredColumnCount,
            LocalizationService.Current["Ui.ExcelExportService.AddAnchorRow.Text01"]);

        // The header is written once per Start, and its width comes from the first call's cell
        // count; later calls with more cells run past the named columns.
        if (!anchorHeaderWritten)
        {
            var headerRow = OpenXmlExportElements.AppendRow(
                anchorSheet!,
                rowAnchorIndex++);

            var fileHeader = OpenXmlExportElements.AppendTextCell(
                headerRow,
                0);
            SetText(fileHeader, "File");
            fileHeader.StyleIndex = textStyle;

            for (var i = 0; i < tableCells.Count; i++)
            {
                // Missing or blank names fall back to numbered ones: names ["A", " "] with three
                // cells give A, anchor2, anchor3.
                var anchorName = anchorNames is not null
                    && i < anchorNames.Count
                    && !string.IsNullOrWhiteSpace(anchorNames[i])
                    ? anchorNames[i].Trim()
                    : $"anchor{i + 1}";
                var header = OpenXmlExportElements.AppendTextCell(
                    headerRow,
                    i + 1);

                SetText(header, anchorName);
                header.StyleIndex = textStyle;
            }

            anchorHeaderWritten = true;
        }

        var row = OpenXmlExportElements.AppendRow(
            anchorSheet!,
            rowAnchorIndex++);

        var column = 0;

        var fileCell = OpenXmlExportElements.AppendTextCell(
            row,
            column++);

        // Only the file name is written; any directory part of the path is dropped.
        SetText(fileCell, Path.GetFileName(file));

        fileCell.StyleIndex = textStyle;

        // Cells keep their list order, and empty values get the text style without counting toward
        // EmptyCellCount.
        foreach (var cell in tableCells)
        {
            var xmlCell = OpenXmlExportElements.AppendTextCell(
                row,
                column++);

            SetText(xmlCell, cell.Text);

            xmlCell.StyleIndex =
                cell.IsAbnormal
                    ? errorStyle
                    : textStyle;
        }
    }

    public void AddTableRows(
        string file,
        List<List<TableCell>> tableValues,
        IReadOnlyList<string>? headerNames = null,
        IReadOnlyList<TableCell>? documentValues = null,
        IReadOnlyList<string>? documentFieldNames = null)
    {
        // Null or empty input returns silently, with no header written.
        if (tableValues is null || tableValues.Count == 0)
        {
            return;
        }

        var columnCount = tableValues.Count;

        // Each inner list is one output column. Every distinct RowIndex across them becomes one
        // sheet row, in ascending order; columns holding rows {0,2} and {2,5} yield three rows, 0,
        // 2 and 5, with no gaps.
        var rowIndexes =
            tableValues
                .Where(column => column is not null)
                .SelectMany(column => column)
                .Where(cell => cell is not null)
                .Select(cell => cell.RowIndex)
                .Distinct()
                .OrderBy(value => value)
                .ToList();

        if (rowIndexes.Count == 0)
        {
            return;
        }

        var documentValueCount = documentValues is null
            ? 0
            : documentValues.Count;
        var requiredRowCount = rowTableIndex + rowIndexes.Count + (!headerWritten ? 1 : 0);
        // The column count is the file name column, then one column per document value, then one
        // column per table column.
        var requiredColumnCount = 1 + documentValueCount + columnCount;
        EnsureWorksheetCapacity(
            requiredRowCount,
            requiredColumnCount,
            LocalizationService.Current["Ui.ExcelExportService.AddTableRows.Text01"]);

        if (!headerWritten)
        {
            var headerRow = OpenXmlExportElements.AppendRow(
                tableSheet!,
                rowTableIndex++);

            var headerColumn = 0;
            SetText(
                OpenXmlExportElements.AppendTextCell(
                    headerRow,
                    headerColumn++),
                "File");

            // Document field headers are counted from documentValues; names come from
            // documentFieldNames, with documentField1, documentField2 and so on as fallbacks.
            for (var index = 0;
                 index < (documentValues is null ? 0 : documentValues.Count);
                 index++)
            {
                var documentFieldName = documentFieldNames is not null
                    && index < documentFieldNames.Count
                    && !string.IsNullOrWhiteSpace(documentFieldNames[index])
                    ? documentFieldNames[index].Trim()
                    : $"documentField{index + 1}";
                var header = OpenXmlExportElements.AppendTextCell(
                    headerRow,
                    headerColumn++);

                SetText(header, documentFieldName);
                header.StyleIndex = textStyle;
            }

            for (var columnIndex = 0;
                 columnIndex < columnCount;
                 columnIndex++)
            {
                var name = headerNames is not null
                    && columnIndex < headerNames.Count
                    && !string.IsNullOrWhiteSpace(headerNames[columnIndex])
                    ? headerNames[columnIndex].Trim()
                    : $"header{columnIndex + 1}";

                var header = OpenXmlExportElements.AppendTextCell(
                    headerRow,
                    headerColumn++);
                SetText(header, name);
                header.StyleIndex = textStyle;
            }

            headerWritten = true;
        }

        // Each row repeats the file name and the same document values, then fills one cell per
        // table column.
        foreach (var rowIndex in rowIndexes)
        {
            var row = OpenXmlExportElements.AppendRow(
                tableSheet!,
                rowTableIndex++);

            var column = 0;

            var fileCell = OpenXmlExportElements.AppendTextCell(
                row,
                column++);
            SetText(fileCell, Path.GetFileName(file));
            fileCell.StyleIndex = textStyle;

            foreach (var documentValue in documentValues ?? [])
            {
                var cell = OpenXmlExportElements.AppendTextCell(
                    row,
                    column++);
                SetText(cell, documentValue.Text);
                cell.StyleIndex = documentValue.IsAbnormal
                    ? errorStyle
                    : textStyle;
            }

            for (var columnIndex = 0;
                 columnIndex < columnCount;
                 columnIndex++)
            {
                // Every column is scanned once per row, so the cost grows with columns times rows
                // times cells.
                var values = tableValues[columnIndex];

                var cells =
                    values == null
                        ? new List<TableCell>()
                        : values.Where(
                                cell => cell is not null
                                        && cell.RowIndex == rowIndex)
                            .ToList();

                var xmlCell = OpenXmlExportElements.AppendTextCell(
                    row,
                    column++);

                // A missing cell produces empty text with the error style. Several cells sharing
                // the row are joined with spaces, skipping blank ones, so "12" and "34" become "12
                // 34", also in the error style.
                if (cells.Count == 0)
                {
                    SetText(xmlCell, string.Empty);

                    xmlCell.StyleIndex = errorStyle;
                }
                else if (cells.Count > 1)
                {
                    SetText(xmlCell, string.Join(
                        " ",
                        cells
                            .Select(x => x.Text)
                            .Where(t => !string.IsNullOrWhiteSpace(t))));

                    xmlCell.StyleIndex = errorStyle;
                }
                else
                {
                    TableCell cell = cells[0];

                    SetText(xmlCell, cell.Text);

                    // Only the single-match case goes through PickStyle, so only it can increment
                    // _emptyCount.
                    xmlCell.StyleIndex =
                        PickStyle(
                            cell,
                            emptyStyle,
                            errorStyle,
                            textStyle);
                }
            }
        }
    }

    /// <summary>将工作簿写入 <see cref="path"/>。失败不抛异常，通过 <paramref name="error"/> 返回消息。</summary>
    public bool TrySave(out string? error)
    {
        error = null;

        // path and workbook are both set only by Start, so this early return also covers a
        // workbook that was never created.
        if (string.IsNullOrWhiteSpace(path))
        {
            error = LocalizationService.Current["Ui.ExcelExportService.TrySave.Text01"];
            return false;
        }

        var directory = Path.GetDirectoryName(path);

        // A bare file name has no directory part; it is then resolved against the current
        // directory and nothing is created.
        if (!string.IsNullOrEmpty(directory))
        {
            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (Exception ex)
            {
                error = LocalizationService.Current.Format("Ui.ExcelExportService.TrySave.Text02", ("p0", ex.Message));
                return false;
            }
        }

        // The fixed ".tmp" suffix, opened with FileMode.Create, overwrites a leftover temporary
        // file from an earlier save.
        var tempPath = path + ".tmp";

        try
        {
            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.ReadWrite))
            {
                workbook!.Write(fs);
                fs.Flush(true);
            }

            // File.Replace swaps the new file over the existing one without keeping a backup,
            // since the backup path is null; a new target is moved into place instead.
            if (File.Exists(path))
            {
                File.Replace(tempPath, path, null);
            }
            else
            {
                File.Move(tempPath, path, overwrite: true);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any failure is reported through error rather than thrown; the temporary file is
            // removed on a best-effort basis, and a failed delete is ignored.
            error = ex.Message;

            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }

            return false;
        }
    }

    /// <summary>保存工作簿。失败时抛出异常。</summary>
    [Obsolete("失败会抛异常；请改用 TrySave(out string? error) 显式处理保存结果。")]
    public void Save()
    {
        // The failure message from TrySave is wrapped in an IOException.
        if (!TrySave(out var error))
        {
            throw new IOException(LocalizationService.Current.Format("Ui.ExcelExportService.Save.Text01", ("p0", error)));
        }
    }
}
