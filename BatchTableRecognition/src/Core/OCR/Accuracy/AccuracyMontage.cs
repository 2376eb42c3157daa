/*
 * Packs image crops into square white contact sheets and maps OCR results on those sheets back to
 * the cell each crop came from. Build places crops left to right in rows and starts a new sheet
 * when one fills, recording for each placement a slot with the cell id, source rectangle, sheet
 * rectangle and scale factors. RetainSlots blanks the slots a predicate rejects, on a copy. Map
 * takes words recognised on a sheet and returns them per cell id, using the same slots Build
 * produced.
 */
using BatchTableRecognition.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR.Accuracy;

public static class AccuracyMontage
{
    /// <summary>
    /// Lazy iterator, so nothing here (including the argument check) runs until the caller
    /// enumerates. Each yielded sheet owns a cloned Mat that the caller must dispose; the working
    /// canvas is disposed per sheet.
    /// </summary>
    public static IEnumerable<AccuracySheet> Build(Mat source, IReadOnlyList<AccuracyCrop> crops, int maximumSide = 2048, double scale = 2)
    {
        // An empty source yields no sheets and returns before the range check, so bad arguments go
        // unnoticed in that case.
        if (source.Empty())
            yield break;
        if (maximumSide is < 128 or > 4096 || scale is < 1 or > 3 || !double.IsFinite(scale))
            throw new ArgumentOutOfRangeException(nameof(maximumSide));
        int start = 0;
        while (start < crops.Count)
        {
            using Mat sheet = new(maximumSide, maximumSide, MatType.CV_8UC3, Scalar.White);
            var slots = new List<AccuracySlot>();
            // Sheets use a 24 px outer margin and a 24 px gap between crops and rows; right and
            // bottom track the used extent for the final trim.
            int x = 24, y = 24, rowHeight = 0, right = 0, bottom = 0, i = start;
            while (i < crops.Count)
            {
                AccuracyCrop crop = crops[i];
                Rect cropRect = crop.Source & new Rect(0, 0, source.Width, source.Height);
                if (cropRect.Width < 2 || cropRect.Height < 2) { i++; continue; }
                // Upscale by at most scale, but never so far that the crop exceeds the sheet minus
                // both margins. With maximumSide 2048 and scale 2, a 300x100 crop gets min(2,
                // 6.67, 20) = 2 and becomes 600x200; a 1500x80 crop gets 1.333 and becomes
                // 2000x107.
                double effective = Math.Min(scale, Math.Min((maximumSide - 48d) / cropRect.Width, (maximumSide - 48d) / cropRect.Height));
                // A crop that would have to shrink to fit (wider or taller than 2000 px at the
                // default size) is dropped, never placed on any sheet.
                if (effective < 1) { i++; continue; }
                int width = Math.Max(1, (int)Math.Round(cropRect.Width * effective));
                int height = Math.Max(1, (int)Math.Round(cropRect.Height * effective));
                // Row wrap: move back to the left margin and down by the tallest crop in the
                // finished row.
                if (x + width + 24 > maximumSide) { x = 24; y += rowHeight + 24; rowHeight = 0; }
                // The crop that does not fit stays at index i and starts the next sheet; the first
                // crop on a sheet always fits because of the cap above.
                if (y + height + 24 > maximumSide) break;
                using Mat part = new(source, cropRect);
                using Mat resized = new();
                Cv2.Resize(part, resized, new Size(width, height), 0, 0, InterpolationFlags.Cubic);
                using Mat bgr = new();
                if (resized.Channels() == 1) Cv2.CvtColor(resized, bgr, ColorConversionCodes.GRAY2BGR);
                else if (resized.Channels() == 4) Cv2.CvtColor(resized, bgr, ColorConversionCodes.BGRA2BGR);
                else resized.CopyTo(bgr);
                Rect destination = new(x, y, width, height);
                using (Mat slotMat = new(sheet, destination)) bgr.CopyTo(slotMat);
                // Scale factors are recomputed from the rounded size, so they map sheet
                // coordinates back to the source exactly as placed.
                slots.Add(new(crop.CellId, cropRect, destination, (double)width / cropRect.Width, (double)height / cropRect.Height));
                right = Math.Max(right, destination.Right); bottom = Math.Max(bottom, destination.Bottom);
                rowHeight = Math.Max(rowHeight, height); x += width + 24; i++;
            }
            // Only reached once every remaining crop was skipped; i then equals crops.Count and
            // the outer loop ends.
            if (slots.Count == 0) { start = i; continue; }
            // Trims unused white space to the placed extent plus one margin; the Clone makes the
            // result independent of the canvas disposed at the end of the iteration.
            using var cropped = new Mat(sheet, new Rect(0, 0, right + 24, bottom + 24));
            yield return new(cropped.Clone(), slots.ToArray());
            start = i;
        }
    }

    /// <summary>
    /// Returns a new sheet that keeps the slots the predicate accepts and paints every rejected
    /// slot's Content area white; the input sheet and its image are left unchanged.
    /// </summary>
    public static AccuracySheet RetainSlots(AccuracySheet sheet, Func<AccuracySlot, bool> retain)
    {
        // The clone is disposed if the predicate or painting throws, since no sheet will own it.
        Mat image = sheet.Image.Clone();
        try
        {
            var kept = new List<AccuracySlot>();
            foreach (var slot in sheet.Slots)
            {
                if (retain(slot)) kept.Add(slot);
                else using (Mat contaminated = new(image, slot.Content)) contaminated.SetTo(Scalar.White);
            }
            return new(image, kept.ToArray());
        }
        catch { image.Dispose(); throw; }
    }

    /// <summary>
    /// Returns an entry for every slot, keyed by cell id with ordinal comparison; duplicate cell
    /// ids make ToDictionary throw.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<OcrWord>> Map(AccuracySheet sheet, IEnumerable<OcrWord> words)
    {
        var result = sheet.Slots.ToDictionary(s => s.CellId, _ => new List<OcrWord>(), StringComparer.Ordinal);
        var ambiguous = new HashSet<string>(StringComparer.Ordinal);
        foreach (var word in words)
        {
            Rect box = word.BoundingBox;
            // Degenerate boxes and blank text are dropped without affecting any slot.
            if (box.Width <= 0 || box.Height <= 0 || string.IsNullOrWhiteSpace(word.Text)) continue;
            AccuracySlot[] contained = sheet.Slots
                .Where(s => Area(s.Content & box) > 0)
                .ToArray();
            // A word counts only if it touches exactly one slot and at least 95% of its box lies
            // inside it. A 100x20 box with 96x20 inside (0.96) is kept; with 90x20 inside (0.90)
            // every slot it touches is marked ambiguous.
            if (contained.Length != 1 || Area(contained[0].Content & box) / Area(box) < 0.95)
            {
                foreach (AccuracySlot slot in contained) ambiguous.Add(slot.CellId);
                continue;
            }
            AccuracySlot slot2 = contained[0];
            result[slot2.CellId].Add(new()
            {
                Text = word.Text, BoundingBox = box, HasConfidence = word.HasConfidence,
                Confidence = word.Confidence, MinConfidence = word.MinConfidence,
                Variance = word.Variance
            });
        }
        // Ambiguous cells get an empty list even if other words matched them cleanly; the rest are
        // ordered top to bottom, then left to right.
        return result.ToDictionary(x => x.Key, x => ambiguous.Contains(x.Key)
            ? Array.Empty<OcrWord>() : (IReadOnlyList<OcrWord>)x.Value.OrderBy(w => w.BoundingBox.Y).ThenBy(w => w.BoundingBox.X).ToArray(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Negative sides clamp to zero, and the product is taken in double so large rectangles cannot
    /// overflow int.
    /// </summary>
    private static double Area(Rect box) => (double)Math.Max(0, box.Width) * Math.Max(0, box.Height);
}
