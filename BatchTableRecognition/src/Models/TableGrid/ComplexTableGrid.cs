/*
 * Builds a grid of table cells from detected rectangles or ready-made cells, then fills each
 * cell's text from OCR words. The full-OCR path shrinks and JPEG-encodes the image, runs the
 * engine, and maps the boxes back to source coordinates. It then lets structure refiners replace
 * the cells, assigns words by overlap, runs recovery, negative-sign and diagonal-header passes,
 * and finalizes flags and formatting. Verified corrections are kept in dictionaries and reapplied
 * only while a cell's bounds and words still match the stored snapshot. Each assignment rebuilds
 * cell text from scratch, so every later pass must run after the last assignment.
 */
using System.Collections.ObjectModel;
using BatchTableRecognition.Core.Extensions;
using BatchTableRecognition.Core.ImageProcessing;
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Core.OCR.Accuracy;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Network;
using OpenCvSharp;

namespace BatchTableRecognition.Models.TableGrid;

/// <summary>
/// 复杂表格网格
/// 用于处理存在合并单元格的复杂表格
/// </summary>
public class ComplexTableGrid
{
    /// <summary>
    /// Single-word corrections keyed by cell. The stored original word lets FinalizeCellText
    /// reapply a correction only while the cell still holds that exact word instance.
    /// </summary>
    private readonly Dictionary<TableCell, (OcrWord Original, string Text, double Confidence)> _shortTextCorrections = new();
    /// <summary>
    /// Verified completions keyed by cell. Each is a snapshot of bounds and words plus the
    /// completed text, and it is reapplied only while that snapshot still matches the cell.
    /// </summary>
    private readonly Dictionary<TableCell, CellCompletion> _cellCompletions = new();
    /// <summary>
    /// Snapshot of bounds, word array and text taken when a cell's image coverage was verified.
    /// HasVerifiedCellImageCoverage compares the live cell against it.
    /// </summary>
    private readonly Dictionary<TableCell, (Rect Bounds, OcrWord[] Originals, string Text)> _cellCoverageChecks = new();
    /// <summary>
    /// Partitions keyed by the original OCR word instance. WordsForAssignment substitutes the
    /// stored parts for that word while both target cells are unchanged.
    /// </summary>
    private readonly Dictionary<OcrWord, (TableCell Cell, Rect Bounds, OcrWord Word)[]> _verifiedWordPartitions = new();
    /// <summary>
    /// Both budget fields are recomputed from the recovery session after recovery runs.
    /// FinalizeCellText reads them to add review notes.
    /// </summary>
    private bool _recoveryBudgetReached;
    private HashSet<TableCell> _budgetLimitedCells = new();

    public AccuracyRunReport? AccuracyReport { get; internal set; }

    public double StructureConfidence { get; internal set; }
    /// <summary>
    /// Any structure warning, or a structure confidence below 0.65, requests review. The result
    /// also changes how ApplyCellTextFormatting formats text.
    /// </summary>
    public bool RequiresStructureReview => StructureWarnings.Count > 0 || StructureConfidence < 0.65;
    public bool ShouldTryStructureFallback { get; internal set; }

    public string DisplayName => $"表格 {PageTableNumber}";
    public int OcrWordCount { get; private set; }
    public int UnassignedOcrWordCount { get; private set; }
    /// <summary>
    /// With 40 words and 6 unassigned the rate is 1 - 6/40 = 0.85. With no words at all it reports
    /// 0 rather than 1.
    /// </summary>
    public double OcrAssignmentRate => OcrWordCount == 0 ? 0 : 1 - (double)UnassignedOcrWordCount / OcrWordCount;

    /// <summary>
    /// 从矩形列表创建网格（自动识别合并单元格）
    /// 使用聚类行识别+列对齐：先将Y坐标接近的识别为同一行，
    /// 再根据列坐标对齐判断合并（同一列有多个矩形则合并）
    /// </summary>
    public static ComplexTableGrid FromRects(List<Rect> rects)
    {
        // The same list supplies both the rectangles to place and the statistics used for
        // thresholds.
        return FromRectsWithAlignment(rects, rects);
    }

    internal static ComplexTableGrid FromRectsWithAlignment(List<Rect> rects, IReadOnlyList<Rect> alignmentRects)
    {
        var grid = new ComplexTableGrid();
        // A null or empty input returns an empty grid before any Min call below, since Min would
        // throw on an empty sequence.
        if (rects == null || rects.Count == 0) return grid;

        // Rectangles are sorted by Y, so row clusters are seeded from the top of the table
        // downward.
        var sortedRects = rects.OrderBy(r => r.Y).ThenBy(r => r.X).ToList();

        var rowClusters = new List<List<Rect>>();
        // Thresholds and tolerances come from the alignment rectangles when any are given;
        // otherwise they come from the rectangles themselves.
        var alignmentSource = alignmentRects != null && alignmentRects.Count > 0 ? alignmentRects.ToList() : rects;
        var rowThreshold = EstimateRowThreshold(alignmentSource);

        foreach (var rect in sortedRects)
        {
            bool added = false;
            foreach (var cluster in rowClusters)
            {
                var avgY = cluster.Average(r => r.Y);
                // The comparison uses the cluster's running average Y, which moves as rectangles
                // join. A rectangle goes to the first cluster within threshold, not necessarily
                // the nearest one.
                if (Math.Abs(rect.Y - avgY) < rowThreshold)
                {
                    cluster.Add(rect);
                    added = true;
                    break;
                }
            }
            if (!added) rowClusters.Add(new List<Rect> { rect });
        }

        // edgeTolerance is one third of the narrowest width, clamped to 4..16. The column
        // tolerance is a quarter of the lowest height, clamped to 4..edgeTolerance. For a min
        // width of 30 and a min height of 24 these give 10 and 6.
        var edgeTolerance = Math.Max(4, Math.Min(16, alignmentSource.Min(rect => rect.Width) / 3));
        var columnEdgeTolerance = Math.Clamp((int)Math.Round(alignmentSource.Min(rect => rect.Height) * 0.25), 4, edgeTolerance);
        // Both the left and the right edges of every rectangle feed a single sorted edge list.
        var columnEdges = BuildGridEdges(rects.SelectMany(rect => new[] { rect.X, rect.Right }), columnEdgeTolerance);
        // Each row start is the rounded average Y of its cluster. Clusters appear in the order
        // their seeds were met, which is ascending Y.
        var rowStarts = rowClusters.Select(row => (int)Math.Round(row.Average(rect => rect.Y))).ToList();
        // A rectangle only spans into a later row if its bottom passes that row's start by more
        // than 20% of the lowest height, and at least 2 px.
        var rowBoundaryTolerance = Math.Max(2.0, alignmentSource.Min(rect => rect.Height) * 0.2);

        for (int rowIndex = 0; rowIndex < rowClusters.Count; rowIndex++)
        {
            foreach (var rect in rowClusters[rowIndex].OrderBy(x => x.X).ToList())
            {
                // Edges [0,100,200,300] with X=98 and Right=297 give column 1 and right edge 3, so
                // ColumnSpan is 2.
                var columnIndex = FindClosestEdge(columnEdges, rect.X);
                var rightColumn = FindClosestEdge(columnEdges, rect.Right);
                // RowStarts [10,40,70] with a row-0 rectangle of bottom 68 and tolerance 4 count
                // 10 and 40 (both below 64), so RowSpan is 2.
                var rowSpan = rowStarts.Skip(rowIndex).Count(rowStart => rowStart < rect.Bottom - rowBoundaryTolerance);

                grid.Cells.Add(new TableCell
                {
                    RowIndex = rowIndex,
                    ColumnIndex = columnIndex,
                    ColumnSpan = Math.Max(1, rightColumn - columnIndex),
                    RowSpan = Math.Max(1, rowSpan),
                    BoundingBox = rect,
                    Text = "",
                    Confidence = 0
                });

            }
        }

        return grid;
    }

    /// <summary>
    /// 直接用已组装好的单元格创建网格（给"视觉检测→各单元格 OCR"这条路径用）。
    /// </summary>
    public static ComplexTableGrid FromCells(IEnumerable<TableCell> cells)
    {
        // The given cell instances are added as they are, ordered by row and then by column;
        // nothing is recomputed.
        ArgumentNullException.ThrowIfNull(cells);

        var grid = new ComplexTableGrid();
        foreach (var cell in cells.OrderBy(cell => cell.RowIndex).ThenBy(cell => cell.ColumnIndex))
        {
            grid.Cells.Add(cell);
        }

        return grid;
    }

    /// <summary>
    /// A single pass over the sorted values joins each value to the current cluster while it lies
    /// within tolerance of the cluster mean. For [0,3,5,50,52] with tolerance 6 the edges are
    /// [3,51]. An empty input yields an empty list.
    /// </summary>
    private static List<int> BuildGridEdges(IEnumerable<int> coordinates, int edgeTolerance)
    {
        var edges = new List<int>();
        var clusterValues = new List<int>();

        foreach (var value in coordinates.OrderBy(value => value))
        {
            if (clusterValues.Count == 0 || value - clusterValues.Average() <= edgeTolerance)
            {
                clusterValues.Add(value);
                continue;
            }

            edges.Add((int)Math.Round(clusterValues.Average()));
            clusterValues.Clear();
            clusterValues.Add(value);
        }

        if (clusterValues.Count > 0)
        {
            edges.Add((int)Math.Round(clusterValues.Average()));
        }

        return edges;
    }

    private static int FindClosestEdge(IReadOnlyList<int> edges, int coordinate)
    {
        // Returns the index of the nearest edge, and OrderBy's stable sort gives ties to the lower
        // index. The edges must not be empty, because First throws on an empty sequence.
        return edges
            .Select((edge, index) => (edge, index))
            .OrderBy(candidate => Math.Abs(candidate.edge - coordinate))
            .First()
            .index;
    }

    /// <summary>
    /// 对已检测出的全部矩形聚类行，估算合理的行分组阈值
    /// </summary>
    private static double EstimateRowThreshold(List<Rect> rects)
    {
        // Rectangle centers are sorted and the gaps between them are taken. Rectangles in the same
        // row give zero gaps, so in a grid of 3 rows by 4 columns, 9 of the 11 gaps are 0 and the
        // median is 0.
        var ys = rects.Select(r => r.Y + r.Height / 2).OrderBy(y => y).ToList();
        var diffs = new List<double>();
        for (int i = 1; i < ys.Count; i++)
            diffs.Add(ys[i] - ys[i - 1]);

        // The median index is Count/2, which for an even count is the upper middle value.
        diffs.Sort();
        double minH = rects.Min(r => r.Height);
        // A single rectangle has no gaps, so 80% of its height is used, with a floor of 1.
        if (diffs.Count == 0)
            return Math.Max(minH * 0.8, 1.0);

        double medianDiff = diffs[diffs.Count / 2];
        // In the 3×4 example the median of 0 leaves 0.8 × the minimum height, so a minimum height
        // of 28 gives a threshold of 22.4.
        return Math.Max(medianDiff * 1.8, minH * 0.8);
    }

    /// <summary>
    /// 📄 全量 OCR：返回识别到的所有文字（Word）
    /// </summary>
    public async Task<IReadOnlyList<OcrWord>> FillCellsTextByFullOcr(Mat src, IOcrEngine ocr, System.Threading.CancellationToken cancellationToken = default, IProgress<OcrRecognitionProgress>? progress = null, OcrRecoverySession? recoverySession = null, bool deferAccuracy = false)
    {
        // The accuracy options are captured at entry and disposed when the method exits. The
        // line-break mode is read from settings once, before any work.
        using var accuracySnapshot = AccuracyExecutionScope.Capture();
        var textMode = CellTextFormatting.Parse(BatchTableRecognition.Properties.Settings.Default.CellTextLineBreakMode);
        if (ocr == null) throw new ArgumentNullException(nameof(ocr));
        // The local-only scope, when entered, stays active until the whole method, accuracy
        // included, returns.
        using var localOnly = LocalOnlyExecution.EnterIfLocal(ocr.Key);

        // A null or empty image, or one under 20 px on either side, returns no words and leaves
        // the cells untouched.
        if (src == null || src.Empty()) return Array.Empty<OcrWord>();
        if (src.Width < 20 || src.Height < 20)
            return Array.Empty<OcrWord>();

        // The previous report and per-cell evidence are cleared before recognition, so a failed
        // run leaves no stale accuracy data.
        AccuracyReport = null;
        foreach (var cell in Cells)
            cell.ClearAccuracyEvidence();
        // A caller-supplied session is reused and checked against this engine; otherwise a new one
        // is made.
        recoverySession ??= new OcrRecoverySession(ocr);
        recoverySession.ValidateEngine(ocr);

        double scale = 1.0;

        // The image is only shrunk when its longest side exceeds the engine limit. For 4000 px
        // against a limit of 2000 the scale is 0.5.
        int originalMax = Math.Max(src.Width, src.Height);
        int ocrMax = ocr.MaxImageSize;
        // When shrinking, an empty Mat is created for Resize to fill; otherwise a clone is
        // encoded.
        using var uploadImage = originalMax > ocrMax ? new Mat() : src.Clone();

        if (originalMax > ocrMax)
        {
            scale = (double)ocrMax / originalMax;
            Cv2.Resize(src, uploadImage, new Size(), scale, scale, InterpolationFlags.Linear);
        }

        // A stop requested by the scheduler aborts the run before the upload rather than after it.
        var bytes = SmartEncode(uploadImage);
        BatchExecutionScheduler.ThrowIfDispatchStopped();

        // OCR
        var words = ocr is IProgressOcrEngine progressOcr
            ? await progressOcr.RecognizeWithBoxAsync(bytes, progress, cancellationToken)
            : await ocr.RecognizeWithBoxAsync(bytes, cancellationToken);
        // Progress is reported once the engine returns, and cancellation is checked before any
        // cell state changes.
        progress?.Report(new OcrRecognitionProgress(2, 0, 0));
        cancellationToken.ThrowIfCancellationRequested();

        // 坐标反归一化
        if (scale != 1.0)
        {
            foreach (var w in words)
            {
                var rect = w.BoundingBox;
                w.BoundingBox = new Rect(
                    (int)(rect.X / scale),
                    (int)(rect.Y / scale),
                    (int)(rect.Width / scale),
                    (int)(rect.Height / scale));
            }
        }

        // 先用文字坐标恢复候选列边界，再完整重建单元格归属。
        RefineStructureFromWords(src, words);
        // Refinement may replace Cells, so assignment must follow it. The recovery pipeline
        // receives a reassignment callback over the same word list.
        AssignWordsToCells(words, src);
        await RecoverCellWordsAsync(src, ocr, words, cancellationToken, recoverySession);
        RecoverMissingNegativeSignsFromImage(src);
        AnalyzeDiagonalHeaders(src);
        // The diagonal-header re-read runs only for the local engine.
        if (ocr is LocalOcrEngine)
            await EnhanceDiagonalHeadersWithLocalOcrAsync(src, ocr, cancellationToken, recoverySession);
        _recoveryBudgetReached = recoverySession.BudgetSkips > 0;
        _budgetLimitedCells = Cells.Where(recoverySession.IsBudgetLimited).ToHashSet();
        FinalizeCellText(src, textMode);

        // With deferAccuracy the caller is expected to call RunAccuracyAsync itself. The returned
        // words are the engine's list, with boxes already in source coordinates.
        if (!deferAccuracy)
            await RunAccuracyAsync(src, ocr, cancellationToken);

        return words;
    }

    internal async Task RunAccuracyAsync(Mat image, IOcrEngine engine, System.Threading.CancellationToken token, IAccuracyEngineAccess? access = null)
    {
        // Without an access object the recognition service runs accuracy; with one, the
        // coordinator runs it using that access. Both use the options captured in the current
        // scope.
        var options = AccuracyExecutionScope.Current;
        AccuracyReport = access is null
            ? await AccuracyRecognitionService.RunAsync(image, this, engine, options, token)
            : await AccuracyCoordinator.RunAsync(image, this, engine, options, token, access);
    }

    // ==============================================
    // 🧠 映射核心：单元格包含判定
    // ==============================================
    public void FillCellsTextFromOcrWords(Mat src, IEnumerable<OcrWord> words)
    {
        // This synchronous path does no OCR recovery and no accuracy pass. With a null or empty
        // image it skips refinement and the image-based passes, and only assigns, validates and
        // formats.
        var textMode = CellTextFormatting.Parse(BatchTableRecognition.Properties.Settings.Default.CellTextLineBreakMode);
        ArgumentNullException.ThrowIfNull(words);
        var list = words.ToList();
        RefineStructureFromWords(src, list);

        // 全量重新分配，保证数据与排序一致。
        AssignWordsToCells(list, src);

        if (src is not null && !src.Empty())
        {
            RecoverMissingNegativeSignsFromImage(src);
            AnalyzeDiagonalHeaders(src);
        }

        // The budget fields are not recomputed here, so their values from an earlier recovery
        // still decide the budget notes.
        FinalizeCellText(src, textMode);

    }

    internal void SetVerifiedCellCoverage(TableCell cell)
        => _cellCoverageChecks[cell] = (cell.BoundingBox, cell.Words.ToArray(), cell.Text);

    internal bool HasVerifiedCellImageCoverage(TableCell cell) => HasVerifiedCellCompletion(cell)
        || _cellCoverageChecks.TryGetValue(cell, out var verified) && !cell.IsReviewed
        && cell.BoundingBox == verified.Bounds && cell.Text == verified.Text && SameCompletionEvidence(verified.Originals, cell.Words);

    internal void SetVerifiedCellCompletion(TableCell cell, string text, double confidence)
    {
        // Before records the cell's text prior to completion; Text and RawText both start as the
        // new text. The completion is written into the cell at once, without review notes.
        _cellCompletions[cell] = new(
            cell.BoundingBox, cell.Words.ToArray(), text, confidence, cell.Text, text);
        ApplyVerifiedCellCompletions(false);
    }

    internal bool HasVerifiedCellCompletion(TableCell cell)
        => _cellCompletions.TryGetValue(cell, out var completion)
           && !cell.IsReviewed && cell.BoundingBox == completion.Bounds
           && SameCompletionEvidence(completion.Originals, cell.Words) && cell.Text == completion.Text;

    private static bool SameCompletionEvidence(IReadOnlyList<OcrWord> before, IReadOnlyList<OcrWord> after)
    {
        // The lists must have the same length. Each pair must be the same instance, or two
        // split-character words equal in text, box and every confidence field.
        if (before.Count != after.Count) return false;
        for (var i = 0; i < before.Count; i++)
            if (!ReferenceEquals(before[i], after[i])
                && !(before[i].IsSplitChar && after[i].IsSplitChar && before[i].Text == after[i].Text
                    && before[i].BoundingBox == after[i].BoundingBox
                    && before[i].HasConfidence == after[i].HasConfidence
                    && before[i].Confidence.Equals(after[i].Confidence)
                    && before[i].MinConfidence.Equals(after[i].MinConfidence)
                    && before[i].Variance.Equals(after[i].Variance)))
                return false;
        return true;
    }

    private void ApplyVerifiedCellCompletions(bool review)
    {
        // The loop iterates over a copy because it writes updated entries back into the
        // dictionary.
        foreach (var (cell, completion) in _cellCompletions.ToArray())
        {
            // A completion is skipped once its cell has left the grid, been reviewed, become a
            // diagonal header, or changed its bounds or words.
            if (!Cells.Contains(cell) || cell.IsReviewed || cell.HasDiagonalHeader ||
                cell.BoundingBox != completion.Bounds || !SameCompletionEvidence(completion.Originals, cell.Words))
                continue;
            cell.Text = completion.RawText;
            cell.HasConfidence = true;
            cell.Confidence = completion.Confidence;
            cell.MinConfidence = completion.Confidence;
            // Text is synced to the cell's text so that HasVerifiedCellCompletion keeps matching.
            _cellCompletions[cell] = completion with { Text = cell.Text };
            // Only FinalizeCellText passes true. It does so after ValidateCells has cleared Error,
            // so the note appears once per finalization.
            if (review)
            {
                cell.IsAbnormal = true;
                cell.Error += string.IsNullOrWhiteSpace(completion.Before)
                    ? "原图双视图核验补全，请复核;"
                    : $"原图双视图核验补全，原识别为“{completion.Before}”，请复核;";
            }
        }
    }

    internal void SetVerifiedShortText(TableCell cell, string text, double confidence)
        => _shortTextCorrections[cell] = (cell.Words.Single(), text, confidence);

    internal void SetVerifiedWordPartition(OcrWord original, TableCell owner, TableCell neighbor,
        string neighborText, string ownerText, Rect neighborInk, double neighborConfidence, double ownerConfidence)
    {
        // Each part copies the original's confidence fields and is marked as a split character.
        OcrWord Part(string text, Rect bounds) => new() { Text = text, BoundingBox = bounds,
            Confidence = original.Confidence, HasConfidence = original.HasConfidence,
            MinConfidence = original.MinConfidence, Variance = original.Variance, IsSplitChar = true };
        var neighborWord = Part(neighborText, neighborInk);
        // Each part's confidence is the lower of the original and the supplied value, for example
        // 0.9 and 0.7 give 0.7. If the original had no confidence, the supplied value is used.
        neighborWord.Confidence = original.HasConfidence
            ? Math.Min(original.Confidence, neighborConfidence)
            : neighborConfidence;
        neighborWord.HasConfidence = true;
        // The owner part gets the intersection of the owner cell and the original box. The
        // neighbor part gets the supplied ink rectangle.
        var ownerWord = Part(ownerText, owner.BoundingBox & original.BoundingBox);
        ownerWord.Confidence = original.HasConfidence
            ? Math.Min(original.Confidence, ownerConfidence)
            : ownerConfidence;
        ownerWord.HasConfidence = true;
        // The recorded cell bounds let WordsForAssignment drop the partition once either cell
        // moves.
        _verifiedWordPartitions[original] = new[]
        {
            (Cell: owner, Bounds: owner.BoundingBox, Word: ownerWord),
            (Cell: neighbor, Bounds: neighbor.BoundingBox, Word: neighborWord)
        };
    }

    /// <summary>
    /// A lazy iterator: the stored parts replace the original only while both target cells are
    /// still present, unmoved, unreviewed and not diagonal headers.
    /// </summary>
    private IEnumerable<OcrWord> WordsForAssignment(IEnumerable<OcrWord> words)
    {
        foreach (var word in words)
        {
            if (_verifiedWordPartitions.TryGetValue(word, out var partition)
                && partition.All(p => Cells.Contains(p.Cell) && p.Cell.BoundingBox == p.Bounds
                    && !p.Cell.IsReviewed && !p.Cell.HasDiagonalHeader))
                foreach (var part in partition)
                    yield return part.Word;
            else
                yield return word;
        }
    }

    private async Task RecoverCellWordsAsync(Mat src, IOcrEngine ocr, List<OcrWord> words, System.Threading.CancellationToken token, OcrRecoverySession? session = null)
    {
        session ??= new OcrRecoverySession(ocr);
        // The pipeline gets a callback that reassigns the same word list, so it can rebuild cell
        // contents between its own steps.
        await TableOcrRecoveryPipeline.RecoverAsync(src, this, ocr, words,
            () => AssignWordsToCells(words, src), session, token);
        // The budget fields are refreshed from the session after the pipeline finishes.
        _recoveryBudgetReached = session.BudgetSkips > 0;
        _budgetLimitedCells = Cells.Where(session.IsBudgetLimited).ToHashSet();
    }

    public async Task<IReadOnlyList<OcrWord>> FillCellsTextFromOcrWordsAsync(Mat src, IEnumerable<OcrWord> words, IOcrEngine ocr, System.Threading.CancellationToken cancellationToken = default, OcrRecoverySession? recoverySession = null, IAccuracyEngineAccess? accuracyAccess = null)
    {
        using var accuracySnapshot = AccuracyExecutionScope.Capture();
        AccuracyReport = null;
        foreach (var cell in Cells)
            cell.ClearAccuracyEvidence();
        using var localOnly = LocalOnlyExecution.EnterIfLocal(ocr.Key);
        recoverySession ??= new OcrRecoverySession(ocr);
        recoverySession.ValidateEngine(ocr);
        // The words are enumerated once into a list. The first pass assigns them before recovery;
        // the second pass refines and assigns again from the same list afterwards, so
        // post-recovery text is finalized.
        var list = words.ToList();
        FillCellsTextFromOcrWords(src, list);
        await RecoverCellWordsAsync(src, ocr, list, cancellationToken, recoverySession);
        FillCellsTextFromOcrWords(src, list);
        // Unlike the full-OCR path, accuracy is never deferred here.
        await RunAccuracyAsync(src, ocr, cancellationToken, accuracyAccess);
        return list;
    }

    private void FinalizeCellText(Mat? src, CellTextLineBreakMode textMode)
    {
        // The order matters. ValidateCells first clears every flag and error, and all later notes
        // and corrections are added on top of that reset.
        ValidateCells();
        if (src is not null && !src.Empty())
        {
            // The symbol validator runs only when an image is available, since it inspects pixels.
            SingleSymbolImageValidator.Apply(src, Cells);
        }
        if (_recoveryBudgetReached)
        {
            // When the budget was hit, cells the pipeline could still fill and cells it skipped
            // for budget are marked for review.
            foreach (var cell in Cells.Where(c =>
                TableOcrRecoveryPipeline.CanFillEmptyCell(c) || _budgetLimitedCells.Contains(c)))
            {
                cell.IsAbnormal = true;
                cell.Error += "已达到本页自动补识上限，请对照原图复核;";
            }
        }
        EvaluateContentQuality();
        // A correction applies when the cell's text is still either the original text or the
        // corrected text. This keeps repeated finalization consistent.
        foreach (var (cell, correction) in _shortTextCorrections)
            if (Cells.Contains(cell) && !cell.IsReviewed && cell.Words.Count == 1
                && ReferenceEquals(cell.Words[0], correction.Original)
                && (cell.Text == correction.Original.Text || cell.Text == correction.Text))
            {
                cell.Text = correction.Text;
                cell.Confidence = correction.Confidence;
                cell.HasConfidence = true;
                cell.MinConfidence = correction.Confidence;
                cell.IsAbnormal = true;
                cell.Error += $"圈号局部复识一致，原识别为“{correction.Original.Text}”，请复核;";
            }
        // Completions are reapplied with review notes before formatting, so the completed text is
        // the one that gets formatted.
        ApplyVerifiedCellCompletions(true);
        ApplyCellTextFormatting(textMode);
        if (src is not null && !src.Empty())
        {
            // Coverage and exponent warnings run last and only with an image, after all text is
            // settled.
            CellImageCompletionRecovery.ApplyCoverageWarnings(src, this);
            ScientificExponentRecovery.ApplyReviewWarnings(src, Cells);
        }
    }

    private void ApplyCellTextFormatting(CellTextLineBreakMode mode)
    {
        // Diagonal-header cells keep their upper and lower text unformatted.
        foreach (var cell in Cells.Where(cell => !cell.HasDiagonalHeader))
        {
            var raw = cell.Text;
            cell.Text = CellTextFormatting.Format(raw, mode, cell.Words, !RequiresStructureReview);
            // A completion's Text follows the formatted value only when the raw text is the
            // completion's own output.
            if (_cellCompletions.TryGetValue(cell, out var completion) && raw == completion.RawText)
                _cellCompletions[cell] = completion with { Text = cell.Text };
        }
    }

    private void RefineStructureFromWords(Mat src, IReadOnlyList<OcrWord> words)
    {
        if (src is null || src.Empty()) return;

        // The three refiners are tried in order and the first non-null result wins; if all return
        // null the grid is left as it is.
        var refined = SparseModelGridRefiner.Refine(src, this, words)
            ?? CollapsedModelRowRefiner.Refine(src, this, words)
            ?? OcrTableStructureRefiner.Refine(src, this, words);
        if (refined is null) return;

        // Cells are replaced in place inside the same ObservableCollection instance, so any view
        // bound to Cells sees the new cells.
        Cells.Clear();
        foreach (var cell in refined.Cells)
            Cells.Add(cell);

        DetectionMethod = refined.DetectionMethod;
        StructureConfidence = refined.StructureConfidence;
        StructureWarnings = refined.StructureWarnings;
        ShouldTryStructureFallback = refined.ShouldTryStructureFallback;
    }

    private byte[] SmartEncode(Mat mat)
    {
        // 质量从 90 降到 40 直到小于 3.5MB
        for (int q = 90; q >= 40; q -= 10)
        {
            var bytes = EncodeJpeg(mat, q);
            if (bytes.Length < 3_500_000)
                return bytes;
        }
        // If no step fits under 3,500,000 bytes, quality 40 is encoded again and returned even
        // though it is larger.
        return EncodeJpeg(mat, 40);
    }

    private byte[] EncodeJpeg(Mat mat, int quality)
    {
        var param = new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, quality) };
        Cv2.ImEncode(".jpg", mat, out var bytes, param);
        return bytes.ToArray();
    }

    /// <summary>
    /// 按文字框与单元格的重叠比例（相对文字面积）分配文字：
    /// 取重叠最大且超过 30% 的单元格，否则计为未归入的文字。
    /// </summary>
    private void AssignWordsToCells(List<OcrWord> words, Mat src)
    {
        // OcrWordCount counts the raw words. The loop iterates partition parts instead, so one
        // partitioned word can add two unassigned counts.
        OcrWordCount = words.Count;
        UnassignedOcrWordCount = 0;

        // Every cell is reset first, so each assignment rebuilds all cell text and confidence from
        // scratch.
        foreach (var cell in Cells)
        {
            cell.Text = "";
            cell.HasConfidence = false;
            cell.Confidence = 0;
            cell.WordCount = 0;
            cell.Words.Clear();
        }

        foreach (var word in WordsForAssignment(words))
        {
            var r = word.BoundingBox;
            TableCell? targetCell = null;
            double maxOverlap = 0;

            foreach (var cell in Cells)
            {
                // The overlap is a fraction of the word's area. A strict greater-than means that
                // on a tie the earlier cell in Cells keeps the word.
                var overlap = RectOverlap(cell.BoundingBox, r);
                if (overlap > maxOverlap)
                {
                    maxOverlap = overlap;
                    targetCell = cell;
                }
            }

            // A word needs more than 30% of its area inside one cell. Exactly 0.3 counts as
            // unassigned.
            if (targetCell != null && maxOverlap > 0.3)
            {
                targetCell.Words.Add(word);
            }
            else
            {
                UnassignedOcrWordCount++;
            }
        }

        // === 跨单元格 Word 修复逻辑 ===
        HandleCrossCellWords(src);

        // Confidence is averaged over words that have one, while WordCount counts all words. Words
        // at 0.9 and 0.7 plus one without confidence give 0.8 with WordCount 3.
        foreach (var cell in Cells)
        {
            foreach (var w in cell.Words)
            {
                if (w.HasConfidence)
                    cell.Confidence += w.Confidence;
                cell.WordCount++;
            }

            if (cell.WordCount > 0)
            {
                var confidentWords = cell.Words.Count(word => word.HasConfidence);
                cell.HasConfidence = confidentWords > 0;
                if (confidentWords > 0)
                    cell.Confidence /= confidentWords;
                cell.Text = ComposeCellText(cell.Words);
            }
        }
        // Verified completions are restored after reassignment without review notes, because
        // assignment overwrote the text.
        ApplyVerifiedCellCompletions(false);
    }

    private static string ComposeCellText(IEnumerable<OcrWord> words) =>
        string.Join("\n", OcrTextLines.Group(words).Select(OcrTextLines.Compose)).Trim();

    /// <summary>
    /// 纯数字单元格：若原图中首个数字左侧紧邻一条短横笔画，
    /// 则补回 OCR 漏掉的负号。
    /// </summary>
    private void RecoverMissingNegativeSignsFromImage(Mat src)
    {
        // Only cells whose whole trimmed text is an unsigned decimal are examined. A matching cell
        // such as "12.5" becomes "-12.5", and its stored text is the trimmed one.
        if (src.Empty()) return;

        foreach (var cell in Cells)
        {
            var text = cell.Text.Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d+(?:\.\d+)?$")) continue;
            // The leftmost numeric word that is not a split character gives the reference box for
            // the stroke search.
            var firstWord = cell.Words
                .Where(word => !word.IsSplitChar && System.Text.RegularExpressions.Regex.IsMatch(word.Text.Trim(), @"^\d+(?:\.\d+)?$"))
                .OrderBy(word => word.BoundingBox.X)
                .FirstOrDefault();
            if (firstWord is not null && HasLeadingMinusStroke(src, cell.BoundingBox, firstWord.BoundingBox))
                cell.Text = "-" + text;
        }
    }

    private static bool HasLeadingMinusStroke(Mat src, Rect cellRect, Rect wordRect)
    {
        // The window runs from one word height left of the word to 1.3 heights past its left edge,
        // extends 10% of the height above and below the word, and sits 2 px inside the cell. For a
        // word at Left 100 and height 20 the right edge is at most 126.
        var referenceHeight = Math.Max(1, wordRect.Height);
        var left = Math.Max(cellRect.Left + 2,
            wordRect.Left - referenceHeight);
        var right = Math.Min(cellRect.Right - 2,
            wordRect.Left + (int)Math.Ceiling(referenceHeight * 1.3));
        var top = Math.Max(cellRect.Top + 2,
            wordRect.Top - referenceHeight / 10);
        var bottom = Math.Min(cellRect.Bottom - 2,
            wordRect.Bottom + referenceHeight / 10);
        left = Math.Clamp(left, 0, src.Width);
        right = Math.Clamp(right, 0, src.Width);
        top = Math.Clamp(top, 0, src.Height);
        bottom = Math.Clamp(bottom, 0, src.Height);
        // A window under 4 px on either side returns false, which also avoids building an invalid
        // sub-image.
        if (right - left < 4 || bottom - top < 4) return false;

        using var view = new Mat(src, new Rect(left, top, right - left, bottom - top));
        using var gray = new Mat();
        using var binary = new Mat();
        if (view.Channels() == 1) view.CopyTo(gray);
        else Cv2.CvtColor(view, gray, ColorConversionCodes.BGR2GRAY);
        // Otsu's method with an inverted binary makes dark ink the foreground for component
        // labelling.
        Cv2.Threshold(gray, binary, 0, 255,
            ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);

        using var labels = new Mat();
        using var stats = new Mat();
        using var centroids = new Mat();
        var componentCount = Cv2.ConnectedComponentsWithStats(binary, labels, stats,
            centroids, PixelConnectivity.Connectivity8);
        var components = new List<Rect>();
        // Label 0 is the background. The other components are shifted back into image coordinates.
        for (var i = 1; i < stats.Rows; i++)
        {
            var componentLeft = stats.Get<int>(i, (int)ConnectedComponentsTypes.Left);
            var componentTop = stats.Get<int>(i, (int)ConnectedComponentsTypes.Top);
            var width = stats.Get<int>(i, (int)ConnectedComponentsTypes.Width);
            var height = stats.Get<int>(i, (int)ConnectedComponentsTypes.Height);
            components.Add(new Rect(componentLeft + left, componentTop + top, width, height));
        }

        // Digits are components at least 45% of the word height, with a minimum of 6. A default
        // Rect with zero width means none was found.
        var minTallHeight = Math.Max(6, (int)Math.Floor(referenceHeight * 0.45));
        var firstDigit = components
            .Where(component => component.Height >= minTallHeight)
            .OrderBy(component => component.Left)
            .FirstOrDefault();
        if (firstDigit.Width <= 0) return false;

        var wordMiddleY = wordRect.Top + wordRect.Height * 0.5;
        var maxStrokeHeight = Math.Max(4, (int)Math.Ceiling(referenceHeight * 0.2));
        var minStrokeWidth = Math.Max(4, (int)Math.Floor(referenceHeight * 0.2));
        var maxGap = referenceHeight * 0.5;
        var wordLeftTolerance = Math.Max(2, (int)Math.Ceiling(referenceHeight * 0.08));
        // For height 20 a dash must be at least 4 px wide, at most 4 px tall and at least 3× wider
        // than tall. It must end within 10 px of the first digit and no more than 2 px past the
        // word's left edge, with its center within 5 px of the word's middle.
        return components.Any(component => component.Right <= firstDigit.Left
            && component.Right <= wordRect.Left + wordLeftTolerance
            && firstDigit.Left - component.Right <= maxGap
            && component.Width >= minStrokeWidth
            && component.Height <= maxStrokeHeight
            && component.Width >= component.Height * 3
            && Math.Abs(((component.Top + component.Bottom) / 2.0) - wordMiddleY) <= referenceHeight * 0.25);
    }

    private void AnalyzeDiagonalHeaders(Mat src)
    {
        foreach (var cell in Cells)
        {
            // Diagonal flags are cleared on every cell on each run, so a cell loses its diagonal
            // status once the pattern no longer holds.
            cell.HasDiagonalHeader = false;
            cell.DiagonalHeaderUpperText = string.Empty;
            cell.DiagonalHeaderLowerText = string.Empty;

            // Only cells in rows 0 and 1 with at least two words, and at least 50×35 after
            // clamping, are analysed.
            if (cell.Words.Count < 2 || cell.RowIndex > 1)
                continue;

            var roi = ClampToImage(cell.BoundingBox, src.Size());
            if (roi.Width < 50 || roi.Height < 35)
                continue;

            using var roiMat = new Mat(src, roi);
            using var gray = new Mat();
            using var edges = new Mat();

            if (roiMat.Channels() == 1)
                roiMat.CopyTo(gray);
            else
                Cv2.CvtColor(roiMat, gray, ColorConversionCodes.BGR2GRAY);

            Cv2.Canny(gray, edges, 50, 150);

            // The minimum line length is 45% of the cell diagonal. A 200×80 cell has a diagonal of
            // about 215, so minLength is 97, the Hough threshold is 24 and the maximum gap is 6.
            var minLength = Math.Max(25, (int)Math.Round(
                Math.Sqrt((double)roi.Width * roi.Width + (double)roi.Height * roi.Height) * 0.45));

            var lines = Cv2.HoughLinesP(
                edges,
                rho: 1,
                theta: Math.PI / 180,
                threshold: Math.Max(18, minLength / 4),
                minLineLength: minLength,
                maxLineGap: Math.Max(5, roi.Width / 30));

            // Pick the longest valid diagonal line
            var line = lines
                .Where(l =>
                {
                    var dx = Math.Abs(l.P2.X - l.P1.X);
                    var dy = Math.Abs(l.P2.Y - l.P1.Y);
                    // The segment must span at least 45% of the width and 35% of the height, and
                    // must be wider than 1.2 times its height.
                    return dx >= roi.Width * 0.45 &&
                           dy >= roi.Height * 0.35 &&
                           dx > dy * 1.2; // Must be primarily horizontal-ish but slanted
                })
                .OrderByDescending(l => Math.Pow(l.P2.X - l.P1.X, 2) + Math.Pow(l.P2.Y - l.P1.Y, 2))
                .FirstOrDefault();

            // FirstOrDefault on no candidates yields a default segment with equal endpoints, which
            // is skipped here.
            if (line.P1 == line.P2)
                continue;

            // Sort line points left to right
            var left = line.P1.X <= line.P2.X ? line.P1 : line.P2;
            var right = line.P1.X <= line.P2.X ? line.P2 : line.P1;

            // Slope of the line
            var slope = (double)(right.Y - left.Y) / Math.Max(1, right.X - left.X);

            var upper = new List<OcrWord>();
            var lower = new List<OcrWord>();

            foreach (var word in cell.Words)
            {
                // Center of word relative to ROI
                var cx = word.BoundingBox.X + word.BoundingBox.Width / 2.0 - roi.X;
                var cy = word.BoundingBox.Y + word.BoundingBox.Height / 2.0 - roi.Y;

                // Y coordinate of the diagonal line at the word's X
                var lineY = left.Y + (cx - left.X) * slope;

                // Image Y grows downward, so a center with a smaller Y than the line lies above
                // it.
                if (cy < lineY)
                    upper.Add(word);
                else
                    lower.Add(word);
            }

            // The cell becomes a diagonal header only when words fall on both sides of the line.
            if (upper.Count > 0 && lower.Count > 0)
            {
                cell.HasDiagonalHeader = true;
                cell.DiagonalHeaderUpperText = JoinWords(upper);
                cell.DiagonalHeaderLowerText = JoinWords(lower);
                cell.Text = cell.DiagonalHeaderUpperText + "\n" + cell.DiagonalHeaderLowerText;
            }
        }
    }

    private static Rect ClampToImage(Rect rect, Size imageSize)
    {
        // The result always lies inside the image and is at least 1×1, even for a rectangle wholly
        // outside it. A rect at X=-10 with width 30 becomes X=0 with width 20.
        var left = Math.Clamp(rect.Left, 0, imageSize.Width - 1);
        var top = Math.Clamp(rect.Top, 0, imageSize.Height - 1);
        var right = Math.Clamp(rect.Right, left + 1, imageSize.Width);
        var bottom = Math.Clamp(rect.Bottom, top + 1, imageSize.Height);
        return new Rect(left, top, right - left, bottom - top);
    }

    private static string JoinWords(IEnumerable<OcrWord> words)
    {
        // Words are ordered by box top and then by left edge, blank texts are dropped, and the
        // rest are joined with spaces.
        return string.Join(" ", words
            .OrderBy(word => word.BoundingBox.Y)
            .ThenBy(word => word.BoundingBox.X)
            .Select(word => word.Text.Trim())
            .Where(text => text.Length > 0));
    }

    private async Task EnhanceDiagonalHeadersWithLocalOcrAsync(Mat src, IOcrEngine ocr, System.Threading.CancellationToken cancellationToken, OcrRecoverySession session)
    {
        var diagonalCells = Cells.Where(cell => cell.HasDiagonalHeader).ToList();
        foreach (var cell in diagonalCells)
        {
            var cellRect = ClampToImage(cell.BoundingBox, src.Size());
            // For a 100×60 cell the upper region starts 42 px across and 2 px down and is 56×34.
            // The lower region starts 2 px across and 25 px down and is 58×34.
            var upperRegion = ClampToImage(new Rect(
                cellRect.X + (int)Math.Round(cellRect.Width * 0.42),
                cellRect.Y + 2,
                Math.Max(1, (int)Math.Round(cellRect.Width * 0.56)),
                Math.Max(1, (int)Math.Round(cellRect.Height * 0.56))), src.Size());
            var lowerRegion = ClampToImage(new Rect(
                cellRect.X + 2,
                cellRect.Y + (int)Math.Round(cellRect.Height * 0.42),
                Math.Max(1, (int)Math.Round(cellRect.Width * 0.58)),
                Math.Max(1, (int)Math.Round(cellRect.Height * 0.56))), src.Size());

            var upper = await RecognizeSmallRegionAsync(src, upperRegion, ocr, cancellationToken, session, cell);
            var lower = await RecognizeSmallRegionAsync(src, lowerRegion, ocr, cancellationToken, session, cell);
            // A fresh read replaces a half only if it is at least as long as the current text.
            if (upper.Length >= cell.DiagonalHeaderUpperText.Length)
                cell.DiagonalHeaderUpperText = upper;
            if (lower.Length >= cell.DiagonalHeaderLowerText.Length)
                cell.DiagonalHeaderLowerText = lower;
            cell.Text = cell.DiagonalHeaderUpperText + "\n" + cell.DiagonalHeaderLowerText;
        }

        // The other headers in a row holding a diagonal header are re-read as independent small regions.
        // When at least two of them read as dates (N日), a header read as N旧 is repaired to N日.
        foreach (var rowIndex in diagonalCells.Select(cell => cell.RowIndex).Distinct())
        {
            var peerHeaders = Cells.Where(cell => cell.RowIndex == rowIndex && !cell.HasDiagonalHeader).ToList();
            foreach (var header in peerHeaders)
            {
                var headerRect = ClampToImage(header.BoundingBox, src.Size());
                // Every peer header in the row is re-read before the date count below, so the
                // check sees the new texts.
                var headerText = await RecognizeSmallRegionAsync(src, headerRect, ocr, cancellationToken, session, header);
                if (!string.IsNullOrWhiteSpace(headerText)) header.Text = headerText;
            }

            if (peerHeaders.Count(header => System.Text.RegularExpressions.Regex.IsMatch(header.Text.Trim(), @"^\d+日$")) >= 2)
                foreach (var misreadHeader in peerHeaders.Where(header => System.Text.RegularExpressions.Regex.IsMatch(header.Text.Trim(), @"^\d+旧$")))
                {
                    var text = misreadHeader.Text.Trim();
                    misreadHeader.Text = text[..^1] + "日"; // 7旧 is 7日: repair only the stable trailing OCR character.
                }
        }
    }

    private async Task<string> RecognizeSmallRegionAsync(Mat src, Rect region, IOcrEngine ocr, System.Threading.CancellationToken cancellationToken, OcrRecoverySession session, TableCell target)
    {
        // The region must lie inside the image; callers pass clamped rectangles. The crop is
        // enlarged 3× with cubic interpolation before encoding.
        using var view = new Mat(src, region);
        using var enlarged = new Mat();
        Cv2.Resize(view, enlarged, default, 3, 3, InterpolationFlags.Cubic);
        BatchExecutionScheduler.ThrowIfDispatchStopped();
        var words = await session.RecognizeAsync(SmartEncode(enlarged), cancellationToken, false, target);
        // The returned boxes are in enlarged-crop coordinates, which only matters for the word
        // ordering done by JoinWords.
        return JoinWords(words);
    }

    private void HandleCrossCellWords(Mat src)
    {
        foreach (var cell in Cells)
        {
            // Each cell's words are iterated over a copy because words are removed from the cell
            // during the loop. Parts added to cells not yet visited are examined again when those
            // cells come up.
            foreach (var word in cell.Words.ToList())
            {
                var wordRect = word.BoundingBox;

                // A verified gutter partition hands each part of the word
                // to the cell it belongs to.
                if (BatchTableRecognition.Core.OCR.VerifiedGutterWordPartition.Partition(src, this, word) is { } verifiedTextParts)
                {
                    cell.Words.Remove(word);
                    foreach (var (ownerCell, part) in verifiedTextParts)
                        ownerCell.Words.Add(part);
                    continue;
                }

                // A word wider than 1.4 times its cell, such as 150 px in a 100 px cell, or one
                // crossing a verified seam, is split. The original is removed even if no character
                // finds a cell.
                if (wordRect.Width > cell.BoundingBox.Width * 1.4 ||
                    CrossesVerifiedTextColumnBoundary(src, word, cell))
                {
                    SplitWordAcrossCells(word, cell);
                    cell.Words.Remove(word);
                }
            }
        }
    }

    /// <summary>
    /// Detects a CJK word that runs across the seam between its cell and a
    /// horizontally adjacent cell: the seam must fall near a glyph boundary
    /// inside the word, and the crossing must be confirmed by image evidence
    /// in the neighbouring column.
    /// </summary>
    private bool CrossesVerifiedTextColumnBoundary(Mat src, OcrWord word, TableCell owner)
    {
        // The word must be an unsplit word of at least 4 characters, with no letter or digit
        // outside the CJK ideograph block, and at least 60% of its characters in that block.
        if (src is null || src.Empty() || owner.IsReviewed || owner.HasDiagonalHeader
            || word.IsSplitChar || word.Text.Length < 4
            || word.Text.Any(c => char.IsLetterOrDigit(c) && c is < '\u4E00' or > '\u9FFF')
            || word.Text.Count(c => c is >= '\u4E00' and <= '\u9FFF') < word.Text.Length * 0.6)
            return false;
        var box = word.BoundingBox;
        if (box.Height < 8 || box.Width < 20) return false;
        // Per-character width must be 0.4 to 1.4 times the box height. Four characters in a 96×24
        // box give 24 px each and a ratio of 1.0.
        var charWidth = (double)box.Width / word.Text.Length;
        var glyphRatio = charWidth / box.Height;
        if (glyphRatio is < 0.4 or > 1.4) return false;

        var wordCenter = box.Y + box.Height / 2;
        // A neighbor qualifies when it contains the word's vertical center and overlaps at least
        // 75% of the word height and 1.5 characters of its width.
        foreach (var other in Cells.Where(c => !ReferenceEquals(c, owner) && !c.IsReviewed && !c.HasDiagonalHeader))
        {
            if (other.BoundingBox.Width < 8 || other.BoundingBox.Height < 8
                || wordCenter < other.BoundingBox.Top || wordCenter >= other.BoundingBox.Bottom)
                continue;
            var overlap = other.BoundingBox & box;
            if (overlap.Height < box.Height * 0.75 || overlap.Width < charWidth * 1.5) continue;
            int seam;
            // The seam is the shared vertical edge, matched within 3 px, whichever side the
            // neighbor is on.
            if (Math.Abs(other.BoundingBox.Right - owner.BoundingBox.Left) <= 3)
                seam = owner.BoundingBox.Left;
            else if (Math.Abs(owner.BoundingBox.Right - other.BoundingBox.Left) <= 3)
                seam = other.BoundingBox.Left;
            else
                continue;
            // The offset counts characters from the word's left edge to the seam. A seam 50 px in
            // with 24 px characters gives 2.08, which lies inside 1.5..2.5 and is within 0.45 of a
            // whole number. Image evidence is still required.
            var offset = (seam - box.Left) / charWidth;
            if (offset < 1.5 || offset > word.Text.Length - 1.5
                || Math.Abs(offset - Math.Round(offset)) > 0.45
                || !CrossColumnTextEvidence.TryGetRegion(src, word, owner, other,
                    charWidth * 1.5, out _))
                continue;
            return true;
        }

        return false;
    }

    private void SplitWordAcrossCells(OcrWord word, TableCell ownerCell)
    {
        var r = word.BoundingBox;
        // Empty text splits nothing, although the caller still removes the word from its cell.
        if (string.IsNullOrEmpty(word.Text)) return;
        var charWidth = (double)r.Width / word.Text.Length;
        // Runs of fixed-point numbers are split by number first, and only otherwise by character.
        if (TrySplitFixedPointNumbers(word, charWidth))
            return;
        var groups = new TableCell?[word.Text.Length];
        for (int i = 0; i < word.Text.Length; i++)
        {
            // Each character is sampled at its center on the word's middle line. For X=100 and
            // width 60 with three characters, the samples fall at 110, 130 and 150.
            var charX = r.X + (int)(charWidth * (i + 0.5));
            var samplePoint = new OpenCvSharp.Point(charX, r.Y + r.Height / 2);
            groups[i] = Cells.FirstOrDefault(cell => cell.BoundingBox.Contains(samplePoint));
            // The first cell in Cells order that contains the sample is used. Otherwise the
            // nearest cell in the same row is used, if it lies within 0.6 of a character.
            groups[i] ??= FindNearestCellInWordRow(samplePoint, charWidth);
        }

        for (int i = 0; i < word.Text.Length; i++)
        {
            // A sign moves to the cell of the digit after it, so "-5" stays in one cell.
            if (IsNumericSign(word.Text, i) && groups[i + 1] != null)
                groups[i] = groups[i + 1];

            // Characters that found no cell are dropped.
            var targetCell = groups[i];
            if (targetCell != null)
            {
                var charX = r.X + (int)(charWidth * (i + 0.5));
                targetCell.Words.Add(new OcrWord
                {
                    Text = word.Text[i].ToString(),
                    Confidence = word.Confidence,
                    HasConfidence = word.HasConfidence,
                    BoundingBox = new Rect(charX, r.Y, Math.Max(1, (int)charWidth), r.Height),
                    IsSplitChar = true
                });
            }
        }
    }

    private bool TrySplitFixedPointNumbers(OcrWord word, double charWidth)
    {
        // Whitespace is removed, and the word must contain only signs, digits and dots.
        var compact = System.Text.RegularExpressions.Regex.Replace(word.Text, @"\s+", string.Empty);
        if (!System.Text.RegularExpressions.Regex.IsMatch(compact, @"^[+\-−\d.]+$"))
            return false;
        var matches = System.Text.RegularExpressions.Regex.Matches(compact, @"[+\-−]?\d+\.\d{2}");
        // The text must be exactly two or more signed numbers with two decimals. "12.50-3.75"
        // yields "12.50" and "-3.75".
        if (matches.Count < 2 || string.Concat(matches.Cast<System.Text.RegularExpressions.Match>().Select(match => match.Value)) != compact)
            return false;
        var centerY = word.BoundingBox.Y + word.BoundingBox.Height / 2;
        var minOverlap = Math.Max(2.0, charWidth * 0.5);
        // Targets are cells that contain the word's vertical center and overlap it by at least
        // max(2, half a character), ordered left to right.
        var targets = Cells
            .Select(cell => new
            {
                Cell = cell,
                Overlap = Math.Min(cell.BoundingBox.Right, word.BoundingBox.Right)
                    - Math.Max(cell.BoundingBox.Left, word.BoundingBox.Left)
            })
            .Where(candidate => centerY >= candidate.Cell.BoundingBox.Top
                && centerY < candidate.Cell.BoundingBox.Bottom
                && candidate.Overlap >= minOverlap)
            .OrderBy(candidate => candidate.Cell.BoundingBox.X)
            .Select(candidate => candidate.Cell)
            .ToList();
        // The split happens only when there is exactly one target cell per number.
        if (targets.Count != matches.Count)
            return false;

        for (var i = 0; i < matches.Count; i++)
        {
            var target = targets[i];
            // Each number takes its target cell's full bounds as its box, with the Unicode minus
            // changed to an ASCII hyphen.
            target.Words.Add(new OcrWord
            {
                Text = matches[i].Value.Replace('−', '-'),
                Confidence = word.Confidence,
                HasConfidence = word.HasConfidence,
                BoundingBox = target.BoundingBox,
                IsSplitChar = true
            });
        }
        return true;
    }

    private TableCell? FindNearestCellInWordRow(OpenCvSharp.Point point, double charWidth)
    {
        // Cells whose vertical range holds the point are measured horizontally, with distance 0
        // inside the cell. The +1 accounts for Right being exclusive. With 20 px characters the
        // limit is 12 px, and ties go to the leftmost cell.
        var maxDistance = Math.Max(2.0, charWidth * 0.6);
        return Cells
            .Where(cell => point.Y >= cell.BoundingBox.Top && point.Y < cell.BoundingBox.Bottom)
            .Select(cell =>
            {
                var distance = point.X < cell.BoundingBox.Left
                    ? cell.BoundingBox.Left - point.X
                    : point.X >= cell.BoundingBox.Right
                        ? point.X - cell.BoundingBox.Right + 1
                        : 0;
                return new { Cell = cell, Distance = distance };
            })
            .Where(candidate => candidate.Distance <= maxDistance)
            .OrderBy(candidate => candidate.Distance)
            .ThenBy(candidate => candidate.Cell.BoundingBox.X)
            .Select(candidate => candidate.Cell)
            .FirstOrDefault();
    }

    private static bool IsNumericSign(string text, int index)
    {
        // True only for +, - or U+2212 directly followed by a digit, so a sign at the last index
        // is never treated as a sign.
        if (index < 0 || index + 1 >= text.Length) return false;
        var c = text[index];
        return (c == '-' || c == '+' || c == '\u2212') && char.IsDigit(text[index + 1]);
    }

    /// <summary>
    /// Returns the share of the word's area inside the cell, not intersection over union. A cell at
    /// (0,0,100,40) and a word at (90,10,20,10) give 100/200 = 0.5; a zero-area word gives 0.
    /// </summary>
    private double RectOverlap(Rect cell, Rect word)
    {
        double x1 = Math.Max(cell.X, word.X);
        double y1 = Math.Max(cell.Y, word.Y);
        double x2 = Math.Min(cell.X + cell.Width, word.X + word.Width);
        double y2 = Math.Min(cell.Y + cell.Height, word.Y + word.Height);
        double w = Math.Max(0, x2 - x1);
        double h = Math.Max(0, y2 - y1);
        double intersection = w * h;
        double wordArea = (double)word.Width * word.Height;
        if (wordArea == 0) return 0;
        return intersection / wordArea;
    }

    /// <summary>
    /// The setter is private, and refinement replaces the contents of this same collection rather
    /// than the collection itself.
    /// </summary>
    public ObservableCollection<TableCell> Cells { get; private set; } = new ObservableCollection<TableCell>();

    /// <summary>布局检测方式：auto/border/opencv-lines/winrt-table/cv-blob/user。</summary>
    public string DetectionMethod { get; internal set; } = "opencv-lines";

    public IReadOnlyList<string> StructureWarnings { get; internal set; } = Array.Empty<string>();

    /// <summary>原图中由空隙/标题带分开的检测区数量；候选单元格保持同一张整页表。</summary>
    public int DetectedRegionCount { get; internal set; } = 1;

    /// <summary>同一 UI 结果列表内的整页表序号。</summary>
    public int PageTableNumber { get; internal set; } = 1;

    public IReadOnlyList<string> ContentWarnings { get; private set; } = Array.Empty<string>();

    private void ValidateCells()
    {
        // All flags and errors are cleared here, so later steps in FinalizeCellText add notes
        // after this reset.
        foreach (var cell in Cells)
        {
            cell.IsAbnormal = false;
            cell.IsEmptyValue = false;
            cell.Error = "";

            // Low confidence means below 0.8, and only cells with words and a confidence value are
            // checked.
            if (cell.HasConfidence && cell.Confidence < 0.8 && cell.WordCount > 0)
            {
                cell.IsAbnormal = true;
                cell.Error += "低置信度;";
            }

            if (string.IsNullOrWhiteSpace(cell.Text))
            {
                // An empty cell is reported as swallowed when any other cell in the grid holds a
                // word wider than 1.4 times that cell; otherwise it is marked as an empty value.
                if (HasNeighborWithWideWord(cell))
                {
                    cell.IsAbnormal = true;
                    cell.Error += "文本被邻居吞并;";
                }
                else
                {
                    cell.IsAbnormal = true;
                    cell.Error += "空值;";
                    cell.IsEmptyValue = true;
                }
            }
        }
    }

    /// <summary>
    /// Completeness-oriented quality summary. Individual cells can stay
    /// visually review-marked even when the table produced no global warning:
    /// a few low-confidence or OCR-trouble cells do not make the whole result
    /// unusable. Global warnings are therefore reserved for missing evidence
    /// that affects many cells, such as no OCR words at all or most contents
    /// being empty.
    /// </summary>
    private void EvaluateContentQuality()
    {
        var warnings = new List<string>();
        if (OcrWordCount == 0)
            warnings.Add("OCR 未返回任何文字");
        else if (OcrAssignmentRate < 0.85)
            warnings.Add($"仅 {OcrAssignmentRate:P0} 的文字成功归入单元格");

        // Fewer than 35% filled cells raises a warning. For example, 6 of 20 filled gives 0.3.
        var filledCells = Cells.Count(cell => !string.IsNullOrWhiteSpace(cell.Text));
        if (Cells.Count > 0 && (double)filledCells / Cells.Count < 0.35)
            warnings.Add("大部分单元格内容为空");

        var confidentCells = Cells.Where(cell => cell.WordCount > 0 && cell.HasConfidence).ToList();
        // Only cells with words and a confidence value are averaged; an average below 0.75 raises
        // a warning.
        var averageConfidence = confidentCells.Count == 0 ? 0 : confidentCells.Average(cell => cell.Confidence);
        if (confidentCells.Count > 0 && averageConfidence < 0.75)
            warnings.Add($"单元格平均文字置信度偏低（{averageConfidence:P0}）");

        ContentWarnings = warnings;
    }

    private bool HasNeighborWithWideWord(TableCell cell)
    {
        // The search covers every other cell in the grid, not only adjacent ones.
        foreach (var other in Cells)
        {
            if (other == cell) continue;
            foreach (var word in other.Words)
            {
                if (word.BoundingBox.Width > other.BoundingBox.Width * 1.4)
                {
                    return true;
                }
            }
        }
        return false;
    }

    // 简易获取单元格
    public TableCell? GetCell(int row, int col) =>
        Cells.FirstOrDefault(x => x.RowIndex == row && x.ColumnIndex == col);

    /// <summary>
    /// An immutable snapshot; the with-expressions above replace Text while keeping RawText, which
    /// is the text the completion produced.
    /// </summary>
    private sealed record CellCompletion(
        Rect Bounds,
        OcrWord[] Originals,
        string Text,
        double Confidence,
        string Before,
        string RawText);
}
