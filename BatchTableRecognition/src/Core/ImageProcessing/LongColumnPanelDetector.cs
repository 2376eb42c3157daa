/*
 * Recognises a light-background table made of a metadata strip, a narrow gap, a header band and a
 * body crossed by many full-height column rails, and rebuilds it as a logical cell grid. TryDetect
 * runs a fixed chain of morphology and connected-component passes over one inverted binary ink
 * mask, rejecting the image with null at the first failed geometric check. It then draws the
 * accepted lines, one pixel wide, onto a fresh mask and reads the cells back from the regions that
 * mask encloses. Coverage, Open, Components, Cluster, Median and NearestEdge are stateless helpers
 * shared by those passes.
 */
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Core.ImageProcessing;

/// <summary>
/// 识别由顶部元数据行、表头带和多条贯穿数据区的长竖线构成的长列面板表格，
/// 并将其重建为逻辑网格。
/// </summary>
internal static class LongColumnPanelDetector
{
    /// <summary>
    /// A horizontal line piece: Left and Right come from the component box, and Y is the box's
    /// vertical middle row.
    /// </summary>
    private sealed record Segment(int Left, int Right, int Y);

    /// <summary>
    /// Returns null for any image that does not match the layout; otherwise returns a grid with
    /// fallback disabled.
    /// </summary>
    internal static ComplexTableGrid? TryDetect(Mat image)
    {
        if (image.Empty() || image.Width < 300 || image.Height < 300)
        {
            return null;
        }

        using var grayscale = new Mat();
        if (image.Channels() == 1)
        {
            image.CopyTo(grayscale);
        }
        else
        {
            Cv2.CvtColor(image, grayscale, ColorConversionCodes.BGR2GRAY);
        }

        if (Cv2.Mean(grayscale).Val0 < 160)
        {
            return null;
        }

        using var ink = new Mat();
        // BinaryInv makes dark pixels 255, so ink is white on black for every later morphology
        // pass.
        var threshold = Cv2.Threshold(grayscale, ink, 0, 255,
            ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        // 将 Otsu 阈值向背景均值方向偏移，使较浅的框线也计入墨迹。
        double shadowFilteredThreshold = threshold
            + Math.Max(0, Cv2.Mean(grayscale).Val0 - threshold) * 0.3;
        // Example: Otsu 120 and mean 220 give 120 + 100 × 0.3 = 150, so greys up to 150 now count
        // as ink.
        Cv2.Threshold(grayscale, ink, shadowFilteredThreshold, 255, ThresholdTypes.BinaryInv);
        // All distance slack scales with this; a 2400×3600 image gives max(2, 2) = 2 pixels.
        int tolerance = Math.Max(2, Math.Min(image.Width, image.Height) / 1200);
        using var verticalRun = Open(ink, width: 1, height: Math.Max(30, image.Height / 4));
        var verticalBoxes = Components(verticalRun)
            .Where(b => b.Height >= image.Height * 0.6 && b.Width <= Math.Max(5, image.Width / 400)).ToArray();
        if (verticalBoxes.Length < 2)
        {
            return null;
        }

        int left = verticalBoxes.Min(b => b.Left);
        int right = verticalBoxes.Max(b => b.Right - 1);
        if (right - left < image.Width * 0.5)
        {
            return null;
        }

        // 横线上常有短小断口：先做小范围水平闭合，再用水平开运算
        // 只保留足够长的横向线段。
        using var bridgedInk = new Mat();
        using (var mergeEraser = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 1)))
        {
            Cv2.MorphologyEx(ink, bridgedInk, MorphTypes.Close, mergeEraser);
        }
        using var horizontalRun = Cv2.GetStructuringElement(
            MorphShapes.Rect, new Size(Math.Max(12, image.Width / 100), 1));
        Cv2.MorphologyEx(bridgedInk, bridgedInk, MorphTypes.Open, horizontalRun);
        var horizontalSegments = Components(bridgedInk)
            .Where(b => b.Width >= 12 && b.Height <= Math.Max(4, b.Width / 150))
            .Select(b => new Segment(b.Left, b.Right, b.Y + b.Height / 2))
            .ToArray();
        // Only lines reaching both outer bounds (within three tolerances) mark band edges; nearby
        // rows are merged by Cluster.
        var horizontalYs = Cluster(
            horizontalSegments.Where(s => s.Left <= left + tolerance * 3 && s.Right >= right - tolerance * 3)
                .Select(s => s.Y), tolerance * 2);
        if (horizontalYs.Count < 4)
        {
            return null;
        }

        int gapAfterIndex = -1;
        // Searches for metadata band, narrow gap, then a taller header band. Example: Ys 100, 300,
        // 310, 400 … 3100 give span 3000: gap 10 ≤ 36, header 90 ≥ max(40, 90), metadata 200 > 30,
        // so index 1 matches. The first match wins.
        for (int index = 1; index + 2 < horizontalYs.Count; index++)
        {
            int firstGap = horizontalYs[index + 1] - horizontalYs[index];
            int secondGap = horizontalYs[index + 2] - horizontalYs[index + 1];
            if (firstGap > tolerance
                && firstGap <= (horizontalYs[^1] - horizontalYs[0]) * 0.012
                && secondGap >= Math.Max(firstGap * 4, (horizontalYs[^1] - horizontalYs[0]) * 0.03)
                && horizontalYs[index] - horizontalYs[index - 1] > firstGap * 3)
            {
                // 元数据区下边与表头上边之间是一段窄间隙，其后一段为表头高度。
                gapAfterIndex = index;
                break;
            }
        }
        if (gapAfterIndex < 0)
        {
            return null;
        }

        int metadataTop = horizontalYs[gapAfterIndex - 1];
        int metadataBottom = horizontalYs[gapAfterIndex];
        int headerTop = horizontalYs[gapAfterIndex + 1];
        int bodyTop = horizontalYs[gapAfterIndex + 2];
        int bandHeight = bodyTop - headerTop;

        using var bodyVerticalRun = Open(ink, 1, Math.Max(15, bandHeight / 2));
        // Body rails must start clearly above bodyTop, so they cross the header, and reach at
        // least half a band below it.
        var bodyVerticalBoxes = Components(bodyVerticalRun)
            .Where(b => b.Height >= bandHeight * 1.4
                && b.Width <= Math.Max(5, image.Width / 400)
                && b.Top < bodyTop - Math.Max(tolerance * 3, bandHeight * 0.1)
                && b.Bottom > bodyTop + bandHeight * 0.5
                && b.Left >= left - tolerance * 2 && b.Right <= right + tolerance * 2).ToArray();
        if (bodyVerticalBoxes.Length < 13)
        {
            return null;
        }

        // Median of the inclusive bottom rows; at least 80% of the rails must end near it for the
        // layout to count as a shared body bottom.
        int bodyBottom = Median(bodyVerticalBoxes.Select(b => b.Bottom - 1));
        if (bodyBottom < bodyTop + bandHeight * 0.5
            || bodyBottom > horizontalYs[^1] + tolerance * 3)
        {
            return null;
        }

        if (bodyVerticalBoxes.Count(b => Math.Abs(b.Bottom - 1 - bodyBottom) <= tolerance * 3)
            < bodyVerticalBoxes.Length * 0.8)
        {
            return null;
        }

        // 只保留一直延伸到数据区底边的竖线作为列杆。
        bodyVerticalBoxes = bodyVerticalBoxes.Where(b => b.Bottom >= bodyBottom - tolerance * 2).ToArray();
        // Rails are cluster centres, sorted left to right; 13 or more, spanning 95% of the frame,
        // none closer than four tolerances.
        var rails = Cluster(bodyVerticalBoxes.Select(b => b.X + b.Width / 2), tolerance * 2);
        if (rails.Count < 13 || rails[^1] - rails[0] < (right - left) * 0.95
            || rails.Zip(rails.Skip(1), (a, b) => b - a).Any(width => width < tolerance * 4))
        {
            return null;
        }

        left = rails[0];
        right = rails[^1];
        using var tableMask = new Mat(image.Size(), MatType.CV_8UC1, Scalar.Black);
        // Unlike horizontalYs, this takes lines of any length between header top and body bottom,
        // so partial row separators are included.
        var lineYs = Cluster(
            horizontalSegments.Where(s => s.Y >= headerTop && s.Y <= bodyBottom).Select(s => s.Y),
            tolerance * 2);
        foreach (int x in rails)
        {
            var column = bodyVerticalBoxes.Where(b => Math.Abs(b.X + b.Width / 2 - x) <= tolerance * 2).ToArray();
            int columnStart = column.Min(b => b.Top);
            // FirstOrDefault(columnStart) covers an empty lineYs; a rail top snaps to a line only
            // within two tolerances and never rises above headerTop.
            int nearestY = lineYs.OrderBy(v => Math.Abs(v - columnStart)).FirstOrDefault(columnStart);
            int columnTop = Math.Max(headerTop,
                Math.Abs(nearestY - columnStart) > tolerance * 2 ? columnStart : nearestY);
            Cv2.Line(tableMask, new Point(x, columnTop), new Point(x, bodyBottom), Scalar.White, 1);
        }
        foreach (int y in new[] { headerTop, bodyTop, bodyBottom })
        {
            Cv2.Line(tableMask, new Point(left, y), new Point(right, y), Scalar.White, 1);
        }

        // 只有横跨至少两列、且每列覆盖率达到 80% 的横线才作为记录行分隔线。
        var yBands = new int[rails.Count - 1];
        foreach (var y in lineYs)
        {
            // Lines already drawn as header top, body top or body bottom are skipped.
            if (y <= headerTop + tolerance * 2 || y >= bodyBottom - tolerance * 2
                || Math.Abs(y - bodyTop) <= tolerance * 2)
            {
                continue;
            }

            var runs = horizontalSegments.Where(s => Math.Abs(s.Y - y) <= tolerance * 2).ToArray();
            var spanned = Enumerable.Range(0, rails.Count - 1)
                .Where(i => Coverage(runs, rails[i], rails[i + 1]) >= 0.8).ToArray();
            if (spanned.Length < 2)
            {
                continue;
            }

            foreach (int index in spanned)
            {
                if (y > bodyTop)
                {
                    yBands[index]++;
                }

                // Separators are drawn only over the column gaps they cover, leaving merged cells
                // open in the other columns.
                Cv2.Line(tableMask, new Point(rails[index], y), new Point(rails[index + 1], y), Scalar.White, 1);
            }
        }

        // Rejects unless at least half the columns have zero or one separator below bodyTop, which
        // is what makes them long columns.
        if (yBands.Count(count => count <= 1) is var coherent && coherent < yBands.Length * 0.5)
        {
            return null;
        }

        const int eastPadding = 1;
        // The crop extends two tolerances plus one pixel past the right rail but is clamped to the
        // image width.
        int rightPadding = Math.Min(image.Width, right + tolerance * 2 + eastPadding);
        int metadataHeight = metadataBottom - metadataTop;
        var metadataRegion = new Rect(
            Math.Max(0, left - tolerance * 2), Math.Max(0, metadataTop - tolerance * 2),
            rightPadding - Math.Max(0, left - tolerance * 2),
            metadataHeight + tolerance * 4 + 1);
        if (metadataRegion.Bottom > image.Height)
        {
            return null;
        }

        // A view into ink, so component coordinates are relative to the crop and are shifted back
        // by metadataRegion.X.
        using var metadataInk = new Mat(ink, metadataRegion);
        using var metadataColumns = Open(metadataInk, 1, Math.Max(8, (int)(metadataHeight * 0.65)));
        // Metadata dividers must nearly fill the strip height from its top; the outer rails are
        // appended so both borders are always present before clustering.
        var metadataXs = Cluster(Components(metadataColumns)
                .Where(b => b.Height >= metadataHeight * 0.8
                    && b.Width <= Math.Max(5, image.Width / 400) && b.Top <= tolerance * 3
                    && b.Bottom >= metadataHeight)
                .Select(b => b.X + b.Width / 2 + metadataRegion.X)
                .Append(left).Append(right), tolerance * 2);
        if (metadataXs.Count < 5)
        {
            return null;
        }

        foreach (int x in metadataXs)
        {
            Cv2.Line(tableMask, new Point(x, metadataTop), new Point(x, metadataBottom), Scalar.White, 1);
        }

        foreach (int y in new[] { metadataTop, metadataBottom })
        {
            Cv2.Line(tableMask, new Point(left, y), new Point(right, y), Scalar.White, 1);
        }

        using var fillMask = new Mat();
        // Inverting turns the enclosed areas white and the drawn lines black, so each cell becomes
        // a separate component.
        Cv2.BitwiseNot(tableMask, fillMask);
        // Keeps only regions inside the rails and inside either the metadata strip or the
        // header-through-body area, which drops the background outside the frame.
        var fillCandidates = new ConnectedComponent().Detect(fillMask).Where(b =>
            b.Left >= left && b.Right <= right + 1
            && ((b.Top >= metadataTop && b.Bottom <= metadataBottom + 1)
                || (b.Top >= headerTop && b.Bottom <= bodyBottom + 1)))
            .ToArray();
        if (fillCandidates.Length < rails.Count + metadataXs.Count)
        {
            return null;
        }

        // A cell's right edge and its neighbour's left edge sit about one line width apart, so
        // clustering merges them into one shared column boundary.
        var xEdges = Cluster(fillCandidates.SelectMany(b => new[] { b.Left, b.Right }), tolerance * 2);
        var rowStarts = Cluster(fillCandidates.Select(b => b.Top), tolerance * 2);
        var cells = fillCandidates.Select(b =>
        {
            int rowIndex = NearestEdge(rowStarts, b.Top);
            int columnIndex = NearestEdge(xEdges, b.Left);
            int rightIndex = NearestEdge(xEdges, b.Right);
            // Counts row starts from the cell's own row that begin above its bottom; a single-row
            // cell counts only itself, giving 1.
            int bottomSpan = rowStarts.Skip(rowIndex).Count(y => y < b.Bottom - tolerance * 2);
            return new TableCell
            {
                BoundingBox = b, RowIndex = rowIndex, ColumnIndex = columnIndex,
                ColumnSpan = Math.Max(1, rightIndex - columnIndex),
                RowSpan = Math.Max(1, bottomSpan),
            };
        }).ToArray();

        var grid = ComplexTableGrid.FromCells(cells);
        TableStructureQualityEvaluator.Apply(grid, image.Size(), "opencv-long-column-panel");
        // Overlapping or duplicated positions mean the rebuilt grid is inconsistent, so the whole
        // detection is dropped.
        if (grid.StructureWarnings.Any(w => w is "存在重复单元格位置" or "存在相互重叠的逻辑单元格"))
        {
            return null;
        }
        // 将通用的跨列警告替换为针对长列区域的校对提示。
        grid.StructureWarnings = grid.StructureWarnings
            .Select(w => w == "大部分单元格跨越多列，边界可能未对齐"
                ? "长列区域按原图保留为合并格，列内记录需校对" : w)
            .ToArray();
        grid.ShouldTryStructureFallback = false;
        return grid;
    }

    /// <summary>
    /// Returns the covered fraction of [left, right] as a value from 0 to 1.
    /// </summary>
    private static double Coverage(IEnumerable<Segment> segments, int left, int right)
    {
        // 重叠（尤其相同起点）会把同一段横线计入覆盖率两次；按起点排序后
        // 只累计尚未计入的增量，避免重复线段或覆盖区域把 80% 阈值虚增。
        int covered = left, length = 0;
        // Example: range 0–100 with segments 0–60, 0–60 and 50–90 adds 60, skips the duplicate,
        // then adds 90 − 60 = 30, giving 0.9.
        foreach (var segment in segments.OrderBy(s => s.Left))
        {
            int from = Math.Max(left, segment.Left), to = Math.Min(right, segment.Right);
            if (to > from && to > covered)
            {
                length += to - Math.Max(from, covered);
                covered = to;
            }
        }

        return length / (double)Math.Max(1, right - left);
    }

    /// <summary>
    /// Opening keeps only ink runs at least width×height in size; the caller owns and must dispose
    /// the returned Mat.
    /// </summary>
    private static Mat Open(Mat ink, int width, int height)
    {
        using var eraser = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(width, height));
        var result = new Mat();
        Cv2.MorphologyEx(ink, result, MorphTypes.Open, eraser);
        return result;
    }

    private static Rect[] Components(Mat mask)
    {
        using var labels = new Mat();
        using var stats = new Mat();
        using var centroids = new Mat();
        int count = Cv2.ConnectedComponentsWithStats(mask, labels, stats, centroids);
        // Label 0 is the background and is skipped; a mask with no foreground yields an empty
        // array.
        return Enumerable.Range(1, count - 1)
            .Select(i => new Rect(stats.At<int>(i, (int)ConnectedComponentsTypes.Left), stats.At<int>(i, (int)ConnectedComponentsTypes.Top),
                stats.At<int>(i, (int)ConnectedComponentsTypes.Width), stats.At<int>(i, (int)ConnectedComponentsTypes.Height))).ToArray();
    }

    private static List<int> Cluster(IEnumerable<int> coordinates, int tolerance)
    {
        var clusters = new List<int>();
        var current = new List<int>();
        // Values are sorted, and a cluster ends where the step from the previous value exceeds
        // tolerance, so chained values can span further than tolerance. Example: 10, 11, 12, 30
        // with tolerance 4 gives 11 and 30.
        foreach (int value in coordinates.Order())
        {
            if (current.Count > 0 && value - current[^1] > tolerance)
            {
                clusters.Add(Median(current));
                current.Clear();
            }

            current.Add(value);
        }

        if (current.Count > 0)
        {
            clusters.Add(Median(current));
        }

        return clusters;
    }

    private static int Median(IEnumerable<int> values)
    {
        // For an even count this is the upper middle value: 1, 2, 3, 4 gives 3.
        return values.Order().ElementAt(values.Count() / 2);
    }

    internal static int NearestEdge(List<int> edges, int value)
    {
        // Returns the index, not the value, of the closest edge; on a tie MinBy keeps the lower
        // index.
        return Enumerable.Range(0, edges.Count).MinBy(i => Math.Abs(edges[i] - value));
    }
}
