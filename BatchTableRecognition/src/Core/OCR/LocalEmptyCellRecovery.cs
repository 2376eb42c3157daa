/*
 * Recovers text for table cells that came back empty by finding two to four evenly sized text
 * lines inside each eligible cell, reading each line separately and mapping the words back to page
 * coordinates. FindTextRows does the pixel analysis. RecoverWithSessionAsync picks the cells and
 * runs OCR, either directly through the engine or through a session when one is given. A cell's
 * words are accepted only when every one of its lines reads cleanly.
 */
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services;
using OpenCvSharp;
using System.Diagnostics;

namespace BatchTableRecognition.Core.OCR;

internal static class LocalEmptyCellRecovery
{
    internal static Task<List<OcrWord>> RecoverAsync(Mat image, IEnumerable<TableCell> cells,
        IOcrEngine engine, CancellationToken token)
        => RecoverWithSessionAsync(image, cells, engine, token, null);

    internal static async Task<List<OcrWord>> RecoverWithSessionAsync(Mat image,
        IEnumerable<TableCell> cells, IOcrEngine engine, CancellationToken token,
        OcrRecoverySession? session)
    {
        var recovered = new List<OcrWord>();
        // Materialized once because the cell list is scanned again for every overlap and ownership
        // test below.
        var allCells = cells.ToArray();
        foreach (var cell in allCells.Where(c => TableOcrRecoveryPipeline.CanFillEmptyCell(c)))
        {
            token.ThrowIfCancellationRequested();
            var rows = FindTextRows(image, cell.BoundingBox);
            // Skip the cell when another cell's box covers more than 30% of a line's area, or when
            // a word already held by another cell has more than 20% of its own area inside a line,
            // so a neighbour's text is not read twice.
            if (rows.Count == 0 || allCells.Where(other => !ReferenceEquals(other, cell)).Any(other =>
                rows.Any(row =>
                    other.BoundingBox.Intersect(row).Width * other.BoundingBox.Intersect(row).Height > row.Width * row.Height * 0.3
                    || other.Words.Any(word => word.BoundingBox.Intersect(row).Width * word.BoundingBox.Intersect(row).Height > word.BoundingBox.Width * word.BoundingBox.Height * 0.2))))
            {
                continue;
            }

            Trace.TraceInformation($"本地空格补识 [{cell.RowIndex},{cell.ColumnIndex}] 行数={rows.Count}");
            var candidate = new List<OcrWord>();
            try
            {
                foreach (var row in rows)
                {
                    using var crop = new Mat(image, row);
                    using var padded = new Mat();
                    // White margin of at least 12 px that grows with taller lines: height 30 gives
                    // 12, height 60 gives 20.
                    var padding = Math.Max(12, row.Height / 3);
                    Cv2.CopyMakeBorder(crop, padded, padding, padding, padding, padding,
                        BorderTypes.Isolated, Scalar.White);
                    BatchExecutionScheduler.ThrowIfDispatchStopped();
                    var words = session == null
                        ? await engine.RecognizeWithBoxAsync(padded.ImEncode(".png"), token)
                        : await session.RecognizeAsync(padded.ImEncode(".png"), token, false, cell);
                    // All or nothing: one missing, blank or below-0.9-confidence word on any line
                    // drops everything gathered for this cell.
                    if (words.Count == 0 || words.Any(w =>
                            !w.HasConfidence || w.Confidence < 0.9 || string.IsNullOrWhiteSpace(w.Text)))
                    {
                        candidate.Clear();
                        break;
                    }
                    foreach (var word in words)
                    {
                        var b = word.BoundingBox;
                        // Shift from padded-crop coordinates back to the page and clip to the
                        // line; with a line at (100,200) and padding 12, a box at (20,15) maps to
                        // (108,203).
                        var mapped = new Rect(row.X + b.X - padding, row.Y + b.Y - padding,
                            b.Width, b.Height) & row;
                        if (mapped.Width <= 0 || mapped.Height <= 0) continue;
                        // The OCR word object is changed in place, so its box now holds page
                        // coordinates.
                        word.BoundingBox = mapped;
                        // Each word must fall mostly in this cell; if another cell's box has the
                        // largest intersection with it, the cell is abandoned.
                        if (!ReferenceEquals(
                                allCells.MaxBy(other => other.BoundingBox.Intersect(mapped).Width *
                                                        other.BoundingBox.Intersect(mapped).Height),
                                cell))
                        {
                            candidate.Clear();
                            break;
                        }
                        candidate.Add(word);
                    }
                }
                // Words are clipped to their own line, so this demands at least one surviving word
                // on every line; a cleared candidate fails here.
                if (rows.All(row => candidate.Any(w => (w.BoundingBox & row).Height > 0)))
                {
                    recovered.AddRange(candidate);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Other errors only skip this cell; words already recovered for earlier cells are
                // kept.
                Trace.TraceWarning($"本地空格补识失败，保留整页结果：{ex.Message}");
            }
        }
        return recovered;
    }

    /// <summary>
    /// Returns text-line strips in page coordinates, or an empty list whenever the cell does not
    /// look like a light cell holding two to four regular lines of text.
    /// </summary>
    internal static List<Rect> FindTextRows(Mat image, Rect bounds)
    {
        var rows = new List<Rect>();
        bounds &= new Rect(0, 0, image.Width, image.Height);
        // Cells narrower than 30 px, shorter than 35 px, or larger than 500 px in either direction
        // are rejected outright.
        if (bounds.Width < 30 || bounds.Height < 35 || bounds.Width > 500 || bounds.Height > 500) return rows;
        // A 3 px inset keeps the cell's ruling lines out of the projection.
        var inset = new Rect(bounds.X + 3, bounds.Y + 3, bounds.Width - 6, bounds.Height - 6);
        using var crop = new Mat(image, inset);
        using var gray = new Mat();
        if (crop.Channels() == 1) crop.CopyTo(gray);
        else Cv2.CvtColor(crop, gray, ColorConversionCodes.BGR2GRAY);
        // A mean below 160 means a dark or shaded background, which is not handled.
        if (Cv2.Mean(gray).Val0 < 160) return rows;
        using var bin = new Mat();
        // Otsu with inversion leaves ink at 255, so nonzero counts measure ink.
        Cv2.Threshold(gray, bin, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
        var bands = new List<(int Top, int Bottom)>();
        int start = -1, end = -1;
        for (int y = 0; y < bin.Height; y++)
        {
            using var r = bin.Row(y);
            // A pixel row counts as ink when it has at least max(2, width/70) ink pixels, for
            // example 4 for a width of 280.
            if (Cv2.CountNonZero(r) >= Math.Max(2, bin.Width / 70))
            {
                if (start < 0) start = y;
                end = y;
            }
            else if (start >= 0 && y - end > 2)
            {
                // A band closes only on the third blank row after its last ink row, so gaps of one
                // or two rows stay inside it; Bottom is exclusive.
                bands.Add((start, end + 1));
                start = -1;
            }
        }
        // Closes a band that reaches the bottom edge.
        if (start >= 0) bands.Add((start, end + 1));
        if (bands.Count is < 2 or > 4) return rows;
        int minH = bands.Min(b => b.Bottom - b.Top), maxH = bands.Max(b => b.Bottom - b.Top);
        // Lines must be at least 8 px tall and of similar height: if the shortest is 10, none may
        // exceed 16.
        if (minH < 8 || maxH > minH * 1.6) return rows;
        foreach (var band in bands)
        {
            using var line = new Mat(bin, new Rect(0, band.Top, bin.Width, band.Bottom - band.Top));
            using var points = new Mat();
            Cv2.FindNonZero(line, points);
            var box = Cv2.BoundingRect(points);
            var fill = (double)Cv2.CountNonZero(line) / (box.Width * box.Height);
            // Each line's ink box must be 1.2 to 8 times as wide as it is tall and 8–65% filled;
            // one failing line rejects every line.
            if (box.Width < box.Height * 1.2 || box.Width > box.Height * 8
                || fill < 0.08 || fill > 0.65) return new List<Rect>();
            int topGap = band == bands[0] ? 0 : (bands[Array.IndexOf(bands.ToArray(), band) - 1].Bottom + band.Top) / 2;
            int nextIndex = Array.IndexOf(bands.ToArray(), band) + 1;
            int bottomGap = nextIndex == bands.Count ? bin.Height : (band.Bottom + bands[nextIndex].Top) / 2;
            // Grow each band by 3 px but stop at the midpoint of the gap to its neighbour, or at
            // the inset edge for the first and last bands.
            int top = Math.Max(topGap, band.Top - 3), bottom = Math.Min(bottomGap, band.Bottom + 3);
            rows.Add(new Rect(inset.X, inset.Y + top, inset.Width, bottom - top));
        }
        return rows;
    }
}
