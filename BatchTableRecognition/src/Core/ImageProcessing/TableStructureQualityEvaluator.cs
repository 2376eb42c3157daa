/*
 * Rates a detected logical table grid from 0 to 1 and collects warning strings, using only cell
 * row/column indices, spans and bounding boxes against the image size. Evaluate derives six
 * factors (cell count, dimensions, row consistency, duplicate positions, covered area, cell
 * shape), weights them into one score and then caps it for single-row/column or overlapping grids.
 * Result.ShouldTryFallback turns that score and a subset of the warnings into a yes/no, and Apply
 * stores the score, warnings, decision and the given method name on the grid.
 */
using OpenCvSharp;
using BatchTableRecognition.Models.TableGrid;

namespace BatchTableRecognition.Core.ImageProcessing;

/// <summary>
/// 对检测得到的逻辑表格网格进行结构质量评估。它不依赖任何 OCR/VLM
/// 引擎输出或数据集坐标，只用于决定是否继续运行备用检测方法。
/// </summary>
public static class TableStructureQualityEvaluator
{
    public sealed record Result(double Score, IReadOnlyList<string> Warnings)
    {
        /// <summary>
        /// Fallback is requested below 0.72 or for any of the six listed warnings; the
        /// near-full-page and narrow-cell warnings alone do not trigger it.
        /// </summary>
        public bool ShouldTryFallback =>
            Score < 0.72 || Warnings.Any(IsFallbackWarning);

        private static bool IsFallbackWarning(string warning) =>
            warning is "只检测到单行或单列"
                or "各行列数差异较大"
                or "存在重复单元格位置"
                or "存在相互重叠的逻辑单元格"
                or "表格覆盖区域过小"
                or "大部分单元格跨越多列，边界可能未对齐";
    }

    public static Result Evaluate(ComplexTableGrid grid, Size imageSize)
    {
        ArgumentNullException.ThrowIfNull(grid);

        var warnings = new List<string>();
        if (grid.Cells.Count == 0)
        {
            return new Result(0.0, new[] { "未检测到表格结构" });
        }

        // Extents treat spans below 1 as 1, so a cell at row 2 with RowSpan 0 still makes the grid
        // 3 rows tall.
        var rows = grid.Cells.Max(cell => cell.RowIndex + Math.Max(1, cell.RowSpan));
        var columns = grid.Cells.Max(cell => cell.ColumnIndex + Math.Max(1, cell.ColumnSpan));
        if (rows < 2 || columns < 2)
        {
            warnings.Add("只检测到单行或单列");
        }

        // Counts positions, not extra cells: three cells sharing (0,0) add 1.
        var duplicateCount = grid.Cells
            .GroupBy(cell => (cell.RowIndex, cell.ColumnIndex))
            .Count(group => group.Count() > 1);
        if (duplicateCount > 0)
        {
            warnings.Add("存在重复单元格位置");
        }

        // Compares each pair once (Skip past the current index) with half-open interval tests on
        // the raw spans, so a cell with span 0 never overlaps anything.
        var hasOverlap = grid.Cells
            .Select((cell, index) => (cell, index))
            .Any(item => grid.Cells.Skip(item.index + 1).Any(other =>
                item.cell.RowIndex < other.RowIndex + other.RowSpan
                && other.RowIndex < item.cell.RowIndex + item.cell.RowSpan
                && item.cell.ColumnIndex < other.ColumnIndex + other.ColumnSpan
                && other.ColumnIndex < item.cell.ColumnIndex + item.cell.ColumnSpan));
        if (hasOverlap)
        {
            warnings.Add("存在相互重叠的逻辑单元格");
        }

        var rowCounts = grid.Cells.GroupBy(cell => cell.RowIndex)
            .Select(row => row.Count()).OrderBy(count => count).ToArray();
        // Counts cells with any row or column span, not rows.
        var rowsWithSpans = grid.Cells.Count(cell => cell.ColumnSpan > 1 || cell.RowSpan > 1);
        var spanRatio = rowsWithSpans / (double)Math.Max(1, grid.Cells.Count);
        // Coefficient of variation of cells per row: counts 4,4,4,2 average 3.5, deviation about
        // 0.87, giving about 0.75; a single row gets 0.4.
        var rowConsistency = rowCounts.Length <= 1
            ? 0.4
            : 1.0 - Math.Min(1.0, StandardDeviation(rowCounts) / Math.Max(1, rowCounts.Average()));
        if (rows < 2 || columns < 2)
        {
            rowConsistency = 0.0;
        }
        // Uneven rows only warn when spans are rare, since merged cells naturally make row counts
        // differ.
        if (rowConsistency < 0.8 && spanRatio < 0.15)
        {
            warnings.Add("各行列数差异较大");
        }
        if (spanRatio > 0.55)
        {
            warnings.Add("大部分单元格跨越多列，边界可能未对齐");
        }

        var left = grid.Cells.Min(cell => cell.BoundingBox.Left);
        var top = grid.Cells.Min(cell => cell.BoundingBox.Top);
        var right = grid.Cells.Max(cell => cell.BoundingBox.Right);
        var bottom = grid.Cells.Max(cell => cell.BoundingBox.Bottom);
        var imageArea = Math.Max(1.0, imageSize.Width * (double)imageSize.Height);
        // Union bounding box as a fraction of the image; the Max(1.0) keeps a zero-sized image
        // from dividing by zero.
        var tableArea = (Math.Max(0, right - left) * (double)Math.Max(0, bottom - top)) / imageArea;
        if (tableArea < 0.025)
        {
            warnings.Add("表格覆盖区域过小");
        }
        else if (tableArea > 0.98)
        {
            warnings.Add("检测区域接近整幅图像，可能把页面当成单元格");
        }

        var oddSizedCells = grid.Cells.Count(cell =>
        {
            // Width-to-height ratio, with zero height treated as 1; ratios above 35 or below 0.04
            // count as odd.
            var aspect = cell.BoundingBox.Width / (double)Math.Max(1, cell.BoundingBox.Height);
            return aspect > 35 || aspect < 0.04;
        });
        var sizeSanity = 1.0 - (oddSizedCells / (double)Math.Max(1, grid.Cells.Count));
        if (sizeSanity < 0.85)
        {
            warnings.Add("存在异常狭长单元格");
        }

        // Eight or more cells give full support.
        var gridSupport = Math.Min(1.0, grid.Cells.Count / 8.0);
        var dimensionSupport = rows >= 2 && columns >= 2 ? 1.0 : 0.25;
        // Each duplicated position removes a third, so three or more give 0.
        var overlapPenalty = duplicateCount == 0 ? 1.0 : Math.Max(0.0, 1.0 - (duplicateCount / 3.0));
        var areaPenalty = tableArea < 0.01 ? 0.0
            : tableArea < 0.025 ? 0.35
            : tableArea > 0.995 ? 0.15
            : tableArea > 0.98 ? 0.45
            : 1.0;

        // Weights sum to 1.0, so a clean 2x4 grid of normal cells covering a moderate area scores
        // 1.0.
        var rawScore = gridSupport * 0.20
                     + dimensionSupport * 0.20
                     + rowConsistency * 0.25
                     + overlapPenalty * 0.15
                     + areaPenalty * 0.10
                     + sizeSanity * 0.10;
        // Both caps sit below the 0.72 fallback threshold.
        if (rows < 2 || columns < 2)
        {
            rawScore = Math.Min(rawScore, 0.60);
        }
        if (hasOverlap)
        {
            rawScore = Math.Min(rawScore, 0.64);
        }

        return new Result(Math.Clamp(rawScore, 0.0, 1.0), warnings);
    }

    /// <summary>
    /// Overwrites the grid's structure fields with a fresh evaluation and the caller's method name.
    /// </summary>
    public static void Apply(ComplexTableGrid grid, Size imageSize, string method)
    {
        var result = Evaluate(grid, imageSize);
        grid.DetectionMethod = method;
        grid.StructureConfidence = result.Score;
        grid.StructureWarnings = result.Warnings;
        grid.ShouldTryStructureFallback = result.ShouldTryFallback;
    }

    /// <summary>
    /// Population standard deviation; an empty collection returns 0.
    /// </summary>
    private static double StandardDeviation(IReadOnlyCollection<int> values)
    {
        if (values.Count == 0)
        {
            return 0.0;
        }
        var average = values.Average();
        return Math.Sqrt(values.Average(value => Math.Pow(value - average, 2)));
    }
}
