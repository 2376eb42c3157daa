/*
 * Splits a number that OCR read as one word, owned by no cell, across the blank cells of one row
 * that it runs through, giving one word per cell. For each candidate word, the crossed cells are
 * walked from left to right. In each cell the ink under the word is segmented into character
 * fragments, and that many of the number's next characters are assigned to the cell once the
 * fragment shapes agree with them. A word's split is kept only when every crossed cell yields a
 * word and all its characters are used exactly. Those cells are then claimed, so later words in
 * the same call cannot fill them.
 */
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;
using System.Text.RegularExpressions;

namespace BatchTableRecognition.Core.OCR;

internal static class CrossCellNumberRecovery
{
    /// <summary>
    /// Returns only the newly split words. The cells sequence is enumerated once into an array
    /// because it is scanned again for every word.
    /// </summary>
    internal static List<OcrWord> Recover(
        Mat image,
        IEnumerable<TableCell> cells,
        IEnumerable<OcrWord> words,
        CancellationToken token)
    {
        var cellArray = cells.ToArray();
        var result = new List<OcrWord>();
        // Holds the cells filled by earlier words in this call. It is checked before any image
        // work and updated only after a word splits completely.
        var claimed = new HashSet<TableCell>();

        foreach (var word in words)
        {
            token.ThrowIfCancellationRequested();
            // A word already listed in some cell's Words is skipped, so only unassigned words are
            // candidates.
            if (cellArray.Any(c => c.Words.Contains(word)))
                continue;

            // Whitespace is removed and the Unicode minus sign is mapped to an ASCII hyphen, so "1
            // .5" and "−3" become "1.5" and "-3".
            var normalized = Regex.Replace(word.Text, @"\s+", "").Replace('−', '-');
            var length = normalized.Length;
            if (length < 2 || length > 100 ||
                !Regex.IsMatch(normalized, @"^[\d.\-]+$"))
                continue;

            // When a confidence is present, only confidently read numbers are split.
            if (word.HasConfidence &&
                (!double.IsFinite(word.Confidence) || word.Confidence < 0.9 || word.Confidence > 1.0))
                continue;

            var bounds = word.BoundingBox;
            if (bounds.Width <= 0 || bounds.Height <= 0)
                continue;

            // Integer division: a word at Y 100 with height 15 gives centerY 107. A cell counts as
            // crossed when its rows hold centerY and the overlap is at least max(6, 30% of cell
            // width); a 50-px cell needs 15 px, a 10-px cell needs 6.
            var centerY = bounds.Y + bounds.Height / 2;
            var crossed = cellArray
                .Where(c => centerY >= c.BoundingBox.Top && centerY < c.BoundingBox.Bottom
                    && (c.BoundingBox & bounds).Width >= Math.Max(6, c.BoundingBox.Width * 0.3))
                .OrderBy(c => c.BoundingBox.X)
                .ToArray();

            // The word must span at least two cells, and not too many.
            if (crossed.Length is < 2 or > 12)
                continue;

            // Every touched cell must be genuinely blank. Never overwrite existing word or
            // symbol/form evidence; that would turn a helpful error into actual corruption.
            if (crossed.Any(c => claimed.Contains(c) || !TableOcrRecoveryPipeline.CanFillEmptyCell(c)))
                continue;

            var recovered = new List<OcrWord>();
            var consumed = 0;
            // A break abandons the remaining cells, and the check after the loop then rejects the
            // whole word because recovered is short.
            foreach (var cell in crossed)
            {
                var cellRect = cell.BoundingBox & new Rect(0, 0, image.Width, image.Height);
                if (cellRect.Width < 12 || cellRect.Height < 12)
                    break;

                // The 3-px inset keeps frame lines out, and the intersection limits sampling to
                // the word's box. This rectangle is in image coordinates, while the glyph
                // rectangles below are relative to it.
                var interior = new Rect(cellRect.X + 3, cellRect.Y + 3, cellRect.Width - 6, cellRect.Height - 6) & bounds;
                if (interior.Width < 6 || interior.Height < 7)
                    break;

                using var regionView = new Mat(image, interior);
                using var gray = new Mat();
                if (regionView.Channels() == 1)
                    regionView.CopyTo(gray);
                else
                    Cv2.CvtColor(regionView, gray, ColorConversionCodes.BGR2GRAY);
                // The cell's background must be bright.
                var bright = Cv2.Mean(gray).Val0;
                if (bright < 160) break;

                using var foreground = new Mat();
                // The Otsu level is only used as a cap: with mean 200 and Otsu 170 the threshold
                // becomes min(170, 160) = 160, and BinaryInv marks pixels at or below it as ink.
                var otsuLevel = Cv2.Threshold(gray, foreground, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
                // Keep the threshold well below the background brightness so that shading
                // is not taken for ink.
                Cv2.Threshold(gray, foreground, Math.Min(otsuLevel, bright - 40), 255, ThresholdTypes.BinaryInv);

                using var labels = new Mat();
                using var stats = new Mat();
                using var unusedCentroids = new Mat();
                var count = Cv2.ConnectedComponentsWithStats(
                    foreground, labels, stats, unusedCentroids, PixelConnectivity.Connectivity8);

                // Label 0 is the background, so components start at 1.
                var glyphs = Enumerable.Range(1, count - 1)
                    // Drop specks of only a few pixels.
                    .Where(i => stats.At<int>(i, (int)ConnectedComponentsTypes.Area) >= 3)
                    .Select(i => new Rect(
                        stats.At<int>(i, (int)ConnectedComponentsTypes.Left),
                        stats.At<int>(i, (int)ConnectedComponentsTypes.Top),
                        stats.At<int>(i, (int)ConnectedComponentsTypes.Width),
                        stats.At<int>(i, (int)ConnectedComponentsTypes.Height))).ToArray();

                if (glyphs.Length is < 1 or > 24) break;
                var vTop = glyphs.Min(r => r.Top);
                var vBottom = glyphs.Max(r => r.Bottom);
                var height = vBottom - vTop;
                // This height, the vertical extent of all glyphs, is the scale for every shape
                // test below.
                if (height is < 7 or > 120) break;

                // Components that overlap horizontally are merged into one fragment; each
                // fragment stands for one source character.
                var sortedGlyphs = glyphs.OrderBy(r => r.Left).ToArray();
                var paintFragments = new List<Rect>();
                foreach (var glyph in sortedGlyphs)
                {
                    // Because glyphs are sorted by Left, only the last fragment can overlap the
                    // next glyph, for example two pieces of a broken digit.
                    if (paintFragments.Count > 0 && glyph.Left < paintFragments[^1].Right)
                        paintFragments[^1] |= glyph;
                    else paintFragments.Add(glyph);
                }
                // Characters are consumed left to right in cell order. For "1.520" over two cells,
                // three fragments in the first give "1.5" and two in the second give "20", with
                // consumed ending at 5.
                if (consumed + paintFragments.Count > normalized.Length) break;
                var source = normalized.Substring(consumed, paintFragments.Count);
                // Each cell's share must be a number by itself, so a share starting with '.' or
                // ending with '-' stops the word.
                if (!Regex.IsMatch(source, @"^-?\d+(?:\.\d+)?$")) break;

                var classified = true;
                // With height 20, a dot is at most 7×7 with its bottom within 3 px of vBottom. A
                // dash is at most 5.6 tall, at least 6 wide and lies 4 to 16 px below vTop. A
                // digit is at least 13 tall and at most 22 wide.
                for (var i = 0; i < paintFragments.Count; i++)
                {
                    var glyph = paintFragments[i];
                    var dot = glyph.Height <= height * 0.35 && glyph.Width <= height * 0.35
                        && glyph.Bottom >= vBottom - height * 0.15;
                    var dash = glyph.Height <= height * 0.28 && glyph.Width >= height * 0.3
                        && glyph.Top >= vTop + height * 0.20 && glyph.Bottom <= vTop + height * 0.8;
                    var digit = glyph.Height >= height * 0.65 && glyph.Width <= height * 1.1;
                    classified &= source[i] == '.' ? dot : source[i] == '-' ? dash : digit;
                }
                // At least one full-height fragment is required, so a share matched only by short
                // marks fails.
                if (!classified || !paintFragments.Any(r => r.Height >= height * 0.65)) break;

                var extentLeft = paintFragments.Min(r => r.Left);
                var extentRight = paintFragments.Max(r => r.Right);
                // The interior offset maps the fragment extent back to image coordinates.
                var wordRect = new Rect(interior.X + extentLeft, interior.Y + vTop, extentRight - extentLeft, height);
                // The recovered word must not overlap any other cell.
                if (cellArray.Any(c => !ReferenceEquals(c, cell)
                    && (c.BoundingBox & wordRect).Width > 0 && (c.BoundingBox & wordRect).Height > 0))
                    break;

                // The split word keeps the source word's confidence data, and IsSplitChar marks it
                // as produced here.
                recovered.Add(new OcrWord
                {
                    Text = source,
                    BoundingBox = wordRect,
                    Confidence = word.Confidence,
                    HasConfidence = word.HasConfidence,
                    MinConfidence = word.MinConfidence,
                    Variance = word.Variance,
                    IsSplitChar = true
                });
                consumed += paintFragments.Count;
            }

            // All or nothing: a partial split, or one that leaves characters unused, adds nothing
            // and claims no cell.
            if (recovered.Count == crossed.Length && consumed == normalized.Length)
            {
                result.AddRange(recovered);
                foreach (var cell in crossed)
                    claimed.Add(cell);
            }
        }

        return result;
    }
}
