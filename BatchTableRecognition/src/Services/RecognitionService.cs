/*
 * Runs OCR over a batch of image files against a template and writes the results for every file
 * into one Excel workbook. StartBatchOcr first checks entitlements for the batch size and the
 * current engine. It then hands the files to a scheduler with two callbacks: ProcessOneImage does
 * the work for each file, and a completion callback feeds the exporter, the failure list and the
 * progress reports. For each image, ProcessOneImage detects the table grid and fills it by
 * full-page OCR. It then scales the template anchors, headers and document fields to the image
 * size and matches them against the grid. OpenResult opens a saved workbook or its folder.
 */
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Services.Network;
using OpenCvSharp;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;

namespace BatchTableRecognition.Services
{
    public class RecognitionService : IRecognitionService
    {
        private readonly IOcrEngineFactory _ocrFactory;
        private readonly EntitlementPolicyService _entitlements;
        private readonly IImageService _imageService = new ImageService(null);

        public RecognitionService(IOcrEngineFactory ocrFactory, EntitlementPolicyService entitlements)
        {
            _ocrFactory = ocrFactory;
            _entitlements = entitlements;
        }

        public async Task<BatchOcrResult> StartBatchOcr(
            string[] files,
            ObservableCollection<TableCell> anchors,
            ObservableCollection<TableCell> tables,
            ObservableCollection<Models.Template.DocumentField> documentFields,
            IProgress<OcrProgress> progress,
            string? outputPath = null,
            System.Drawing.Size? templateImageSize = null,
            CancellationToken cancellationToken = default)
        {
            var engine = _ocrFactory.Current;
            // Declared with using, so the scope obtained for the engine key is disposed only when
            // StartBatchOcr returns, covering the whole run and the save.
            using var localOnly = LocalOnlyExecution.EnterIfLocal(engine.Key);
            // Both checks finish before any file is touched; if either denies, the batch message
            // is preferred and the engine message is the fallback.
            var batchDecision = await _entitlements.CheckBatchAsync(templateBatch: true, files.Length);
            var engineDecision = await _entitlements.CheckOcrEngineAsync(engine.Key);
            if (!batchDecision.Allowed || !engineDecision.Allowed)
                throw new InvalidOperationException(batchDecision.Message ?? engineDecision.Message);
            int total = files.Length;
            var result = new BatchOcrResult
            {
                Total = total,
                OutputPath = ResolveOutputPath(outputPath!)
            };
            var exporter = new ExcelExportService();
            // The exporter must be started before scheduling, because the completion callback adds
            // rows to it as each file finishes.
            exporter.Start(result.OutputPath);
            var anchorNames = anchors.Select(c => c.EffectiveExportName).ToList();
            var headerNames = tables.Select(c => c.EffectiveExportName).ToList();
            var documentFieldNames = documentFields.Select(f => f.Name).ToList();
            // Used as a set of file paths (the byte value is ignored); keys compare
            // case-insensitively, so one path in two casings counts once.
            var detectedFiles = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            // Keyed by input index so reports can be put back in file order after workers finish
            // in any order.
            var accuracyReports = new ConcurrentDictionary<int, BatchTableRecognition.Core.OCR.Accuracy.AccuracyRunReport>();
            int completed = 0;

            try
            {
                // The parallelism comes from the batch decision's limits. Exceptions of type
                // OcrEngineException with IsFatal set are classed as fatal, and the returned
                // execution reports cancellation and any fatal error.
                var batchExecution = await BatchExecutionScheduler.RunAsync(
                    files,
                    batchDecision.Context!.Limits.Parallelism,
                    (file, index, cancel) => ProcessOneImage(
                        file,
                        anchors,
                        tables,
                        documentFields,
                        engine,
                        detected => detectedFiles.TryAdd(detected, 0),
                        anchorNames,
                        documentFieldNames,
                        templateImageSize,
                        cancel,
                        report => accuracyReports[index] = report with { SourceLabel = $"{index + 1}: {Path.GetFileName(file)}" }),
                    (file, index, outcome) =>
                    {
                        // A successful file adds one anchor row (document fields, then anchors)
                        // plus its table rows. A failure that is not a cancellation is recorded
                        // with the error message, or with a localized default when there is none.
                        if (outcome.Succeeded)
                        {
                            var prepared = outcome.Value!;
                            exporter.AddAnchorRow(file, prepared.CombinedValues, prepared.CombinedNames);
                            exporter.AddTableRows(
                                file,
                                prepared.TableValues,
                                headerNames,
                                prepared.DocumentCells,
                                documentFieldNames);
                            result.Succeeded++;
                        }
                        else if (!outcome.Canceled)
                        {
                            result.Failures.Add(new BatchOcrFailure
                            {
                                FileName = Path.GetFileName(file),
                                FilePath = file,
                                Reason = outcome.Error?.Message ?? LocalizationService.Current["Ui.RecognitionService.StartBatchOcr.Text01"]
                            });
                        }

                        // Canceled files are not counted as completed, so Current can stay below
                        // Total when a run stops early, though progress is still reported for
                        // them.
                        if (!outcome.Canceled)
                            completed++;
                        progress?.Report(new OcrProgress
                        {
                            Current = completed,
                            Total = total,
                            FileName = Path.GetFileName(file)
                        });
                    },
                    static exception => exception is OcrEngineException { IsFatal: true },
                    cancellationToken,
                    () => _entitlements.AuthorizeBatchExecutionAsync(true, files.Length, engine.Key));

                result.Canceled = batchExecution.Canceled;
                result.AbortedByFatalError = batchExecution.FatalError != null;
                // Empty rather than null when no fatal error occurred.
                result.FatalErrorMessage = batchExecution.FatalError?.Message ?? string.Empty;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation from the caller's token is absorbed here; an
                // OperationCanceledException from another source propagates.
                result.Canceled = true;
            }

            // Merged after the run whether it finished, was canceled or was aborted, so the
            // results gathered so far are kept.
            result.TableDetectedFiles.UnionWith(detectedFiles.Keys);
            result.AccuracyReports.AddRange(accuracyReports
                .OrderBy(x => x.Key)
                .Select(x => x.Value));

            // Saving is attempted even after cancellation or a fatal error, so rows already added
            // are still written; a failed save is recorded with a localized fallback message.
            if (!exporter.TrySave(out var saveError))
            {
                result.SaveSucceeded = false;
                result.SaveError = saveError ?? LocalizationService.Current["Ui.BatchOcrResult.Shorten.Text01"];
            }
            result.EmptyCellCount = exporter.EmptyCellCount;
            return result;
        }

        private static string ResolveOutputPath(string outputPath)
        {
            if (!string.IsNullOrWhiteSpace(outputPath))
                return outputPath;

            // Local time to the second, so two batches started within the same second get the same
            // file name.
            var fileName = $"OCR_Result_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), fileName);
        }

        private async Task<PreparedTemplateImage> ProcessOneImage(
            string file,
            ObservableCollection<TableCell> anchorTemplates,
            ObservableCollection<TableCell> tableTemplates,
            ObservableCollection<Models.Template.DocumentField> documentFieldTemplates,
            IOcrEngine engine,
            Action<string> onTableDetected,
            IReadOnlyList<string>? anchorNames = null,
            IReadOnlyList<string>? documentFieldNames = null,
            System.Drawing.Size? templateImageSize = null,
            CancellationToken cancellationToken = default,
            Action<BatchTableRecognition.Core.OCR.Accuracy.AccuracyRunReport>? onAccuracyReport = null)
        {
            // Cancellation is checked before and after each awaited step so a canceled run stops
            // between stages.
            cancellationToken.ThrowIfCancellationRequested();
            var src = await _imageService.LoadAndCorrectAsync(file);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var grid = await _imageService.GetComplexTableGridAsync(src);
                cancellationToken.ThrowIfCancellationRequested();

                // A grid with fewer than two cells is treated as no table; the exception reaches
                // the scheduler, and the completion callback records it as this file's failure.
                if (grid == null || grid.Cells.Count < 2)
                    throw new InvalidOperationException(LocalizationService.Current["Ui.RecognitionService.ProcessOneImage.Text01"]);

                // Reported only once a usable grid exists, even if OCR later fails.
                onTableDetected(file);

                IReadOnlyList<OcrWord> words;
                try
                {
                    words = await grid.FillCellsTextByFullOcr(src, engine, cancellationToken);
                }
                finally
                {
                    // Run in finally so the grid's accuracy report is forwarded even when OCR
                    // throws or is canceled, provided the grid set one.
                    if (grid.AccuracyReport is { } accuracyReport)
                        onAccuracyReport?.Invoke(accuracyReport);
                }
                cancellationToken.ThrowIfCancellationRequested();

                // Template boxes are in template-image pixels. With a template width of 1000 and
                // an image width of 2000, scaleX is 2. A missing size or a non-positive width
                // leaves the factor at 1.
                double scaleX = templateImageSize is { Width: > 0 } size
                    ? src.Width / (double)size.Width
                    : 1;
                double scaleY = templateImageSize is { Height: > 0 } size2
                    ? src.Height / (double)size2.Height
                    : 1;

                var anchors = ScaleCells(anchorTemplates, scaleX, scaleY);
                var tableHeaders = ScaleCells(tableTemplates, scaleX, scaleY);

                var resolvedAnchors = ResolveCells(grid, anchors);
                var resolvedHeaders = ResolveCells(grid, tableHeaders);

                // anchors
                var anchorValues = ExtractAnchors(grid, anchors);

                // Document fields come from the OCR words, not from grid cells, using the same
                // scale factors. Each result is copied into a TableCell so it can share the
                // exporter's cell format.
                var documentCells = documentFieldTemplates
                    .Select(field => DocumentFieldExtractor.Extract(field, words, scaleX, scaleY))
                    .ToList()
                    .Select(field => new TableCell
                    {
                        Text = field.Text,
                        Confidence = field.Confidence,
                        HasConfidence = field.HasConfidence,
                        IsAbnormal = field.IsAbnormal,
                        Error = field.Error
                    })
                    .ToList();
                // Values and names are built in the same order, document fields then anchors, so
                // they line up by position. A missing name list makes the names shorter than the
                // values.
                var combinedValues = documentCells
                    .Concat(anchorValues)
                    .ToList();
                var combinedNames = (documentFieldNames ?? Array.Empty<string>())
                    .Concat(anchorNames ?? Array.Empty<string>())
                    .ToList();

                // tables
                var tableValues = ExtractTables(grid, tableHeaders);

                return new PreparedTemplateImage(
                    combinedValues,
                    combinedNames,
                    tableValues,
                    documentCells);
            }
            finally
            {
                // Disposed in finally so the image is released on success, failure and
                // cancellation alike.
                if (src != null)
                    src.Dispose();
            }
        }

        private static ObservableCollection<TableCell> ScaleCells(
            ObservableCollection<TableCell> templates,
            double scaleX,
            double scaleY)
        {
            // Factors within 1e-6 of one count as unscaled, and the caller's own collection is
            // returned rather than a copy.
            if (Math.Abs(scaleX - 1) < 0.000001 && Math.Abs(scaleY - 1) < 0.000001)
                return templates;

            var scaled = new ObservableCollection<TableCell>();
            foreach (var template in templates)
            {
                var rect = template.BoundingBox;
                // Only the listed properties are copied; any other property keeps its default.
                // Coordinates are rounded, e.g. X=101 at scale 1.5 gives 151.5, which rounds to
                // 152.
                scaled.Add(new TableCell
                {
                    RowIndex = template.RowIndex,
                    ColumnIndex = template.ColumnIndex,
                    Text = template.Text,
                    ExportName = template.ExportName,
                    IsAbnormal = template.IsAbnormal,
                    BoundingBox = new Rect(
                        (int)Math.Round(rect.X * scaleX),
                        (int)Math.Round(rect.Y * scaleY),
                        (int)Math.Round(rect.Width * scaleX),
                        (int)Math.Round(rect.Height * scaleY))
                });
            }

            return scaled;
        }

        private ObservableCollection<TableCell> ResolveCells(
            ComplexTableGrid grid,
            ObservableCollection<TableCell> templates)
        {
            var result = new ObservableCollection<TableCell>();

            // ToDictionary throws if two grid cells share the same row and column pair.
            var gridLookup = grid.Cells.ToDictionary(
                c => (c.RowIndex, c.ColumnIndex),
                c => c);

            foreach (var templateCell in templates)
            {
                if (gridLookup.TryGetValue(
                    (templateCell.RowIndex, templateCell.ColumnIndex),
                    out var existingCell))
                {
                    result.Add(existingCell);
                }
                else
                {
                    // A template position with no grid cell yields an empty placeholder flagged
                    // abnormal, so the result keeps one entry per template.
                    result.Add(new TableCell
                    {
                        RowIndex = templateCell.RowIndex,
                        ColumnIndex = templateCell.ColumnIndex,
                        Text = "",
                        IsAbnormal = true
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Returns one cell per anchor in template order, using the grid's own cell objects when
        /// matched.
        /// </summary>
        private List<TableCell> ExtractAnchors(ComplexTableGrid grid, ObservableCollection<TableCell> anchors)
        {
            var results = new List<TableCell>();

            foreach (var anchor in anchors)
            {
                var match = grid.Cells
                    .FirstOrDefault(c => c.RowIndex == anchor.RowIndex && c.ColumnIndex == anchor.ColumnIndex);

                if (match == null)
                {
                    // If the row and column lookup fails, the first cell whose box contains the
                    // anchor box's top-left corner is used, which tolerates index shifts between
                    // the template and this grid.
                    match = grid.Cells.FirstOrDefault(c => c.BoundingBox.Contains(anchor.BoundingBox.Location));
                }

                if (match != null)
                    results.Add(match);
                else
                    results.Add(new TableCell { RowIndex = anchor.RowIndex, ColumnIndex = anchor.ColumnIndex, Text = "", IsAbnormal = true });
            }

            return results;
        }

        private List<List<TableCell>> ExtractTables(ComplexTableGrid grid, ObservableCollection<TableCell> tables) => TemplateTableExtractor.Extract(grid, tables);

        private static TableCell CreatePlaceholder(int rowIndex, int columnIndex) => new()
        {
            RowIndex = rowIndex,
            ColumnIndex = columnIndex,
            Text = "",
            IsAbnormal = true
        };

        private bool IsToBottom(ComplexTableGrid grid, TableCell header, TableCell lastCell)
        {
            var column = header.ColumnIndex;
            var currentY = lastCell.BoundingBox.Bottom;

            return !grid.Cells.Any(c =>
                c.ColumnIndex == column &&
                c.BoundingBox.Y > currentY);
        }

        /// <summary>
        /// Carries one image's extracted data from the worker to the completion callback, which
        /// feeds it to the exporter.
        /// </summary>
        private sealed record PreparedTemplateImage(
            List<TableCell> CombinedValues,
            List<string> CombinedNames,
            List<List<TableCell>> TableValues,
            List<TableCell> DocumentCells);

        public static void OpenResult(string excelPath, bool openFolder = false)
        {
            // A blank path or a file that does not exist is ignored silently.
            if (string.IsNullOrWhiteSpace(excelPath)) return;
            if (!File.Exists(excelPath)) return;

            if (openFolder)
            {
                // Explorer's /select switch opens the containing folder with the workbook
                // highlighted; the quotes keep paths with spaces intact.
                var psi = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{excelPath}\"",
                    UseShellExecute = true
                };

                Process.Start(psi);
            }
            else
            {
                // With shell execute, the workbook opens in whatever application is associated
                // with its extension.
                var psi = new ProcessStartInfo
                {
                    FileName = excelPath,
                    UseShellExecute = true
                };

                Process.Start(psi);
            }
        }

    }
}
