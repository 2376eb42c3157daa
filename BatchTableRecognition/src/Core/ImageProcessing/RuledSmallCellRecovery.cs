/*
 * Puts back small, wide boxes that an area threshold dropped, but only where they fit the ruled
 * grid of the larger boxes. Filter keeps boxes meeting minimumArea, then tests each smaller box
 * for grid bounds, overlap, column and row alignment with kept boxes, and enclosure by mask lines
 * via Closed and a contour check.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BatchTableRecognition.Core.ImageProcessing;

internal static class RuledSmallCellRecovery
{
    internal static List<Rect> Filter(IReadOnlyList<Rect> observed, Mat lineMask, double minimumArea)
    {
        var result = observed.Where(r => (double)r.Width * r.Height >= minimumArea).ToList();
        // Fewer than 12 kept boxes give too little grid to align against, so only the area filter
        // applies.
        if (result.Count < 12 || lineMask.Empty()) return result;

        var gridLeft = result.Min(r => r.Left);
        var gridTop = result.Min(r => r.Top);
        var gridRight = result.Max(r => r.Right);
        var gridBottom = result.Max(r => r.Bottom);
        // Recovered boxes never act as alignment anchors, but the overlap test against result sees
        // them, so two overlapping candidates cannot both be added.
        var existing = result.ToArray();

        foreach (var box in observed.Where(r => (double)r.Width * r.Height < minimumArea))
        {
            if (box.Width < box.Height * 2 || box.Width < 15 || box.Height < 15) continue;
            if (box.Left < Math.Max(0, gridLeft) || box.Top < Math.Max(0, gridTop) ||
                box.Right > Math.Min(lineMask.Width, gridRight) ||
                box.Bottom > Math.Min(lineMask.Height, gridBottom)) continue;
            if (result.Any(r => { var i = r & box; return (double)i.Width * i.Height > (double)box.Width * box.Height * .05; })) continue;

            // Example: a 20 px tall box gives ceil(7) = 7, which the clamp keeps within 3 to 12.
            var tolerance = Math.Clamp((int)Math.Ceiling(box.Height * .35), 3, 12);
            if (!existing.Any(r => Math.Abs(r.Left - box.Left) <= tolerance &&
                                    Math.Abs(r.Right - box.Right) <= tolerance &&
                                    (Math.Abs(r.Top - box.Bottom) <= tolerance || Math.Abs(r.Bottom - box.Top) <= tolerance))) continue;

            var neighbors = existing.Where(r => r.Right <= box.Left || r.Left >= box.Right).ToArray();
            var sameTop = neighbors.Count(r => Math.Abs(r.Top - box.Top) <= tolerance);
            var sameBottom = neighbors.Count(r => Math.Abs(r.Bottom - box.Bottom) <= tolerance);
            // The box must share its top or bottom with at least two kept boxes beside it, so it
            // lies in an existing row.
            if (sameTop < 2 && sameBottom < 2) continue;
            if (!Closed(lineMask, box)) continue;

            using var roi = new Mat(lineMask, box);
            using var inverse = new Mat();
            Cv2.BitwiseNot(roi, inverse);
            Cv2.FindContours(inverse, out var contours, out _, RetrievalModes.External,
                ContourApproximationModes.ApproxSimple);
            // Inverting makes the space between lines foreground, and one contour's hull must
            // cover 90% of this area.
            var area = (double)(box.Width - 1) * (box.Height - 1);
            if (!contours.Any(c => c.Length >= 3 && Cv2.ContourArea(Cv2.ConvexHull(c), false) >= area * .9)) continue;
            result.Add(box);
        }

        return result;
    }

    private static bool Closed(Mat mask, Rect box)
    {
        // An edge counts as closed when at least 85% of its span, inset 2 px at each end, has a
        // set mask pixel within 3 px across; spans under 8 px fail.
        bool Edge(bool horizontal, int coordinate)
        {
            var start = horizontal ? box.Left + 2 : box.Top + 2;
            var end = horizontal ? box.Right - 2 : box.Bottom - 2;
            int covered = 0;
            for (int p = start; p < end; p++)
            {
                bool hit = false;
                for (int d = coordinate - 3; d <= coordinate + 3 && !hit; d++)
                {
                    int x = horizontal ? p : d, y = horizontal ? d : p;
                    hit = x >= 0 && x < mask.Width && y >= 0 && y < mask.Height && mask.At<byte>(y, x) != 0;
                }
                if (hit) covered++;
            }
            return end - start >= 8 && covered >= (end - start) * .85;
        }
        return Edge(true, box.Top) && Edge(true, box.Bottom) && Edge(false, box.Left) && Edge(false, box.Right);
    }
}
