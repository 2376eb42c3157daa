/*
 * Fills an empty cell with a single digit when the cell holds exactly one isolated ink blob shaped
 * like a digit and its column already has at least three short numeric entries. Each candidate
 * blob is cut from the binarized cell, enlarged, padded and sent to OCR, either directly or
 * through a session when one is supplied. Only a confident single-digit result is kept, and it is
 * placed at the blob's position on the page.
 */
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services;
using OpenCvSharp;
using System.Diagnostics;

namespace BatchTableRecognition.Core.OCR;

internal static class LocalEmptyDigitRecovery
{
    internal static Task<List<OcrWord>> RecoverAsync(Mat image, IEnumerable<TableCell> cells,
        IOcrEngine engine, CancellationToken token)
        => RecoverWithSessionAsync(image, cells, engine, token, null);

    internal static async Task<List<OcrWord>> RecoverWithSessionAsync(Mat image,
        IEnumerable<TableCell> cells, IOcrEngine engine, CancellationToken token,
        OcrRecoverySession? session)
    {
        var recovered = new List<OcrWord>();
        var all = cells.ToArray();
        int attempts = 0;
        foreach (var cell in all)
        {
            token.ThrowIfCancellationRequested();
            // Besides the review, header, span and fill checks, the column needs three or more
            // single-column cells whose trimmed text is one to three ASCII digits.
            if (cell.IsReviewed || cell.HasDiagonalHeader || cell.RowSpan != 1 || cell.ColumnSpan != 1
                || !TableOcrRecoveryPipeline.CanFillEmptyCell(cell)
                || all.Count(c => c.ColumnIndex == cell.ColumnIndex && c.ColumnSpan == 1
                    && c.Text.Trim().Length is >= 1 and <= 3 && c.Text.Trim().All(ch => ch is >= '0' and <= '9')) < 3)
            {
                continue;
            }
            var bounds = cell.BoundingBox & new Rect(0, 0, image.Width, image.Height);
            if (bounds.Width < 14 || bounds.Height < 18 || bounds.Width > 240 || bounds.Height > 650) continue;
            var inset = new Rect(bounds.X + 3, bounds.Y + 3, bounds.Width - 6, bounds.Height - 6);
            using var sourceCrop = new Mat(image, inset);
            using var gray = new Mat();
            if (sourceCrop.Channels() == 1) sourceCrop.CopyTo(gray);
            else
            {
                // Taking the per-pixel maximum across channels makes any mark that is bright in
                // one channel, such as pure red, light, so only ink that is dark in all channels
                // survives thresholding.
                var channels = Cv2.Split(sourceCrop);
                try { Cv2.Max(channels[0], channels[1], gray); Cv2.Max(gray, channels[2], gray); }
                finally { foreach (var c in channels) c.Dispose(); }
            }
            if (Cv2.Mean(gray).Val0 < 160) continue;
            using var binary = new Mat();
            Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
            using var labels = new Mat();
            using var stats = new Mat();
            using var centroids = new Mat();
            var count = Cv2.ConnectedComponentsWithStats(binary, labels, stats, centroids);
            // Label 0 is the background; components under 3 px of area count as noise.
            var components = Enumerable.Range(1, count - 1)
                .Where(i => stats.At<int>(i, (int)ConnectedComponentsTypes.Area) >= 3).ToArray();
            // Exactly one component must remain; zero or several blobs mean the cell is blank or
            // holds more than a lone digit.
            if (components.Length != 1) continue;
            int c0 = components[0];
            var digit = new Rect(stats.At<int>(c0, (int)ConnectedComponentsTypes.Left), stats.At<int>(c0, (int)ConnectedComponentsTypes.Top),
                stats.At<int>(c0, (int)ConnectedComponentsTypes.Width), stats.At<int>(c0, (int)ConnectedComponentsTypes.Height));
            // Digit shape checks: 7–80 px tall, at least 2 px wide, no wider than 1.3 times its
            // height, no thinner than 1:10, under 70% of the inset in each direction, and centred
            // within 35% of the inset width.
            if (digit.Height < 7 || digit.Height > 80 || digit.Width < 2
                || digit.Width > digit.Height * 1.3 || digit.Height > digit.Width * 10
                || digit.Width >= inset.Width * 0.7
                || digit.Height >= inset.Height * 0.7
                || Math.Abs((digit.X + digit.Width / 2.0) - inset.Width / 2.0) > inset.Width * 0.35)
                continue;
            // Blob box in page coordinates; this also becomes the recovered word's box.
            var source = new Rect(inset.X + digit.X, inset.Y + digit.Y, digit.Width, digit.Height);
            // A blob touching any other cell's box may be that cell's content, so it is left
            // alone.
            if (all.Where(c => !ReferenceEquals(c, cell)).Any(c => (c.BoundingBox & source).Width > 0
                && (c.BoundingBox & source).Height > 0))
                continue;
            // Caps OCR calls at eight per call of this method; the ninth eligible cell ends the
            // loop, whatever the earlier results were.
            if (++attempts > 8) break;
            try
            {
                using var crop = new Mat(binary, digit);
                using var inverted = new Mat();
                // The binary crop has white ink; inverting it gives a dark digit on white.
                Cv2.BitwiseNot(crop, inverted);
                using var sized = new Mat();
                // Scales the digit to at least 64 px tall: height 16 gives 4x, and heights of 64
                // or more stay at 1x.
                var scale = Math.Max(1.0, 64.0 / digit.Height);
                Cv2.Resize(inverted, sized, default, scale, scale, InterpolationFlags.Cubic);
                using var padded = new Mat();
                Cv2.CopyMakeBorder(sized, padded, 24, 24, 32, 32, BorderTypes.Isolated, Scalar.White);
                BatchExecutionScheduler.ThrowIfDispatchStopped();
                var words = session == null
                    ? await engine.RecognizeWithBoxAsync(padded.ImEncode(".png"), token)
                    : await session.RecognizeAsync(padded.ImEncode(".png"), token, false, cell);
                // Anything other than exactly one word with confidence of 0.9 or more skips the
                // cell.
                if (words.Count != 1 || !words[0].HasConfidence || words[0].Confidence < 0.9)
                {
                    continue;
                }
                var text = words[0].Text.Trim();
                // 只补明确的单个数字
                if (text.Length != 1 || !text.All(ch => ch is >= '0' and <= '9'))
                {
                    continue;
                }
                // The OCR box is discarded; the word takes the blob's page box instead.
                recovered.Add(new OcrWord { Text = text, BoundingBox = source,
                    Confidence = words[0].Confidence, HasConfidence = true });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Other errors drop only this cell; digits recovered earlier are kept.
                Trace.TraceWarning($"本地空数字格补识失败，保留原结果：{ex.Message}");
            }
        }
        return recovered;
    }
}
