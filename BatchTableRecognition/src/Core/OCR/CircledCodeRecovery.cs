/*
 * Re-reads table cells that should hold circled codes, meaning a circled number from ① to ⑳
 * followed by digits, '-' or '.'. A column qualifies only when at least three distinct rows
 * already hold such a code. Up to four suspect cells in those columns have their ink cropped and
 * pasted as rows of one white comparison image, which is recognized once. For each candidate, the
 * words that land in its slots are voted through CellImageCompletionRecovery, and the grid cell is
 * rewritten only when the result differs from the current text and is confident enough.
 */
using System.Diagnostics;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

/// <summary>表格中"①-12"型圈號列的局部複識.</summary>
internal static class CircledCodeRecovery
{
    /// <summary>
    /// The length test runs first, so an empty string never reaches text[0]; "①-12" passes, while
    /// "1-12" fails on its first character.
    /// </summary>
    internal static bool IsCode(string text)
    {
        return text.Length is >= 1 and <= 8 &&
            (text[0] is >= '\u2460' and <= '\u2473') &&
            text.Skip(1).All(c => char.IsAsciiDigit(c) || c is '-' or '.');
    }

    /// <summary>把候選格拼成一張白底對照圖, 整體複識一次.</summary>
    internal static async Task RecoverAsync(Mat image, ComplexTableGrid grid, IOcrEngine engine,
        OcrRecoverySession session, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        session.ValidateEngine(engine);
        var cells = grid.Cells.ToArray();
        // Text is trimmed here, and several codes in one row count only once toward the three-row
        // minimum.
        var codeColumns = cells.Where(c => c.ColumnSpan == 1 && IsCode(c.Text.Trim()))
            .GroupBy(c => c.ColumnIndex).Where(g => g.Select(c => c.RowIndex).Distinct().Count() >= 3)
            .Select(g => g.Key).ToHashSet();
        if (codeColumns.Count == 0) return;
        var candidates = new List<Candidate>();
        foreach (var cell in cells)
        {
            // A blank cell or a one-to-four ASCII digit text like "12" is a repair target; "12345"
            // is neither and must pass the other tests.
            var empty = cell.Words.Count == 0 && string.IsNullOrWhiteSpace(cell.Text);
            var digits = cell.Text.Length is >= 1 and <= 4 && cell.Text.All(char.IsAsciiDigit);
            // Non-empty cells that are neither digits nor codes are kept only if they contain an
            // ASCII letter and their confidence is below 0.8.
            if (!codeColumns.Contains(cell.ColumnIndex) || cell.IsReviewed || cell.HasDiagonalHeader ||
                cell.RowSpan != 1 || cell.ColumnSpan != 1 || cell.Words.Count > 1 ||
                cell.Words.Any(w => w.IsSplitChar) || cell.Text.Length > 8 ||
                cell.Text.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.') and (< '\u2460' or > '\u2473')) ||
                (!empty && !digits && !IsCode(cell.Text) && !cell.Text.Any(char.IsAsciiLetter)) ||
                (!empty && !digits && cell.HasConfidence && cell.Confidence >= .8))
                continue;
            var source = FindCodeInk(image, cell.BoundingBox);
            if (source is null) continue;
            // The ink box must not overlap any other cell's bounds with positive area.
            var blocked = cells.Any(other => other != cell && (other.BoundingBox & source.Value).Width > 0 &&
                (other.BoundingBox & source.Value).Height > 0);
            // Blank or digit-only cells need a printed circle in the ink; cells with other text
            // are accepted without that check.
            var drawn = !(empty || digits) || CellImageCompletionRecovery.HasPrintedCircle(image, source.Value);
            if (blocked || !drawn) continue;
            candidates.Add(new Candidate(cell, source.Value));
            // 4개까지만 시도하고 한도 초과 후보는 조용히 보류한다.
            if (candidates.Count == 4) break;
        }
        if (candidates.Count == 0) return;

        // 후보마다 320px 행 하나: 원본, 1.5배 확대본, 복원한 圈 글리프 세 칸 — 4개면 1280×960.
        using var comparison = new Mat(candidates.Count * 320, 960,
            MatType.CV_8UC3, Scalar.White);
        // Two slots are added per candidate, original then 1.5×, so candidate i reads slots i*2
        // and i*2+1 later.
        var boxes = new List<Rect>();
        // Keyed by candidate index, with an entry only for candidates where a circle glyph was
        // found.
        var expanded = new Dictionary<int, (Rect Slot, Rect Content, double Split, bool HasSuffix)>();
        for (var i = 0; i < candidates.Count; i++)
        {
            using var source = new Mat(image, candidates[i].Source);
            foreach (var (column, scale) in new[] { (0, 1d), (1, 1.5d) })
            {
                using var prepared = new Mat();
                Cv2.Resize(source, prepared, default, scale, scale, InterpolationFlags.Cubic);
                var slot = new Rect(column * 320 + 20, i * 320 + 20, 280, 280);
                boxes.Add(slot);
                var place = new Rect(slot.X + 20, slot.Y + 20, prepared.Width, prepared.Height);
                // Content starts 20 px inside a 280 px slot, so a crop wider or taller than 260 px
                // after scaling abandons the whole pass before OCR; a 180 px wide crop becomes 270
                // at 1.5× and stops it.
                if (place.Right > slot.Right || place.Bottom > slot.Bottom) return;
                using var destination = new Mat(comparison, place);
                // The comparison image has three channels, so grayscale crops are converted rather
                // than copied.
                if (prepared.Channels() == 1) Cv2.CvtColor(prepared, destination, ColorConversionCodes.GRAY2BGR);
                else prepared.CopyTo(destination);
            }
            if (CellImageCompletionRecovery.FindCircleGlyph(image, candidates[i].Source) is { } circle)
            {
                using var restored = CellImageCompletionRecovery.PrepareCircleParts(
                    image, candidates[i].Source, out var split, out var hasSuffix);
                using var circleGlyph = new Mat();
                // The glyph is fitted within 240 px and enlarged at most 2×: 60×80 gives min(2, 4,
                // 3) = 2, or 120×160; 200×100 gives 1.2, or 240×120.
                var circleScale = Math.Min(2d, Math.Min(240d / restored.Width, 240d / restored.Height));
                Cv2.Resize(restored, circleGlyph, default, circleScale, circleScale, InterpolationFlags.Cubic);
                var circleSlot = new Rect(660, i * 320 + 20, 280, 280);
                var circlePlace = new Rect(circleSlot.X + 20, circleSlot.Y + 20,
                    circleGlyph.Width, circleGlyph.Height);
                expanded[i] = (circleSlot, circlePlace, split, hasSuffix);
                using var destination = new Mat(comparison, circlePlace);
                Cv2.CvtColor(circleGlyph, destination, ColorConversionCodes.GRAY2BGR);
            }
        }
        try
        {
            // One OCR call covers every candidate and is attributed to the first candidate's cell.
            var words = await session.RecognizeAsync(comparison.ImEncode(), token, false,
                candidates[0].Cell);
            // The budget-limit state reported for that first cell is applied to all candidates,
            // since they shared the call.
            if (session.IsBudgetLimited(candidates[0].Cell))
                session.MarkBudgetLimited(candidates.Select(c => c.Cell));
            for (var i = 0; i < candidates.Count; i++)
            {
                // 원본과 1.5배 확대본 칸에서 각각 한 단어로만 읽힌 확신도 높은 판독을 모은다.
                var pair = new List<OcrWord>();
                for (var box = 0; box < 2; box++)
                {
                    var slot = boxes[i * 2 + box];
                    // A reading is kept only when exactly one word touches the slot, lies wholly
                    // inside it and has a finite confidence between 0.8 and 1.
                    var col = words.Where(
                        w => (w.BoundingBox & slot).Width > 0 && (w.BoundingBox & slot).Height > 0).ToArray();
                    if (col.Length == 1 && col[0].HasConfidence && double.IsFinite(col[0].Confidence) &&
                        col[0].Confidence is >= .8 and <= 1 && (col[0].BoundingBox & slot) == col[0].BoundingBox)
                        pair.Add(col[0]);
                }
                if (pair.Count == 0) continue;
                (string Plain, string WithSuffix, double Confidence)? parts = null;
                // Circle-slot words are chosen by their centre point rather than by overlap.
                if (expanded.TryGetValue(i, out var glyph))
                    parts = CellImageCompletionRecovery.ReadCircleParts(
                        words.Where(w => glyph.Slot.Contains(new Point(
                            w.BoundingBox.X + w.BoundingBox.Width / 2,
                            w.BoundingBox.Y + w.BoundingBox.Height / 2))).ToArray(),
                        glyph.Content, glyph.Split, glyph.HasSuffix);
                if (CellImageCompletionRecovery.ResolveCircleVotes(image, candidates[i].Source,
                        pair.Select(v => (v.Text.Trim(), v.Confidence)).ToArray(), parts) is not { } resolved)
                    continue;
                var (fresh, freshConfidence) = resolved;
                var cell = candidates[i].Cell;
                // Empty text also counts as digits here, because All is true on an empty string.
                var currentIsDigits = cell.Text.All(char.IsAsciiDigit) && !IsCode(cell.Text);
                // Digit or blank cells take any differing result; otherwise a scored cell needs a
                // gain of 0.15, so old confidence 0.7 requires at least 0.85.
                if (fresh == cell.Text || !currentIsDigits && cell.HasConfidence &&
                    freshConfidence < cell.Confidence + .15) continue;
                // Cells without words get a completion, and one-word cells get a short-text
                // replacement.
                if (cell.Words.Count == 0)
                    grid.SetVerifiedCellCompletion(cell, fresh, freshConfidence);
                else
                    grid.SetVerifiedShortText(cell, fresh, freshConfidence);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates, while other errors are only traced; updates already applied
            // to earlier candidates stay.
            throw;
        }
        catch (Exception error)
        {
            Trace.TraceWarning($"圈号局部复识失败，保留原结果：{error.Message}");
        }
    }

    // 白地のセル内で、左端に円形の墨を持つ一行分の墨の範囲を探す。
    private static Rect? FindCodeInk(Mat image, Rect bounds)
    {
        // The cell box is clipped to the image before the size limits are checked.
        bounds &= new Rect(0, 0, image.Width, image.Height);
        if (bounds.Width is < 30 or > 300 || bounds.Height is < 30 or > 2500) return null;
        // A 6 px inset keeps cell borders out of the crop.
        var area = new Rect(bounds.X + 6, bounds.Y + 6, bounds.Width - 12, bounds.Height - 12);
        using var crop = new Mat(image, area);
        using var gray = new Mat();
        if (crop.Channels() == 1) crop.CopyTo(gray);
        else Cv2.CvtColor(crop, gray, ColorConversionCodes.BGR2GRAY);
        // A mean gray below 180 means the cell is not light enough to search.
        if (Cv2.Mean(gray).Val0 < 180) return null;
        using var ink = new Mat();
        // Otsu with inversion makes ink white, as FindContours expects.
        Cv2.Threshold(gray, ink, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        Cv2.FindContours(ink, out var contours, out _,
            RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        // Specks under 4 px² are ignored, and there must be between one and eight remaining blobs.
        var blobs = contours.Where(c => Cv2.ContourArea(c) >= 4).ToArray();
        if (blobs.Length is 0 or > 8) return null;
        var boxes = blobs.Select(Cv2.BoundingRect).ToArray();
        // Ink touching the inset edge rejects the cell.
        if (boxes.Any(b => b.Left <= 1 || b.Top <= 1 || b.Right >= ink.Width - 1 ||
            b.Bottom >= ink.Height - 1)) return null;
        var left = boxes.Min(b => b.Left);
        var top = boxes.Min(b => b.Top);
        var right = boxes.Max(b => b.Right);
        var bottom = boxes.Max(b => b.Bottom);
        // 墨の外接範囲が一行分の大きさに収まるかを確かめる。
        if (bottom - top is < 12 or > 100 || right - left > 150 || right - left > (bottom - top) * 3)
            return null;
        // 4π·area/perimeter² is circularity: 1 for a perfect disc, lower for ragged shapes; the
        // blob must reach 0.7.
        if (!blobs.Any(c =>
            {
                // The round blob must sit within 5 px of the leftmost ink, be at least 12 px tall,
                // have a width of 0.75–1.25 times its height and fill 60 % of its box.
                var blob = Cv2.BoundingRect(c);
                var inkArea = Cv2.ContourArea(c);
                var perimeter = Cv2.ArcLength(c, true);
                return blob.Left - left < 5 && blob.Height >= 12 &&
                    blob.Width >= blob.Height * .75 && blob.Width <= blob.Height * 1.25 &&
                    inkArea >= blob.Width * blob.Height * .6 && perimeter > 0 &&
                    4 * Math.PI * inkArea / (perimeter * perimeter) >= .7;
            })) return null;
        // The ink box is padded 4 px per side, shifted back to image coordinates and clipped to
        // the inset area.
        return new Rect(area.X + left - 4, area.Y + top - 4,
            right - left + 8, bottom - top + 8) & area;
    }

    /// <summary>
    /// Pairs a cell with its ink rectangle in image coordinates.
    /// </summary>
    private sealed record Candidate(TableCell Cell, Rect Source);
}
