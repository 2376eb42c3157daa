using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// Splits a word that OCR merged across two side-by-side cells when the image proves the split: the
/// word's text breaks at a space, and at the cells' shared edge the word's box holds a blank gutter
/// (or only the ruling line) with text ink on both sides of it.
/// </summary>
internal static class VerifiedGutterWordPartition
{
    /// <summary>Null when the word has no verified gutter split; otherwise one part per cell.</summary>
    internal static IEnumerable<(TableCell Cell, OcrWord Part)>? Partition(Mat src, ComplexTableGrid grid, OcrWord word)
    {
        var text = word.Text.Trim();
        if (src is null || src.Empty() || word.IsSplitChar || text.Length < 3 || !text.Any(char.IsWhiteSpace))
            return null;
        var box = word.BoundingBox & new Rect(0, 0, src.Width, src.Height);
        if (box.Width < 8 || box.Height < 8) return null;
        var centerY = box.Y + box.Height / 2;
        var cells = grid.Cells.Where(c => centerY >= c.BoundingBox.Top && centerY < c.BoundingBox.Bottom
            && (c.BoundingBox & box).Width > 0).OrderBy(c => c.BoundingBox.X).ToArray();
        if (cells.Length != 2 || cells.Any(c => c.IsReviewed || c.HasDiagonalHeader)
            || Math.Abs(cells[0].BoundingBox.Right - cells[1].BoundingBox.Left) > 3)
            return null;
        var seam = cells[1].BoundingBox.Left - box.X;
        if (seam <= 0 || seam >= box.Width) return null;

        using var view = new Mat(src, box);
        using var gray = new Mat();
        using var ink = new Mat();
        if (view.Channels() == 1) view.CopyTo(gray);
        else Cv2.CvtColor(view, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.Threshold(gray, ink, 160, 255, ThresholdTypes.BinaryInv);
        // A column is text when it holds ink that is not a ruling line (almost fully inked).
        var textColumn = new bool[ink.Width];
        for (var x = 0; x < ink.Width; x++)
        {
            using var column = ink.Col(x);
            var count = Cv2.CountNonZero(column);
            textColumn[x] = count > 0 && count < ink.Height * 0.9;
        }
        if (textColumn[seam]) return null;
        int gutterLeft = seam, gutterRight = seam;
        while (gutterLeft > 0 && !textColumn[gutterLeft - 1]) gutterLeft--;
        while (gutterRight < ink.Width - 1 && !textColumn[gutterRight + 1]) gutterRight++;
        // The gutter must be at least a fifth of the line height wide and have text on both sides.
        if (gutterLeft == 0 || gutterRight == ink.Width - 1 || gutterRight - gutterLeft + 1 < Math.Max(2, box.Height / 5))
            return null;

        // The text breaks at the space whose estimated position lies closest to the gutter, within
        // one and a half characters.
        var charWidth = (double)box.Width / text.Length;
        var gutter = (gutterLeft + gutterRight) / 2.0;
        var breaks = Enumerable.Range(1, text.Length - 2).Where(i => char.IsWhiteSpace(text[i])).ToArray();
        if (breaks.Length == 0) return null;
        var split = breaks.MinBy(i => Math.Abs(charWidth * (i + 0.5) - gutter));
        if (Math.Abs(charWidth * (split + 0.5) - gutter) > charWidth * 1.5) return null;
        var left = text[..split].Trim();
        var right = text[(split + 1)..].Trim();
        if (left.Length == 0 || right.Length == 0) return null;

        OcrWord Part(string partText, Rect bounds) => new()
        {
            Text = partText, BoundingBox = bounds, Confidence = word.Confidence, HasConfidence = word.HasConfidence,
            MinConfidence = word.MinConfidence, Variance = word.Variance, IsSplitChar = true
        };
        return
        [
            (cells[0], Part(left, new Rect(box.X, box.Y, gutterLeft, box.Height))),
            (cells[1], Part(right, new Rect(box.X + gutterRight + 1, box.Y, box.Width - gutterRight - 1, box.Height)))
        ];
    }
}
