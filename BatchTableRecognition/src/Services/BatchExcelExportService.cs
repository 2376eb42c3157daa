/*
 * Turns OCR results into Excel workbooks in two steps. CreateBatches keeps only files with results
 * and keeps only continuation candidates whose two pages are both among them. For each file in
 * order, a confirmed chain longer than one page becomes one merged table; otherwise each non-empty
 * detected grid becomes a table; otherwise the flat cell list becomes one table. ExportSeparate
 * writes each batch to its own .xlsx file, cleaning and de-duplicating the names. A failed batch
 * is recorded as an error and the rest still run. Snapshot copies the cells so the batches do not
 * hold the live cell objects.
 */
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;

namespace BatchTableRecognition.Services;

/// <summary>
/// 批量Excel导出的一个待保存文件。
/// </summary>
/// <param name="Name">已确认续页链或独立表格生成的基础文件名。</param>
/// <param name="Tables">写入该文件的一张或多张表格快照。</param>
public sealed record ExcelExportBatch(
    string Name,
    IReadOnlyList<(string Name, IEnumerable<TableCell> Cells)> Tables);

/// <summary>
/// 一次独立批量导出的结果。
/// </summary>
/// <param name="Succeeded">成功保存的文件数。</param>
/// <param name="Errors">失败项名称及原因。</param>
public sealed record BatchExcelExportResult(int Succeeded, IReadOnlyList<string> Errors);

/// <summary>
/// 将当前识别结果转换为独立的Excel工作簿批次。
/// </summary>
public sealed class BatchExcelExportService
{
    /// <summary>
    /// 判断文件是否已有可导出的识别结果。
    /// </summary>
    /// <param name="file">文件识别结果。</param>
    /// <returns>存在非空表格或单元格时返回<see langword="true"/>。</returns>
    public static bool HasResults(FileOcrItem file)
    {
        // When Cells is null, the lifted comparison null > 0 is false, so such a file counts as
        // having no cell results.
        return file.DetectedGrids.Any(grid => grid.Cells.Count > 0) || file.Cells?.Count > 0;
    }

    /// <summary>
    /// 依据当前续页候选和已确认关系生成独立Excel批次。
    /// </summary>
    /// <param name="files">当前列表中的识别文件。</param>
    /// <param name="confirmations">当前阈值下的全部续页候选，包括等待复核的候选。</param>
    /// <returns>每个待保存工作簿及其工作表。</returns>
    public IReadOnlyList<ExcelExportBatch> CreateBatches(
        IEnumerable<FileOcrItem> files,
        IEnumerable<CrossPageContinuationCandidate> confirmations)
    {
        var source = files.Where(HasResults).ToList();
        var eligibleSet = source.ToHashSet();
        // Candidates that touch a file with no results are dropped, so no chain can pull in a page
        // that has nothing to export.
        var confirmed = confirmations
            .Where(edge => eligibleSet.Contains(edge.PreviousPage) && eligibleSet.Contains(edge.NextPage))
            .ToList();
        var service = new CrossPageContinuationService();
        var visited = new HashSet<FileOcrItem>();
        var batches = new List<ExcelExportBatch>();

        foreach (var file in source)
        {
            // Files already absorbed into an earlier multi-page chain are skipped, so no file is
            // exported twice.
            if (!visited.Add(file)) continue;

            var baseName = Path.GetFileNameWithoutExtension(file.FileName);
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = LocalizationService.Current["Ui.BatchExcelExportService.CreateBatches.Text01"];

            var chain = service.GetConfirmedChain(file, confirmed);
            var tables = new List<(string Name, IEnumerable<TableCell> Cells)>();
            // A chain of one element means the file has no confirmed continuation, so it falls
            // through to per-grid export.
            if (chain.Count > 1)
            {
                visited.UnionWith(chain);
                // The suffix goes on both the workbook base name and the single merged sheet name.
                baseName += LocalizationService.Current["Ui.BatchExcelExportService.CreateBatches.Text02"];
                tables.Add((baseName, Snapshot(service.BuildMergedCells(chain, confirmed))));
            }
            else if (file.DetectedGrids.Any(grid => grid.Cells.Count > 0))
            {
                // Sheet numbers follow the grid position, not a running count. If grid 0 is empty
                // and grid 1 has cells, the only sheet is numbered 2.
                for (var index = 0; index < file.DetectedGrids.Count; index++)
                {
                    var cells = file.DetectedGrids[index].Cells;
                    if (cells.Count > 0)
                        tables.Add((LocalizationService.Current.Format("Ui.BatchExcelExportService.CreateBatches.Text03", ("p0", baseName), ("p1", index + 1)), Snapshot(cells)));
                }
            }
            else if (file.Cells?.Count > 0)
            {
                tables.Add((baseName, Snapshot(file.Cells)));
            }

            // A file with no non-empty grid and no cells yields no tables and therefore no batch.
            if (tables.Count > 0)
                batches.Add(new ExcelExportBatch(baseName, tables));
        }

        return batches;
    }

    /// <summary>
    /// 将每个批次保存为指定目录下的独立工作簿。
    /// </summary>
    /// <param name="directory">输出目录。</param>
    /// <param name="batches">要保存的批次。</param>
    /// <param name="progress">已完成批次的进度通知。</param>
    /// <returns>成功数量以及无法保存的批次和原因。</returns>
    public BatchExcelExportResult ExportSeparate(
        string directory,
        IReadOnlyList<ExcelExportBatch> batches,
        IProgress<int>? progress = null)
    {
        // This runs outside the per-batch try, so a directory that cannot be created throws out of
        // the whole export instead of becoming an error entry.
        Directory.CreateDirectory(directory);
        var succeeded = 0;
        var errors = new List<string>();
        for (var index = 0; index < batches.Count; index++)
        {
            var batch = batches[index];
            try
            {
                // Invalid file-name characters become '_', then surrounding whitespace and
                // trailing dots or spaces are trimmed. For example, "a/b. " becomes "a_b. ", then
                // "a_b.", then "a_b".
                var safeName = string.Concat(batch.Name.Select(character =>
                    Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)).Trim().TrimEnd('.', ' ');
                if (safeName.Length == 0)
                    safeName = LocalizationService.Current["Ui.BatchExcelExportService.CreateBatches.Text01"];
                // Names are cut to 100 characters before the suffix and extension are added.
                if (safeName.Length > 100)
                    safeName = safeName[..100];

                var baseName = safeName + LocalizationService.Current["Ui.BatchExcelExportService.ExportSeparate.Text01"];
                var target = Path.Combine(directory, baseName + ".xlsx");
                var duplicateIndex = 2;
                // An existing file or directory at the target moves the name on, for example
                // "X<suffix>.xlsx", then "X<suffix>_2.xlsx", then "_3", so nothing is overwritten.
                while (File.Exists(target) || Directory.Exists(target))
                    target = Path.Combine(directory, $"{baseName}_{duplicateIndex++}.xlsx");

                var writer = new ExcelExportService();
                writer.ExportTables(target, batch.Tables);
                succeeded++;
            }
            catch (Exception ex)
            {
                // The error names the batch by its unsanitized name and keeps the exception
                // message; the loop then goes on to the next batch.
                errors.Add($"{batch.Name}：{ex.Message}");
            }

            // Progress is the number of batches handled so far, counting failures as well as
            // successes.
            progress?.Report(index + 1);
        }

        return new BatchExcelExportResult(succeeded, errors);
    }

    /// <summary>
    /// 复制单元格内容而不共享可变单元格实例。
    /// </summary>
    private static TableCell[] Snapshot(IEnumerable<TableCell> cells)
    {
        // Each cell's properties go into a new TableCell, and ToArray fixes the set at once, so
        // later edits to the source cells or list do not change the batch.
        return cells.Select(cell => new TableCell
        {
            RowIndex = cell.RowIndex,
            ColumnIndex = cell.ColumnIndex,
            RowSpan = cell.RowSpan,
            ColumnSpan = cell.ColumnSpan,
            BoundingBox = cell.BoundingBox,
            Text = cell.Text,
            Confidence = cell.Confidence,
            IsAbnormal = cell.IsAbnormal,
            IsEmptyValue = cell.IsEmptyValue
        }).ToArray();
    }
}
