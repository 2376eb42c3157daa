/*
 * Draws black-on-white test images with OpenCV: lines of text, and ruled tables with one text per
 * cell at fixed offsets, plus PNG encoding of any Mat. Callers own the returned Mat and must
 * dispose it.
 */
using OpenCvSharp;

namespace BatchTableRecognition.Tests;

/// <summary>Draws test images: text lines and ruled tables, black on white.</summary>
public static class TestImages
{
    public static Mat DrawText(params string[] lines)
    {
        // Sixty pixels per line plus sixty of margin; two lines give a 180 by 640 image with
        // baselines at y 60 and 120.
        var image = new Mat(60 + lines.Length * 60, 640, MatType.CV_8UC3, Scalar.White);
        for (var i = 0; i < lines.Length; i++)
            Cv2.PutText(image, lines[i], new Point(30, 60 + i * 60), HersheyFonts.HersheySimplex, 1.2, Scalar.Black, 2, LineTypes.AntiAlias);
        return image;
    }

    /// <summary>A ruled table whose cells hold the given texts; cells are <paramref name="cellWidth"/> by 70 pixels.</summary>
    public static Mat DrawTable(string[][] rows, int cellWidth = 220, int cellHeight = 70, int margin = 40)
    {
        // The widest row sets the column count; shorter rows leave trailing cells ruled but empty.
        var columns = rows.Max(r => r.Length);
        // With three rows of three columns and the defaults: 3 × 70 + 80 = 290 high and 3 × 220 +
        // 80 = 740 wide.
        var image = new Mat(rows.Length * cellHeight + 2 * margin, columns * cellWidth + 2 * margin, MatType.CV_8UC3, Scalar.White);
        // One more rule than rows, so the outer border is closed; each rule is 2 pixels thick.
        for (var r = 0; r <= rows.Length; r++)
            Cv2.Line(image, new Point(margin, margin + r * cellHeight), new Point(margin + columns * cellWidth, margin + r * cellHeight), Scalar.Black, 2);
        for (var c = 0; c <= columns; c++)
            Cv2.Line(image, new Point(margin + c * cellWidth, margin), new Point(margin + c * cellWidth, margin + rows.Length * cellHeight), Scalar.Black, 2);
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                Cv2.PutText(image, rows[r][c], new Point(margin + c * cellWidth + 20, margin + r * cellHeight + cellHeight / 2 + 12),
                    HersheyFonts.HersheySimplex, 1.0, Scalar.Black, 2, LineTypes.AntiAlias);
        return image;
    }

    /// <summary>
    /// Encodes to PNG bytes without disposing the image.
    /// </summary>
    public static byte[] Png(this Mat image) => image.ImEncode(".png");
}
