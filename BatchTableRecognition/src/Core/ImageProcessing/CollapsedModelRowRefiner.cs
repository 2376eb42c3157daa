/*
 * Splits table rows that a structure model merged into one, using the positions of OCR words.
 * Refine walks the model's rows from top to bottom and groups each row's words into horizontal
 * text bands. When exactly two well-separated bands span most of the row's cells, it divides every
 * cell of that row at a background boundary chosen by FindBackgroundCut. A running offset
 * renumbers later rows so the indices stay contiguous, and the rebuilt grid is scored again.
 */
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Core.ImageProcessing;

internal static class CollapsedModelRowRefiner
{
    /// <summary>
    /// Returns null when the grid is not eligible or no row was split. A grid is eligible only when
    /// its detection method starts with "slanet", it has at most one detected region and every cell
    /// is 1x1.
    /// </summary>
    internal static ComplexTableGrid? Refine(
        Mat image,
        ComplexTableGrid original,
        IReadOnlyList<OcrWord> words)
    {
        if (!original.DetectionMethod.StartsWith("slanet", StringComparison.Ordinal) ||
            original.DetectedRegionCount > 1 ||
            original.Cells.Any(c => c.RowSpan != 1 || c.ColumnSpan != 1))
        {
            return null;
        }

        // Cells are grouped by row index and handled from top to bottom, which the offset
        // renumbering below depends on.
        var rows = original.Cells.GroupBy(c => c.RowIndex).OrderBy(g => g.Key).ToArray();
        if (rows.Length < 3 || words.Count < 6) return null;

        var repaired = new List<TableCell>();
        // Counts the rows split so far, and each later cell's row index is shifted by it. For
        // example, rows 0, 1 and 2 with row 1 split become 0, then 1 and 2, then 3.
        int offset = 0;
        bool split = false;

        foreach (var row in rows)
        {
            var rowCells = row.OrderBy(c => c.ColumnIndex).ToArray();
            int top = rowCells.Min(c => c.BoundingBox.Top);
            int bottom = rowCells.Max(c => c.BoundingBox.Bottom);
            int left = rowCells.Min(c => c.BoundingBox.Left);
            int right = rowCells.Max(c => c.BoundingBox.Right);
            // Counts the cells of this row that have at least one band word whose horizontal
            // centre falls in the range [Left, Right).
            int supportedCells(List<OcrWord> band) =>
                rowCells.Count(c => band.Any(w =>
                    (w.BoundingBox.X + w.BoundingBox.Width / 2d) >= c.BoundingBox.Left &&
                    (w.BoundingBox.X + w.BoundingBox.Width / 2d) < c.BoundingBox.Right));

            // A word belongs to the row when its centre lies inside the union box of the row's
            // cells, with 2 px of slack at the top. Blank and zero-height words are skipped.
            // Sorting by Y means the topmost words start the bands.
            var rowWords = words.Where(w =>
                !string.IsNullOrWhiteSpace(w.Text) &&
                w.BoundingBox.Height > 0 &&
                w.BoundingBox.Y + w.BoundingBox.Height / 2d >= top - 2 &&
                w.BoundingBox.Y + w.BoundingBox.Height / 2d < bottom &&
                w.BoundingBox.X + w.BoundingBox.Width / 2d >= left &&
                w.BoundingBox.X + w.BoundingBox.Width / 2d < right)
                .OrderBy(w => w.BoundingBox.Y)
                .ToArray();
            // Takes the upper median of the word heights: heights 10, 12, 14 and 20 give index 2,
            // so 14. It is 0 only when the row has no words, and then no bands form.
            double medianHeight = rowWords.Length == 0 ? 0 :
                rowWords.Select(w => w.BoundingBox.Height).Order().ElementAt(rowWords.Length / 2);

            var bands = new List<List<OcrWord>>();
            foreach (var word in rowWords)
            {
                double center = word.BoundingBox.Y + word.BoundingBox.Height / 2d;
                // Each word joins the first band whose mean centre is within 0.85 median heights
                // of the word's own centre; otherwise it starts a new band.
                var band = bands.FirstOrDefault(b => Math.Abs(center - b.Average(w =>
                    w.BoundingBox.Y + w.BoundingBox.Height / 2d)) <= medianHeight * 0.85);
                if (band == null) bands.Add([word]);
                else band.Add(word);
            }
            // A band counts only when its words touch at least max(2, ceil(0.6 × cells)) cells,
            // for example 3 of 4 cells or 2 of 2, so text in a single column cannot cause a split.
            var meaningful = bands.Where(b => supportedCells(b) >=
                Math.Max(2, (int)Math.Ceiling(rowCells.Length * 0.6)))
                .OrderBy(b => b.Average(w => w.BoundingBox.Y))
                .ToArray();
            // A split needs exactly two counting bands, a blank gap of at least two median heights
            // between them, and mean tops at least 30% of the row height apart.
            bool textLinesClearlySeparated =
                rowCells.Length >= 2 &&
                meaningful.Length == 2 &&
                meaningful[1].Min(w => w.BoundingBox.Top) -
                    meaningful[0].Max(w => w.BoundingBox.Bottom) >= medianHeight * 2 &&
                (meaningful[1].Average(w => w.BoundingBox.Y) -
                 meaningful[0].Average(w => w.BoundingBox.Y)) >=
                    (bottom - top) * 0.3;

            // Rows that are not split keep their boxes and only shift by the offset.
            if (!textLinesClearlySeparated)
            {
                foreach (var cell in rowCells)
                {
                    repaired.Add(new TableCell
                    {
                        RowIndex = cell.RowIndex + offset,
                        ColumnIndex = cell.ColumnIndex,
                        BoundingBox = cell.BoundingBox
                    });
                }
                continue;
            }

            int gapTop = meaningful[0].Max(w => w.BoundingBox.Bottom);
            int gapBottom = meaningful[1].Min(w => w.BoundingBox.Top);
            // The cut is searched inside the gap, 2 px in from the text of each band.
            int cut = FindBackgroundCut(image, left, right, gapTop + 2, gapBottom - 2);
            // The upper half starts at the row top or 0.6 median heights above the first band,
            // whichever is higher, clamped into the image.
            int firstTop = Math.Clamp(Math.Min(
                top,
                meaningful[0].Min(w => w.BoundingBox.Top) - (int)Math.Round(medianHeight * 0.6)),
                0,
                image.Height - 1);

            foreach (var cell in rowCells)
            {
                repaired.Add(new TableCell
                {
                    RowIndex = cell.RowIndex + offset,
                    ColumnIndex = cell.ColumnIndex,
                    BoundingBox = new Rect(cell.BoundingBox.X, firstTop,
                        cell.BoundingBox.Width, cut - firstTop)
                });
                repaired.Add(new TableCell
                {
                    RowIndex = cell.RowIndex + offset + 1,
                    ColumnIndex = cell.ColumnIndex,
                    BoundingBox = new Rect(cell.BoundingBox.X, cut,
                        cell.BoundingBox.Width, bottom - cut)
                });
            }
            offset++;
            split = true;
        }

        if (!split) return null;
        // The rebuilt grid gets a new method label and a new quality score, while the page table
        // number and region count are copied from the original.
        var grid = ComplexTableGrid.FromCells(repaired);
        TableStructureQualityEvaluator.Apply(grid, image.Size(), "slanet-ocr-separated-rows");
        grid.PageTableNumber = original.PageTableNumber;
        grid.DetectedRegionCount = original.DetectedRegionCount;
        return grid;
    }

    /// <summary>
    /// Scans each row between top and bottom and returns the y where the mean colour of row y
    /// differs most from row y-1, averaged over three channels. Only differences above 20 count;
    /// otherwise the midpoint of the clamped range is returned.
    /// </summary>
    private static int FindBackgroundCut(Mat image, int left, int right, int top, int bottom)
    {
        left = Math.Clamp(left, 0, image.Width - 1);
        right = Math.Clamp(right, left + 1, image.Width);
        // Keeping top at least 1 makes sure row y-1 exists. When the gap is thinner than the
        // insets, bottom is raised to top, so a single row is tested.
        top = Math.Clamp(top, 1, image.Height - 1);
        bottom = Math.Clamp(bottom, top, image.Height - 1);

        int best = (top + bottom) / 2;
        double bestScore = 20;
        for (int y = top; y <= bottom; y++)
        {
            using var a = new Mat(image, new Rect(left, y - 1, right - left, 1));
            using var b = new Mat(image, new Rect(left, y, right - left, 1));
            var ma = Cv2.Mean(a);
            var mb = Cv2.Mean(b);
            double score = (Math.Abs(ma.Val0 - mb.Val0) +
                            Math.Abs(ma.Val1 - mb.Val1) +
                            Math.Abs(ma.Val2 - mb.Val2)) / 3;
            // The strict comparison keeps the first y when several rows have equal scores.
            if (score > bestScore)
            {
                bestScore = score;
                best = y;
            }
        }
        return best;
    }
}
