/*
 * Decides whether a word belonging to an owner cell also lays ink inside the adjacent cell of the
 * same row, and if so reports the part of the word that lies in that neighbour. The two cells must
 * sit side by side within 3 px, and the word must lie mostly inside the neighbour. The sampled
 * region must hold at least 2% dark pixels. A near-solid vertical line must also appear in a
 * narrow strip around the shared boundary.
 */
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

internal static class CrossColumnTextEvidence
{
    /// <summary>
    /// Returns false when any check fails. textRegion stays default until the clipping step, and it
    /// keeps the clipped value even if a later check returns false.
    /// </summary>
    internal static bool TryGetRegion(
        Mat src,
        OcrWord word,
        TableCell owner,
        TableCell neighbor,
        double minimumWidth,
        out Rect textRegion)
    {
        textRegion = default;
        if (src is null || src.Empty() || owner.IsReviewed || neighbor.IsReviewed
            || owner.HasDiagonalHeader || neighbor.HasDiagonalHeader)
            return false;

        var wordRect = word.BoundingBox;
        var ownerRect = owner.BoundingBox;
        var neighborRect = neighbor.BoundingBox;
        var centerY = wordRect.Y + wordRect.Height / 2;
        // For example, a 20-px-tall word needs at least 15 px of vertical overlap with the
        // neighbour, and its centre row must lie inside the neighbour.
        if (neighborRect.Width < 8 || neighborRect.Height < 8 || wordRect.Height < 8
            || centerY < neighborRect.Top || centerY >= neighborRect.Bottom
            || (neighborRect & wordRect).Height < wordRect.Height * 0.75
            || (neighborRect & wordRect).Width < minimumWidth)
            return false;

        // Find the column boundary shared by the two cells.
        int ocrBoundary;
        // A neighbour on the left uses the owner's left edge as the boundary, and a neighbour on
        // the right uses its own left edge. Cells further than 3 px apart return false.
        if (Math.Abs(neighborRect.Right - ownerRect.Left) <= 3)
            ocrBoundary = ownerRect.Left;
        else if (Math.Abs(ownerRect.Right - neighborRect.Left) <= 3)
            ocrBoundary = neighborRect.Left;
        else return false;

        // Sample only the neighbour's interior, away from its frame lines.
        var sample = new Rect(neighborRect.X + 3,
            neighborRect.Y + 3,
            neighborRect.Width - 6,
            neighborRect.Height - 6);
        textRegion = sample & wordRect & new Rect(0, 0, src.Width, src.Height);
        if (textRegion.Width <= 0 || textRegion.Height <= 0)
            return false;

        using (var bgr = new Mat(src, textRegion))
        using (var gray = new Mat())
        using (var ink = new Mat())
        {
            if (bgr.Channels() == 1)
                bgr.CopyTo(gray);
            else
                Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);

            // A fixed threshold keeps faint shading from counting as ink.
            Cv2.Threshold(gray, ink, 160, 255, ThresholdTypes.BinaryInv);
            // BinaryInv at 160 marks pixels at or below 160 as ink, so a 40×20 region needs at
            // least 16 ink pixels.
            if (Cv2.CountNonZero(ink) < textRegion.Width * textRegion.Height * 0.02)
                return false;
        }

        // Limit the contact strip to the word's vertical neighbourhood.
        var contactTop = Math.Max(Math.Max(ownerRect.Top, neighborRect.Top) + 3, wordRect.Top - wordRect.Height * 2);
        // With word top 100, height 10 and both cells spanning 50 to 200, the strip runs from 80
        // to 130. Its 50 px meets the 30-px minimum.
        var contactBottom = Math.Min(Math.Min(ownerRect.Bottom, neighborRect.Bottom) - 3, wordRect.Bottom + wordRect.Height * 2);
        if (contactTop < 0 || contactBottom > src.Height || contactBottom - contactTop < wordRect.Height * 3)
            return false;

        // The strip is up to 7 px wide, from boundary−3 to boundary+3, clipped to the image.
        var contact = new Rect(Math.Max(0, ocrBoundary - 3), contactTop,
            Math.Min(src.Width, ocrBoundary + 4) - Math.Max(0, ocrBoundary - 3),
            contactBottom - contactTop);
        if (contact.Width < 1)
            return false;

        using var strip = new Mat(src, contact);
        using var contactGray = new Mat();
        using var contactInk = new Mat();
        if (strip.Channels() == 1)
            strip.CopyTo(contactGray);
        else
            Cv2.CvtColor(strip, contactGray, ColorConversionCodes.BGR2GRAY);
        Cv2.Threshold(contactGray, contactInk, 160, 255, ThresholdTypes.BinaryInv);

        // A column that is almost fully inked marks the frame line at the shared boundary.
        for (var x = 0; x < contactInk.Width; x++)
        using (var column = contactInk.Col(x))
        {
            // With a 50-px strip, one column needs 45 ink pixels. Without such a column the
            // contact is rejected.
            if (Cv2.CountNonZero(column) >= contactInk.Height * 0.9)
                return true;
        }
        return false;
    }
}
