/*
 * Finds ruled tables in a page image with OpenCV and turns each into a ComplexTableGrid. The
 * public DetectGrids makes a grayscale copy, lightens vivid bright colour fills, and picks line
 * polarity from mean brightness. The private overload then binarizes, pulls out horizontal and
 * vertical strokes by morphology, closes open outer frames, takes the blank areas between lines as
 * cells, filters and groups them into tables, and builds one numbered grid per group. Each grid is
 * scored. A confident single-table result triggers a second pass with thin-line restoration, which
 * is kept only when it just subdivides the first grid's cells. DetectGrid then picks one table
 * from the list.
 */
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Core.ImageProcessing;

public class TableStructureDetector
{
    /// <summary>
    /// Returns an empty grid when nothing is found. Otherwise it picks the grid with the most
    /// cells, breaks ties by the area of the cells' bounding box, and appends a warning giving the
    /// number of regions found when it discards the others.
    /// </summary>
    public static ComplexTableGrid DetectGrid(Mat src)
    {
        IReadOnlyList<ComplexTableGrid> grids = DetectGrids(src);
        if (grids.Count == 0)
            return new ComplexTableGrid();

        // For two grids of 12 cells each, the one whose cells span the larger box wins.
        ComplexTableGrid selected = grids
            .OrderByDescending(grid => grid.Cells.Count)
            .ThenByDescending(GridArea)
            .First();
        if (grids.Count > 1)
        {
            selected.StructureWarnings = selected.StructureWarnings
                .Append($"检测到 {grids.Count} 个独立表格区域，当前仅采用主表")
                .ToArray();
        }

        return selected;
    }

    public static IReadOnlyList<ComplexTableGrid> DetectGrids(
        Mat src,
        bool repairLineGaps = false,
        bool restoreThinLines = false)
    {
        // Images under 60 pixels on either side give no tables. The later kernel sizes, such as a
        // width divided by 30 or a length of at least 60, need room for real lines.
        if (src is null || src.Empty() || src.Cols < 60 || src.Rows < 60)
            return Array.Empty<ComplexTableGrid>();

        using Mat gray = new Mat();
        if (src.Channels() == 1)
        {
            // Copying leaves src untouched and gives this method its own Mat to dispose.
            src.CopyTo(gray);
        }
        else
        {
            Cv2.CvtColor(src, gray, ColorConversionCodes.BGR2GRAY);
            // Only colour input is treated. It may overwrite gray pixels in place.
            SuppressSaturatedFills(src, gray);
        }

        // A mean below 127 marks a mostly dark image, so lines are taken to be lighter than the
        // page. For example, a mean of 40 makes the binarization keep bright pixels as white.
        bool lightLinesOnDarkBackground = Cv2.Mean(gray).Val0 < 127;
        var grids = DetectGrids(gray, lightLinesOnDarkBackground, repairLineGaps, restoreThinLines);
        string detectionMethod = lightLinesOnDarkBackground
            ? "opencv-lines-light-on-dark"
            : "opencv-lines-dark-on-light";
        foreach (ComplexTableGrid grid in grids)
            TableStructureQualityEvaluator.Apply(grid, src.Size(), detectionMethod);

        // The retry runs only when the first pass found exactly one table, did not flag it for
        // review and scored at least 0.85. Otherwise the first result is returned unchanged.
        if (!restoreThinLines && grids.Count == 1
            && !grids[0].RequiresStructureReview
            && grids[0].StructureConfidence >= 0.85)
        {
            var thinLineGrids = DetectGrids(gray, lightLinesOnDarkBackground, repairLineGaps, restoreThinLines: true);
            if (thinLineGrids.Count == 1)
            {
                ComplexTableGrid candidate = thinLineGrids[0];
                TableStructureQualityEvaluator.Apply(candidate, src.Size(), detectionMethod);
                // The thin-line result replaces the first one only if it also passes review and
                // each of its cells sits inside exactly one original cell.
                if (!candidate.RequiresStructureReview
                    && IsCellSubdivision(grids[0], candidate))
                    return thinLineGrids;
            }
        }

        return grids;
    }

    /// <summary>
    /// Pixels that are both vivid (channel max minus min above 60) and bright (max above 159) get
    /// their brightest channel written into gray. This lifts coloured shading toward white before
    /// thresholding. For (B,G,R) = (40,200,230), chroma is 190, so gray becomes 230 instead of
    /// roughly 191.
    /// </summary>
    private static void SuppressSaturatedFills(Mat src, Mat gray)
    {
        // Uses the same 127 mean cut as the polarity choice, so dark pages are left alone.
        if (src.Channels() != 3 || Cv2.Mean(gray).Val0 < 127)
            return;

        Mat[] channels = Cv2.Split(src);
        try
        {
            using Mat maximum = new();
            using Mat minimum = new();
            using Mat chroma = new();
            using Mat saturated = new();
            using Mat bright = new();
            Cv2.Max(channels[0], channels[1], maximum);
            Cv2.Max(maximum, channels[2], maximum);
            Cv2.Min(channels[0], channels[1], minimum);
            Cv2.Min(minimum, channels[2], minimum);
            Cv2.Subtract(maximum, minimum, chroma);
            Cv2.Threshold(chroma, saturated, 60, 255, ThresholdTypes.Binary);
            Cv2.Threshold(maximum, bright, 159, 255, ThresholdTypes.Binary);
            Cv2.BitwiseAnd(saturated, bright, saturated);
            // The mask must cover at least 1024 pixels and at least 1% of the image. A 2000×3000
            // page therefore needs 60,000 qualifying pixels before gray is changed.
            if (Cv2.CountNonZero(saturated) >= Math.Max(1024, src.Total() * 0.01))
                maximum.CopyTo(gray, saturated);
        }
        finally
        {
            // Split creates new Mats owned here, so they are released even if a step throws.
            foreach (Mat channel in channels)
                channel.Dispose();
        }
    }

    /// <summary>
    /// Runs the full detection on a grayscale image. Line pixels come out as 255 in every mask this
    /// method builds.
    /// </summary>
    private static IReadOnlyList<ComplexTableGrid> DetectGrids(
        Mat gray,
        bool lightLinesOnDarkBackground,
        bool repairLineGaps,
        bool restoreThinLines = false)
    {
        using Mat blurred = new Mat();
        // Smoothing before Otsu keeps specks and paper texture from shifting the automatic
        // threshold.
        Cv2.GaussianBlur(gray, blurred, new Size(5, 5), 0, 0, BorderTypes.Reflect101);
        using Mat binary = new Mat();
        // Otsu picks the threshold itself. The polarity flag chooses Binary or BinaryInv so that
        // ink lines end up white.
        Cv2.Threshold(
            blurred,
            binary,
            0,
            255,
            (lightLinesOnDarkBackground ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv)
            | ThresholdTypes.Otsu);

        using Mat horz = ExtractHorizontal(binary, repairLineGaps);
        using Mat vert = ExtractVertical(binary, repairLineGaps);
        // Extra thin strokes are ORed into horz and vert before the two are merged, so they count
        // everywhere below.
        if (restoreThinLines)
            RestoreThinLines(gray, lightLinesOnDarkBackground, horz, vert);

        using Mat mask = new Mat();
        // Add saturates at 255, and the threshold then maps any nonzero pixel to 255.
        Cv2.Add(horz, vert, mask);
        Cv2.Threshold(mask, mask, 0, 255, ThresholdTypes.Binary);
        // May draw missing frame lines into mask only; horz and vert stay unchanged.
        CompleteOpenOuterBorders(horz, vert, mask);

        using Mat inverseMask = new Mat();
        // After inversion, cell interiors are white regions surrounded by black lines.
        Cv2.BitwiseNot(mask, inverseMask);
        // A 5-pixel black band along the image edge keeps white areas from running along the page
        // border.
        Cv2.Rectangle(inverseMask, new Rect(0, 0, inverseMask.Cols, inverseMask.Rows), Scalar.Black, 5);

        var detector = new ConnectedComponent();
        // Enclosures are line components at least 60×30 that are no more than 45% filled, that is,
        // frames rather than solid blobs.
        List<Rect> enclosures = FindLineEnclosures(mask).ToList();
        // Keeps only white regions that lie within some enclosure, with 2 pixels of slack, which
        // drops blank page areas outside tables.
        var rects = detector.Detect(inverseMask)
            .Where(rect => enclosures.Any(region =>
                rect.Left >= region.Left - 2
                && rect.Top >= region.Top - 2
                && rect.Right <= region.Right + 2
                && rect.Bottom <= region.Bottom + 2)).ToList();
        if (rects.Count == 0)
            return Array.Empty<ComplexTableGrid>();

        // A region is dropped when it holds at least 4 inner regions of at least 30×15 that
        // together span half its width and height, since it then acts as a container rather than a
        // cell. An outer 400×200 region whose children span 300×120 is removed.
        rects = rects.Where(outer =>
        {
            Rect[] children = rects.Where(cell =>
                cell.Left >= outer.Left + 2
                && cell.Top >= outer.Top + 2
                && cell.Right <= outer.Right - 2
                && cell.Bottom <= outer.Bottom - 2
                && cell.Width >= 30
                && cell.Height >= 15).ToArray();
            if (children.Length >= 4
                && children.Max(cell => cell.Right) - children.Min(cell => cell.Left) >= outer.Width * 0.5
                && children.Max(cell => cell.Bottom) - children.Min(cell => cell.Top) >= outer.Height * 0.5)
                return false;
            return true;
        }).ToList();
        rects = RuledCellRegionConsolidator.Consolidate(rects);

        // For an even count, index Length/2 takes the upper middle value. Areas [100,400,900,1600]
        // give 900, so the minimum becomes max(64, 72) = 72.
        int[] areas = rects.Select(rect => rect.Width * rect.Height).OrderBy(area => area).ToArray();
        double medianCellArea = areas[areas.Length / 2];
        double minimumCellArea = Math.Max(64, medianCellArea * 0.08);
        rects = RuledSmallCellRecovery.Filter(rects, mask, minimumCellArea);
        if (rects.Count == 0)
            return Array.Empty<ComplexTableGrid>();

        List<List<Rect>> regions = GroupTableRegions(rects);
        // Groups of two or more cells are preferred. Single-rectangle groups are used only when no
        // larger group exists.
        List<List<Rect>> usableRegions = regions.Where(region => region.Count >= 2).ToList();
        List<List<Rect>> gridRegions = usableRegions.Count > 0 ? usableRegions : regions;
        int regionCount = gridRegions.Count;
        // Sorting by top edge, then left edge, sets the reading order used for PageTableNumber.
        var builtGrids = gridRegions
            .OrderBy(region => region.Min(rect => rect.Top))
            .ThenBy(region => region.Min(rect => rect.Left))
            .Select(region =>
            {
                // Receives the whole region plus the subset of cells that meet the minimum area.
                ComplexTableGrid grid = ComplexTableGrid.FromRectsWithAlignment(
                    region,
                    region.Where(rect => (double)rect.Width * rect.Height >= minimumCellArea).ToArray());
                RuledOuterBoundaryNormalizer.Normalize(grid);
                // Every grid records how many regions were built on this page, at least 1.
                grid.DetectedRegionCount = Math.Max(1, regionCount);
                return grid;
            })
            .ToList();
        // Table numbers start at 1 in top-then-left order.
        for (int index = 0; index < builtGrids.Count; index++)
            builtGrids[index].PageTableNumber = index + 1;
        return builtGrids;
    }

    /// <summary>
    /// The candidate must have more cells than the original, but at most twice as many, and the
    /// same row and column counts. Each original cell must be tiled by candidate cells whose
    /// centres fall inside it, stay within 4 pixels of its edges, reach its edges within 4 pixels
    /// and cover at least 90% of its area. With 10 original cells, 15 candidates can pass but 21
    /// cannot.
    /// </summary>
    private static bool IsCellSubdivision(ComplexTableGrid original, ComplexTableGrid candidate)
    {
        if (candidate.Cells.Count <= original.Cells.Count
            || candidate.Cells.Count > original.Cells.Count * 2)
            return false;
        var originalSize = Dimensions(original);
        var candidateSize = Dimensions(candidate);
        if (originalSize.RowCount != candidateSize.RowCount
            || originalSize.ColumnCount != candidateSize.ColumnCount)
            return false;

        foreach (TableCell original_cell in original.Cells)
        {
            Rect box = original_cell.BoundingBox;
            TableCell[] inside = candidate.Cells.Where(c =>
                c.BoundingBox.X + c.BoundingBox.Width / 2d > box.Left
                && c.BoundingBox.X + c.BoundingBox.Width / 2d < box.Right
                && c.BoundingBox.Y + c.BoundingBox.Height / 2d > box.Top
                && c.BoundingBox.Y + c.BoundingBox.Height / 2d < box.Bottom)
                .ToArray();
            if (inside.Length == 0)
                return false;

            // For a box spanning x 100–200, a candidate starting at x 95 fails.
            if (inside.Any(c => c.BoundingBox.Left < box.Left - 4
                || c.BoundingBox.Right > box.Right + 4
                || c.BoundingBox.Top < box.Top - 4
                || c.BoundingBox.Bottom > box.Bottom + 4))
                return false;
            if (Math.Abs(inside.Min(c => c.BoundingBox.Left) - box.Left) > 4
                || Math.Abs(inside.Max(c => c.BoundingBox.Right) - box.Right) > 4
                || Math.Abs(inside.Min(c => c.BoundingBox.Top) - box.Top) > 4
                || Math.Abs(inside.Max(c => c.BoundingBox.Bottom) - box.Bottom) > 4)
                return false;

            long coveredArea = inside.Sum(c => (long)c.BoundingBox.Width * c.BoundingBox.Height);
            // A 100×50 box needs at least 4,500 covered pixels.
            if (coveredArea < (long)box.Width * box.Height * 0.9)
                return false;
        }

        // Rejects candidate cells whose centre lies in no original cell, or in more than one.
        return candidate.Cells.All(cell => original.Cells.Count(o =>
            cell.BoundingBox.X + cell.BoundingBox.Width / 2d > o.BoundingBox.Left
            && cell.BoundingBox.X + cell.BoundingBox.Width / 2d < o.BoundingBox.Right
            && cell.BoundingBox.Y + cell.BoundingBox.Height / 2d > o.BoundingBox.Top
            && cell.BoundingBox.Y + cell.BoundingBox.Height / 2d < o.BoundingBox.Bottom) == 1);
    }

    /// <summary>
    /// Re-binarizes with a smaller 3×3 blur so faint hairlines that the 5×5 pass washed out can
    /// survive. Long, thin strokes are then ORed into the given line masks.
    /// </summary>
    private static void RestoreThinLines(
        Mat gray,
        bool lightOnDark,
        Mat horizontal,
        Mat vertical)
    {
        using Mat detail = new Mat();
        Cv2.GaussianBlur(gray, detail, new Size(3, 3), 0, 0, BorderTypes.Reflect101);
        Cv2.Threshold(
            detail,
            detail,
            0,
            255,
            (lightOnDark ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv) | ThresholdTypes.Otsu);

        void Restore(Mat target, bool isHorizontal)
        {
            // Lines must reach 1/20 of the image extent and at least 60 pixels. A width of 2400
            // gives 120.
            int minimumLength = Math.Max(60, (isHorizontal ? gray.Width : gray.Height) / 20);
            using Mat structure = Cv2.GetStructuringElement(
                MorphShapes.Rect,
                isHorizontal ? new Size(minimumLength, 1) : new Size(1, minimumLength));
            using Mat work = new Mat();
            using Mat connector = Cv2.GetStructuringElement(
                MorphShapes.Rect,
                isHorizontal ? new Size(3, 1) : new Size(1, 3));
            // Closing with a 3-pixel connector bridges tiny breaks along the line direction. The
            // opening then erases anything shorter than minimumLength.
            Cv2.MorphologyEx(detail, work, MorphTypes.Close, connector);
            Cv2.MorphologyEx(work, work, MorphTypes.Open, structure);

            Mat labels = new Mat(), stats = new Mat(), centroids = new Mat();
            try
            {
                Cv2.ConnectedComponentsWithStats(work, labels, stats, centroids, PixelConnectivity.Connectivity8);
                // Label 0 is the background, so the loop starts at 1.
                for (int label = 1; label < stats.Rows; label++)
                {
                    int x = stats.Get<int>(label, (int)ConnectedComponentsTypes.Left);
                    int y = stats.Get<int>(label, (int)ConnectedComponentsTypes.Top);
                    int width = stats.Get<int>(label, (int)ConnectedComponentsTypes.Width);
                    int height = stats.Get<int>(label, (int)ConnectedComponentsTypes.Height);
                    int length = isHorizontal ? width : height;
                    int thickness = isHorizontal ? height : width;
                    // Thickness may be at most max(5, length/100), and length must be at least 20
                    // times the thickness. A 300-pixel run may be 5 thick, but an 80-pixel run
                    // with thickness 5 fails because 80 is below 100.
                    if (length >= minimumLength && thickness <= Math.Max(5, length / 100) && length >= thickness * 20)
                    {
                        using Mat part = new Mat(work, new Rect(x, y, width, height));
                        using Mat destination = new Mat(target, new Rect(x, y, width, height));
                        Cv2.BitwiseOr(destination, part, destination);
                    }
                }
            }
            finally
            {
                labels.Dispose();
                stats.Dispose();
                centroids.Dispose();
            }
        }

        try
        {
            Restore(horizontal, isHorizontal: true);
            Restore(vertical, isHorizontal: false);
        }
        finally { detail.Dispose(); }
    }

    /// <summary>
    /// Joins cell rectangles into tables with a union-find. Two rectangles are linked when their
    /// boxes overlap after each side grows by 12% of the median width and 35% of the median height,
    /// with at least 4 pixels either way. Median cells of 200×40 give gaps of 24 and 14.
    /// </summary>
    private static List<List<Rect>> GroupTableRegions(IReadOnlyList<Rect> rects)
    {
        double typicalWidth = rects.Select(rect => rect.Width).OrderBy(value => value)
            .ElementAt(rects.Count / 2);
        double typicalHeight = rects.Select(rect => rect.Height).OrderBy(value => value)
            .ElementAt(rects.Count / 2);
        int gapX = Math.Max(4, (int)Math.Round(typicalWidth * 0.12));
        int gapY = Math.Max(4, (int)Math.Round(typicalHeight * 0.35));
        int[] parent = Enumerable.Range(0, rects.Count).ToArray();

        int Find(int index)
        {
            while (parent[index] != index)
            {
                // Path halving: each step points a node at its grandparent, which keeps later
                // lookups short.
                parent[index] = parent[parent[index]];
                index = parent[index];
            }
            return index;
        }

        void Union(int left, int right)
        {
            int leftRoot = Find(left), rightRoot = Find(right);
            if (leftRoot != rightRoot)
                parent[rightRoot] = leftRoot;
        }

        // Every pair is compared once, so the cost grows with the square of the rectangle count.
        for (int index = 0; index < rects.Count; index++)
        {
            Rect expandedLeft = Expand(rects[index], gapX, gapY);
            for (int candidate = index + 1; candidate < rects.Count; candidate++)
            {
                Rect expandedRight = Expand(rects[candidate], gapX, gapY);
                if (expandedLeft.IntersectsWith(expandedRight))
                    Union(index, candidate);
            }
        }

        // Groups are keyed by root, so each group holds one connected cluster.
        return Enumerable.Range(0, rects.Count)
            .GroupBy(Find)
            .Select(group => group.Select(index => rects[index]).ToList())
            .ToList();
    }

    /// <summary>
    /// Connected components of the line mask that are at least 60 wide and 30 tall and no more than
    /// 45% filled. A 400×200 frame holding 8,000 line pixels has a fill of 0.1 and is kept, while a
    /// solid block is skipped.
    /// </summary>
    private static IReadOnlyList<Rect> FindLineEnclosures(Mat mask)
    {
        using Mat labels = new();
        using Mat stats = new();
        using Mat centroids = new();
        Cv2.ConnectedComponentsWithStats(
            mask,
            labels,
            stats,
            centroids,
            PixelConnectivity.Connectivity8);

        var rects = new List<Rect>();
        for (int label = 1; label < stats.Rows; label++)
        {
            int width = stats.Get<int>(label, (int)ConnectedComponentsTypes.Width);
            int height = stats.Get<int>(label, (int)ConnectedComponentsTypes.Height);
            if (width < 60 || height < 30)
                continue;
            int area = stats.Get<int>(label, (int)ConnectedComponentsTypes.Area);
            if (area / (double)(width * height) > 0.45)
                continue;

            rects.Add(new Rect(
                stats.Get<int>(label, (int)ConnectedComponentsTypes.Left),
                stats.Get<int>(label, (int)ConnectedComponentsTypes.Top),
                width,
                height));
        }

        return rects;
    }

    /// <summary>
    /// Grows the rectangle by the given amounts on every side.
    /// </summary>
    private static Rect Expand(Rect rect, int horizontal, int vertical) => new(
        rect.X - horizontal,
        rect.Y - vertical,
        rect.Width + horizontal * 2,
        rect.Height + vertical * 2);

    private static long RegionArea(IReadOnlyCollection<Rect> region)
    {
        int left = region.Min(rect => rect.Left), top = region.Min(rect => rect.Top);
        int right = region.Max(rect => rect.Right), bottom = region.Max(rect => rect.Bottom);
        return (long)Math.Max(0, right - left) * Math.Max(0, bottom - top);
    }

    /// <summary>
    /// Area of the box around all cells, or 0 for a grid without cells.
    /// </summary>
    private static long GridArea(ComplexTableGrid grid)
    {
        if (grid.Cells.Count == 0)
            return 0;
        int left = grid.Cells.Min(cell => cell.BoundingBox.Left);
        int top = grid.Cells.Min(cell => cell.BoundingBox.Top);
        int right = grid.Cells.Max(cell => cell.BoundingBox.Right);
        int bottom = grid.Cells.Max(cell => cell.BoundingBox.Bottom);
        return (long)Math.Max(0, right - left) * Math.Max(0, bottom - top);
    }

    /// <summary>
    /// The counts come from the farthest index plus span. A cell at row 3 with RowSpan 2 implies 5
    /// rows.
    /// </summary>
    private static (int RowCount, int ColumnCount) Dimensions(ComplexTableGrid grid) => (
        grid.Cells.Max(cell => cell.RowIndex + cell.RowSpan),
        grid.Cells.Max(cell => cell.ColumnIndex + cell.ColumnSpan));

    private static void CompleteOpenOuterBorders(Mat horizontal, Mat vertical, Mat lineMask)
    {
        // Cropped/split PDF tables can lose their outermost vertical or horizontal
        // boundary while the interior cell walls remain intact. Their connected
        // enclosure is open, so use the intact interior to impose the outer frame
        // before grid construction. Keep this entirely inside the extracted mask.
        foreach (Rect enclosure in FindLineEnclosures(lineMask))
        {
            // These are views into the full Mats, so lines drawn into localMask land in lineMask.
            using var localHorizontal = new Mat(horizontal, enclosure);
            using var localVertical = new Mat(vertical, enclosure);
            using var localMask = new Mat(lineMask, enclosure);
            CompleteRegionOuterBorders(localHorizontal, localVertical, localMask);
        }
    }

    /// <summary>
    /// Columns holding at least an eighth of the region height in vertical-line pixels, with a
    /// minimum of 12, are merged into line positions, and rows are treated the same way. The rows
    /// crossed by at least half of the vertical lines mark how far the walls reach, and the same
    /// holds for columns. The frame is taken from the outermost lines or wall ends, and any side
    /// with no line near it is drawn. With 3 vertical lines, a row needs 2 vertical pixels.
    /// </summary>
    private static void CompleteRegionOuterBorders(Mat horizontal, Mat vertical, Mat lineMask)
    {
        int minVerticalLength = Math.Max(12, vertical.Rows / 8);
        int minHorizontalLength = Math.Max(12, horizontal.Cols / 8);
        var verticalLines = CollapseRuns(Enumerable.Range(0, vertical.Cols)
            .Where(x => CountNonZeroColumn(vertical, x) >= minVerticalLength));
        var horizontalLines = CollapseRuns(Enumerable.Range(0, horizontal.Rows)
            .Where(y => CountNonZeroRow(horizontal, y) >= minHorizontalLength));
        // At least two lines each way are needed to define a frame.
        if (verticalLines.Count < 2 || horizontalLines.Count < 2)
            return;

        int requiredVerticalPixels = Math.Max(2, verticalLines.Count / 2);
        int[] horizontalBorderCoordinates = Enumerable.Range(0, vertical.Rows)
            .Where(y => CountNonZeroRow(vertical, y) >= requiredVerticalPixels)
            .ToArray();
        int requiredHorizontalPixels = Math.Max(2, horizontalLines.Count / 2);
        int[] verticalBorderCoordinates = Enumerable.Range(0, horizontal.Cols)
            .Where(x => CountNonZeroColumn(horizontal, x) >= requiredHorizontalPixels)
            .ToArray();
        if (horizontalBorderCoordinates.Length == 0 || verticalBorderCoordinates.Length == 0)
            return;

        int left = Math.Min(verticalLines[0], verticalBorderCoordinates[0]);
        int right = Math.Max(verticalLines[^1], verticalBorderCoordinates[^1]);
        int top = Math.Min(horizontalLines[0], horizontalBorderCoordinates[0]);
        int bottom = Math.Max(horizontalLines[^1], horizontalBorderCoordinates[^1]);
        // Tolerance is 1/300 of the region's smaller side, at least 2. A 900×600 region gives 2.
        int tolerance = Math.Max(2, Math.Min(lineMask.Width, lineMask.Height) / 300);
        int thickness = Math.Max(1, tolerance);

        // A side is drawn only when no existing line lies within the tolerance, so intact borders
        // are not doubled.
        if (horizontalLines.All(y => Math.Abs(y - top) > tolerance))
            Cv2.Line(lineMask, new Point(left, top), new Point(right, top), Scalar.White, thickness);
        if (horizontalLines.All(y => Math.Abs(y - bottom) > tolerance))
            Cv2.Line(lineMask, new Point(left, bottom), new Point(right, bottom), Scalar.White, thickness);
        if (verticalLines.All(x => Math.Abs(x - left) > tolerance))
            Cv2.Line(lineMask, new Point(left, top), new Point(left, bottom), Scalar.White, thickness);
        if (verticalLines.All(x => Math.Abs(x - right) > tolerance))
            Cv2.Line(lineMask, new Point(right, top), new Point(right, bottom), Scalar.White, thickness);
    }

    /// <summary>
    /// Turns runs of consecutive ascending coordinates into their rounded means. The input
    /// 10,11,12,40,41 gives 11 and 40, because Math.Round sends 40.5 to the even 40.
    /// </summary>
    private static List<int> CollapseRuns(IEnumerable<int> coordinates)
    {
        var result = new List<int>();
        var current = new List<int>();
        foreach (int coordinate in coordinates)
        {
            if (current.Count == 0 || coordinate == current[^1] + 1)
            {
                current.Add(coordinate);
                continue;
            }
            result.Add((int)Math.Round(current.Average()));
            current.Clear();
            current.Add(coordinate);
        }
        if (current.Count > 0)
            result.Add((int)Math.Round(current.Average()));
        return result;
    }

    private static int CountNonZeroColumn(Mat image, int x)
    {
        using Mat column = image.Col(x);
        return Cv2.CountNonZero(column);
    }

    private static int CountNonZeroRow(Mat image, int y)
    {
        using Mat row = image.Row(y);
        return Cv2.CountNonZero(row);
    }

    /// <summary>
    /// The kernel width is Cols/30, so a 1500-pixel-wide image uses 50. Erosion removes white runs
    /// shorter than that, and dilation regrows the ones that remain. The optional 3×1 close first
    /// bridges tiny gaps. The caller disposes the returned Mat.
    /// </summary>
    private static Mat ExtractHorizontal(Mat binary, bool repairLineGaps = false)
    {
        const int scale = 30;
        int hsize = Math.Max(1, binary.Cols / scale);
        using var horizontal_structure = Cv2.GetStructuringElement(
            MorphShapes.Rect, new Size(hsize, 1));
        // Cloning keeps the shared binary image intact for the vertical pass.
        Mat horz = binary.Clone();
        using Mat connector = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 1));
        if (repairLineGaps)
            Cv2.MorphologyEx(horz, horz, MorphTypes.Close, connector);
        Cv2.Erode(horz, horz, horizontal_structure);
        Cv2.Dilate(horz, horz, horizontal_structure);
        return horz;
    }

    /// <summary>
    /// Mirrors the horizontal extraction with a Rows/30 kernel height.
    /// </summary>
    private static Mat ExtractVertical(Mat binary, bool repairLineGaps = false)
    {
        const int scale = 30;
        int vsize = Math.Max(1, binary.Rows / scale);

        using var vertical_structure = Cv2.GetStructuringElement(
            MorphShapes.Rect, new Size(1, vsize));
        Mat vert = binary.Clone();
        using Mat connector = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, 3));
        if (repairLineGaps)
            Cv2.MorphologyEx(vert, vert, MorphTypes.Close, connector);
        Cv2.Erode(vert, vert, vertical_structure);
        Cv2.Dilate(vert, vert, vertical_structure);

        // Keep an additional, less-destructive pass so one broken line in a
        // column cannot hide every other visible vertical wall in that table.
        int alternateLength = Math.Max(3, binary.Rows / (scale * 2));
        // The second kernel is Rows/60 tall, at least 3. For 1800 rows that is 60 against 30, so
        // both passes run and are ORed. For 60 rows, 3 is not below 2, so the second pass is
        // skipped.
        if (alternateLength < vsize)
        {
            using var alternateStructure = Cv2.GetStructuringElement(
                MorphShapes.Rect, new Size(1, alternateLength));
            using Mat alternate = binary.Clone();
            Cv2.Erode(alternate, alternate, alternateStructure);
            Cv2.Dilate(alternate, alternate, alternateStructure);
            Cv2.BitwiseOr(vert, alternate, vert);
        }

        return vert;
    }
}
