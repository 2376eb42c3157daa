/*
 * Splits a single-region table grid that has no spanned cells into columns by finding vertical
 * whitespace gutters that recur across OCR text rows. Refine binarizes the image and uses long
 * horizontal rules, when present, to bound the table vertically. It then groups OCR words into
 * evenly spaced rows and, after removing ruling lines from the ink mask, counts in how many rows
 * each pixel column lies inside an inter-word gap. Gutters backed by most rows become column
 * boundaries, and a rectangle grid is built from row midpoints. If the original already had
 * several columns, CutInkRate must show that the new cuts cross clearly less text; null means the
 * original grid stands.
 */
using System.Diagnostics;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Core.ImageProcessing;

public static class OcrTableStructureRefiner
{
    /// <summary>
    /// 当少线表只能得到一列（或 SLANet 列结构不可靠）时，根据 OCR 文字间重复出现的留白拆分表格列。
    /// </summary>
    public static ComplexTableGrid? Refine(Mat image, ComplexTableGrid original, IReadOnlyList<OcrWord> words)
    {
        // Multi-region detections, grids with fewer than two cells and pages with fewer than six
        // words are left unchanged.
        if (original.Cells.Count < 2 || words.Count < 6 || original.DetectedRegionCount > 1)
        {
            return null;
        }

        int originalColumns = original.Cells.Max(c => c.ColumnIndex + c.ColumnSpan);
        // Any spanned cell rejects the grid; a grid with several columns is only reconsidered when
        // its detection method starts with "slanet".
        if (original.Cells.Any(c => c.RowSpan > 1 || c.ColumnSpan > 1) ||
            (originalColumns > 1 && !original.DetectionMethod.StartsWith("slanet", StringComparison.Ordinal)))
        {
            return null;
        }

        using Mat gray = new();
        if (image.Channels() == 1) image.CopyTo(gray);
        else Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.GaussianBlur(gray, gray, new Size(3, 3), 0);
        using Mat ink = new();
        // If the mean gray is below 127 (dark background), Binary keeps light strokes as ink;
        // otherwise BinaryInv makes dark text nonzero, and Otsu picks the level either way.
        Cv2.Threshold(gray, ink, 0, 255, (Cv2.Mean(gray).Val0 < 127 ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv) | ThresholdTypes.Otsu);
        using Mat horizontal = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(Math.Max(40, image.Width / 3), 1));
        using Mat lines = new();
        // Opening with a kernel at least 40 px wide, or a third of the image width, keeps only
        // long horizontal strokes.
        Cv2.MorphologyEx(ink, lines, MorphTypes.Open, horizontal);
        List<int> lineRows = [];
        for (int y = 0; y < image.Height; y++)
        {
            using Mat row = lines.Row(y);
            // A pixel row counts as a rule when at least 40% of it is line pixels, e.g. 400 of a
            // 1000 px width.
            if (Cv2.CountNonZero(row) >= image.Width * 0.4) lineRows.Add(y);
        }
        int top = original.Cells.Min(c => c.BoundingBox.Top), bottom = original.Cells.Max(c => c.BoundingBox.Bottom);
        Rect region = new(original.Cells.Min(c => c.BoundingBox.Left), original.Cells.Min(c => c.BoundingBox.Top),
            original.Cells.Max(c => c.BoundingBox.Right) - original.Cells.Min(c => c.BoundingBox.Left),
            original.Cells.Max(c => c.BoundingBox.Bottom) - original.Cells.Min(c => c.BoundingBox.Top));
        // The rules replace the cell-derived top and bottom only when the first and last span more
        // than 20% of the image height.
        bool partialLines = lineRows.Count >= 2 && lineRows[^1] - lineRows[0] > image.Height * 0.2;
        if (partialLines) { top = lineRows[0]; bottom = lineRows[^1]; }
        // Words are kept by their centre: strictly between top and bottom, and within 10 px of the
        // cells' horizontal extent.
        var cellWords = words.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.BoundingBox.Height > 0 &&
            w.BoundingBox.Y + w.BoundingBox.Height / 2.0 > top && w.BoundingBox.Y + w.BoundingBox.Height / 2.0 < bottom &&
            w.BoundingBox.X + w.BoundingBox.Width / 2.0 >= region.Left - 10 && w.BoundingBox.X + w.BoundingBox.Width / 2.0 <= region.Right + 10).ToList();
        if (cellWords.Count < 6) return null;
        // Median word height (the upper median for an even count) sets every later tolerance.
        int textHeight = cellWords.Select(w => w.BoundingBox.Height).Order().ElementAt(cellWords.Count / 2);
        var rows = new List<List<OcrWord>>();
        foreach (var w in cellWords.OrderBy(w => w.BoundingBox.Y + w.BoundingBox.Height / 2.0).ThenBy(w => w.BoundingBox.X))
        {
            double center = w.BoundingBox.Y + w.BoundingBox.Height / 2.0;
            var last = rows.LastOrDefault();
            // A word joins the current row when its centre is within 0.55 text heights of the
            // row's first word, e.g. 11 px for a height of 20.
            if (last is null || Math.Abs(center - (last[0].BoundingBox.Y + last[0].BoundingBox.Height / 2.0)) > textHeight * 0.55) rows.Add([w]);
            else last.Add(w);
        }
        // At least four rows are required, and at least 75% of them must hold two or more words.
        if (rows.Count < 4 || rows.Count(r => r.Count >= 2) < rows.Count * 0.75) return null;
        var centers = rows.Select(r => r.Average(w => w.BoundingBox.Y + w.BoundingBox.Height / 2.0)).ToArray();
        var spacings = centers.Zip(centers.Skip(1), (a, b) => b - a).ToArray();
        double spacing = spacings.Order().ElementAt(spacings.Length / 2);
        // Row pitch must be regular: with a median spacing of 30, every spacing must lie between
        // 18 and 49.5.
        if (spacings.Any(s => s < spacing * 0.6 || s > spacing * 1.65)) return null;
        using Mat vertical = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, Math.Max(40, image.Height / 3)));
        using Mat verticalLines = new();
        Cv2.MorphologyEx(ink, verticalLines, MorphTypes.Open, vertical);
        // Rules are removed from the ink only after they have been used, so grid lines do not fill
        // gutters or count as text in CutInkRate.
        Cv2.Subtract(ink, lines, ink);
        Cv2.Subtract(ink, verticalLines, ink);
        int left = Math.Clamp(Math.Min(region.Left, cellWords.Min(w => w.BoundingBox.Left)), 0, image.Width - 1);
        int right = Math.Clamp(Math.Max(region.Right, cellWords.Max(w => w.BoundingBox.Right)), left + 1, image.Width);
        int[] gapSupport = new int[image.Width];
        // A gutter must be at least 8 px wide, or 0.4 text heights if that is larger.
        int minGap = Math.Max(8, (int)Math.Round(textHeight * 0.4));
        foreach (var row in rows)
        {
            int rowTop = Math.Clamp(row.Min(w => w.BoundingBox.Top), 0, image.Height - 1);
            int rowBottom = Math.Clamp(row.Max(w => w.BoundingBox.Bottom), rowTop + 1, image.Height);
            bool[] inked = new bool[image.Width];
            for (int x = left; x < right; x++)
            {
                int count = 0;
                for (int y = rowTop; y < rowBottom; y++) if (ink.At<byte>(y, x) != 0) count++;
                // A column counts as inked when at least 8% of the row height, and never fewer
                // than 2 pixels, is set; gaps are runs of false.
                inked[x] = count >= Math.Max(2, (rowBottom - rowTop) * 0.08);
            }
            // 行首/行尾不是文字间隔，先裁掉只统计内部间隔。
            int firstInk = Array.FindIndex(inked, value => value), lastInk = Array.FindLastIndex(inked, value => value);
            // Blank space before the first and after the last inked column is skipped; if a row
            // has no ink, firstInk is -1, so the scan starts at left.
            for (int x = Math.Max(left, firstInk); x < lastInk; x++)
            {
                if (inked[x]) continue;
                int start = x;
                while (x < lastInk && !inked[x]) x++;
                // Each wide enough gap adds one vote to every pixel column it covers.
                if (x - start >= minGap) for (int i = start; i < x; i++) gapSupport[i]++;
            }
        }
        // A gutter needs votes from 80% of rows, with a minimum of 3, e.g. 8 of 10 rows.
        int columnSupport = Math.Max(3, (int)Math.Ceiling(rows.Count * 0.8));
        var candidates = new List<int>();
        // Runs of well-supported columns at least minGap wide, away from the outer margins, yield
        // one candidate at their midpoint.
        for (int x = left + minGap; x < right - minGap;)
        {
            if (gapSupport[x] < columnSupport) { x++; continue; }
            int start = x;
            while (x < right - minGap && gapSupport[x] >= columnSupport) x++;
            if (x - start >= minGap) candidates.Add((start + x) / 2);
        }
        if (candidates.Count == 0 || candidates.Count > 31) return null;
        // 删除仅出现在单行/少数行中的边界，这些通常来自表格边框横线上的文字笔画间隙和印章文本。
        Trace.TraceInformation($"少线表候选：{rows.Count} 行，留白边界 {string.Join(',', candidates)}，原列数 {originalColumns}");
        var boundaries = new[] { left }.Concat(candidates).Append(right).ToArray();
        int contentSupport = Math.Max(2, (int)Math.Ceiling(rows.Count * 0.5));
        // A span counts as a real column when at least half the rows (minimum 2) have a word
        // overlapping it by max(4, 0.35 text heights) px.
        bool Equivalent(int from, int to) => rows.Count(row => row.Any(w =>
            Math.Min(w.BoundingBox.Right, to) - Math.Max(w.BoundingBox.Left, from) >= Math.Max(4, textHeight * 0.35))) >= contentSupport;
        while (boundaries.Length > 2 && !Equivalent(boundaries[0], boundaries[1])) boundaries = [boundaries[0], .. boundaries.Skip(2)];
        while (boundaries.Length > 2 && !Equivalent(boundaries[^2], boundaries[^1])) boundaries = [.. boundaries.Take(boundaries.Length - 2), boundaries[^1]];
        // The two loops above merge empty outer spans into their neighbours; fewer than three
        // boundaries means only one column is left.
        if (boundaries.Length < 3) return null;
        // Any empty interior span rejects the whole split.
        for (int i = 0; i < boundaries.Length - 1; i++)
            if (!Equivalent(boundaries[i], boundaries[i + 1])) return null;
        var rects = new List<Rect>();
        for (int r = 0; r < rows.Count; r++)
        {
            // Row edges sit midway between neighbouring row centres, e.g. centres 100 and 130
            // share the edge 115; the outer rows use top and bottom.
            int rowTop = r == 0 ? top : (int)Math.Round((centers[r - 1] + centers[r]) / 2);
            int rowBottom = r == rows.Count - 1 ? bottom : (int)Math.Round((centers[r] + centers[r + 1]) / 2);
            for (int c = 0; c < boundaries.Length - 1; c++) rects.Add(new(boundaries[c], rowTop, boundaries[c + 1] - boundaries[c], rowBottom - rowTop));
        }
        var refined = ComplexTableGrid.FromRects(rects);
        // The split of a multi-column grid is kept only if its cut rate is at least 0.05 lower
        // than the original's.
        if (originalColumns > 1 && CutInkRate(ink, original, centers, textHeight) <= CutInkRate(ink, refined, centers, textHeight) + .05)
            return null;
        TableStructureQualityEvaluator.Apply(refined, image.Size(), "ocr-repeated-gutters");
        refined.PageTableNumber = original.PageTableNumber;
        refined.DetectedRegionCount = original.DetectedRegionCount;
        return refined;
    }

    /// <summary>返回切点附近有文字穿过的比例；越低表示列边界切在列间留白里。</summary>
    private static double CutInkRate(Mat ink, ComplexTableGrid grid, double[] centers, double textHeight)
    {
        int total = 0, bad = 0;
        foreach (double center in centers)
        {
            // Cells whose vertical range contains this row centre, taken left to right.
            var cells = grid.Cells.Where(c => center >= c.BoundingBox.Top && center < c.BoundingBox.Bottom).OrderBy(c => c.ColumnIndex).ToArray();
            for (int i = 1; i < cells.Length; i++)
            {
                int x = Math.Clamp((cells[i - 1].BoundingBox.Right + cells[i].BoundingBox.Left) / 2, 0, ink.Width - 1);
                // The test window spans ±0.45 text heights around the centre, e.g. 18 px for a
                // height of 20.
                int start = Math.Clamp((int)(center - textHeight * .45), 0, ink.Height - 1), end = Math.Clamp((int)(center + textHeight * .45), start + 1, ink.Height);
                int count = 0;
                for (int y = start; y < end; y++) if (ink.At<byte>(y, x) > 0) count++;
                total++;
                // A cut crosses text when more than 15% of a text height is inked, e.g. more than
                // 3 pixels for a height of 20.
                if (count > textHeight * .15) bad++;
            }
        }
        // A grid with no cuts scores 1, the worst possible rate.
        return total == 0 ? 1 : (double)bad / total;
    }
}
