/*
 * Recovers single digits in cells that the page OCR left empty, in columns that otherwise hold
 * short numbers. Candidate cells whose interior holds exactly one small ink blob are collected,
 * and up to two nearby single-digit cells in the same column are added as references. Each blob is
 * normalized, scaled to 72 px tall and pasted into a strip to the right of a copy of the
 * screenshot. The composite gets one OCR call, and confident single-digit reads become new words
 * boxed at the blob's original position in the screenshot.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// 对同一截图的免费空号格做小框补识别。
/// </summary>
internal static class FreePoolEmptyNumberRecovery
{
    internal static Task<List<OcrWord>> RecoverAsync(Mat image, IEnumerable<TableCell> cells,
        IOcrEngine engine, CancellationToken token)
        => RecoverWithSessionAsync(image, cells, engine, token, null);

    internal static async Task<List<OcrWord>> RecoverWithSessionAsync(Mat image,
        IEnumerable<TableCell> cells, IOcrEngine engine, CancellationToken token,
        OcrRecoverySession? session)
    {
        token.ThrowIfCancellationRequested();
        // Large screenshots are skipped: if either side exceeds 1600 px, no recovery is attempted.
        if (Math.Max(image.Width, image.Height) > 1600)
            return [];

        var source = cells.ToArray();
        var found = new List<(TableCell Cell, Rect Ink)>();
        foreach (var column in source.GroupBy(c => c.ColumnIndex))
        {
            // A column qualifies only if at least three cells read as 1 to 3 digits after
            // trimming.
            if (column.Count(c => Regex.IsMatch(c.Text.Trim(), @"^\d{1,3}$")) < 3)
                continue;
            foreach (var cell in column.Where(c => TableOcrRecoveryPipeline.CanFillEmptyCell(c)
                && c.ColumnSpan == 1))
            {
                var ink = FindSmallInk(image, cell.BoundingBox);
                // A blob whose box intersects any other cell's box with positive width and height
                // is rejected.
                if (ink is null || source.Where(c => !ReferenceEquals(c, cell))
                    .Any(c => (c.BoundingBox & ink.Value).Width > 0
                        && (c.BoundingBox & ink.Value).Height > 0))
                    continue;
                found.Add((cell, ink.Value));
                // The candidate total is capped at 8; this break and the one after the inner loop
                // stop both loops.
                if (found.Count == 8) break;
            }
            if (found.Count == 8) break;
        }
        if (found.Count == 0) return [];
        Trace.TraceInformation($"免费数字补识候选 {found.Count} 格");
        var targets = found.Select(f => f.Cell).ToHashSet();
        foreach (var target in targets.ToArray())
        {
            token.ThrowIfCancellationRequested();
            // 候选格已经免费报空，再向上下邻格借 1-2 行小框。
            foreach (var peer in source.Where(c => c.ColumnIndex == target.ColumnIndex
                    && Regex.IsMatch(c.Text.Trim(), @"^\d$"))
                .OrderBy(c => Math.Abs(c.RowIndex - target.RowIndex)).Take(2))
            {
                // A reference neighbour already in the list, as a candidate or via another target,
                // is not added twice.
                if (found.Any(f => ReferenceEquals(f.Cell, peer))) continue;
                var ink = FindSmallInk(image, peer.BoundingBox);
                if (ink is not null) found.Add((peer, ink.Value));
            }
        }
        // After this sort, found[i] and placements[i] describe the same item, which the result
        // loop depends on.
        found = found.OrderBy(f => f.Cell.ColumnIndex).ThenBy(f => f.Cell.RowIndex).ToList();
        // Each item gets a 160 px slot, so the canvas is at least found.Count * 160 tall. The
        // width adds a 24 px gap and a 256 px strip to the image width.
        using var composite = new Mat(Math.Max(image.Height, found.Count * 160),
            image.Width + 24 + 256, MatType.CV_8UC3, Scalar.White);
        using (var topLeft = new Mat(composite, new Rect(0, 0, image.Width, image.Height)))
            image.CopyTo(topLeft);
        var placements = new List<(Rect Placed, Rect Source)>();
        int slot = 0;
        foreach (var item in found)
        {
            using var inkCrop = new Mat(image, item.Ink);
            using var gray = new Mat();
            Cv2.CvtColor(inkCrop, gray, ColorConversionCodes.BGR2GRAY);
            Cv2.Normalize(gray, gray, 0, 255, NormTypes.MinMax);
            using var enlarged = new Mat(); Cv2.Resize(gray, enlarged, new Size(Math.Max(1,
                (int)Math.Round(gray.Width * (72.0 / gray.Height))), 72), 0, 0, InterpolationFlags.Cubic);
            using var bgr = new Mat(); Cv2.CvtColor(enlarged, bgr, ColorConversionCodes.GRAY2BGR);
            // The crop is centred in the strip, 44 px below the top of its slot. Example: a 10x20
            // blob scales to 36x72 and lands at x = Width + 24 + 110, y = slot * 160 + 44.
            var rect = new Rect(image.Width + 24 + (256 - bgr.Width) / 2, slot * 160 + 44,
                bgr.Width, bgr.Height);
            using var destination = new Mat(composite, rect); bgr.CopyTo(destination);
            placements.Add((rect, item.Ink)); slot++;
        }
        try
        {
            BatchExecutionScheduler.ThrowIfDispatchStopped();
            var words = session is null
                ? await engine.RecognizeWithBoxAsync(composite.ImEncode(".png"), token)
                : await session.RecognizeAsync(composite.ImEncode(".png"), token);
            Trace.TraceInformation($"免费数字补识返回 {words.Count} 个文字块");
            var result = new List<OcrWord>();
            for (int i = 0; i < placements.Count; i++)
            {
                if (!targets.Contains(found[i].Cell)) continue; // 邻居框只参与看清数字，不单独改提交文本。
                var (placed, origin) = placements[i];
                // A word counts if its centre lies within 10 px of the pasted rectangle. It also
                // counts if it covers at least half the original blob's area on the copied page.
                var hits = words.Where(w => Regex.IsMatch(w.Text.Trim(), @"^\d$")
                    && w.HasConfidence && w.Confidence >= 0.9 && ((w.BoundingBox.X + w.BoundingBox.Width / 2.0
                                >= placed.Left - 10 && w.BoundingBox.X + w.BoundingBox.Width / 2.0
                                <= placed.Right + 10 && w.BoundingBox.Y + w.BoundingBox.Height / 2.0
                                >= placed.Top - 10 && w.BoundingBox.Y + w.BoundingBox.Height / 2.0
                                <= placed.Bottom + 10)
                        || (w.BoundingBox & origin).Width * (double)(w.BoundingBox & origin).Height
                            >= origin.Width * (double)origin.Height * 0.5))
                    .ToArray();
                // Every matching hit must read the same digit; conflicting reads leave the cell
                // unchanged.
                if (hits.Length > 0 && hits.Select(w => w.Text.Trim()).Distinct().Count() == 1)
                {
                    var best = hits.MaxBy(w => w.Confidence);
                    // The box is the blob's rectangle in the screenshot's own coordinates, not the
                    // composite's.
                    result.Add(new OcrWord { Text = best!.Text.Trim(), BoundingBox = origin,
                        Confidence = best.Confidence, HasConfidence = true });
                }
            }
            return result;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { Trace.TraceWarning("免费数字补识失败，保留整页结果"); return []; }
    }

    /// <summary>
    /// Returns the image-space box of the single ink mark inside a cell, or null when the cell is
    /// too small or large, too dark, empty, holds several marks, or the mark's shape is out of
    /// range. Example: a 40x30 box is inset 3 px on each side to 34x24, which drops the cell
    /// borders before thresholding.
    /// </summary>
    internal static Rect? FindSmallInk(Mat image, Rect box)
    {
        box &= new Rect(0, 0, image.Width, image.Height);
        if (box.Width is < 12 or > 160 || box.Height is < 15 or > 300) return null;
        var view = new Rect(box.X + 3, box.Y + 3, box.Width - 6, box.Height - 6);
        using var cropped = new Mat(image, view);
        using var gray = new Mat(); Cv2.CvtColor(cropped, gray, ColorConversionCodes.BGR2GRAY);
        // A mean gray below 160 treats the cell as a dark or filled background and rejects it.
        if (Cv2.Mean(gray).Val0 < 160) return null;
        using var binary = new Mat();
        // Otsu picks the threshold, and the inverse makes dark ink the foreground.
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        using var labels = new Mat(); using var stats = new Mat(); using var cents = new Mat();
        int n = Cv2.ConnectedComponentsWithStats(binary, labels, stats, cents, PixelConnectivity.Connectivity8);
        var items = new List<Rect>();
        for (int i = 1; i < n; i++)
        {
            // Label 0 is the background; components under 4 pixels are ignored as specks.
            if (stats.At<int>(i, (int)ConnectedComponentsTypes.Area) < 4) continue;
            var r = new Rect(stats.At<int>(i, (int)ConnectedComponentsTypes.Left), stats.At<int>(i, (int)ConnectedComponentsTypes.Top), stats.At<int>(i, (int)ConnectedComponentsTypes.Width), stats.At<int>(i, (int)ConnectedComponentsTypes.Height));
            items.Add(r);
        }
        if (items.Count != 1) return null;
        var rect = items[0];
        // The blob must be 5 to 32 px tall and at least 2 px wide. Its width may be at most 1.5
        // times its height, and its height at most 5 times its width.
        if (rect.Height is < 5 or > 32 || rect.Width < 2 || rect.Width > rect.Height * 1.5
            || rect.Height > rect.Width * 5) return null;
        return new Rect(view.X + rect.X, view.Y + rect.Y, rect.Width, rect.Height);
    }
}
