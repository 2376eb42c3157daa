using OpenCvSharp;

namespace BatchTableRecognition.Core.ImageProcessing;

/// <summary>
/// Flattens a photographed sheet of paper: finds the bright page quadrilateral against a darker
/// background and warps it to an upright rectangle.
/// </summary>
public static class PaperPerspectiveCorrection
{
    /// <summary>
    /// Returns a new image the caller owns, or null when no page quadrilateral stands out (a scan,
    /// a page cut by the image border) or the page is already an upright rectangle.
    /// </summary>
    public static Mat? TryCorrect(Mat source)
    {
        if (source is null || source.Empty() || source.Width < 60 || source.Height < 60) return null;

        // The page is searched on a copy at most 1000 px on its long side.
        var scale = Math.Min(1.0, 1000.0 / Math.Max(source.Width, source.Height));
        using var small = new Mat();
        Cv2.Resize(source, small, new Size(0, 0), scale, scale, InterpolationFlags.Area);
        using var gray = new Mat();
        if (small.Channels() == 1) small.CopyTo(gray);
        else Cv2.CvtColor(small, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.GaussianBlur(gray, gray, new Size(5, 5), 0);
        using var bright = new Mat();
        Cv2.Threshold(gray, bright, 0, 255, ThresholdTypes.Binary | ThresholdTypes.Otsu);
        // Closing removes the dark print inside the page so the sheet is one solid region.
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(15, 15));
        Cv2.MorphologyEx(bright, bright, MorphTypes.Close, kernel);

        Cv2.FindContours(bright, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        if (contours.Length == 0) return null;
        var page = contours.OrderByDescending(c => Cv2.ContourArea(c)).First();
        var imageArea = (double)small.Width * small.Height;
        // The sheet must fill at least a fifth of the photo, and must not be the whole frame.
        var area = Cv2.ContourArea(page);
        if (area < imageArea * 0.2 || area > imageArea * 0.97) return null;
        var quad = Cv2.ApproxPolyDP(page, 0.02 * Cv2.ArcLength(page, true), true);
        if (quad.Length != 4 || !Cv2.IsContourConvex(quad)) return null;

        var corners = Order(quad.Select(p => new Point2f((float)(p.X / scale), (float)(p.Y / scale))).ToArray());
        // A quad whose corners all lie within max(6 px, 0.5% of the short side) of an upright
        // rectangle needs no warp.
        var drift = Math.Max(
            Math.Max(Math.Abs(corners[0].Y - corners[1].Y), Math.Abs(corners[3].Y - corners[2].Y)),
            Math.Max(Math.Abs(corners[0].X - corners[3].X), Math.Abs(corners[1].X - corners[2].X)));
        if (drift < Math.Max(6.0, Math.Min(source.Width, source.Height) * 0.005)) return null;

        var width = Math.Max(Distance(corners[0], corners[1]), Distance(corners[3], corners[2]));
        var height = Math.Max(Distance(corners[0], corners[3]), Distance(corners[1], corners[2]));
        if (width < 60 || height < 60) return null;
        var target = new[] { new Point2f(0, 0), new Point2f(width - 1, 0), new Point2f(width - 1, height - 1), new Point2f(0, height - 1) };
        using var transform = Cv2.GetPerspectiveTransform(corners, target);
        var result = new Mat();
        Cv2.WarpPerspective(source, result, transform, new Size((int)width, (int)height),
            InterpolationFlags.Linear, BorderTypes.Constant, Scalar.White);
        return result;
    }

    /// <summary>
    /// Top-left has the smallest x+y, bottom-right the largest; top-right the smallest y−x,
    /// bottom-left the largest.
    /// </summary>
    private static Point2f[] Order(Point2f[] p) =>
    [
        p.MinBy(q => q.X + q.Y), p.MinBy(q => q.Y - q.X),
        p.MaxBy(q => q.X + q.Y), p.MaxBy(q => q.Y - q.X)
    ];

    private static float Distance(Point2f a, Point2f b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
