/*
 * Recovers Chinese characters that the main OCR pass missed in small vertically written 1×1 cells.
 * FindGlyphs splits a candidate cell into two to four stacked glyph boxes, and any existing words
 * are matched one-to-one to those boxes. The glyphs are then redrawn side by side on a white
 * strip, enlarged and recognised as one horizontal line. A single confident result that has the
 * right length and agrees with the known characters produces new words for the unmatched boxes
 * only.
 */
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;
using System.Diagnostics;
namespace BatchTableRecognition.Core.OCR;

/// <summary>只处理被主识别漏掉的纵向 1×1 二～四字单元格</summary>
internal static class VerticalCellTextRecovery
{
    internal static Task<List<OcrWord>> RecoverAsync(Mat image, IEnumerable<TableCell> cells, IOcrEngine engine, CancellationToken token) => RecoverWithSessionAsync(image, cells, engine, token, null);

    internal static async Task<List<OcrWord>> RecoverWithSessionAsync(
        Mat image, IEnumerable<TableCell> cells, IOcrEngine engine, CancellationToken token, OcrRecoverySession? session)
    {
        var all = cells.ToArray();
        var result = new List<OcrWord>();
        var attempts = 0;
        foreach (var cell in all)
        {
            token.ThrowIfCancellationRequested();
            // Because && binds tighter than ||, empty cells are tried only in row 0; any other
            // cell needs one to three words whose text is all Chinese or whitespace.
            if (cell.IsReviewed || cell.HasDiagonalHeader || cell.RowSpan != 1 || cell.ColumnSpan != 1 || cell.Words.Count == 0 && cell.RowIndex != 0 || cell.Words.Count > 3 || cell.Text.Any(c => !IsChinese(c) && !char.IsWhiteSpace(c))) continue;
            var glyphs = FindGlyphs(image, cell.BoundingBox);
            // There is nothing to recover when the cell already holds one word per glyph.
            if (glyphs.Count == 0 || cell.Words.Count >= glyphs.Count) continue;
            var owned = new Dictionary<int, string>();
            var draw = false;
            foreach (var word in cell.Words)
            {
                if (word.IsSplitChar || word.Text.Length != 1 || !IsChinese(word.Text[0])) { draw = true; break; }
                // FindGlyphs returns either no boxes or at least two, so pair[1] always exists
                // here.
                var pair = glyphs.Select((g, i) => (i, overlap: Area(g & word.BoundingBox))).OrderByDescending(p => p.overlap).ToArray();
                // The best glyph must be at least half covered, the runner-up must overlap less
                // than 30% of the best, and no two words may claim the same glyph; otherwise the
                // cell is skipped.
                if (pair[0].overlap < Area(glyphs[pair[0].i]) * .5 || pair[1].overlap > pair[0].overlap * .3 || !owned.TryAdd(pair[0].i, word.Text)) { draw = true; break; }
            }
            // A glyph that spills more than 20% of its area into another cell is not treated as
            // this cell's own text.
            if (draw || all.Where(c => c != cell).Any(c => glyphs.Any(g => Area(g & c.BoundingBox) > Area(g) * .2))) continue;
            // Only cells that reach OCR count, so the ninth such cell ends the loop.
            if (++attempts > 8) break;
            try
            {
                // Glyphs sit 4 px apart; for example, widths 20, 22 and 18 give 24+26+22-4 = 68
                // px, and the 16 px margins make the strip 100 px wide.
                var width = glyphs.Sum(g => g.Width + 4) - 4;
                var height = glyphs.Max(g => g.Height);
                using var line = new Mat(height + 32, width + 32, image.Type(), Scalar.White);
                var x = 16;
                // Each glyph is centred vertically against the tallest glyph's height.
                foreach (var glyph in glyphs) { using var src = new Mat(image, glyph); using var dst = new Mat(line, new Rect(x, 16 + (height - glyph.Height) / 2, glyph.Width, glyph.Height)); src.CopyTo(dst); x += glyph.Width + 4; }
                using var enlarged = new Mat(); Cv2.Resize(line, enlarged, default, 3, 3, InterpolationFlags.Cubic);
                BatchTableRecognition.Services.BatchExecutionScheduler.ThrowIfDispatchStopped(); var words = session == null ? await engine.RecognizeWithBoxAsync(enlarged.ImEncode(), token) : await session.RecognizeAsync(enlarged.ImEncode(), token, false, cell);
                if (words.Count != 1 || !words[0].HasConfidence || words[0].Confidence < .9) continue;
                var text = words[0].Text.Trim();
                // The length must equal the glyph count so that text[i] belongs to glyphs[i], and
                // characters already held by existing words must match.
                if (text.Length != glyphs.Count || text.Any(c => !IsChinese(c)) || owned.Any(p => text[p.Key].ToString() != p.Value)) continue;
                // New words get the glyph boxes in source-image coordinates.
                for (var i = 0; i < glyphs.Count; i++) if (!owned.ContainsKey(i)) result.Add(new OcrWord { Text = text[i].ToString(), BoundingBox = glyphs[i], HasConfidence = true, Confidence = words[0].Confidence });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Trace.TraceWarning("竖排文字补识失败，保留原结果：" + ex.Message); }
        }
        return result;
    }

    private static bool IsChinese(char c) => c is >= '\u4e00' and <= '\u9fff';
    /// <summary>
    /// Negative sizes are clamped, so rectangles that do not overlap count as zero area.
    /// </summary>
    private static double Area(Rect r) => (double)Math.Max(0, r.Width) * Math.Max(0, r.Height);

    /// <summary>找单元格内无黑色边框连笔的 2～4 个字形或默认无字</summary>
    internal static List<Rect> FindGlyphs(Mat image, Rect bounds)
    {
        var result = new List<Rect>();
        bounds &= new Rect(0, 0, image.Width, image.Height);
        if (bounds.Width < 18
            || bounds.Height < 35
            || bounds.Width > 180
            || bounds.Height > 240) return result;

        // Insetting by one pixel on each side drops the cell's border lines.
        var inner = new Rect(bounds.X + 1, bounds.Y + 1,
            bounds.Width - 2, bounds.Height - 2);
        using var crop = new Mat(image, inner);
        using var gray = new Mat();
        if (crop.Channels() == 1) crop.CopyTo(gray);
        else Cv2.CvtColor(crop, gray, ColorConversionCodes.BGR2GRAY);
        // A dark cell, with mean gray below 160, is treated as having no text.
        if (Cv2.Mean(gray).Val0 < 160) return result;
        using var binary = new Mat();
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
        var lines = new List<(int top, int bottom)>();
        var start = -1;
        // Letting y reach Height closes an ink run that touches the bottom edge; each run is one
        // stacked glyph.
        for (var y = 0; y <= binary.Height; y++)
        {
            var ink = false;
            if (y < binary.Height) { using var scan = binary.Row(y); ink = Cv2.CountNonZero(scan) > 0; }
            if (ink && start < 0) start = y;
            if (!ink && start >= 0) { lines.Add((start, y)); start = -1; }
        }
        if (lines.Count < 2 || lines.Count > 4) return result;
        foreach (var line in lines)
        {
            using var row = new Mat(binary, new Rect(0, line.top,
                binary.Width, line.bottom - line.top));
            using var points = new Mat();
            Cv2.FindNonZero(row, points);
            var r = Cv2.BoundingRect(points);
            // Fill is the ink share of the glyph box; a value outside 0.12 to 0.7 or a non-square
            // shape rejects the whole cell.
            var fill = Cv2.CountNonZero(row) / Area(r);
            if (r.Height < 8 || r.Width < r.Height * .65 ||
                r.Width > r.Height * 1.4 || r.Width > inner.Width * .8 ||
                fill < .12 || fill > .7) return new List<Rect>();
            result.Add(new Rect(inner.X + r.X, inner.Y + line.top,
                r.Width, r.Height));
        }
        // For even counts this takes the upper median; for example, heights 20, 22, 24 and 26 give
        // 24.
        var medianHeight = result.Select(g => g.Height).Order()
            .ElementAt(result.Count / 2);
        var center = result.Average(g => g.X + g.Width / 2.0);
        // Glyphs must lie within 25% of the median height, and their centres must be within 0.2
        // times the median of the mean centre, so they form one column.
        if (result.Any(g => g.Height < medianHeight * .75
            || g.Height > medianHeight * 1.25
            || Math.Abs(g.X + g.Width / 2.0 - center) > medianHeight * .2))
            return new List<Rect>();
        // A gap of more than 0.9 times the median height between neighbours rejects the set as one
        // vertical word.
        for (var i = 1; i < result.Count; i++)
            if (result[i].Top - result[i - 1].Bottom > medianHeight * .9)
                return new List<Rect>();
        return result;
    }
}
