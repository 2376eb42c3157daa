/*
 * Decides which table cells' OCR text probably misses ink still visible in the image, and re-reads
 * those cells through one batch recognition to confirm, complete or flag them. FindCandidates
 * measures each cell's ink, line bands and the part not covered by OCR word boxes; RecoverAsync
 * renders three views per candidate into one montage, reads the montage once through the session,
 * and keeps a view's reading only if confident words lie inside its slot and explain its ink.
 * Ordinary cells need two matching views and anchor checks in AnchorsAgree; circled-code cells go
 * through the vote and rebuild helpers, which test a recognized numeric code against the printed
 * circle and suffix glyphs. ApplyCoverageWarnings reuses the same candidate search without
 * recognition and only marks cells abnormal.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

internal static partial class CellImageCompletionRecovery
{
    /// <summary>
    /// Candidates placed side by side in each montage row; the page width below equals Columns ×
    /// ViewCount × SlotWidth.
    /// </summary>
    private const int Columns = 2;
    private const int ViewCount = 3;
    private const int SlotWidth = 640;
    private const int SlotHeight = 288;
    private const int PageWidth = 3840;

    /// <summary>
    /// Returns a roughly circular outline holding an inner glyph, in image coordinates, or null. An
    /// outline passes if it is at least 12 px tall, near square, fills 65–88% of its box and has
    /// circularity 4πA/P² of at least 0.75; e.g. a 40×40 circle encloses about 1257 px, inside the
    /// 1040–1408 band.
    /// </summary>
    internal static (Rect Circle, Rect Glyph)? FindCircleGlyph(Mat image, Rect region)
    {
        using var crop = new Mat(image, region);
        using var gray = new Mat();
        using var binary = new Mat();
        if (crop.Channels() == 1) crop.CopyTo(gray);
        else Cv2.CvtColor(crop, gray, ColorConversionCodes.BGR2GRAY);
        // Otsu with inverse output makes dark ink non-zero, so outer contours trace the ring and
        // its holes appear as children in the Tree hierarchy.
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        Cv2.FindContours(binary, out var contours, out var hierarchy, RetrievalModes.Tree,
            ContourApproximationModes.ApproxSimple);
        for (var i = 0; i < contours.Length; i++)
        {
            var box = Cv2.BoundingRect(contours[i]);
            var area = Cv2.ContourArea(contours[i]);
            var perimeter = Cv2.ArcLength(contours[i], true);
            if (box.Height < 12 || box.Width < box.Height * 0.75 || box.Width > box.Height * 1.25 ||
                area < box.Width * box.Height * 0.65 || area > box.Width * box.Height * 0.88 ||
                perimeter <= 0 || 4 * Math.PI * area / (perimeter * perimeter) < 0.75)
                continue;
            // Children of the outline are its holes; grandchildren are ink inside a hole, i.e. the
            // enclosed number. Tiny specks below max(3, 2% of the outline area) are ignored.
            for (var hole = hierarchy[i].Child; hole >= 0; hole = hierarchy[hole].Next)
            {
                var parts = new List<Rect>();
                for (var inner = hierarchy[hole].Child; inner >= 0; inner = hierarchy[inner].Next)
                {
                    if (Cv2.ContourArea(contours[inner]) >= Math.Max(3.0, area * 0.02))
                        parts.Add(Cv2.BoundingRect(contours[inner]));
                }
                if (parts.Count == 0) continue;
                var glyph = parts.Aggregate((first, second) => first | second);
                // The union of inner pieces must be 30–90% of the circle height, which rejects
                // filled discs and marks that touch the ring.
                if (glyph.Height >= box.Height * 0.3 && glyph.Height <= box.Height * 0.9)
                {
                    return (new Rect(region.X + box.X, region.Y + box.Y, box.Width, box.Height),
                        new Rect(region.X + glyph.X, region.Y + glyph.Y, glyph.Width, glyph.Height));
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Runs the whole verification for one grid. Candidate search, filtering and montage layout
    /// happen before the try block; only recognition and applying results are guarded, where any
    /// failure except cancellation is logged and leaves the grid unchanged.
    /// </summary>
    internal static async Task RecoverAsync(
        Mat image, ComplexTableGrid grid, IOcrEngine engine,
        OcrRecoverySession session, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        session.ValidateEngine(engine);
        // A local session keeps only non-circle cells that already have text; otherwise local-only
        // single-glyph probes are dropped.
        var candidates = FindCandidates(image, grid, token).Where(c =>
            session.IsLocal ? !c.Circle && !string.IsNullOrWhiteSpace(c.Cell.Text) : !c.LocalSingleProbe).ToList();
        // A batch is only worth one recognition call with at least three candidates, two of them
        // strong.
        if (candidates.Count < 3 || candidates.Count(c => c.Strong) < 2) return;
        // Circled codes come first, then empty cells, then cells with text, in reading order,
        // capped at 28 so the montage stays bounded (14 rows of 288 px).
        candidates = candidates.OrderBy(c => c.Circle ? 0 : string.IsNullOrWhiteSpace(c.Cell.Text) ? 1 : 2)
            .ThenBy(c => c.Cell.RowIndex).ThenBy(c => c.Cell.ColumnIndex).Take(28).ToList();

        // Rows are ceil(count / Columns); e.g. 5 candidates give 3 rows, a 864×3840 white page.
        using var montage = new Mat((candidates.Count + Columns - 1) / Columns * SlotHeight, PageWidth,
            MatType.CV_8UC3, Scalar.White);
        var slots = new List<Rect>();
        var cropSlots = new List<Rect>();
        var splits = new List<double?>();
        var suffixes = new List<bool>();
        for (var i = 0; i < candidates.Count; i++)
        {
            for (var view = 0; view < ViewCount; view++)
            {
                var candidate = candidates[i];
                // Slot index follows candidate i and view; e.g. i = 3, view 1 gives x =
                // (1·3+1)·640 = 2560, y = 288. Lists below are filled in this same order, so entry
                // candidateIndex·ViewCount+view finds a view later.
                var slot = new Rect((i % Columns * ViewCount + view) * SlotWidth, i / Columns * SlotHeight, SlotWidth, SlotHeight);
                slots.Add(slot);
                using (var source = PrepareView(image, candidate, view, out var split, out var suffix))
                {
                    splits.Add(split);
                    suffixes.Add(suffix);
                    // Scale is capped at 3.2 for circles, 1.2 for raw view 0 and 1.7 for processed
                    // views, and shrunk to fit 560×248 inside the margins; e.g. a 200×50 crop in
                    // view 0 gets min(1.2, 2.8, 4.96) = 1.2, becoming 240×60.
                    var scale = Math.Min(candidate.Circle ? 3.2 : view == 0 ? 1.2 : 1.7,
                        Math.Min((double)(SlotWidth - 80) / source.Width, (double)(SlotHeight - 40) / source.Height));
                    using var resized = new Mat();
                    Cv2.Resize(source, resized, new Size(0, 0), scale, scale, InterpolationFlags.Cubic);
                    var cropSlot = new Rect(slot.X + 40, slot.Y + 20, resized.Width, resized.Height);
                    cropSlots.Add(cropSlot);
                    using var destination = new Mat(montage, cropSlot);
                    // PrepareView always yields one channel, so it is expanded to the
                    // three-channel montage here.
                    Cv2.CvtColor(resized, destination, ColorConversionCodes.GRAY2BGR);
                }
            }
        }

        try
        {
            // Placeholders; when compaction runs, its out arrays replace the slot geometry so word
            // lookup follows the compacted image.
            var imageSlots = Enumerable.Repeat(default(Rect), slots.Count).ToArray();
            var contentSlots = Enumerable.Repeat(default(Rect), slots.Count).ToArray();
            using Mat? compact = candidates.Any(c => c.UncertainMultiline)
                ? OcrRecoveryMontage.TryCompact(montage, cropSlots, engine.PreferredRecoveryImageSize, out imageSlots, out contentSlots)
                : null;
            // Without compaction the montage is recognized as laid out.
            var recognitionMat = compact ?? montage;
            if (compact is not null)
            {
                slots = imageSlots.ToList();
                cropSlots = contentSlots.ToList();
            }

            // One call covers every candidate; the first candidate's cell is passed for budget
            // accounting, and a budget limit reached on it is spread to all cells in the batch.
            var result = await session.RecognizeAsync(recognitionMat.ImEncode(".png"), token,
                line: false, candidates[0].Cell);
            if (session.IsBudgetLimited(candidates[0].Cell))
            {
                session.MarkBudgetLimited(candidates.Select(c => c.Cell));
            }
            for (var candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
            {
                var readings = new List<(int View, string Text, double Min)>();
                (string Plain, string WithSuffix, double Min)? parts = null;
                for (var view = 0; view < ViewCount; view++)
                {
                    var slot = slots[candidateIndex * ViewCount + view];
                    // A word belongs to a view when its box centre lies inside that view's slot.
                    var words = result.Where(w => slot.Contains(new Point(
                        w.BoundingBox.X + w.BoundingBox.Width / 2,
                        w.BoundingBox.Y + w.BoundingBox.Height / 2))).ToArray();
                    // Circle views 0 and 1 accept 0.80 confidence; all other views need 0.90.
                    var minimumConfidence = candidates[candidateIndex].Circle && view < 2 ? 0.80 : 0.90;
                    // A view is discarded if any word lacks a finite confidence in range, has an
                    // empty box, or has less than 65% of its box inside the slot, so words
                    // straddling neighbouring views never count.
                    if (words.Length == 0 || words.Any(w =>
                        !w.HasConfidence || !double.IsFinite(w.Confidence) || w.Confidence < minimumConfidence ||
                        w.Confidence > 1 || w.BoundingBox.Width <= 0 || w.BoundingBox.Height <= 0 ||
                        ((w.BoundingBox & slot).Width * (double)(w.BoundingBox & slot).Height < w.BoundingBox.Width * (double)w.BoundingBox.Height * 0.65)))
                    {
                        continue;
                    }
                    // Words are grouped into lines and joined with newlines, so multi-line views
                    // keep their line order.
                    var text = string.Join("\n", OcrTextLines.Group(words).Select(OcrTextLines.Compose)).Trim();
                    var circleParts = candidates[candidateIndex].Circle && view == 2;
                    // The split-parts view of a circle is parsed into number and suffix only when
                    // PrepareCircleParts produced a split.
                    if (circleParts && splits[candidateIndex * ViewCount + view] is { } split)
                        parts = ReadCircleParts(words, cropSlots[candidateIndex * ViewCount + view], split,
                            suffixes[candidateIndex * ViewCount + view]);
                    // Other views count only if they have at least as many characters as the
                    // current text and their words cover nearly all visible ink.
                    if (circleParts ||
                        Normalize(text).Length >= candidates[candidateIndex].MinimumCharacters &&
                        ExplainsInk(recognitionMat, cropSlots[candidateIndex * ViewCount + view], words))
                        readings.Add((view, text, words.Min(w => w.Confidence)));
                }
                var candidate = candidates[candidateIndex];
                if (candidate.Circle)
                {
                    // Only the two whole-code views vote; the parts view feeds ResolveCircleVotes
                    // separately.
                    var votes = readings.Where(r => r.View < 2).Select(r => (r.Text, r.Min)).ToArray();
                    // A resolved circle code is written only when it differs from the existing
                    // text.
                    if (ResolveCircleVotes(image, candidate.Ink, votes, parts) is { } circleResolution &&
                        Normalize(circleResolution.Result) != Normalize(candidate.Cell.Text))
                    {
                        grid.SetVerifiedCellCompletion(candidate.Cell, circleResolution.Result, circleResolution.Confidence);
                    }
                    continue;
                }
                // Readings vote by normalized text; on equal counts the group seen first, i.e.
                // from the lower view, wins.
                var consensus = readings.GroupBy(r => Normalize(r.Text)).OrderByDescending(g => g.Count()).FirstOrDefault();
                // At least two views must agree, and overly long results are ignored.
                if (consensus is null || consensus.Count() < 2 || consensus.Key.Length > 180) continue;
                var winningText = consensus.First().Text;
                // Agreement with the current text confirms coverage instead of changing it.
                if (Normalize(winningText) == Normalize(candidate.Cell.Text))
                {
                    grid.SetVerifiedCellCoverage(candidate.Cell);
                    continue;
                }
                // A different text must still contain every number, dash word, Latin run and most
                // CJK characters of the existing words before it replaces them, at the weakest
                // confidence among agreeing views.
                if (AnchorsAgree(candidate.Cell, winningText, consensus.Count() == readings.Count,
                    candidate.Lines.Max(r => r.Height), candidate.UncertainMultiline))
                {
                    grid.SetVerifiedCellCompletion(candidate.Cell, winningText, consensus.Min(r => r.Min));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it; other errors stop only this batch.
            throw;
        }
        catch (Exception ex)
        {
            // The warning message states that batch verification failed and the original result is
            // kept.
            Trace.TraceWarning("单元格批量核验失败，保留原结果：" + ex.Message);
        }
    }

    /// <summary>
    /// Returns false when the new text loses content the current OCR words already showed. Numbers
    /// are compared as whole tokens after mapping U+2212 to a hyphen; e.g. an old word "12.5" fails
    /// against new text holding only "12".
    /// </summary>
    private static bool AnchorsAgree(TableCell cell, string text, bool unanimous, double glyphHeight,
        bool uncertainMultiline = false)
    {
        var plain = Normalize(text);
        var anchors = Regex.Matches(plain.Replace('−', '-'), @"[+\-]?\d+(?:\.\d+)?").Select(m => m.Value).ToHashSet(StringComparer.Ordinal);
        foreach (var word in cell.Words)
        {
            var anchor = Normalize(word.Text);
            foreach (Match number in Regex.Matches(anchor.Replace('−', '-'), @"[+\-]?\d+(?:\.\d+)?"))
                if (!anchors.Contains(number.Value)) return false;
            // A word made only of slashes or dashes must reappear verbatim.
            if (Regex.IsMatch(anchor, @"^[/\\—–\-]+$") && !plain.Contains(anchor, StringComparison.Ordinal))
                return false;
            foreach (Match latin in Regex.Matches(Normalize(word.Text), @"[A-Za-z]{2,}"))
                if (!plain.Contains(latin.Value, StringComparison.Ordinal)) return false;
            // CJK characters in U+4E00–U+9FFF are matched in order: each hit moves the search past
            // it, misses do not. E.g. word "上海" against "海上口": '上' is found at 1, '海' is not found
            // after it, so found = 1.
            var glyphs = word.Text.Where(c => c is >= '\u4e00' and <= '\u9fff').ToArray();
            if (glyphs.Length == 0) continue;
            var searchAt = 0;
            var found = 0;
            foreach (var glyph in glyphs)
            {
                var next = plain.IndexOf(glyph, searchAt);
                if (next < 0) continue;
                found++;
                searchAt = next + 1;
            }
            // Two-character words drawn much larger than the tallest line band, with all views
            // agreeing, may be matched by one character.
            var largeGlyph = unanimous && glyphs.Length == 2 &&
                word.BoundingBox.Width >= glyphHeight * 1.5 && word.BoundingBox.Height >= glyphHeight * 2;
            // The same relaxation applies to a low-confidence two-character word in an uncertain
            // multi-line cell, if the new text keeps the old normalized length.
            var markedMultilineMistake = uncertainMultiline && unanimous && glyphs.Length == 2 &&
                                         word.HasConfidence && double.IsFinite(word.Confidence) &&
                                         word.Confidence >= 0 && word.Confidence < 0.8 &&
                                         plain.Length == Normalize(cell.Text).Length;
            if (found < (largeGlyph || markedMultilineMistake ? 1 : glyphs.Length)) return false;
        }
        return true;
    }

    /// <summary>
    /// Builds the candidate list from image evidence alone; both RecoverAsync and
    /// ApplyCoverageWarnings rely on it, so changing a threshold here changes both recovery and
    /// warnings.
    /// </summary>
    private static List<Candidate> FindCandidates(Mat image, ComplexTableGrid grid, CancellationToken token)
    {
        // Columns where circled codes appear in at least three distinct rows; only there is a
        // printed circle treated as a code rather than a reason to skip.
        var circledCodeColumns = grid.Cells.Where(c => CircledCodeRecovery.IsCode(c.Text.Trim()))
            .GroupBy(c => c.ColumnIndex).Where(g => g.Select(c => c.RowIndex).Distinct().Count() >= 3)
            .Select(g => g.Key).ToHashSet();
        var candidates = new List<Candidate>();
        foreach (var cell in grid.Cells)
        {
            token.ThrowIfCancellationRequested();
            // Reviewed, diagonal-header and already verified cells, crowded cells, and cells whose
            // text has no word boxes are left alone.
            if (cell.IsReviewed || cell.HasDiagonalHeader || grid.HasVerifiedCellImageCoverage(cell) || cell.Words.Count > 8 ||
                cell.Words.Count == 0 && !string.IsNullOrWhiteSpace(cell.Text))
                continue;
            // Cell box is clipped to the image so the crops below stay in bounds.
            var bounds = cell.BoundingBox & new Rect(0, 0, image.Width, image.Height);
            if (bounds.Width is < 24 or > 1600 || bounds.Height is < 24 or > 3000) continue;
            // A 4 px inset drops the ruling lines; the 24 px minimum keeps this rectangle
            // positive.
            var interior = new Rect(bounds.X + 4, bounds.Y + 4, bounds.Width - 8, bounds.Height - 8);
            using var crop = new Mat(image, interior);
            using var gray = new Mat();
            using var ink = new Mat();
            if (crop.Channels() == 1) crop.CopyTo(gray);
            else Cv2.CvtColor(crop, gray, ColorConversionCodes.BGR2GRAY);
            // Mean gray stands in for paper brightness; shaded or dark cells under 170 are
            // skipped.
            var paper = Cv2.Mean(gray).Val0;
            if (paper < 170) continue;
            // The Otsu level is computed only to be compared; the mask is then rebuilt at
            // min(Otsu, paper − 40), so faint texture never counts as ink. E.g. paper 180 with
            // Otsu 160 thresholds at 140.
            var otsu = Cv2.Threshold(gray, ink, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
            Cv2.Threshold(gray, ink, Math.Min(otsu, paper - 40), 255, ThresholdTypes.BinaryInv);
            using var points = new Mat();
            Cv2.FindNonZero(ink, points);
            if (points.Empty()) continue;
            var paint = Cv2.BoundingRect(points);
            if (paint.Width < 3 || paint.Height < 8) continue;
            var fill = (double)Cv2.CountNonZero(ink) / (paint.Width * paint.Height);
            if (fill is < 0.035 or > 0.65) continue;
            var bands = new List<int>();
            var lines = new List<Rect>();
            var start = -1;
            // Rows are scanned from the top of the ink box; the extra pass at paint.Bottom
            // (exclusive) is forced empty so a band reaching the bottom is closed.
            for (var y = paint.Top; y <= paint.Bottom; y++)
            {
                var inkRow = false;
                // A row with any ink pixel continues or starts a band.
                if (y < paint.Bottom) using (var row = ink.Row(y)) inkRow = Cv2.CountNonZero(row) > 0;
                if (inkRow && start < 0) start = y;
                if (!inkRow && start >= 0)
                {
                    var height = y - start;
                    bands.Add(height);
                    using var lineArea = new Mat(ink, new Rect(0, start, ink.Width, height));
                    using var linePoints = new Mat();
                    Cv2.FindNonZero(lineArea, linePoints);
                    var bounded = Cv2.BoundingRect(linePoints);
                    lines.Add(new Rect(interior.X + bounded.X, interior.Y + start, bounded.Width, height));
                    start = -1;
                }
            }
            // One to seven text bands, each 5–120 px tall, are required.
            if (bands.Count is < 1 or > 7 || bands.Any(h => h is < 5 or > 120)) continue;
            var source = new Rect(interior.X + paint.X, interior.Y + paint.Y, paint.Width, paint.Height);
            // Ink reaching into another cell's box makes attribution unclear, so that cell is
            // skipped.
            if (grid.Cells.Any(other => !ReferenceEquals(other, cell) &&
                (other.BoundingBox & source).Width > 0 && (other.BoundingBox & source).Height > 0)) continue;
            var circle = HasPrintedCircle(image, source);
            var circledCode = circledCodeColumns.Contains(cell.ColumnIndex) && circle;
            if (circle && !circledCode) continue;
            // Copy of the ink mask with OCR word boxes painted out; what remains is ink the
            // current text does not account for.
            var uncovered = ink.Clone();
            try
            {
                foreach (var word in cell.Words)
                {
                    // Word boxes are grown 2 px and moved into interior coordinates before being
                    // blacked out.
                    var coveredWord = word.BoundingBox;
                    var clippedWord = new Rect(coveredWord.X - interior.X - 2, coveredWord.Y - interior.Y - 2,
                        coveredWord.Width + 4, coveredWord.Height + 4) & new Rect(0, 0, ink.Width, ink.Height);
                    if (clippedWord.Width > 0 && clippedWord.Height > 0)
                        Cv2.Rectangle(uncovered, clippedWord, Scalar.Black, -1);
                }
                var largestBand = bands.Max();
                // A line counts as local when at least 70% as tall as the tallest band.
                bool LocalLine(Rect r) => r.Height >= largestBand * 0.7;
                // A line is uncovered when at least 90% of its ink lies outside every word box.
                bool UncoveredLine(Rect line)
                {
                    var area = new Rect(line.X - interior.X, line.Y - interior.Y, line.Width, line.Height);
                    using var lineInk = new Mat(ink, area);
                    using var lineUncovered = new Mat(uncovered, area);
                    return line.Height >= 8 && Cv2.CountNonZero(lineUncovered) >= Cv2.CountNonZero(lineInk) * 0.9;
                }
                // Rough character estimate: each line contributes ceil(width / (1.5 × height)), at
                // least 1; e.g. a 90×20 line counts 3.
                var cuts = lines.Sum(r => Math.Max(1, (int)Math.Ceiling(r.Width / (r.Height * 1.5))));
                var minimumCharacters = Normalize(cell.Text).Length;
                // Missing text is suspected when 18% or more of the ink is uncovered, or when a
                // narrow multi-line cell has fewer characters than the estimate.
                var aggregateThresholdMiss = uncovered.CountNonZero() >= ink.CountNonZero() * 0.18 ||
                    bounds.Width <= 400 && minimumCharacters >= 2 && lines.Count >= 2 && minimumCharacters < cuts;
                // A single CJK character whose word box spans several lines at least 2.5 band
                // heights tall, with a wide band, suggests OCR merged more glyphs into one box.
                var oversizedGlyph = minimumCharacters == 1 && cell.Words.Count == 1 && lines.Count >= 2 &&
                    cell.Text.Trim().All(c => c is >= '\u4e00' and <= '\u9fff') && cuts >= 3 &&
                    largestBand >= paint.Height * 0.25 && cell.Words[0].BoundingBox.Width >= largestBand * 2.5 &&
                    cell.Words[0].BoundingBox.Height >= largestBand * 2.5 && lines.All(LocalLine) &&
                    lines.Any(r => r.Width >= r.Height * 1.7);
                var clippedOrUndercounted = aggregateThresholdMiss || oversizedGlyph;
                // Narrow cells of 3–12 CJK characters over two to four similar lines, with a
                // low-confidence two-character word, are also suspected.
                var visibleGlyphMiss = !circle && bounds.Width <= 400 && minimumCharacters is >= 3 and <= 12 &&
                                       lines.Count is >= 2 and <= 4 && lines.All(LocalLine) &&
                                       cell.Words.All(w => !w.IsSplitChar && w.Text.Trim().All(c =>
                                           char.IsWhiteSpace(c) || c is >= '\u4e00' and <= '\u9fff')) &&
                                       cell.Words.Any(w => w.HasConfidence && double.IsFinite(w.Confidence) &&
                                           w.Confidence is >= 0 and < 0.8 && w.Text.Count(c => c is >= '\u4e00' and <= '\u9fff') == 2);
                // A circled-code cell is unread when its text is not a code or its confidence is
                // missing or under 0.8.
                var unreadCode = circledCode && (!CircledCodeRecovery.IsCode(cell.Text.Trim()) || !cell.HasConfidence ||
                                           cell.Confidence < 0.8);
                if (!clippedOrUndercounted && !unreadCode && !visibleGlyphMiss) continue;
                // Confident text starting with a circled number U+2460–U+2473 is kept unless the
                // ink test also fails.
                if (circledCode && !clippedOrUndercounted && cell.Text.Length > 0 && cell.Text[0] is >= (char)0x2460 and <= (char)0x2473 &&
                    cell.HasConfidence && cell.Confidence >= 0.8) continue;
                // A confident, complete code is never re-read, even when ink looks uncovered.
                if (circledCode && CircledCodeRecovery.IsCode(cell.Text.Trim()) &&
                    cell.HasConfidence && cell.Confidence >= 0.8) continue;
                var hasUncoveredLine = lines.Any(UncoveredLine);
                // Strong candidates count towards the minimum of two needed before RecoverAsync
                // calls recognition.
                var strong = string.IsNullOrWhiteSpace(cell.Text) || minimumCharacters < cuts &&
                             aggregateThresholdMiss || hasUncoveredLine || unreadCode ||
                             visibleGlyphMiss;
                // Ink is the source rectangle; an oversized glyph becomes a local-only probe when
                // no other test flagged the cell.
                candidates.Add(new Candidate(cell, source, circledCode, lines.ToArray(), minimumCharacters, strong, oversizedGlyph,
                    oversizedGlyph && !aggregateThresholdMiss && !unreadCode, visibleGlyphMiss));
            }
            finally
            {
                uncovered.Dispose();
            }
        }
        return candidates;
    }

    /// <summary>
    /// Returns a grayscale image owned by the caller. View 0 is the raw ink crop; view 1 thresholds
    /// it (or its line strip) and strips a circle ring; view 2 gives circles their
    /// number-over-suffix layout and other multi-line cells a thresholded strip of their lines.
    /// </summary>
    private static Mat PrepareView(Mat image, Candidate candidate, int view,
        out double? split, out bool suffix)
    {
        split = null;
        suffix = false;
        var cell = candidate.Ink;
        if (view == 2 && candidate.Circle)
        {
            var prepared = PrepareCircleParts(image, cell, out var preparedSplit, out suffix);
            split = preparedSplit;
            return prepared;
        }
        // Line strips are used for view 2 always, and for view 1 only when the lines fit side by
        // side.
        if (view >= 1 && !candidate.Circle && candidate.Lines.Length >= 2 &&
            (view == 2 || candidate.Lines.Sum(r => r.Width + 12) <= candidate.Lines.Max(r => r.Height) * 12))
        {
            var tallest = candidate.Lines.Max(r => r.Height);
            var horizontal = candidate.Lines.Sum(r => r.Width + 12) <= tallest * 12;
            var stripWidth = horizontal ? candidate.Lines.Sum(r => r.Width + 12) + 16 : candidate.Lines.Max(r => r.Width) + 16;
            var stripHeight = horizontal ? tallest + 16 : candidate.Lines.Sum(r => r.Height + 16) + 16;
            using var band = new Mat(stripHeight, stripWidth, image.Type(), Scalar.White);
            var offsetX = 8;
            var offsetY = 8;
            foreach (var line in candidate.Lines)
            {
                using var glyphs = new Mat(image, line);
                using var destination = new Mat(band, new Rect(offsetX, offsetY, line.Width, line.Height));
                glyphs.CopyTo(destination);
                if (horizontal)
                {
                    offsetX += line.Width + 12;
                }
                else
                {
                    offsetY += line.Height + 16;
                }
            }
            var gray = new Mat();
            if (band.Channels() == 1) band.CopyTo(gray);
            else Cv2.CvtColor(band, gray, ColorConversionCodes.BGR2GRAY);
            // Only view 2 of a strip is binarized; view 1 stays gray.
            if (view == 2) Cv2.Threshold(gray, gray, 0, 255, ThresholdTypes.Otsu);
            return gray;
        }
        using var region = new Mat(image, cell);
        var grayRegion = new Mat();
        if (region.Channels() == 1) region.CopyTo(grayRegion);
        else Cv2.CvtColor(region, grayRegion, ColorConversionCodes.BGR2GRAY);
        // For a circle's view 1 the glyph is copied out, the whole circle box is painted white,
        // and the glyph is pasted back, leaving the number without its ring.
        if (view == 1 && candidate.Circle && FindCircleGlyph(image, cell) is { } transplanted)
        {
            using var glyphArea = new Mat(grayRegion, new Rect(
                transplanted.Glyph.X - cell.X, transplanted.Glyph.Y - cell.Y,
                transplanted.Glyph.Width, transplanted.Glyph.Height)).Clone();
            Cv2.Rectangle(grayRegion, new Rect(
                transplanted.Circle.X - cell.X, transplanted.Circle.Y - cell.Y,
                transplanted.Circle.Width, transplanted.Circle.Height), Scalar.White, -1);
            using var preservedDestination = new Mat(grayRegion, new Rect(
                transplanted.Glyph.X - cell.X, transplanted.Glyph.Y - cell.Y,
                transplanted.Glyph.Width, transplanted.Glyph.Height));
            glyphArea.CopyTo(preservedDestination);
        }
        // View 0 stays gray; view 1 is Otsu binarized.
        if (view == 1) Cv2.Threshold(grayRegion, grayRegion, 0, 255, ThresholdTypes.Otsu);
        return grayRegion;
    }

    /// <summary>
    /// Marks cells abnormal when the candidate tests find missing ink but no recognition is run;
    /// circled codes and empty cells are not flagged.
    /// </summary>
    internal static void ApplyCoverageWarnings(Mat image, ComplexTableGrid grid)
    {
        foreach (var candidate in FindCandidates(image, grid, CancellationToken.None))
        {
            var cell = candidate.Cell;
            if (candidate.Strong || candidate.SingleCharacterBox)
            {
                if (!candidate.Circle && !string.IsNullOrWhiteSpace(cell.Text))
                {
                    cell.IsAbnormal = true;
                    // The message is appended only once, so repeated calls do not duplicate it.
                    if (!cell.Error.Contains("原图疑似漏字，文字置信度不代表内容完整度;", StringComparison.Ordinal))
                        cell.Error += "原图疑似漏字，文字置信度不代表内容完整度;";
                }
            }
        }
    }

    /// <summary>
    /// Reconciles two whole-code readings of a circled cell into one code, or null on any
    /// disagreement. A reading may be the circled form or its numeric form; e.g. "③-2" also accepts
    /// "3-2".
    /// </summary>
    internal static string? ResolveCircle(Mat image, Rect source, string first, string second, string? innerText)
    {
        var left = Normalize(first);
        var right = Normalize(second);
        // First reading that is already a code is treated as the visible one.
        var visible = new[] { left, right }.FirstOrDefault(CircledCodeRecovery.IsCode);
        var digits = Normalize(innerText ?? string.Empty);
        var hasValue = int.TryParse(digits, out var value) && value is >= 1 and <= 20;
        if (visible is not null)
        {
            // First character's offset from U+2460 gives the number, so ① yields 1.
            var visibleValue = visible[0] - '\u2460' + 1;
            var canonical = visibleValue.ToString(CultureInfo.InvariantCulture) + visible[1..];
            // Both readings must match the code or its numeric form, and a parsed inner number,
            // when present, must equal it.
            if ((left != visible && left != canonical) || (right != visible && right != canonical) ||
                (hasValue && visibleValue != value)) return null;
            return visible;
        }
        // Without a circled reading, both must be identical digit runs of up to six digits
        // starting with the inner number; e.g. "312" with inner "3" is rebuilt with suffix "12".
        if (!hasValue || left != right || !Regex.IsMatch(left, @"^\d{1,6}$") ||
            !left.StartsWith(digits, StringComparison.Ordinal)) return null;
        return RebuildCircleFromNumeric(image, source, left, digits, value);
    }

    /// <summary>
    /// Rebuilds a circled code from its number and expected suffix, accepting it only if the
    /// components right of the circle match the suffix; e.g. value 3, suffix "12" needs two
    /// separate digit-sized marks and returns "③12".
    /// </summary>
    private static string? RebuildCircleFromNumeric(Mat image, Rect source, string left, string digits, int value)
    {
        if (FindCircleGlyph(image, source) is not { } glyphGeometry) return null;
        var circle = glyphGeometry.Circle;
        var innerGlyph = glyphGeometry.Glyph;
        // Gap starts just past the circle; if nothing lies right of it, suffixCount stays 0 and
        // only an empty suffix passes.
        var gapStart = Math.Min(source.Right, circle.Right + 1);
        var suffixCount = 0;
        if (gapStart < source.Right)
        {
            using var gap = new Mat(image, new Rect(gapStart, source.Top, source.Right - gapStart, source.Height));
            using var gray = new Mat();
            using var binary = new Mat();
            using var labels = new Mat();
            using var stats = new Mat();
            using var centroids = new Mat();
            if (gap.Channels() == 1) gap.CopyTo(gray);
            else Cv2.CvtColor(gap, gray, ColorConversionCodes.BGR2GRAY);
            Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
            // Label 0 is background, so components run from 1; specks under 3 px are ignored and
            // the rest are sorted left to right.
            var count = Cv2.ConnectedComponentsWithStats(binary, labels, stats, centroids);
            var glyphs = Enumerable.Range(1, count - 1)
                .Where(i => stats.At<int>(i, (int)ConnectedComponentsTypes.Area) >= 3)
                .Select(i => new Rect(
                    stats.At<int>(i, (int)ConnectedComponentsTypes.Left),
                    stats.At<int>(i, (int)ConnectedComponentsTypes.Top),
                    stats.At<int>(i, (int)ConnectedComponentsTypes.Width),
                    stats.At<int>(i, (int)ConnectedComponentsTypes.Height)))
                .OrderBy(r => r.Left).ToArray();
            // Dash shapes are only accepted when the expected suffix contains a hyphen.
            var allowsDash = left[digits.Length..].Contains('-');
            var previousRight = -1;
            foreach (var glyph in glyphs)
            {
                // A dash is at least twice as wide as tall, at most 30% of the inner glyph height
                // and at least 15% of it long.
                var isDash = allowsDash && glyph.Width >= glyph.Height * 2 &&
                             glyph.Height <= innerGlyph.Height * 0.3 && glyph.Width >= innerGlyph.Height * 0.15;
                // Any other component must be at least 60% of the inner glyph height and not wider
                // than 1.2× its height.
                if (!isDash && (glyph.Height < innerGlyph.Height * 0.6 || glyph.Width > glyph.Height * 1.2)) return null;
                // Components starting at or after the previous right edge begin a new character,
                // whose dash or non-dash shape must match the expected suffix at that position.
                if (allowsDash && glyph.Left >= previousRight)
                {
                    var expectedSuffix = left[digits.Length..];
                    if (suffixCount >= expectedSuffix.Length || expectedSuffix[suffixCount] == '-' != isDash) return null;
                }
                // Horizontally overlapping components merge into the same character.
                if (glyph.Left >= previousRight) suffixCount++;
                previousRight = Math.Max(previousRight, glyph.Right);
            }
        }
        var suffix = left[digits.Length..];
        // Suffix length must equal the counted characters.
        if (suffix.Length != suffixCount) return null;
        return (char)(0x2460 + value - 1) + suffix;
    }

    /// <summary>
    /// Combines whole-code votes with the split number/suffix reading. With two votes,
    /// ResolveCircle gives a first answer; a parts reading then rebuilds the code from the glyphs,
    /// and every vote and the first answer must agree with it. Result confidence is the lowest
    /// involved.
    /// </summary>
    internal static (string Result, double Confidence)? ResolveCircleVotes(Mat image, Rect source,
        IReadOnlyList<(string Text, double Confidence)> whole,
        (string Plain, string WithSuffix, double Confidence)? parts)
    {
        if (whole.Count == 0) return null;
        // A single vote cannot resolve by itself; it needs the parts reading.
        var resolved = whole.Count == 2
            ? ResolveCircle(image, source, whole[0].Text, whole[1].Text, parts?.Plain!) : null;
        if (parts is { } p)
        {
            var plain = Normalize(p.Plain);
            var suffix = Normalize(p.WithSuffix);
            // Number must be 1–20 and the suffix up to four digits, optionally a hyphen and up to
            // four more.
            if (!int.TryParse(plain, out var value) || value is < 1 or > 20 ||
                !Regex.IsMatch(suffix, @"^\d{0,4}(?:-\d{1,4})?$")) return null;
            var numericCode = plain + suffix;
            var rebuilt = RebuildCircleFromNumeric(image, source, numericCode, plain, value);
            // Every vote must equal the numeric code or its circled rebuild.
            if (rebuilt is null || whole.Any(v => Normalize(v.Text) != numericCode && Normalize(v.Text) != rebuilt)) return null;
            if (resolved is not null && resolved != rebuilt) return null;
            resolved = rebuilt;
        }
        if (resolved is null) return null;
        var confidence = whole.Min(v => v.Confidence);
        if (parts is not null) confidence = Math.Min(confidence, parts.Value.Confidence);
        return (resolved, confidence);
    }

    /// <summary>
    /// Expects FindCircleGlyph to find a circle in source. Puts the inner number on a white canvas
    /// with 8 px margins and, if ink lies right of the circle, that ink's bounding box below it
    /// after a blank gap, so OCR reads number and suffix as separate lines.
    /// </summary>
    internal static Mat PrepareCircleParts(Mat image, Rect source, out double split, out bool hasSuffix)
    {
        var innerGlyph = FindCircleGlyph(image, source)!.Value.Glyph;
        var suffix = (Rect?)null;
        // Suffix ink is whatever lies between the circle's right edge and the source's right edge.
        var gap = Math.Min(source.Right, FindCircleGlyph(image, source)!.Value.Circle.Right + 1);
        if (gap < source.Right)
        {
            var gapRegion = new Rect(gap, source.Top, source.Right - gap, source.Height);
            using var gapImage = new Mat(image, gapRegion);
            using var gray = new Mat();
            using var ink = new Mat();
            using var points = new Mat();
            if (gapImage.Channels() == 1) gapImage.CopyTo(gray); else Cv2.CvtColor(gapImage, gray, ColorConversionCodes.BGR2GRAY);
            Cv2.Threshold(gray, ink, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
            Cv2.FindNonZero(ink, points);
            if (!points.Empty())
            {
                var box = Cv2.BoundingRect(points);
                suffix = new Rect(gapRegion.X + box.X, gapRegion.Y + box.Y, box.Width, box.Height);
            }
        }
        hasSuffix = suffix is not null;
        // Gap is as tall as the taller of the two parts, keeping the lines clearly apart.
        var gapHeight = Math.Max(innerGlyph.Height, suffix?.Height ?? 0);
        var height = 16 + innerGlyph.Height + (hasSuffix ? gapHeight + suffix!.Value.Height : 0);
        var width = 16 + Math.Max(innerGlyph.Width, suffix?.Width ?? 0);
        using var canvas = new Mat(height, width, image.Type(), Scalar.White);
        using (var dividedPaint = new Mat(image, innerGlyph))
        using (var destination = new Mat(canvas, new Rect(8, 8, innerGlyph.Width, innerGlyph.Height))) dividedPaint.CopyTo(destination);
        if (suffix is { } suffixRectangle)
        {
            using var area = new Mat(image, suffixRectangle);
            using var destination = new Mat(canvas, new Rect(8, 8 + innerGlyph.Height + gapHeight, suffixRectangle.Width, suffixRectangle.Height));
            area.CopyTo(destination);
        }
        // Split is the fraction of canvas height at the middle of the blank gap between number and
        // suffix; e.g. inner glyph height 30, suffix 28, gapHeight 30, height 16+30+30+28=104, split
        // (8+30+15)/104 ≈ 0.51.
        split = hasSuffix ? (8 + innerGlyph.Height + gapHeight / 2.0) / height : 1.0;
        var prepared = new Mat();
        if (canvas.Channels() == 1) canvas.CopyTo(prepared); else Cv2.CvtColor(canvas, prepared, ColorConversionCodes.BGR2GRAY);
        return prepared;
    }

    /// <summary>
    /// Splits confident words of the parts view at the divider recorded by PrepareCircleParts. Null
    /// if any word is below 0.9, a word crosses the divider while a suffix exists, or the upper or
    /// lower part is missing or unexpected.
    /// </summary>
    internal static (string Plain, string WithSuffix, double Confidence)? ReadCircleParts(
        IEnumerable<OcrWord> words, Rect paint, double split, bool hasSuffix)
    {
        var all = words.ToArray();
        // The split is a fraction of canvas height; uniform scaling into the slot preserves it.
        // With no suffix it is 1.0, so the divider sits at the bottom.
        var divider = paint.Y + paint.Height * split;
        if (all.Length == 0 || all.Any(w => !w.HasConfidence || !double.IsFinite(w.Confidence) ||
                                            w.Confidence is < 0.9 or > 1 ||
                                            hasSuffix && w.BoundingBox.Top < divider && w.BoundingBox.Bottom > divider))
            return null;
        // Words whose centre lies above the divider form the number; the rest form the suffix.
        var plain = all.Where(w => w.BoundingBox.Y + w.BoundingBox.Height / 2.0 < divider).ToArray();
        var suffix = all.Except(plain).ToArray();
        if (plain.Length == 0 || (hasSuffix ? suffix.Length == 0 : suffix.Length != 0)) return null;
        var plainText = Normalize(OcrTextLines.Compose(plain));
        var suffixText = Normalize(OcrTextLines.Compose(suffix));
        return (plainText, suffixText, all.Min(w => w.Confidence));
    }

    /// <summary>
    /// True when OCR word boxes, grown 2 px, cover all but at most 15% of the ink in a view's
    /// content rectangle; a view with no ink fails.
    /// </summary>
    private static bool ExplainsInk(Mat montage, Rect paint, IEnumerable<OcrWord> words)
    {
        using var view = new Mat(montage, paint);
        using var gray = new Mat();
        using var uncovered = new Mat();
        Cv2.CvtColor(view, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.Threshold(gray, uncovered, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        var before = Cv2.CountNonZero(uncovered);
        foreach (var word in words)
        {
            var coveredWord = word.BoundingBox;
            var clipped = new Rect(coveredWord.X - paint.X - 2, coveredWord.Y - paint.Y - 2,
                coveredWord.Width + 4, coveredWord.Height + 4) & new Rect(0, 0, uncovered.Width, uncovered.Height);
            if (clipped.Width > 0 && clipped.Height > 0) Cv2.Rectangle(uncovered, clipped, Scalar.Black, -1);
        }
        return before > 0 && Cv2.CountNonZero(uncovered) <= before * 0.15;
    }

    /// <summary>
    /// Drops whitespace and applies NFKC per character, so fullwidth "１２" becomes "12"; circled
    /// numbers U+2460–U+2473 are kept as-is because NFKC would turn ① into "1".
    /// </summary>
    private static string Normalize(string text) => string.Concat(text.Where(c => !char.IsWhiteSpace(c))
        .Select(c => c is >= (char)0x2460 and <= (char)0x2473
            ? c.ToString()
            : c.ToString().Normalize(NormalizationForm.FormKC)));

    /// <summary>
    /// Ink is the source ink rectangle in image coordinates; Lines are band boxes in image
    /// coordinates; MinimumCharacters is the normalized length of the current text.
    /// </summary>
    private sealed record Candidate(TableCell Cell, Rect Ink, bool Circle, Rect[] Lines,
        int MinimumCharacters, bool Strong, bool SingleCharacterBox, bool LocalSingleProbe,
        bool UncertainMultiline);
}
