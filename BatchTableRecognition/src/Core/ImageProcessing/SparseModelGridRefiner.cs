/*
 * Rebuilds a single-span, model-detected table grid from the image when the table has horizontal
 * rules but no interior vertical rules, and returns null whenever any check fails so the original
 * grid stands. Refine filters the model grid, finds full-width rules by morphological opening of
 * an Otsu binary image, maps model rows into the bands between rules, and splits bands holding
 * several rows at blank gaps in the ink. Column dividers are placed at fully blank 3px strips near
 * the model column edges. The new grid is kept only if words found in both grids keep their
 * column, stay mostly inside their new cell, and change row in at least two columns.
 */
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Core.ImageProcessing;

/// <summary>
/// 用图片网格修正普通表（含全线无框和只有内部横线的条带表）模型行边界。
/// </summary>
internal static class SparseModelGridRefiner
{
    internal static ComplexTableGrid? Refine(
        Mat image,
        ComplexTableGrid original,
        IReadOnlyList<OcrWord> words)
    {
        // Only single-region model grids not already image-aligned, whose cells are all 1x1,
        // unreviewed and without diagonal headers, are handled.
        if (!original.DetectionMethod.StartsWith("slanet", StringComparison.Ordinal) ||
            original.DetectionMethod == "slanet-image-aligned" ||
            original.DetectedRegionCount > 1 ||
            original.Cells.Count == 0 || original.Cells.Any(c => c.RowSpan != 1 || c.ColumnSpan != 1 || c.IsReviewed || c.HasDiagonalHeader))
        {
            return null;
        }

        var rows = original.Cells.GroupBy(c => c.RowIndex).OrderBy(g => g.Key).ToArray();
        int columns = original.Cells.Max(c => c.ColumnIndex) + 1;
        // The grid must be dense: row keys run 0..n-1 in order and each row holds exactly one cell
        // per column index, so rows[i] is row i and boundary arrays can be indexed by row key.
        if (rows.Length < 3 || columns < 3 || rows.Where((r, i) => r.Key != i || r.Count() != columns || !r.Select(c => c.ColumnIndex).Order().SequenceEqual(Enumerable.Range(0, columns))).Any())
        {
            return null;
        }

        // The table extent is the union of model cell boxes clipped to the image; under 40px in
        // either direction is too small to analyse.
        int left = Math.Max(0, original.Cells.Min(c => c.BoundingBox.Left));
        int right = Math.Min(image.Width, original.Cells.Max(c => c.BoundingBox.Right));
        int top = Math.Max(0, original.Cells.Min(c => c.BoundingBox.Top));
        int bottom = Math.Min(image.Height, original.Cells.Max(c => c.BoundingBox.Bottom));
        if (right - left < 40 || bottom - top < 40)
        {
            return null;
        }

        using var gray = new Mat();
        if (image.Channels() == 1) image.CopyTo(gray); else Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
        using var binary = new Mat();
        // Otsu with BinaryInv makes ink 255 and paper 0, so CountNonZero below counts ink pixels.
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        // Opening with these long thin kernels keeps only strokes at least a fifth of the table
        // wide (min 20px) or half its height tall, i.e. ruling lines rather than text.
        using var horizontalKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(Math.Max(20, (right - left) / 5), 1));
        using var verticalKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, Math.Max(20, (bottom - top) / 2)));
        using var horizontalLines = new Mat();
        using var verticalLines = new Mat();
        Cv2.MorphologyEx(binary, horizontalLines, MorphTypes.Open, horizontalKernel);
        Cv2.MorphologyEx(binary, verticalLines, MorphTypes.Open, verticalKernel);
        // Counts pixel columns whose vertical-line ink covers over 55% of the table height; two or
        // more means vertical rules exist and the refiner declines, and a single rule 2px wide
        // already reaches that count.
        int internalVertical = 0;
        for (int x = left; x < right; x++)
        {
            using var column = new Mat(verticalLines, new Rect(x, top, 1, bottom - top));
            if (Cv2.CountNonZero(column) > (bottom - top) * 0.55) internalVertical++;
        }
        if (internalVertical >= 2) return null;

        var segments = new List<(int Start, int End)>();
        for (int y = top; y < bottom; y++)
        {
            using var row = new Mat(horizontalLines, new Rect(left, y, right - left, 1));
            if (Cv2.CountNonZero(row) < (right - left) * 0.75) continue;
            if (segments.Count > 0 && segments[^1].End == y) segments[^1] = (segments[^1].Start, y + 1);
            else segments.Add((y, y + 1));
        }
        var lines = segments.Select(s => (s.Start + s.End) / 2).ToArray();
        if (lines.Length < 3 || lines[^1] - lines[0] < (bottom - top) * 0.75)
        {
            return null;
        }

        // 在扣除横线后统计真实文字高度，用它判断检测行中心旁边是否还有漏检文字。
        Cv2.Subtract(binary, horizontalLines, binary);
        var heights = words.Where(w => w.BoundingBox.Height > 0 && !string.IsNullOrWhiteSpace(w.Text))
            .Select(w => (double)w.BoundingBox.Height).Order().ToArray();
        // Upper median of word heights, e.g. 10,12,14,20 gives 14; below 3px the thresholds
        // derived from it are unusable.
        double textHeight = heights.Length == 0 ? 0 : heights[heights.Length / 2];
        if (textHeight < 3) return null;
        // One boundary per row edge; -1 marks unset and is rejected after the loop.
        var rowBoundaries = new int[rows.Length + 1];
        Array.Fill(rowBoundaries, -1);
        // 先记录图片验证通过的外边界；没有任何漏检文字的正常行不再收集局部白界。
        for (int lineIndex = 0; lineIndex < lines.Length - 1; lineIndex++)
        {
            int zoneTop = lines[lineIndex];
            int zoneBottom = lines[lineIndex + 1];
            if (zoneBottom - zoneTop < 4) return null;
            // A model row belongs to a zone when the mean vertical centre of its cells lies
            // strictly between the two rules; since rows are ordered by key, the key range
            // equalling the count rules out gaps.
            var rowsInZone = rows.Where(r => r.Average(c => c.BoundingBox.Y + c.BoundingBox.Height / 2.0) > zoneTop && r.Average(c => c.BoundingBox.Y + c.BoundingBox.Height / 2.0) < zoneBottom).ToArray();
            if (rowsInZone.Length == 0 || rowsInZone[^1].Key - rowsInZone[0].Key + 1 != rowsInZone.Length) return null;
            // Adjacent zones share a rule, so a zone's bottom and the next zone's top write the
            // same boundary value.
            rowBoundaries[rowsInZone[0].Key] = zoneTop;
            rowBoundaries[rowsInZone[^1].Key + 1] = zoneBottom;
            if (rowsInZone.Length == 1) continue; // 单检出行的内部分界必须和两侧空带配对，不能只看行高反推
            // The clone, from 2px below the upper rule to 1px above the lower one, lets word boxes
            // be painted black without altering binary, which the ink-band scan still reads.
            using var zone = new Mat(binary, new Rect(left, zoneTop + 2, right - left, zoneBottom - zoneTop - 3)).Clone();
            int foreground = Cv2.CountNonZero(zone);
            foreach (var word in words)
            {
                var r = word.BoundingBox;
                // Each word box is padded 2px on every side in zone coordinates; the -4 in y
                // covers the 2px zone offset plus the 2px padding.
                var roi = new Rect(r.X - left - 2, r.Y - zoneTop - 4, r.Width + 4, r.Height + 4) & new Rect(0, 0, zone.Width, zone.Height);
                if (roi.Width > 0 && roi.Height > 0) Cv2.Rectangle(zone, roi, Scalar.Black, -1);
            }
            // More than 5% of the zone's ink outside OCR word boxes suggests undetected text, so
            // the split is not trusted.
            if (foreground == 0 || Cv2.CountNonZero(zone) > foreground * 0.05) return null;
            // 合并断笔也必须是小点符号；长竖笔断裂被 SLANet 认成两行时停止吞行。
            using var components = new Mat();
            using var stats = new Mat();
            using var centroids = new Mat();
            int count = Cv2.ConnectedComponentsWithStats(zone, components, stats, centroids);
            // Label 0 is background; any leftover component at least a quarter text-height tall
            // and 0.4 text-height in area counts as real content.
            for (int component = 1; component < count; component++)
                if (stats.At<int>(component, (int)ConnectedComponentsTypes.Height) >= Math.Max(3, textHeight * 0.25) && stats.At<int>(component, (int)ConnectedComponentsTypes.Area) >= Math.Max(4, textHeight * 0.4)) return null;
            // 两个 ROW 命中同一合并带时，再在内部白带中恢复真实分界，不能只在整带中间猜边界。
            var inkBands = new List<(int Start, int End)>();
            // Ink rows separated by at most minGap blank rows join one band, e.g. textHeight 25
            // gives minGap 2, so small gaps inside glyphs do not split a band.
            int minGap = Math.Max(1, (int)Math.Floor(textHeight * 0.08));
            for (int y = zoneTop + 2; y < zoneBottom - 1; y++)
            {
                using var row = new Mat(binary, new Rect(left, y, right - left, 1));
                // A row with at least 0.2% of the width inked (minimum 2px) joins the current run
                // when within minGap of it.
                if (Cv2.CountNonZero(row) < Math.Max(2, (right - left) * 0.002)) continue;
                if (inkBands.Count > 0 && y - inkBands[^1].End <= minGap) inkBands[^1] = (inkBands[^1].Start, y + 1);
                else inkBands.Add((y, y + 1));
            }
            // Bands thinner than 30% of text height are dropped; the rest must pair one-to-one,
            // top to bottom, with the zone's model rows.
            inkBands = inkBands.Where(b => b.End - b.Start >= textHeight * 0.3).ToList();
            if (inkBands.Count != rowsInZone.Length) return null;
            for (int bandIndex = 0; bandIndex < inkBands.Count; bandIndex++)
            {
                var r = rowsInZone[bandIndex];
                double center = (inkBands[bandIndex].Start + inkBands[bandIndex].End) / 2.0;
                // Each band centre must fall within half a text height of its row's cell span,
                // otherwise bands and rows are mismatched.
                if (center < r.Min(c => c.BoundingBox.Top) - textHeight * .5 || center > r.Max(c => c.BoundingBox.Bottom) + textHeight * .5) return null;
                // The inner boundary sits midway through the white gap, e.g. a band ending at 130
                // and the next starting at 150 give 140.
                if (bandIndex > 0) rowBoundaries[r.Key] = (inkBands[bandIndex - 1].End + inkBands[bandIndex].Start) / 2;
            }
        }
        // Rows above the first rule or below the last never get a boundary and leave -1 here.
        if (rowBoundaries.Any(y => y < 0) || rowBoundaries.Zip(rowBoundaries.Skip(1)).Any(p => p.Second <= p.First)) return null;

        int[] columnBoundaries = new int[columns + 1];
        columnBoundaries[0] = left;
        columnBoundaries[^1] = right;
        // 以模型列边界为中心，在一个文字高度范围内寻找最近的 3px 全空白竖带作为列分界。
        for (int col = 1; col < columns; col++)
        {
            // The expected divider is midway between the median right edge of the left column and
            // the median left edge of the right one, e.g. 200 and 211 give 205.5, which
            // Math.Round's default banker's rounding makes 206.
            int expected = (int)Math.Round((Median(original.Cells.Where(c => c.ColumnIndex == col - 1).Select(c => c.BoundingBox.Right)) + Median(original.Cells.Where(c => c.ColumnIndex == col).Select(c => c.BoundingBox.Left))) / 2.0);
            int search = (int)Math.Ceiling(textHeight);
            int best = -1;
            double bestDistance = double.MaxValue;
            // The 1px inset keeps the 3px strip centred on x inside the table.
            for (int x = Math.Max(left + 1, expected - search); x < Math.Min(right - 1, expected + search); x++)
            {
                // The strip spans between the first and last rules, excluding them; rules were
                // subtracted from binary, so only text ink blocks a divider.
                using var band = new Mat(binary, new Rect(x - 1, lines[0] + 1, 3, lines[^1] - lines[0] - 1));
                if (Cv2.CountNonZero(band) != 0) continue;
                double distance = Math.Abs(x - expected);
                if (distance < bestDistance) { best = x; bestDistance = distance; }
            }
            // best stays -1 when no blank strip exists, and this also rejects dividers not
            // strictly right of the previous one; the strict comparison above picks the leftmost
            // of equally near strips.
            if (best <= columnBoundaries[col - 1]) return null;
            columnBoundaries[col] = best;
        }

        var cells = new List<TableCell>();
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < columns; c++)
                cells.Add(new TableCell { RowIndex = r, ColumnIndex = c, BoundingBox = new Rect(columnBoundaries[c], rowBoundaries[r], columnBoundaries[c + 1] - columnBoundaries[c], rowBoundaries[r + 1] - rowBoundaries[r]) });

        // 仅在“最大重叠格”列与模型列不一致时，才回退到历史图片 SLANet 特判。
        var movedColumns = new HashSet<int>();
        foreach (var word in words.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.BoundingBox.Width > 0 && w.BoundingBox.Height > 0))
        {
            var before = CellResolver(original.Cells, word.BoundingBox);
            var after = CellResolver(cells, word.BoundingBox);
            if (before is not null && after is not null)
            {
                // A row change is the intended effect and is recorded per column, but a column
                // change or less than 75% of the word's area inside its new cell rejects the grid.
                if (before.ColumnIndex != after.ColumnIndex) return null;
                var overlap = after.BoundingBox & word.BoundingBox;
                if ((double)overlap.Width * overlap.Height < (double)word.BoundingBox.Width * word.BoundingBox.Height * 0.75) return null;
                if (before.RowIndex != after.RowIndex) movedColumns.Add(after.ColumnIndex);
            }
        }
        // Fewer than two columns with moved words means the refinement changes too little to
        // replace the model grid.
        if (movedColumns.Count < 2) return null;

        var result = ComplexTableGrid.FromCells(cells);
        // The evaluator receives the same slanet-image-aligned value the opening check refuses;
        // page and region metadata are then copied from the original.
        TableStructureQualityEvaluator.Apply(result, image.Size(), "slanet-image-aligned");
        result.PageTableNumber = original.PageTableNumber;
        result.DetectedRegionCount = original.DetectedRegionCount;
        return result;
    }
    /// <summary>
    /// Returns the upper median, e.g. {4,1,3,2} gives 3; an empty sequence throws, which the
    /// dense-grid check in Refine prevents for every column.
    /// </summary>
    internal static double Median(IEnumerable<int> values)
    {
        var sorted = values.Order().ToArray();
        return sorted[sorted.Length / 2];
    }
    /// <summary>
    /// Returns the candidate with the largest overlap area; ties keep input order and no overlap
    /// returns null.
    /// </summary>
    internal static TableCell? CellResolver(IEnumerable<TableCell> candidates, Rect box) => candidates.Where(c => c.BoundingBox.IntersectsWith(box)).OrderByDescending(c => { var r = c.BoundingBox & box; return (double)r.Width * r.Height; }).FirstOrDefault();
}
