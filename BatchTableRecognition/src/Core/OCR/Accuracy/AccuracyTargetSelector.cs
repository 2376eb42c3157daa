/*
 * Chooses which table cells deserve a second, closer OCR pass and ranks them. Each cell's box is
 * clipped and inset into an evidence rectangle, turned to grayscale, and dropped if its contrast
 * is too low to hold ink. The remaining cells are classed by text state: empty text with real ink,
 * recognised words that leave ink uncovered, doubtful existing results, or (in local mode) any
 * text with digits. Both ink checks binarise with Otsu and inspect connected components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR.Accuracy;

/// <summary>
/// Priority runs 0 (most urgent) to 3; Reason is a short fixed label naming which rule chose the
/// cell.
/// </summary>
public sealed record AccuracyTarget(AccuracyCrop Crop, int Priority, string Reason);

public static class AccuracyTargetSelector
{
    /// <summary>
    /// Crop ids are the cell's index in cells as an invariant-culture string, so callers can map
    /// results back by position.
    /// </summary>
    public static IReadOnlyList<AccuracyTarget> Select(Mat image, IReadOnlyList<TableCell> cells, bool local = false)
    {
        var targets = new List<AccuracyTarget>();
        for (int index = 0; index < cells.Count; index++)
        {
            TableCell cell = cells[index];
            // Reviewed cells and cells with a diagonal header are never selected.
            if (cell.IsReviewed || cell.HasDiagonalHeader) continue;
            Rect bounds = cell.BoundingBox & new Rect(0, 0, image.Width, image.Height);
            // Inset 2 px on each side to keep cell border lines out of the evidence, only when
            // both sides exceed 6 px. A 50x30 box becomes 46x26 at (x+2, y+2); an 11 px side
            // becomes 7 and is skipped below, while 12 becomes 8 and passes.
            Rect evidence = bounds.Width > 6 && bounds.Height > 6
                ? new Rect(bounds.X + 2, bounds.Y + 2, bounds.Width - 4, bounds.Height - 4) : bounds;
            if (evidence.Width < 8 || evidence.Height < 8) continue;
            using Mat region = new(image, evidence);
            using Mat gray = new();
            if (region.Channels() == 1) region.CopyTo(gray);
            else Cv2.CvtColor(region, gray, region.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
            Cv2.MeanStdDev(gray, out _, out Scalar sd);
            if (sd.Val0 <= 8) continue; // blank cells are never accuracy work
            // The first matching branch wins, so each cell yields at most one target.
            if (cell.IsTextEmpty)
            {
                if (!HasContentBeyondBoundaryRules(gray)) continue;
                targets.Add(new(new(index.ToString(System.Globalization.CultureInfo.InvariantCulture), evidence), 0, "ink-without-text"));
            }
            else if (cell.Words.Count > 0 && HasUncoveredText(gray, evidence, cell))
                targets.Add(new(new(index.ToString(System.Globalization.CultureInfo.InvariantCulture), evidence), 1, "possibly-incomplete"));
            else if (cell.NeedsReview || !cell.HasConfidence || double.IsNaN(cell.Confidence)
                     || double.IsInfinity(cell.Confidence) || cell.Confidence < 0 || cell.Confidence > 1
                     || cell.Confidence < .8)
                targets.Add(new(new(index.ToString(System.Globalization.CultureInfo.InvariantCulture), evidence), 2, "existing-doubt"));
            else if (local && cell.Text.Any(char.IsDigit))
                targets.Add(new(new(index.ToString(System.Globalization.CultureInfo.InvariantCulture), evidence), 3, "existing-local-numeric-evidence"));
        }
        // OrderBy is stable, so cells of equal priority keep their original index order.
        return targets.OrderBy(t => t.Priority).ToArray();
    }

    /// <summary>
    /// True when some dark component is more than a border rule. A component is ignored only if it
    /// is at least 90% solid and is a line at most 3 px thick spanning at least 95% of the crop,
    /// lying within 2 px of the matching edge. In a 100x40 crop a 98x2 bar at the top is ignored;
    /// any glyph makes this return true. No components at all gives false.
    /// </summary>
    private static bool HasContentBeyondBoundaryRules(Mat gray)
    {
        using Mat binary = new(); using Mat labels = new(); using Mat stats = new(); using Mat centroids = new();
        // Inverted Otsu makes dark ink the foreground, as the component labelling needs; label 0
        // is the background and is skipped.
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
        int count = Cv2.ConnectedComponentsWithStats(binary, labels, stats, centroids, PixelConnectivity.Connectivity8);
        for (int label = 1; label < count; label++)
        {
            int x = stats.At<int>(label, (int)ConnectedComponentsTypes.Left), y = stats.At<int>(label, (int)ConnectedComponentsTypes.Top), w = stats.At<int>(label, (int)ConnectedComponentsTypes.Width),
                h = stats.At<int>(label, (int)ConnectedComponentsTypes.Height), area = stats.At<int>(label, (int)ConnectedComponentsTypes.Area);
            bool filling = area >= w * h * .9;
            bool boundary = (h <= 3 && w >= gray.Width * .95 && (y <= 2 || y + h >= gray.Height - 2))
                            || (w <= 3 && h >= gray.Height * .95 && (x <= 2 || x + w >= gray.Width - 2));
            if (!filling || !boundary) return true;
        }
        return false;
    }

    /// <summary>
    /// Looks for ink that none of the cell's word boxes explain; word boxes are compared in image
    /// coordinates, so component positions are offset by the region origin.
    /// </summary>
    private static bool HasUncoveredText(Mat gray, Rect region, TableCell cell)
    {
        using Mat binary = new(); using Mat labels = new(); using Mat stats = new(); using Mat centroids = new();
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
        int count = Cv2.ConnectedComponentsWithStats(binary, labels, stats, centroids, PixelConnectivity.Connectivity8);
        int uncovered = 0;
        int[] heights = cell.Words.Select(w => w.BoundingBox.Height).Where(h => h > 0).Order().ToArray();
        // Reference text height is the upper median of positive word heights, or 20 px when none
        // exist.
        double textHeight = heights.Length == 0 ? 20 : heights[heights.Length / 2];
        for (int label = 1; label < count; label++)
        {
            int x = stats.At<int>(label, (int)ConnectedComponentsTypes.Left), y = stats.At<int>(label, (int)ConnectedComponentsTypes.Top), w = stats.At<int>(label, (int)ConnectedComponentsTypes.Width),
                h = stats.At<int>(label, (int)ConnectedComponentsTypes.Height), area = stats.At<int>(label, (int)ConnectedComponentsTypes.Area);
            // Specks and components spanning most of the region's width or height (such as rules)
            // are not counted.
            if (w < 2 || h < 5 || area < 8 || w > region.Width * .8 || h > region.Height * .9) continue;
            Rect component = new(region.X + x, region.Y + y, w, h);
            // A component is covered when a word box grown by 3 px on every side overlaps at least
            // 75% of the component's bounding area.
            bool covered = cell.Words.Any(word => new Rect(word.BoundingBox.X - 3, word.BoundingBox.Y - 3, word.BoundingBox.Width + 6, word.BoundingBox.Height + 6) is var expanded
                                                && (expanded & component) is var overlap && overlap.Width * overlap.Height >= w * h * .75);
            if (covered) continue;
            uncovered++;
            // With textHeight 20 a plausible glyph needs height 10 to 32, width at least 5 and
            // area at least 24.
            bool plausibleText = h >= Math.Max(8, textHeight * .5) && h <= textHeight * 1.6 && w >= Math.Max(3, textHeight * .25)
                                 && area >= Math.Max(16, textHeight * textHeight * .06);
            // Two uncovered components of any size, or one text-sized one, are enough.
            if (uncovered >= 2 || plausibleText) return true;
        }
        return false;
    }
}
