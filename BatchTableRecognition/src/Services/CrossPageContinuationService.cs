/*
 * Finds pairs of consecutive pages from the same source file whose single detected table appears
 * to run onto the next page. Each pair is scored on agreement of column widths, agreement of
 * header text, and a continuation marker. FindCandidates returns the pairs that clear a fixed
 * threshold. After the caller confirms some of them, GetConfirmedChain gathers every page linked
 * to a selected page through those confirmed pairs, and BuildMergedCells stacks that chain's cells
 * into one renumbered table, dropping repeated header rows. The helpers treat the lowest-RowIndex
 * row of a grid as its header.
 */
using System.Text.RegularExpressions;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;

namespace BatchTableRecognition.Services;
public sealed class CrossPageContinuationService
{
    /// <summary>
    /// Minimum score for a pair to be reported. With no marker, width similarity 0.9 and header
    /// similarity 0.3 give 0.30+0.315+0.105=0.72, so the pair is dropped; a marker lifts that to
    /// 0.82, which passes.
    /// </summary>
    private const double CandidateThreshold = 0.76;
    public IReadOnlyList<CrossPageContinuationCandidate> FindCandidates(IEnumerable<FileOcrItem> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var result = new List<CrossPageContinuationCandidate>();
        // Pages are grouped by source path ignoring case, so paths that differ only in letter case
        // count as one document.
        foreach (var group in files
            .Where(IsEligiblePage)
            .GroupBy(
                @file => @file.SourceFilePath,
                StringComparer.OrdinalIgnoreCase))
        {
            var ordered = group
                .OrderBy(@file => @file.SourcePageNumber)
                .ToList();
            for (var index = 1; index < ordered.Count; index++)
            {
                var previous = ordered[index - 1];
                var next = ordered[index];
                // Only directly adjacent page numbers are compared, so a gap such as pages 3 and
                // 5, or two items with the same page number, yields no pair.
                if (next.SourcePageNumber != previous.SourcePageNumber + 1)
                {
                    continue;
                }
                // Evaluate returns null when the column counts differ or are below two, so such
                // pairs are never reported.
                var candidate = Evaluate(previous, next);
                if (candidate is not null && candidate.Score >= CandidateThreshold)
                {
                    result.Add(candidate);
                }
            }
        }
        return result;
    }
    public IReadOnlyList<FileOcrItem> GetConfirmedChain(
        FileOcrItem selected,
        IEnumerable<CrossPageContinuationCandidate> confirmedCandidates)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(confirmedCandidates);
        // Only candidates whose earlier page comes from the selected page's file are considered.
        var relevant = confirmedCandidates
            .Where(candidate => string.Equals(
                candidate.PreviousPage.SourceFilePath,
                selected.SourceFilePath,
                StringComparison.OrdinalIgnoreCase))
            .ToList();
        var chainSet = new HashSet<FileOcrItem> { selected };
        bool changed;
        // Passes repeat until none adds a page, and links are followed both forward and backward,
        // so the result is the whole connected run. With confirmed pairs 2-3 and 3-4, selecting
        // page 4 adds 3 and then 2, possibly on a further pass.
        do
        {
            changed = false;
            foreach (var candidate in relevant)
            {
                if (chainSet.Contains(candidate.PreviousPage)
                    && chainSet.Add(candidate.NextPage))
                {
                    changed = true;
                }
                if (chainSet.Contains(candidate.NextPage)
                    && chainSet.Add(candidate.PreviousPage))
                {
                    changed = true;
                }
            }
        }
        while (changed);
        // When no candidate matches, the chain is just the selected page.
        return chainSet
            .OrderBy(@file => @file.SourcePageNumber)
            .ToList();
    }
    public IReadOnlyList<TableCell> BuildMergedCells(
        IReadOnlyList<FileOcrItem> pages,
        IEnumerable<CrossPageContinuationCandidate> confirmedCandidates)
    {
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(confirmedCandidates);
        if (pages.Count == 0)
        {
            return Array.Empty<TableCell>();
        }
        // Keyed by the continuing page; ToDictionary throws if two candidates share the same
        // NextPage.
        var continuationLookup = confirmedCandidates
            .ToDictionary(candidate => candidate.NextPage, candidate => candidate);
        var mergedCells = new List<TableCell>();
        var rowOffset = 0;
        foreach (var page in pages.OrderBy(@file => @file.SourcePageNumber))
        {
            // Single throws unless the page has exactly one detected grid.
            var grid = page.DetectedGrids.Single();
            var headerRow = grid.Cells.Min(cell => cell.RowIndex);
            // The header row is dropped only on pages that are the NextPage of a confirmed
            // candidate with SkipRepeatedHeader set; every other page keeps its header.
            var skipHeader = continuationLookup.TryGetValue(page, out var candidate)
                && candidate.SkipRepeatedHeader;
            var pageCells = grid.Cells
                .Where(cell => !skipHeader || cell.RowIndex != headerRow)
                .ToList();
            // A page left with no cells is skipped without advancing the row offset.
            if (pageCells.Count == 0)
            {
                continue;
            }
            var firstSelectedRow = pageCells.Min(cell => cell.RowIndex);
            foreach (var cell in pageCells)
            {
                // Rows are shifted so the page's first kept row lands at rowOffset. If page one
                // fills rows 0-4 (offset 5) and page two drops header row 0, page two's row 1
                // becomes 5 and its row 3 becomes 7.
                var targetRow = rowOffset + cell.RowIndex - firstSelectedRow;
                mergedCells.Add(CloneForLogicalExport(cell, targetRow));
            }
            // The next page starts below the lowest row covered so far, counting row spans, which
            // the clones clamp to at least 1.
            rowOffset = mergedCells.Max(cell => cell.RowIndex + cell.RowSpan);
        }
        return mergedCells;
    }
    /// <summary>
    /// A page must have a page number, a non-blank path and exactly one detected grid with at least
    /// four cells; Evaluate's [0] lookups depend on this.
    /// </summary>
    private static bool IsEligiblePage(FileOcrItem file)
    {
        return file.SourcePageNumber.HasValue
            && !string.IsNullOrWhiteSpace(file.SourceFilePath)
            && file.HasDetectedTable
            && file.DetectedGrids.Count == 1
            && file.DetectedGrids[0].Cells.Count >= 4;
    }
    /// <summary>
    /// Builds the candidate without applying the threshold, which FindCandidates does.
    /// </summary>
    private static CrossPageContinuationCandidate? Evaluate(
        FileOcrItem previous,
        FileOcrItem next)
    {
        var previousGrid = previous.DetectedGrids[0];
        var nextGrid = next.DetectedGrids[0];
        var columnCount = LogicalColumnCount(previousGrid);
        var nextColumnCount = LogicalColumnCount(nextGrid);
        if (columnCount < 2 || columnCount != nextColumnCount)
        {
            return null;
        }
        var widthSimilarity = CalculateWidthSimilarity(previousGrid, nextGrid, columnCount);
        var headerSimilarity = CalculateHeaderSimilarity(previousGrid, nextGrid, columnCount);
        var hasContinuationMarker = HasContinuationMarker(nextGrid);
        // The 0.72 header cut-off is separate from the score threshold, so a header similarity of
        // 0.8 marks the header as repeated whatever the widths are.
        var skipRepeatedHeader = headerSimilarity >= 0.72;
        var score = 0.30
            + widthSimilarity * 0.35
            + headerSimilarity * 0.35
            + (hasContinuationMarker ? 0.10 : 0.0);
        // With a marker the parts can reach 1.10, so the score is capped at 1.0.
        score = Math.Min(1.0, score);
        var explanation = new List<string>();
        explanation.Add(global::BatchTableRecognition.Localization.LocalizationService.Current.Format("Ui.CrossPageContinuationService.Evaluate.Text01", ("p0", columnCount)));
        explanation.Add(global::BatchTableRecognition.Localization.LocalizationService.Current.Format("Ui.CrossPageContinuationService.Evaluate.Text02", ("p0", widthSimilarity)));
        explanation.Add(global::BatchTableRecognition.Localization.LocalizationService.Current.Format("Ui.CrossPageContinuationService.Evaluate.Text03", ("p0", headerSimilarity)));
        if (hasContinuationMarker)
        {
            explanation.Add(global::BatchTableRecognition.Localization.LocalizationService.Current["Ui.CrossPageContinuationService.Evaluate.Text04"]);
        }
        // The explanation parts are joined with a full-width comma.
        return new CrossPageContinuationCandidate(
            previous,
            next,
            score,
            widthSimilarity,
            headerSimilarity,
            skipRepeatedHeader,
            string.Join("，", explanation));
    }
    /// <summary>
    /// Columns are counted as the furthest right edge of any cell, treating spans below 1 as 1.
    /// Cells at column 0, and at column 1 spanning 2, give 3.
    /// </summary>
    private static int LogicalColumnCount(ComplexTableGrid grid)
    {
        return grid.Cells.Max(cell => cell.ColumnIndex + Math.Max(1, cell.ColumnSpan));
    }
    /// <summary>
    /// Both width vectors sum to 1, so their summed absolute difference lies between 0 and 2, and
    /// halving it maps to a 0-1 similarity. For example, [0.5,0.5] against [0.6,0.4] differ by 0.2
    /// and score 0.9. A grid without usable boundaries scores 0.
    /// </summary>
    private static double CalculateWidthSimilarity(
        ComplexTableGrid first,
        ComplexTableGrid second,
        int columnCount)
    {
        var firstWidths = GetNormalizedColumnWidths(first, columnCount);
        var secondWidths = GetNormalizedColumnWidths(second, columnCount);
        if (firstWidths is null || secondWidths is null)
        {
            return 0.0;
        }
        var totalDifference = firstWidths
            .Zip(secondWidths, (left, right) => Math.Abs(left - right))
            .Sum();
        return Math.Clamp(1.0 - totalDifference / 2.0, 0.0, 1.0);
    }
    private static double[]? GetNormalizedColumnWidths(ComplexTableGrid grid, int columnCount)
    {
        // Boundary k collects the left edges of cells starting at column k and the right edges of
        // cells ending at column k; end boundaries are clamped to columnCount.
        var samplesByBoundary = Enumerable.Range(0, columnCount + 1)
            .Select(_ => new List<int>())
            .ToArray();
        foreach (var cell in grid.Cells)
        {
            samplesByBoundary[cell.ColumnIndex].Add(cell.BoundingBox.Left);
            var endColumn = Math.Min(
                columnCount,
                cell.ColumnIndex + Math.Max(1, cell.ColumnSpan));
            samplesByBoundary[endColumn].Add(cell.BoundingBox.Right);
        }
        // If no cell touches some column boundary, the widths are unknown.
        if (samplesByBoundary.Any(samples => samples.Count == 0))
        {
            return null;
        }
        // Each boundary takes the middle sample after sorting, or the upper of the two middle
        // values for an even count, which limits the effect of skewed cells.
        var boundaries = samplesByBoundary
            .Select(samples => samples.OrderBy(value => value).ElementAt(samples.Count / 2))
            .ToArray();
        // Boundaries out of order give width 0 instead of a negative width, and dividing the
        // widths by their sum lets grids of different scale be compared.
        var widths = boundaries
            .Zip(boundaries.Skip(1), (left, right) => Math.Max(0, right - left))
            .ToArray();
        var total = widths.Sum();
        return total <= 0
            ? null
            : widths.Select(width => width / (double)total).ToArray();
    }
    private static double CalculateHeaderSimilarity(
        ComplexTableGrid first,
        ComplexTableGrid second,
        int columnCount)
    {
        var firstHeaders = GetHeaderTexts(first, columnCount);
        var secondHeaders = GetHeaderTexts(second, columnCount);
        var total = 0.0;
        var comparedColumns = 0;
        // Columns blank in both headers are left out of the average, so two tables with one
        // matching header and the rest blank score 1.0.
        for (var column = 0; column < columnCount; column++)
        {
            var left = NormalizeText(firstHeaders[column]);
            var right = NormalizeText(secondHeaders[column]);
            if (left.Length == 0 && right.Length == 0)
            {
                continue;
            }
            total += TextSimilarity(left, right);
            comparedColumns++;
        }
        return comparedColumns == 0 ? 0.0 : total / comparedColumns;
    }
    /// <summary>
    /// A spanning cell's text is copied into each column it covers, and a later cell overwrites an
    /// earlier one in a shared column. Columns with no cell stay null, which NormalizeText treats
    /// as empty.
    /// </summary>
    private static string[] GetHeaderTexts(ComplexTableGrid grid, int columnCount)
    {
        var firstRow = grid.Cells.Min(cell => cell.RowIndex);
        var headers = new string[columnCount];
        foreach (var cell in grid.Cells.Where(cell => cell.RowIndex == firstRow))
        {
            var columnSpan = Math.Max(1, cell.ColumnSpan);
            for (var offset = 0; offset < columnSpan; offset++)
            {
                var columnIndex = cell.ColumnIndex + offset;
                if (columnIndex < columnCount)
                {
                    headers[columnIndex] = cell.Text ?? string.Empty;
                }
            }
        }
        return headers;
    }
    /// <summary>
    /// Looks at the first two row indices, joins their texts (null texts become empty) and tests
    /// the pattern case-insensitively; the pattern includes the English word continued.
    /// </summary>
    private static bool HasContinuationMarker(ComplexTableGrid grid)
    {
        var firstRow = grid.Cells.Min(cell => cell.RowIndex);
        var text = string.Join(
            " ",
            grid.Cells
                .Where(cell => cell.RowIndex <= firstRow + 1)
                .Select(cell => cell.Text));
        return Regex.IsMatch(
            text,
            @"续\s*表|（\s*续\s*）|\(\s*续\s*\)|continued",
            RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// Removes whitespace, punctuation and symbol characters and lowercases the rest, so "Unit
    /// Price ($)" becomes "unitprice".
    /// </summary>
    private static string NormalizeText(string? value)
    {
        return Regex.Replace(value ?? string.Empty, @"[\s\p{P}\p{S}]", string.Empty)
            .ToLowerInvariant();
    }
    /// <summary>
    /// Dice coefficient over distinct characters, ignoring order and repeats; equal strings,
    /// including two empty ones, give 1. For example, "amount" (6 distinct characters) and "amt"
    /// (3) share 3, giving 2*3/9 ≈ 0.67.
    /// </summary>
    private static double TextSimilarity(string left, string right)
    {
        if (left == right)
        {
            return 1.0;
        }
        if (left.Length == 0 || right.Length == 0)
        {
            return 0.0;
        }
        var leftCharacters = left.ToHashSet();
        var rightCharacters = right.ToHashSet();
        var shared = leftCharacters.Intersect(rightCharacters).Count();
        return 2.0 * shared / (leftCharacters.Count + rightCharacters.Count);
    }
    /// <summary>
    /// Copies the cell to its new row with spans of at least 1 and a synthetic box on a 120 by 36
    /// grid; column 2, row 5 gives Rect(240, 180, 120, 36). All other fields are copied unchanged.
    /// </summary>
    private static TableCell CloneForLogicalExport(TableCell source, int targetRow)
    {
        return new TableCell
        {
            RowIndex = targetRow,
            ColumnIndex = source.ColumnIndex,
            RowSpan = Math.Max(1, source.RowSpan),
            ColumnSpan = Math.Max(1, source.ColumnSpan),
            BoundingBox = new OpenCvSharp.Rect(
                source.ColumnIndex * 120,
                targetRow * 36,
                Math.Max(1, source.ColumnSpan) * 120,
                Math.Max(1, source.RowSpan) * 36),
            Text = source.Text,
            ExportName = source.ExportName,
            Confidence = source.Confidence,
            HasConfidence = source.HasConfidence,
            MinConfidence = source.MinConfidence,
            Variance = source.Variance,
            WordCount = source.WordCount,
            IsAbnormal = source.IsAbnormal,
            IsEmptyValue = source.IsEmptyValue,
            Error = source.Error,
            IsReviewed = source.IsReviewed
        };
    }
}
