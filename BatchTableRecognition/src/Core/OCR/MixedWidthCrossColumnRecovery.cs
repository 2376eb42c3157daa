/*
 * Splits a mostly-Chinese OCR word that runs across a column border between its owner cell and one
 * empty neighbour cell, but only when each side can be read again and agrees with a single cut of
 * the word. RecoverAsync first scans every cell's words for up to eight candidates, each having
 * one clean text line on each side of the border (found by FindLine). The two lines are scaled by
 * Render and read again, either one engine call per line or all lines in one mosaic image. Apply
 * then checks the two new readings against the word and writes the split to the grid.
 */
using System.Diagnostics;
using System.Text;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// 单词混排且跨越列边界时，分别裁出邻格与归属格两侧的文字条重新识别，据此把单词拆分到两格。
/// 每侧只允许一个独立文字行，并且该行不得与其他单元格重叠。
/// </summary>
internal static class MixedWidthCrossColumnRecovery
{
    /// <summary>
    /// Ink is the text line found on the neighbour's side of the border and OwnerInk is the one on
    /// the owner's side, both in full-image coordinates.
    /// </summary>
    private sealed record Candidate(OcrWord Word, TableCell Owner, TableCell Neighbor, Rect Ink, Rect OwnerInk);

    internal static async Task RecoverAsync(Mat image, ComplexTableGrid grid, IOcrEngine engine,
        OcrRecoverySession session, CancellationToken token)
    {
        session.ValidateEngine(engine);
        var candidates = new List<Candidate>();
        foreach (var owner in grid.Cells)
        {
            foreach (var word in owner.Words)
            {
                token.ThrowIfCancellationRequested();
                if (candidates.Count >= 8) break;
                // A word qualifies only if it has 4 to 100 characters with at least two CJK
                // ideographs, and any confidence it carries lies in [0.9, 1].
                if (word.IsSplitChar || word.Text.Length is < 4 or > 100 || word.Text.Count(IsChinese) < 2) continue;
                if (word.HasConfidence && (!double.IsFinite(word.Confidence) ||
                    word.Confidence is < 0.9 or > 1.0)) continue;
                var box = word.BoundingBox;
                // A cell counts as touched when its overlap with the word is at least 0.6
                // box-heights wide and 0.75 box-heights tall, so a sliver of overlap at a border
                // is ignored.
                var neighbors = grid.Cells.Where(c =>
                        (c.BoundingBox & box).Width >= box.Height * 0.6 &&
                        (c.BoundingBox & box).Height >= box.Height * 0.75)
                    .ToArray();
                // The word must touch exactly two cells, one of which is its owner, which leaves
                // exactly one neighbour to split into.
                if (neighbors.Length != 2 || !neighbors.Contains(owner)) continue;
                var neighbor = neighbors.Single(c => c != owner);
                if (!TableOcrRecoveryPipeline.CanFillEmptyCell(neighbor) ||
                    candidates.Any(c => c.Neighbor == neighbor || c.Word == word)) continue;
                if (!CrossColumnTextEvidence.TryGetRegion(image, word, owner, neighbor,
                        box.Height * 0.9, out var sourceRegion)) continue;
                // The neighbour-side line may be at most 10 times as wide as it is tall; the owner
                // side allows 24, since it usually keeps most of the word.
                var source = FindLine(image, sourceRegion, 10.0);
                if (source == null || !CrossColumnTextEvidence.TryGetRegion(image, word,
                        neighbor, owner, box.Height * 0.9, out var ownerRegion) ||
                    FindLine(image, ownerRegion, 24.0) is not { } body) continue;
                var height = Math.Max(source.Value.Height, body.Height);
                // Both lines must sit on the same baseline: centres no more than 35% of the taller
                // height apart and heights within 60% of each other. Each line may also overlap no
                // cell except the one it will go into.
                if (Math.Abs(source.Value.Y + source.Value.Height / 2.0 - body.Y - body.Height / 2.0) > height * 0.35 ||
                    Math.Min(source.Value.Height, body.Height) < height * 0.6 ||
                    grid.Cells.Any(c => c != neighbor && (c.BoundingBox & source.Value).Width > 0 &&
                        (c.BoundingBox & source.Value).Height > 0) ||
                    grid.Cells.Any(c => c != owner && (c.BoundingBox & body).Width > 0 &&
                        (c.BoundingBox & body).Height > 0)) continue;
                candidates.Add(new(word, owner, neighbor, source.Value, body)); if (candidates.Count == 8) break;
            }
        }
        if (candidates.Count == 0) return;
        // With a LocalOcrEngine each line is recognised on its own in line mode, and a failure
        // skips only that candidate.
        if (engine is LocalOcrEngine)
        {
            foreach (var c in candidates)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    using var sourceImage = Render(image, c.Ink);
                    var sourceWords = await session.RecognizeAsync(
                        sourceImage.ImEncode(), token, line: true, target: c.Neighbor);
                    if (sourceWords.Count != 1 || !sourceWords[0].HasConfidence ||
                        !double.IsFinite(sourceWords[0].Confidence) ||
                        sourceWords[0].Confidence is < 0.9 or > 1.0) continue;
                    using var ownerImage = Render(image, c.OwnerInk);
                    var ownerWords = await session.RecognizeAsync(
                        ownerImage.ImEncode(), token, line: true, target: c.Neighbor);
                    if (ownerWords.Count == 1) Apply(grid, c, sourceWords[0], ownerWords[0]);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Trace.TraceWarning($"混排跨列核验失败，保留原结果：{ex.Message}"); }
            }
            return;
        }
        using var combo = new Mat(candidates.Count * 256, 1280, MatType.CV_8UC3, Scalar.White);
        var slots = new List<Rect>();
        for (var i = 0; i < candidates.Count; i++)
            foreach (var source in new[] { candidates[i].Ink, candidates[i].OwnerInk })
            {
                using var rendered = Render(image, source);
                var slot = new Rect(24, slots.Count * 128 + 24, rendered.Width, rendered.Height);
                using var view = new Mat(combo, slot);
                rendered.CopyTo(view);
                slots.Add(slot);
            }
        try
        {
            var words = await session.RecognizeAsync(combo.ImEncode(), token,
                line: false, target: candidates[0].Neighbor);
            // Only the first neighbour is passed as the target of the single mosaic call, so a
            // budget limit on it is copied to every candidate's neighbour.
            if (session.IsBudgetLimited(candidates[0].Neighbor))
                session.MarkBudgetLimited(candidates.Select(c => c.Neighbor));
            for (var i = 0; i < candidates.Count; i++)
            {
                var pair = new List<OcrWord>();
                foreach (var slot in slots.Skip(i * 2).Take(2))
                {
                    // A slot is accepted only if exactly one recognised word touches it and lies
                    // fully inside it; the first slot that fails leaves the pair short, so the
                    // candidate is skipped.
                    var hit = words.Where(w => (w.BoundingBox & slot).Width > 0 &&
                        (w.BoundingBox & slot).Height > 0).ToArray();
                    if (hit.Length != 1 || hit[0].BoundingBox.Width <= 0 ||
                        hit[0].BoundingBox.Height <= 0 ||
                        (hit[0].BoundingBox & slot) != hit[0].BoundingBox) break;
                    pair.Add(hit[0]);
                }
                // 只有两个干净子框才采纳，其他情况保留原结果。
                if (pair.Count == 2) Apply(grid, candidates[i], pair[0], pair[1]);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Trace.TraceWarning($"混排跨列核验失败，保留原结果：{ex.Message}"); }
    }
    /// <summary>
    /// Returns the single dominant text line in region as an image rectangle, or null when the crop
    /// is too dark (mean below 160), holds no ink, or holds more than one line.
    /// </summary>
    private static Rect? FindLine(Mat image, Rect region, double maximumAspect)
    {
        using var source = new Mat(image, region);
        using var gray = new Mat();
        using var ink = new Mat();
        if (source.Channels() == 1) source.CopyTo(gray);
        else Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        var mean = Cv2.Mean(gray).Val0;
        if (mean < 160) return null;
        var threshold = Cv2.Threshold(gray, ink, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        // The ink threshold is the lower of the Otsu value and the mean minus 40, so only pixels
        // clearly darker than the background count as ink.
        Cv2.Threshold(gray, ink, Math.Min(threshold, mean - 40), 255, ThresholdTypes.BinaryInv);
        var runs = new List<(int Top, int Bottom, int Mass)>();
        var runTop = -1; var runMass = 0;
        // The loop runs one row past the end so that a run of ink reaching the bottom edge is
        // closed and recorded.
        for (var y = 0; y <= ink.Height; y++)
        {
            var count = 0;
            if (y < ink.Height) using (var row = ink.Row(y)) count = Cv2.CountNonZero(row);
            if (count > 0) { if (runTop < 0) runTop = y; runMass += count; continue; }
            if (runTop >= 0) runs.Add((runTop, y, runMass));
            runTop = -1; runMass = 0;
        }
        if (runs.Count == 0) return null;
        var main = runs.MaxBy(r => r.Mass);
        var height = main.Bottom - main.Top;
        // The main line must be 10 to 120 pixels tall. Any other run must be a clipped fragment at
        // the top or bottom edge, no taller than 35% of the main line and with no more than 20% of
        // its ink.
        if (height is < 10 or > 120 || runs.Any(r => r != main &&
            !((r.Top == 0 || r.Bottom == ink.Height) && r.Bottom - r.Top <= height * 0.35 &&
            r.Mass <= main.Mass * 0.2))) return null;
        using var line = new Mat(ink, new Rect(0, main.Top, ink.Width, height));
        using var points = new Mat();
        Cv2.FindNonZero(line, points);
        if (points.Empty()) return null;
        var inline = Cv2.BoundingRect(points);
        // The line must be at least 1.4 heights wide; for a 30-pixel line on the neighbour side
        // that means a width of 42 to 300 pixels.
        if (inline.Width < height * 1.4 || inline.Width > height * maximumAspect) return null;
        return new Rect(region.X + inline.X, region.Y + main.Top, inline.Width, height);
    }

    /// <summary>
    /// Returns a new BGR image of the grey line scaled evenly to 48 pixels tall, which the caller
    /// must dispose.
    /// </summary>
    private static Mat Render(Mat image, Rect ink)
    {
        using var source = new Mat(image, ink);
        using var gray = new Mat();
        if (source.Channels() == 1) source.CopyTo(gray);
        else Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        using var resized = new Mat();
        Cv2.Resize(gray, resized, new Size(), 48.0 / ink.Height, 48.0 / ink.Height,
            InterpolationFlags.Cubic);
        var result = new Mat();
        Cv2.CvtColor(resized, result, ColorConversionCodes.GRAY2BGR);
        return result;
    }

    private static void Apply(ComplexTableGrid grid, Candidate c, OcrWord vote, OcrWord ownerVote)
    {
        // The neighbour is checked again here because an earlier candidate or a reviewed owner may
        // have changed the grid since the scan.
        if (!vote.HasConfidence || !double.IsFinite(vote.Confidence) || vote.Confidence is < 0.9 or > 1.0 ||
            !TableOcrRecoveryPipeline.CanFillEmptyCell(c.Neighbor) || c.Owner.IsReviewed) return;
        if (!ownerVote.HasConfidence || !double.IsFinite(ownerVote.Confidence) ||
            ownerVote.Confidence is < 0.9 or > 1.0)
            return;
        var observed = Normalize(vote.Text);
        if (observed.Count(IsChinese) < 2) return;
        // When the neighbour lies left of the owner, its reading must match a prefix of the word;
        // otherwise it must match a suffix.
        var prefix = c.Neighbor.BoundingBox.Left < c.Owner.BoundingBox.Left;
        // Each cut from 1 to length-1 is tried, and exactly one must match. For a five-character
        // word with a left neighbour reading its first two characters, cut = 2, so the owner keeps
        // the last three.
        var matches = Enumerable.Range(1, c.Word.Text.Length - 1).Where(i =>
            Normalize(prefix ? c.Word.Text[..i] : c.Word.Text[i..]) == observed).ToArray();
        if (matches.Length != 1) return;
        var cut = matches[0];
        var neighborText = prefix ? c.Word.Text[..cut] : c.Word.Text[cut..];
        var ownerText = prefix ? c.Word.Text[cut..] : c.Word.Text[..cut];
        if (Normalize(ownerText).Length < 2 || Normalize(ownerText) != Normalize(ownerVote.Text)) return;
        grid.SetVerifiedWordPartition(c.Word, c.Owner, c.Neighbor, neighborText, ownerText,
            c.Ink, vote.Confidence, ownerVote.Confidence);
    }

    private static bool IsChinese(char c) => c is >= '\u4E00' and <= '\u9FFF';
    /// <summary>
    /// NFKC folds full-width and compatibility forms, and whitespace is dropped, so readings
    /// compare by glyphs only.
    /// </summary>
    private static string Normalize(string text) => string.Concat(text.Normalize(NormalizationForm.FormKC)
        .Where(c => !char.IsWhiteSpace(c)));
}
