/*
 * Re-reads the image under small single-symbol table cells to correct or flag OCR readings of "1",
 * slashes, "一" and dashes. Apply first checks each eligible cell against the one ink blob that
 * Measure finds under it. It rewrites a slash or "1" whose slant disagrees with the stroke, and
 * otherwise only flags the cell. It then runs the two recovery passes over the same array, in
 * order. Those passes learn slash and dash geometry from other cells in the same table, and change
 * a cell only when at least three similar peers back it. Every change clears HasConfidence and
 * goes through Review, which sets IsAbnormal and appends a ";"-terminated reason to Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using ImageMeasurement = (OpenCvSharp.Rect Ink, char? Symbol, bool IsHorizontalStroke, bool IsVerticalStroke);

namespace BatchTableRecognition.Core.ImageProcessing;

internal static class SingleSymbolImageValidator
{
    // OCR 字库偶尔会把黑色竖线或类似占位符读成单个 "1"/"一"。
    // 在已经拆 grid 后重新观察单元格线条：独立斜线支持重建左右斜线，独立横线支持补回破折号，
    // 中文“一”与重复占位横线相近时提示复核。
    internal static void Apply(Mat image, IEnumerable<TableCell> cells)
    {
        // The sequence is materialized once so every pass sees the same cell objects, including
        // text already changed by earlier steps.
        var cellArray = cells.ToArray();
        foreach (var cell in cellArray)
        {
            var text = cell.Text.Trim();
            // Only a one-character text from this set qualifies, in an unreviewed 1x1 cell with no
            // diagonal header and at most one single-character word that is not a split char.
            if (text.Length != 1 || !"1/\\一—".Contains(text[0]) ||
                cell.IsReviewed || cell.HasDiagonalHeader || cell.RowSpan != 1 || cell.ColumnSpan != 1 || cell.Words.Count > 1 ||
                cell.Words.Any(w => w.IsSplitChar || w.Text.Trim().Length != 1))
            {
                continue;
            }

            // A null measurement means the cell lacks exactly one usable ink component, so nothing
            // is judged.
            var measurement = Measure(image, cell.BoundingBox);
            if (measurement is null) continue;
            if (cell.Words.Count == 1)
            {
                var intersection = measurement.Value.Ink & cell.Words[0].BoundingBox;
                // The OCR word box must cover at least half the ink area, so the blob is really
                // the recognised glyph; e.g. 4x20 ink needs at least 40 shared pixels. The long
                // casts keep the products from overflowing.
                if ((long)intersection.Width * intersection.Height < (long)measurement.Value.Ink.Width * measurement.Value.Ink.Height * 0.5)
                {
                    continue;
                }
            }
            var detected = measurement.Value.Symbol;
            // Only a slash or "1" is rewritten, and only when the slant gives the other character;
            // e.g. "1" over a stroke with negative slope becomes "/". The continue skips the
            // softer flags below.
            if (detected is not null && text[0] is '/' or '1' or '\\' && text[0] != detected)
            {
                Review(cell, $"已按原图斜笔画将“{text}”校正为“{detected}”，请复核");
                cell.Text = detected.Value.ToString();
                cell.HasConfidence = false;
                continue;
            }
            // These branches keep the OCR text and only flag it, covering a horizontal "1", a
            // vertical slash, or "一"/"—" drawn as a slant.
            if (text == "1" && measurement.Value.IsHorizontalStroke)
                Review(cell, "原图为横笔画，可能是“一”或“—”，保留原识别结果，请复核");
            else if (text is "/" or "\\" && measurement.Value.IsVerticalStroke)
                Review(cell, "原图更接近竖笔画，斜线与数字1需复核");
            else if ((text == "—" || text == "一") && detected is not null)
                Review(cell, "原图为斜笔画，保留原中文或横线识别结果，请复核");
        }
        // Runs after the loop so slash cells corrected above can serve as peers, and so the slant
        // flag added above to "一"/"—" cells can be removed when such a cell is recovered.
        RecoverDiagonalSymbols(image, cellArray);
        RecoverHorizontalPlaceholders(image, cellArray);
    }

    /// <summary>
    /// Like Apply's filter, but it also admits cells with no words and does not look at the text.
    /// </summary>
    private static bool SymbolCell(TableCell cell) => !cell.IsReviewed && !cell.HasDiagonalHeader
        && cell.RowSpan == 1 && cell.ColumnSpan == 1 && cell.Words.Count <= 1 && !cell.Words.Any(w => w.IsSplitChar || w.Text.Trim().Length != 1);

    /// <summary>
    /// Ink is in image coordinates, and Symbol is the slant Measure detected.
    /// </summary>
    private readonly record struct SlashEvidence(TableCell Cell, Rect Ink, char Symbol);

    private static bool MatchesSlash(SlashEvidence peer, TableCell cell, Rect ink, char symbol)
    {
        var cellRect = cell.BoundingBox;
        var peerRect = peer.Cell.BoundingBox;
        // A peer matches when it has the same symbol, a height of 0.7 to 1.4 times the peer's, a
        // width of 0.5 to 2 times, and an ink centre within 0.15 of the peer's relative position
        // inside its own cell. For example, a peer 20 pixels tall admits heights from 14 to 28.
        return peer.Symbol == symbol && ink.Height >= peer.Ink.Height * 0.7 && ink.Height <= peer.Ink.Height * 1.4
            && ink.Width >= peer.Ink.Width * 0.5 && ink.Width <= peer.Ink.Width * 2
            && Math.Abs((ink.X + ink.Width / 2.0 - cellRect.X) / cellRect.Width - (peer.Ink.X + peer.Ink.Width / 2.0 - peerRect.X) / peerRect.Width) < 0.15
            && Math.Abs((ink.Y + ink.Height / 2.0 - cellRect.Y) / cellRect.Height - (peer.Ink.Y + peer.Ink.Height / 2.0 - peerRect.Y) / peerRect.Height) < 0.15;
    }

    private static bool HasSlashSupport(List<SlashEvidence> peers, TableCell cell, Rect ink, char symbol)
    {
        // The cell never supports itself. At least three matches are required, and either one of
        // them is in the same column or they span two or more columns.
        var support = peers.Where(p => !ReferenceEquals(p.Cell, cell) && MatchesSlash(p, cell, ink, symbol)).ToArray();
        return support.Length >= 3
            ? support.Any(p => p.Cell.ColumnIndex == cell.ColumnIndex) || support.Select(p => p.Cell.ColumnIndex).Distinct().Count() >= 2
            : false;
    }

    /// <summary>
    /// Ink that reaches into another cell's box is treated as shared, for example a rule line, and
    /// is not used as evidence.
    /// </summary>
    private static bool OverlapsOtherCell(TableCell[] cells, TableCell owner, Rect ink) => cells.Where(c => !ReferenceEquals(c, owner)).Any(c =>
        ((c.BoundingBox & ink).Width > 0 && (c.BoundingBox & ink).Height > 0));

    private static void RecoverDiagonalSymbols(Mat image, TableCell[] cells)
    {
        // The list grows during the second pass, so recovered "一" cells can support later cells
        // and the third pass.
        var slashPeers = new List<SlashEvidence>();
        // First trust already-isolated slash cells to derive the table's own local slash geometry.
        foreach (var c in cells.Where(c => SymbolCell(c) && c.Words.Count == 1 && c.Text.Trim() is "/" or @"\" && "1/\\".Contains(c.Words[0].Text.Trim())))
        {
            var measured = Measure(image, c.BoundingBox);
            // A cell becomes a peer only if its measured slant agrees with its OCR text, its word
            // covers the ink, and its ink stays inside its own box.
            if (measured?.Symbol is { } detected && detected.ToString() == c.Text.Trim() && HasInkOverlap(c, measured.Value.Ink) && !OverlapsOtherCell(cells, c, measured.Value.Ink))
                slashPeers.Add(new(c, measured.Value.Ink, detected));
        }

        foreach (var c in cells.Where(c => SymbolCell(c) && c.Words.Count == 1 && c.Text.Trim() is "一" or "—" && c.Words[0].Text.Trim() == c.Text.Trim()))
        {
            var measured = Measure(image, c.BoundingBox);
            if (measured?.Symbol is not { } detected) continue;
            if (HasInkOverlap(c, measured.Value.Ink) && !OverlapsOtherCell(cells, c, measured.Value.Ink) && HasSlashSupport(slashPeers, c, measured.Value.Ink, detected))
            {
                var original = c.Text.Trim();
                // This removes the slant flag Apply added to this cell, since the text is now
                // corrected; the trailing ";" matches Review's terminator.
                c.Error = c.Error.Replace("原图为斜笔画，保留原中文或横线识别结果，请复核;", "");
                c.Text = detected.ToString();
                c.HasConfidence = false;
                Review(c, $"已按独立斜笔画及同表符号证据将“{original}”校正为“{detected}”，请复核");
                slashPeers.Add(new(c, measured.Value.Ink, detected));
            }
        }

        // Third pass: empty, wordless cells where OCR missed a slash that the image still shows.
        foreach (var c in cells.Where(c => SymbolCell(c) && c.Words.Count == 0 && string.IsNullOrWhiteSpace(c.Text)))
        {
            var measured = Measure(image, c.BoundingBox);
            if (measured?.Symbol is not { } symbol) continue;
            if (HasSlashSupport(slashPeers, c, measured.Value.Ink, symbol) && !OverlapsOtherCell(cells, c, measured.Value.Ink))
            {
                c.Text = symbol.ToString();
                c.IsEmptyValue = false;
                c.HasConfidence = false;
                // The empty-value marker is stripped from Error because IsEmptyValue is cleared on
                // the line above.
                c.Error = c.Error.Replace("空值;", "");
                Review(c, $"OCR漏字，已按独立斜笔画及同表符号证据补回“{symbol}”，请复核");
            }
        }
    }


    private static void RecoverHorizontalPlaceholders(Mat image, TableCell[] cells)
    {
        // Placeholder dashes usually occupy a separate, otherwise empty descendant line cell.
        // Accept only a wide/flat stroke that reaches the cell's interior; never touch glyph-bearing cells.
        var candidates = cells.Where(c => !c.IsReviewed && !c.HasDiagonalHeader && c.RowSpan == 1 && c.RowIndex > 0
            && (string.IsNullOrWhiteSpace(c.Text) && c.Words.Count == 0 || c.Text.Trim() is "—" or "–" or "-" || IsStandaloneChineseStroke(c)))
            .Select(c => (c, Measure: Measure(image, c.BoundingBox)))
            .Where(p => p.Measure is { IsHorizontalStroke: true, Ink: { Width: >= 12 } ink }
                && ink.Width >= ink.Height * 8 && ink.Height <= Math.Max(3, ink.Width * 0.12)
                && Math.Abs(ink.X + ink.Width / 2.0 - p.c.BoundingBox.X - p.c.BoundingBox.Width / 2.0) < p.c.BoundingBox.Width * 0.15
                && Math.Abs(ink.Y + ink.Height / 2.0 - p.c.BoundingBox.Y - p.c.BoundingBox.Height / 2.0) < p.c.BoundingBox.Height * 0.2)
            // Text inside the cell may touch the flattened bounds; context decides whether
            // the confirmed stroke is a missing placeholder or, e.g., a block-word fragment.
            .Where(p => !IsStandaloneChineseStroke(p.c) || HasInkOverlap(p.c, p.Measure!.Value.Ink))
            .ToArray();
        // Only empty candidates are filled, and only when their ink touches no other cell and the
        // stroke shape repeats elsewhere in the table.
        foreach (var candidate in candidates.Where(p => string.IsNullOrWhiteSpace(p.c.Text)))
        {
            var ink = candidate.Measure!.Value.Ink;
            if (!cells.Where(c => !ReferenceEquals(c, candidate.c)).Any(c => (c.BoundingBox & ink).Width > 0 && (c.BoundingBox & ink).Height > 0)
                && ContainsRepeatedStrokeShape(cells, candidates, ink))
            {
            candidate.c.Text = "—"; candidate.c.IsEmptyValue = false; candidate.c.HasConfidence = false;
            candidate.c.Error = candidate.c.Error.Replace("空值;", "");
            Review(candidate.c, "OCR漏掉独立横线，已按重复占位线样式补回“—”；与中文“一”字形可能相同，请复核");
            }
        }
        // A real standalone land-description dash is usually represented as Chinese “一”.
        // Visual no-text handling is not enough: without a matching repeated stroke shape,
        // retain the OCR character as reviewable original ink.
        foreach (var candidate in candidates.Where(p => IsStandaloneChineseStroke(p.c)))
        {
            var ink = candidate.Measure!.Value.Ink;
            if (ContainsRepeatedStrokeShape(cells, candidates, ink))
                Review(candidate.c, "独立“一”的原图与同表占位横线相近，已保留原文，请复核是否为“—”");
        }
    }

    private static bool IsStandaloneChineseStroke(TableCell cell) =>
        cell.Text.Trim() == "一" && cell.Words.Count == 1 && !cell.Words[0].IsSplitChar && cell.Words[0].Text.Trim() == "一";

    /// <summary>
    /// The candidate list includes the stroke being tested, so two other similar strokes are enough
    /// to reach three. Similar means a width of 0.8 to 1.25 times and a height of 0.5 to 2 times.
    /// One column must hold two of these strokes along with at least two cells whose text has two
    /// or more characters, including a CJK ideograph in U+4E00 to U+9FFF.
    /// </summary>
    private static bool ContainsRepeatedStrokeShape(TableCell[] cells, IEnumerable<(TableCell c, ImageMeasurement? Measure)> candidates, Rect ink) =>
        candidates.Where(p => p.Measure!.Value.Ink.Width >= ink.Width * 0.8 && p.Measure!.Value.Ink.Width <= ink.Width * 1.25
            && p.Measure!.Value.Ink.Height >= ink.Height * 0.5 && p.Measure!.Value.Ink.Height <= ink.Height * 2)
            .ToArray() is { Length: >= 3 } shapes
            && shapes.GroupBy(p => p.c.ColumnIndex).Any(group => group.Count() >= 2
                && cells.Count(c => c.ColumnIndex == group.Key && c.Text.Trim().Length >= 2 && c.Text.Any(ch => ch >= '\u4e00' && ch <= '\u9fff')) >= 2);

    private static bool HasInkOverlap(TableCell cell, Rect ink)
    {
        // This reads Words[0], so callers must make sure the cell has a word, as their filters do.
        var intersection = ink & cell.Words[0].BoundingBox;
        return (double)intersection.Width * intersection.Height >= (double)ink.Width * ink.Height * 0.5;
    }

    /// <summary>
    /// The ";" terminator is what the Replace calls elsewhere rely on to remove a single reason.
    /// </summary>
    private static void Review(TableCell cell, string reason) { cell.IsAbnormal = true; cell.Error += reason + ";"; }

    private static ImageMeasurement? Measure(Mat image, Rect cell)
    {
        // The box is clipped to the image, and cells narrower than 10, shorter than 12 or larger
        // than 500 pixels are rejected.
        cell &= new Rect(0, 0, image.Width, image.Height);
        if (cell.Width < 10 || cell.Height < 12 || cell.Width > 500 || cell.Height > 500) return null;
        // The 3-pixel inset on each side keeps grid lines out of the probe; for example, a 40x30
        // cell gives a 34x24 probe.
        var probe = new Rect(cell.X + 3, cell.Y + 3, cell.Width - 6, cell.Height - 6);
        using var roi = new Mat(image, probe);
        using var gray = new Mat();
        if (roi.Channels() == 1) roi.CopyTo(gray); else Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
        using var binary = new Mat();
        // On a dark background (mean below 127) the ink is bright, so Binary keeps it as
        // foreground; otherwise BinaryInv does. Otsu picks the threshold level.
        Cv2.Threshold(gray, binary, 0, 255, (Cv2.Mean(gray).Val0 < 127 ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv) | ThresholdTypes.Otsu);
        using var labels = new Mat(); using var stats = new Mat(); using var centroids = new Mat();
        int n = Cv2.ConnectedComponentsWithStats(binary, labels, stats, centroids, PixelConnectivity.Connectivity8);
        var glyphs = new List<(int Label, Rect Box, int Area)>();
        // Label 0 is the background, and components under 3 pixels count as noise. Any component
        // spanning 80% of the probe's width or height rejects the whole cell.
        for (int label = 1; label < n; label++)
        {
            int area = stats.At<int>(label, (int)ConnectedComponentsTypes.Area);
            if (area >= 3)
            {
                var box = new Rect(stats.At<int>(label, (int)ConnectedComponentsTypes.Left), stats.At<int>(label, (int)ConnectedComponentsTypes.Top), stats.At<int>(label, (int)ConnectedComponentsTypes.Width), stats.At<int>(label, (int)ConnectedComponentsTypes.Height));
                if (box.Width >= probe.Width * .8 || box.Height >= probe.Height * .8) return null;
                glyphs.Add((label, box, area));
            }
        }
        if (glyphs.Count != 1) return null;
        var (glyphLabel, rect, _) = glyphs[0];
        var ink = new Rect(probe.X + rect.X, probe.Y + rect.Y, rect.Width, rect.Height);
        // A stroke counts as horizontal when it is at least 6 pixels wide and at least 4 times as
        // wide as it is tall.
        bool horizontal = rect.Width >= 6 && !(rect.Width < rect.Height * 4);
        // Blobs under 7 pixels tall are too short to fit a slant, so no symbol is reported.
        if (rect.Height < 7) return (ink, null, horizontal, false);

        var rows = new List<(double CenterX, double Y, int Width)>();
        for (int y = 0; y < rect.Height; y++)
        {
            double sum = 0; int count = 0, first = -1, last = -1;
            // For each row, this records the mean x of the glyph's pixels and the span from its
            // first to its last pixel.
            for (int x = 0; x < rect.Width; x++) if (labels.At<int>(rect.Y + y, rect.X + x) == glyphLabel) { sum += x; count++; if (first < 0) first = x; last = x; }
            if (count > 0) rows.Add((sum / count, y, last - first + 1));
        }
        // Rows without pixels must stay under 10% of the height, so a broken stroke is rejected.
        if (rows.Count < rect.Height * .9) return null;
        double mx = rows.Average(p => p.CenterX), my = rows.Average(p => p.Y);
        double denominator = rows.Sum(p => (p.Y - my) * (p.Y - my));
        if (denominator <= 0) return null;
        // This is a least-squares slope of x against y. Image y grows downward, so a negative
        // slope leans like "/".
        double slope = rows.Sum(p => (p.Y - my) * (p.CenterX - mx)) / denominator;
        double rmse = Math.Sqrt(rows.Average(p => Math.Pow(p.CenterX - mx - slope * (p.Y - my), 2)));
        // Require real directional movement. A small OCR/image tilt over a tall tally stroke
        // must remain "1"; an explicit oblique "/" or "\" has a clear center-line slope.
        bool oblique = Math.Abs(slope) >= .26 && Math.Abs(slope) <= 1.25 && Math.Abs(slope) * (rect.Height - 1) >= 2.2 && rmse <= Math.Max(.45, rect.Height * .025)
            && rows.Max(p => p.Width) <= Math.Max(2.5, rect.Height * .22);
        // A stroke counts as vertical when its slope is nearly zero and it is at least twice as
        // tall as it is wide.
        bool vertical = Math.Abs(slope) <= .15 && rect.Height >= rect.Width * 2;
        return (ink, oblique ? (slope < 0 ? '/' : '\\') : null, horizontal, vertical);
    }
}
