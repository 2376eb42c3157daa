/*
 * Scans single-row cells that are still empty and tries to read one short line of Chinese text
 * from each, returning accepted words in full-image coordinates. For each cell, cheap pixel checks
 * on the cropped grayscale interior reject dark, blank, oddly shaped, multi-line or overlapping
 * ink before any OCR runs. Surviving glyphs are enlarged and sent to the local line recognizer,
 * the engine's box recognition or a recovery session. Only one high-confidence word whose length
 * fits the glyph's width is kept, and a failure on one cell other than cancellation is logged and
 * that cell is skipped.
 */
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services;
using OpenCvSharp;
using System.Diagnostics;

namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// 对疑似漏识的空白单行单元格做局部补识。
/// </summary>
internal static class LocalEmptyTextRecovery
{
    /// <summary>
    /// Same as the session variant with no session, so recognition goes straight to the engine.
    /// </summary>
    internal static Task<List<OcrWord>> RecoverAsync(
        Mat image,
        IEnumerable<TableCell> cells,
        IOcrEngine engine,
        CancellationToken token)
        => RecoverWithSessionAsync(image, cells, engine, token, session: null);

    internal static async Task<List<OcrWord>> RecoverWithSessionAsync(
        Mat image,
        IEnumerable<TableCell> cells,
        IOcrEngine engine,
        CancellationToken token,
        OcrRecoverySession? session)
    {
        // Materialized once because it is walked per cell and again for the overlap check against
        // every other cell.
        var all = cells.ToArray();
        var result = new List<OcrWord>();
        var attempts = 0;
        foreach (var cell in all)
        {
            token.ThrowIfCancellationRequested();
            if (cell.IsReviewed || cell.HasDiagonalHeader || cell.RowSpan != 1 || !TableOcrRecoveryPipeline.CanFillEmptyCell(cell))
                continue;
            // Clipping to the image keeps the crop valid when a cell box runs past the image edge.
            var area = cell.BoundingBox & new Rect(0, 0, image.Width, image.Height);
            if (area.Width is < 35 or > 1000 || area.Height is < 22 or > 220)
                continue;

            // 边界收缩，避免边框和格线留下的深墨影响识别。
            var inner = new Rect(area.X + 3, area.Y + 3, area.Width - 6, area.Height - 6);
            using var crop = new Mat(image, inner);
            using var gray = new Mat();
            if (crop.Channels() == 1) crop.CopyTo(gray);
            else Cv2.CvtColor(crop, gray, ColorConversionCodes.BGR2GRAY);
            // A mean below 160 means the interior is mostly dark, so the cell is not treated as
            // blank paper with faint text.
            if (Cv2.Mean(gray).Val0 < 160)
                continue;
            using var ink = new Mat();
            // Otsu runs only to obtain its threshold value, since the next line overwrites the
            // image; for example, with mean 200 and Otsu 190 the threshold used is 160.
            var otsu = Cv2.Threshold(gray, ink, 0, 255, ThresholdTypes.Binary | ThresholdTypes.Otsu);
            // 在 Otsu 阈值与均值减 40 之间取较低者，只保留较暗的墨迹。
            Cv2.Threshold(gray, ink, Math.Min(otsu, Cv2.Mean(gray).Val0 - 40), 255, ThresholdTypes.BinaryInv);
            using var points = new Mat();
            Cv2.FindNonZero(ink, points);
            if (points.Empty()) continue;
            var glyph = Cv2.BoundingRect(points);
            var density = (double)Cv2.CountNonZero(ink) / (glyph.Width * glyph.Height);
            // Rejects ink that is too small, too tall for the cell, not line-shaped (width under
            // 1.4 or over 10 times its height), nearly as wide as the cell, or filling under 8% or
            // over 70% of its box.
            if (glyph.Height < 10 || glyph.Height > inner.Height * 0.8 ||
                glyph.Width < glyph.Height * 1.4 || glyph.Width > glyph.Height * 10 ||
                glyph.Width > inner.Width * 0.85 || density is < 0.08 or > 0.7) continue;

            // 只接受墨迹行上下连续的切片；墨迹之间出现空白行时
            // 保留原空格由用户处理。
            var hasInkGap = false;
            // An empty row after ink sets sawGapAfterInk, and a later ink row turns that into
            // hasInkGap, meaning two separate bands such as two text lines.
            var sawInkRow = false;
            var sawGapAfterInk = false;
            for (var row = glyph.Top; row < glyph.Bottom; row++)
            {
                using var rowImage = ink.Row(row);
                if (Cv2.CountNonZero(rowImage) > 0)
                {
                    if (sawGapAfterInk) hasInkGap = true;
                    sawInkRow = true;
                }
                else if (sawInkRow)
                {
                    sawGapAfterInk = true;
                }
            }
            if (hasInkGap)
                continue;
            // Maps the glyph box back from the shrunken crop to full-image coordinates.
            var sourceRect = new Rect(inner.X + glyph.X, inner.Y + glyph.Y, glyph.Width, glyph.Height);
            // Skipped when the ink reaches into any other cell's box, since it may not belong to
            // this cell.
            if (all.Where(c => !ReferenceEquals(c, cell)).Any(c =>
                    (c.BoundingBox & sourceRect).Width > 0 &&
                    (c.BoundingBox & sourceRect).Height > 0))
                continue;
            // Counted only for cells that passed every pixel check, so at most eight recognition
            // calls happen per invocation.
            if (++attempts > 8) break;
            try
            {
                using var original = new Mat(gray, glyph);
                using var enlarged = new Mat();
                // Glyphs shorter than 48 pixels are scaled up to 48, so a height of 16 gives a
                // scale of 3; taller glyphs keep a scale of 1 and are never shrunk.
                var scale = Math.Max(1.0, 48.0 / glyph.Height);
                Cv2.Resize(original, enlarged, new Size(), scale, scale, InterpolationFlags.Cubic);
                using var padded = new Mat();
                // Adds a white margin of 20 pixels above and below and 24 pixels left and right,
                // used for full box recognition.
                Cv2.CopyMakeBorder(enlarged, padded, 20, 20, 24, 24, BorderTypes.Isolated, Scalar.White);
                BatchExecutionScheduler.ThrowIfDispatchStopped();
                // Without a session, the local engine gets the unpadded image through its line
                // recognizer and any other engine gets the padded image; with a session, the same
                // image choice goes to the session together with the cell.
                var recognized = session is null
                    ? engine is LocalOcrEngine localAdapter
                        ? await localAdapter.RecognizeLineAsync(enlarged.ImEncode(), token)
                        : await engine.RecognizeWithBoxAsync(padded.ImEncode(), token)
                    : await session.RecognizeAsync(
                        (engine is LocalOcrEngine ? enlarged : padded).ImEncode(),
                        token,
                        true,
                        cell);
                Trace.TraceInformation($"空文字格补识 [{cell.RowIndex},{cell.ColumnIndex}]：{string.Join("|", recognized.Select(w => $"{w.Text}:{w.Confidence:F4}"))}");
                // Requires exactly one word with a reported confidence of at least 0.90; zero or
                // several words count as unreliable.
                if (recognized.Count != 1 || !recognized[0].HasConfidence ||
                    recognized[0].Confidence < 0.90)
                    continue;
                var text = recognized[0].Text.Trim();
                // 仅接受普通短中文格内容；数学符号、拉丁字母和长文本保持不变。
                if (text.Length is < 2 or > 12 || text.Any(c => c is < '\u4E00' or > '\u9FFF')) continue;
                // Glyph width per character relative to its height: a 120 by 30 glyph read as 4
                // characters gives 1.0 and passes, while 2 characters would give 2.0 and be
                // rejected.
                var aspect = (glyph.Width / (double)glyph.Height) / text.Length;
                if (aspect is < 0.55 or > 1.4) continue;
                result.Add(new OcrWord
                {
                    Text = text,
                    BoundingBox = sourceRect,
                    Confidence = recognized[0].Confidence,
                    HasConfidence = true
                });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Trace.TraceWarning("本地空文字格补识失败，保留原结果：" + ex.Message); }
        }
        // Empty when no cell qualified; the cells themselves are not modified here.
        return result;
    }
}
