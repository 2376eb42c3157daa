/*
 * Decides whether a rectangle of an image holds one light-background line of text. If it does, it
 * returns an enlarged grayscale copy of the ink's bounding box; otherwise it returns null. The
 * caller owns and must dispose the returned Mat.
 */
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR.Accuracy;

public static class AccuracyLocalLineCrop
{
    public static Mat? TryCreate(Mat image, Rect source)
    {
        Rect bounds = source & new Rect(0, 0, image.Width, image.Height);
        if (bounds.Width < 16 || bounds.Height < 12 || bounds.Width > 1800 || bounds.Height > 240) return null;
        using Mat region = new(image, bounds);
        using Mat gray = new();
        if (region.Channels() == 1) region.CopyTo(gray);
        else Cv2.CvtColor(region, gray, region.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        // A mean gray below 150 means a dark region, which is rejected.
        if (Cv2.Mean(gray).Val0 < 150) return null;
        using Mat mask = new();
        double adaptive = Cv2.Threshold(gray, mask, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
        // Uses the stricter of Otsu and mean minus 35: with Otsu 170 and mean 190, the cutoff is
        // 155.
        Cv2.Threshold(gray, mask, Math.Min(adaptive, Cv2.Mean(gray).Val0 - 35), 255, ThresholdTypes.BinaryInv);
        using Mat points = new();
        Cv2.FindNonZero(mask, points);
        if (points.Empty()) return null;
        Rect glyphs = Cv2.BoundingRect(points);
        // Reject every connected table line, rule, border, or large non-text
        // object.
        if (glyphs.Height < 10 || glyphs.Width < glyphs.Height || glyphs.Width > glyphs.Height * 24 ||
            glyphs.X < 2 || glyphs.Y < 2 || glyphs.Right > mask.Width - 2 || glyphs.Bottom > mask.Height - 2)
            return null;
        // Ink ratio is all mask pixels over the glyph box area.
        double ink = (double)Cv2.CountNonZero(mask) / (glyphs.Width * glyphs.Height);
        if (ink is < .04 or > .70) return null;
        bool seen = false;
        bool gap = false;
        // Any blank row followed by an inked row rejects the crop, so only a single band of text
        // passes.
        for (int y = glyphs.Y; y < glyphs.Bottom; y++)
        {
            using Mat row = mask.Row(y);
            bool occupied = Cv2.CountNonZero(row) > 0;
            if (occupied && gap) return null;
            if (occupied) seen = true;
            else if (seen) gap = true;
        }
        using Mat component = new(gray, glyphs);
        Mat prepared = new();
        // Scales toward 48 px height: a height of 16 gives 3, 24 gives 2, and 60 clamps to 1.
        double scale = Math.Clamp(48d / glyphs.Height, 1, 3);
        Cv2.Resize(component, prepared, new Size(), scale, scale, InterpolationFlags.Cubic);
        return prepared;
    }
}
