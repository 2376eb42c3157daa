using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

internal static partial class CellImageCompletionRecovery
{
    /// <summary>
    /// True when the ink starts with a printed circled number (①…⑳): a ring with a glyph inside, as
    /// <see cref="FindCircleGlyph"/> finds it, at the left edge of <paramref name="source"/> (within a
    /// quarter of the ring's width, so a small margin around the ink is allowed).
    /// </summary>
    internal static bool HasPrintedCircle(Mat image, Rect source) =>
        source.Width > 0 && source.Height > 0 &&
        FindCircleGlyph(image, source) is { } glyph &&
        glyph.Circle.Left - source.Left <= Math.Max(5, glyph.Circle.Width / 4);
}
