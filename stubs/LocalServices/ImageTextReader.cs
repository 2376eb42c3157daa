// Part of the local stand-in services: reads the text lines of an uploaded image with RapidOcrNet and
// the models its package ships. The OCR endpoints that stand in for the account server's pool and the
// cloud vendors answer with what this reads.
using RapidOcrNet;
using SkiaSharp;

namespace LocalServices;

public sealed record ReadLine(string Text, int X, int Y, int Width, int Height, double Confidence);

public static class ImageTextReader
{
    private static readonly Lazy<RapidOcr> Ocr = new(() =>
    {
        // The package copies its models to models/v5 beside the program.
        var folder = Path.Combine(AppContext.BaseDirectory, "models", "v5");
        var ocr = new RapidOcr();
        ocr.InitModels(Path.Combine(folder, "ch_PP-OCRv5_mobile_det.onnx"),
            Path.Combine(folder, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
            Path.Combine(folder, "latin_PP-OCRv5_rec_mobile_infer.onnx"),
            Path.Combine(folder, "ppocrv5_latin_dict.txt"), 0);
        return ocr;
    });
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Returns the lines read, or null when the bytes are not an image.</summary>
    public static async Task<IReadOnlyList<ReadLine>?> ReadAsync(byte[] image, CancellationToken cancellationToken = default)
    {
        // Decode throws on bytes that aren't an image; DecodeBounds reads them as empty.
        if (SKBitmap.DecodeBounds(image).Width <= 0)
            return null;
        using var bitmap = SKBitmap.Decode(image);
        if (bitmap is null)
            return null;
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var result = await Ocr.Value.DetectAsync(bitmap, RapidOcrOptions.Default, null, cancellationToken);
            return result.TextBlocks.Where(b => !string.IsNullOrWhiteSpace(b.Text)).Select(b =>
            {
                var xs = b.BoxPoints.Select(p => p.X).ToArray();
                var ys = b.BoxPoints.Select(p => p.Y).ToArray();
                var score = b.CharScores is { Length: > 0 } scores ? scores.Average() : b.BoxScore;
                return new ReadLine(b.Text.Trim(), xs.Min(), ys.Min(), xs.Max() - xs.Min(), ys.Max() - ys.Min(), score);
            }).ToList();
        }
        finally
        {
            Gate.Release();
        }
    }
}
