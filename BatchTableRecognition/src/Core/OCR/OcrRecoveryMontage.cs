/*
 * Packs the given regions of a large image onto a smaller white canvas that is no larger than
 * preferredSide minus 32 in either dimension. Regions are taken tallest first and placed left to
 * right in shelf rows; each is copied into its cell inset by its Radius margin. The result is null
 * when compaction does not apply. Otherwise the caller owns the returned Mat and receives each
 * cell and each copied region in canvas coordinates.
 */
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

internal static class OcrRecoveryMontage
{
    internal static Mat? TryCompact(Mat source, IReadOnlyList<Rect> paints, int preferredSide,
        out Rect[] slots, out Rect[] mappedPaints)
    {
        slots = []; mappedPaints = [];
        // Returns null when the image already fits within preferredSide or the side is below 128.
        if (source.Empty() || paints.Count == 0 || preferredSide < 128 ||
            Math.Max(source.Width, source.Height) <= preferredSide) return null;
        // For example, preferredSide 1024 gives a row and height limit of 992.
        int limit = preferredSide - 2 * 16;
        // Rejects the whole set if any region is empty, extends past the image, or exceeds the
        // limit once its margin on both sides is added.
        if (paints.Any(p => p.Width <= 0 || p.Height <= 0 || (p & new Rect(0, 0, source.Width, source.Height)) != p ||
                            p.Width + 2 * Radius(p) > limit || p.Height + 2 * Radius(p) > limit)) return null;

        var cells = new Rect[paints.Count];
        var rows = new List<(int Y, int H, int X)>(); int height = 0;
        foreach (int i in Enumerable.Range(0, paints.Count).OrderByDescending(
                     i => paints[i].Height).ThenByDescending(i => paints[i].Width).ThenBy(i => i))
        {
            int radius = Radius(paints[i]); int width = paints[i].Width + 2 * radius, itemHeight = paints[i].Height + 2 * radius;
            // Uses the first existing row at least as tall as the item with room left; otherwise
            // it opens a new row below, failing if the total height would exceed the limit.
            int row = rows.FindIndex(s => s.H >= itemHeight && s.X + width <= limit);
            if (row < 0) { if (height + itemHeight > limit) return null;
                row = rows.Count; rows.Add((height, itemHeight, 0)); height += itemHeight; }
            var place = rows[row]; cells[i] = new Rect(place.X, place.Y, width, itemHeight);
            rows[row] = (place.Y, place.H, place.X + width);
        }
        // The width is the furthest filled X of any row.
        var montage = new Mat(height, rows.Max(r => r.X), source.Type(), Scalar.White);
        try
        {
            var mapped = new Rect[paints.Count];
            for (int i = 0; i < paints.Count; i++)
            {
                Rect p = paints[i], slot = cells[i]; int radius = Radius(p);
                mapped[i] = new Rect(slot.X + radius, slot.Y + radius, p.Width, p.Height);
                using var src = new Mat(source, p); using var dst = new Mat(montage, mapped[i]);
                src.CopyTo(dst);
            }
            slots = cells; mappedPaints = mapped; return montage;
        }
        catch { montage.Dispose(); throw; }
    }
    /// <summary>
    /// Half the shorter side, clamped to 48–96; a 40×300 region gets 48, and a 400×500 region gets
    /// 96.
    /// </summary>
    internal static int Radius(Rect p) => Math.Clamp(Math.Min(p.Width, p.Height) / 2, 48, 96);
}
