/*
 * Decides whether a table decoded from ruled lines should replace one predicted by a model. Each
 * entry point first requires a large, confident, overlap-free ruled grid, then compares both
 * grids. One comparison counts severe overlaps, where two cell boxes share at least half the
 * smaller box's area. The image-based checks also measure how often a cell's four edges lie on
 * Otsu-binarised ink. No state is shared, and each entry point's guards keep every grid it
 * measures non-empty.
 */
using BatchTableRecognition.Models.TableGrid;

namespace BatchTableRecognition.Core.ImageProcessing;

internal static class TableCandidateSelection
{
    /// <summary>
    /// Each extent is the largest end index (index plus span) over all cells. For example, a cell
    /// at row 4 with row span 2 makes 6 rows. Max throws on an empty list, which is why callers
    /// check cell counts first.
    /// </summary>
    private static (int Rows, int Cols) Dimensions(ComplexTableGrid grid)
    {
        return (grid.Cells.Max(c => c.RowIndex + c.RowSpan),
                grid.Cells.Max(c => c.ColumnIndex + c.ColumnSpan));
    }

    internal static bool RejectOverlappingFallback(ComplexTableGrid ruled, ComplexTableGrid model)
    {
        // Only a large, confident ruled decoding without duplicate or overlapping
        // cells qualifies; it wins when the model shows widespread severe overlaps.
        if (ruled.Cells.Count < 20 || ruled.StructureConfidence < 0.80 || ruled.StructureWarnings.Any(w => w == "存在重复单元格位置" || w == "存在相互重叠的逻辑单元格") || SevereOverlapCount(ruled) > 0) return false;
        // The model needs at least 3 overlapping cells, or 10% of its cells rounded up if that is
        // larger. For example, 45 cells need ceil(4.5) = 5.
        return SevereOverlapCount(model) >= Math.Max(3, (int)Math.Ceiling(model.Cells.Count * 0.10));
    }

    /// <summary>
    /// This compares every pair of cells, so it is quadratic. The set counts each cell once,
    /// however many pairs it appears in.
    /// </summary>
    static int SevereOverlapCount(ComplexTableGrid grid)
    {
        var flagged = new HashSet<int>();
        for (var p = 0; p < grid.Cells.Count; p++)
            for (var o = p + 1; o < grid.Cells.Count; o++)
            {
                var a = grid.Cells[p].BoundingBox;
                var b = grid.Cells[o].BoundingBox;
                var overlap = a & b;
                var smaller = Math.Min((double)a.Width * a.Height, (double)b.Width * b.Height);
                // Boxes with zero area are never flagged. For example, a 10x10 and a 20x20 box
                // sharing an 8x8 patch overlap by 64, which is at least 50, so both are flagged.
                if (smaller > 0 && (double)overlap.Width * overlap.Height >= smaller * 0.5)
                {
                    flagged.Add(p);
                    flagged.Add(o);
                }
            }
        return flagged.Count;
    }

    /// <summary>
    /// This uses a lower confidence floor (0.72) than the overlap-only check, but demands more
    /// model overlaps (25% instead of 10%) and an ink check.
    /// </summary>
    internal static bool RejectImageContradictingFallback(
        OpenCvSharp.Mat image, ComplexTableGrid ruled, ComplexTableGrid model)
    {
        // A clean, confident ruled decoding wins over a model with many severe
        // overlaps only when its cells are closed by source ink far more often.
        if (ruled.Cells.Count < 20 || ruled.StructureConfidence < 0.72 ||
            ruled.StructureWarnings.Any(w => w is "存在重复单元格位置" or "存在相互重叠的逻辑单元格") ||
            SevereOverlapCount(ruled) > 0 ||
            SevereOverlapCount(model) < Math.Max(3, (int)Math.Ceiling(model.Cells.Count * 0.25)))
            return false;

        using var gray = new OpenCvSharp.Mat();
        if (image.Channels() == 1) image.CopyTo(gray);
        else OpenCvSharp.Cv2.CvtColor(image, gray, OpenCvSharp.ColorConversionCodes.BGR2GRAY);
        // A mean below 127 means a dark background, so bright pixels are ink and Binary keeps
        // them. Otherwise BinaryInv makes dark strokes nonzero. With Otsu the given threshold of 0
        // is ignored.
        var bg = OpenCvSharp.Cv2.Mean(gray).Val0 < 127;
        using var ink = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Threshold(gray, ink, 0, 255,
            (bg ? OpenCvSharp.ThresholdTypes.Binary : OpenCvSharp.ThresholdTypes.BinaryInv) |
            OpenCvSharp.ThresholdTypes.Otsu);

        var ruledClosed = ClosedCellRate(ink, ruled);
        // The ruled grid must have at least 90% closed cells and beat the model by 35 points.
        return ruledClosed >= 0.90 && ruledClosed >= ClosedCellRate(ink, model) + 0.35;
    }

    internal static bool PreferRuled(
        OpenCvSharp.Mat image, ComplexTableGrid model, ComplexTableGrid ruled)
    {
        static OpenCvSharp.Rect Bounds(ComplexTableGrid grid) => new(
            grid.Cells.Min(c=>c.BoundingBox.Left),
            grid.Cells.Min(c=>c.BoundingBox.Top),
            grid.Cells.Max(c=>c.BoundingBox.Right)-grid.Cells.Min(c=>c.BoundingBox.Left),
            grid.Cells.Max(c=>c.BoundingBox.Bottom)-grid.Cells.Min(c=>c.BoundingBox.Top));
        // The ruled grid must be confident, free of other warnings, overlap-free
        // and of the same size as the model grid before it is compared at all.
        if (model.Cells.Count == 0 || ruled.Cells.Count < 12 || ruled.StructureWarnings.Any(w=>w is not "各行列数差异较大") ||
            ruled.StructureConfidence < 0.85)
            return false;
        var md = Dimensions(model);
        var rd = Dimensions(ruled);
        // Equal row and column extents are required, and this check runs only after confidence and
        // warnings pass.
        if (md.Rows != rd.Rows || md.Cols != rd.Cols || SevereOverlapCount(ruled) > 0) return false;

        var mb = Bounds(model);
        var rb = Bounds(ruled);
        // The overlap is compared with the larger of the two areas. For example, 1000x800 and
        // 950x800 bounds share 760000, which is at least 640000, so they pass.
        var intersection = mb & rb;
        // The outer bounds of both candidates must largely coincide.
        if ((double)intersection.Width*intersection.Height <
            Math.Max((double)mb.Width*mb.Height,(double)rb.Width*rb.Height)*0.80)
            return false;
        using var gray = new OpenCvSharp.Mat();
        if (image.Channels() == 1) image.CopyTo(gray);
        else OpenCvSharp.Cv2.CvtColor(image, gray, OpenCvSharp.ColorConversionCodes.BGR2GRAY);
        var bg = OpenCvSharp.Cv2.Mean(gray).Val0 < 127;
        using var ink = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Threshold(gray, ink, 0, 255,
            (bg ? OpenCvSharp.ThresholdTypes.Binary : OpenCvSharp.ThresholdTypes.BinaryInv) |
            OpenCvSharp.ThresholdTypes.Otsu);

        // Prefer the ruled decoding only when its cells are almost all enclosed
        // by source ink and clearly more often than the model's cells.
        var ruledClosed = ClosedCellRate(ink, ruled);
        var modelClosed = ClosedCellRate(ink, model);
        // The required margin here is 20 points, smaller than the 35 used by the rejection check.
        return ruledClosed>=0.90 && ruledClosed >= modelClosed + 0.20;
    }

    static double ClosedCellRate(OpenCvSharp.Mat ink, ComplexTableGrid grid)
    {
        bool Line(OpenCvSharp.Rect box,bool horizontal,int coordinate)
        {
            // Each edge is sampled inset 3 pixels at both ends, and each sample searches a 7-pixel
            // band across the edge. Pixels outside the image count as no ink.
            var start=horizontal?box.Left+3:box.Top+3;
            var end=horizontal?box.Right-3:box.Bottom-3;
            int hit=0,total=0;
            for(var v=start;v<end;v++)
            {
                var any=false;
                for(var t=coordinate-3;t<=coordinate+3;t++)
                {
                    var x=horizontal?v:t;
                    var y=horizontal?t:v;
                    if(x>=0&&x<ink.Width&&y>=0&&y<ink.Height&&ink.At<byte>(y,x)>0){any=true;break;}
                }
                total++; if(any)hit++;
            }
            // An edge needs at least 8 samples, meaning a side of 14 pixels or more, and 80% of
            // them must hit ink. For example, a 30-pixel side gives 24 samples and needs 20 hits.
            return total>=8&&hit>=total*0.8;
        }
        return grid.Cells.Count(c=>Line(c.BoundingBox,true,c.BoundingBox.Top)&&
            Line(c.BoundingBox,true,c.BoundingBox.Bottom)&&Line(c.BoundingBox,false,c.BoundingBox.Left)&&
            Line(c.BoundingBox,false,c.BoundingBox.Right))/(double)grid.Cells.Count;
    }
}
