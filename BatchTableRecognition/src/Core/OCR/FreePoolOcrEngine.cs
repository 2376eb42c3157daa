/*
 * Sends images to a server-hosted free OCR pool and returns word boxes in the caller's own image
 * coordinates. Recognition first reads the client configuration and refuses when the pool is
 * disabled. It then shrinks and JPEG-encodes the image to fit the configured byte and edge limits
 * and looks up the result cache, which is keyed by the original bytes. Only on a cache miss does
 * it post under the channel limiter. Server boxes are scaled back from the uploaded size to the
 * original size, and server error codes become categorized engine exceptions.
 */
using System.Globalization;
using OpenCvSharp;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Auth;
using BatchTableRecognition.Services.Network;

namespace BatchTableRecognition.Core.OCR;

public sealed class FreePoolOcrEngine(ApiClient apiClient, AccountContractService accounts, OcrResultCache resultCache) : IOcrEngine
{
    private const int FallbackMaxBytes = 300 * 1024;
    private const int FallbackMaxLongEdge = 2000;

    /// <summary>
    /// Static, so subscribers hear from every instance; it is raised after each successful upload
    /// with the quota the server returned, and not on cache hits.
    /// </summary>
    public static event Action<FreePoolQuota>? QuotaChanged;
    public string Key => "free_pool";
    public string DisplayName => LocalizationService.Current["Ui.FreePoolOcrEngine.DisplayName.Text01"];
    public string Description => LocalizationService.Current["Ui.FreePoolOcrEngine.Description.Text01"];
    public bool IsAvailable => true;
    public string ConfigGroup => "free_pool";
    public IReadOnlyList<OcrConfigField> ConfigFields { get; } = Array.Empty<OcrConfigField>();
    public bool IsConfigured => true;
    public string MissingConfigMessage => string.Empty;
    /// <summary>
    /// The engine advertises no limit because PrepareImage sizes the upload itself from the
    /// configured limits.
    /// </summary>
    public int MaxImageSize => int.MaxValue;

    public async Task<List<OcrWord>> RecognizeWithBoxAsync(byte[] imageBytes, CancellationToken cancellationToken = default)
    {
        var config = await accounts.GetClientConfigAsync();
        if (!config.FreePool.Enabled)
        {
            throw new OcrEngineException(OcrErrorCategory.Server, LocalizationService.Current["Ui.FreePoolOcrEngine.RecognizeWithBoxAsync.Text01"], 3000, true);
        }
        // Config limits of zero or less fall back to 300 KiB and a 2000-pixel long edge.
        var prepared = PrepareImage(imageBytes, PositiveOr(config.FreePool.MaxImageBytes, FallbackMaxBytes), PositiveOr(config.FreePool.MaxLongEdge, FallbackMaxLongEdge));
        // The key uses the untouched input bytes plus an edition-specific mode tag, so results
        // from the two editions stay apart and a hit returns words already in original
        // coordinates.
        var cache = resultCache.Open(Key, ProductEdition.IsCommunity ? "community-standard-v1" : "auto-v1", imageBytes);
        if (cache.CachedWords != null) return cache.CachedWords;
        var fields = new Dictionary<string, string>
        {
            ["mode"] = ProductEdition.IsCommunity ? "standard" : "auto",
            ["allowDowngrade"] = "true", ["imageWidth"] = prepared.UploadWidth.ToString(CultureInfo.InvariantCulture),
            ["imageHeight"] = prepared.UploadHeight.ToString(CultureInfo.InvariantCulture)
        };
        // The using declaration holds the limiter slot until the method returns, so the slot
        // covers the whole upload.
        using var channel = await OcrChannelLimiter.EnterExperienceAsync(config.FreePool.MaxParallelism, config.FreePool.UpstreamQps, cancellationToken);
        // The cache's idempotency key goes with the request, and the part is always declared JPEG
        // because PrepareImage re-encodes every image.
        var result = await apiClient.PostImageAsync<FreePoolOcrResult>("/v1/ocr/free-pool/recognize", prepared.Bytes, cache.IdempotencyKey, cancellationToken, fields, "image.jpg", "image/jpeg");
        // A failure, or a success without data, throws before Complete, so nothing is stored in
        // the cache.
        if (!result.Success || result.Data == null) throw ToEngineException(result.Code, result.Message, result.Data?.NextActions);
        QuotaChanged?.Invoke(result.Data.Quota);
        var words = result.Data.Words.Select(word => ToOcrWord(word, prepared)).ToList();
        resultCache.Complete(cache, words);
        return words;
    }

    public async Task<OcrTestResult> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        var config = await accounts.GetClientConfigAsync();
        return config.FreePool.Enabled
            ? OcrTestResult.Success(LocalizationService.Current.Format("Ui.FreePoolOcrEngine.TestConnectionAsync.Text01", ("p0", config.FreePool.MaxImageBytes / 1024), ("p1", config.FreePool.MaxLongEdge)))
            : OcrTestResult.Fail(LocalizationService.Current["Ui.FreePoolOcrEngine.RecognizeWithBoxAsync.Text01"], OcrErrorCategory.Server);
    }

    /// <summary>
    /// First tries falling JPEG qualities on the edge-limited image, then shrinks it further at
    /// quality 40 until it fits; the original size is kept for mapping boxes back.
    /// </summary>
    private static PreparedImage PrepareImage(byte[] bytes, int maxBytes, int maxLongEdge)
    {
        using var original = Cv2.ImDecode(bytes, ImreadModes.Color);
        if (original.Empty()) throw new OcrEngineException(OcrErrorCategory.Image, LocalizationService.Current["Ui.FreePoolOcrEngine.PrepareImage.Text01"], 3005, false);
        var originalWidth = original.Width;
        var originalHeight = original.Height;
        using var resized = ResizeToLongEdge(original, maxLongEdge);
        foreach (var quality in new[] { 90, 80, 70, 60, 50, 40 })
        {
            var bytesToCheck = EncodeJpeg(resized, quality);
            if (bytesToCheck.Length <= maxBytes) return new PreparedImage(bytesToCheck, originalWidth, originalHeight, resized.Width, resized.Height);
        }
        using var current = resized.Clone();
        // Each pass clamps both sides to at least 320, so the loop ends once either side reaches
        // 320, and an image still too large is rejected with code 3004.
        while (current.Width > 320 && current.Height > 320)
        {
            var sizeAtLowQuality = EncodeJpeg(current, 40).Length;
            // Example: 600 KiB at quality 40 against a 300 KiB limit gives sqrt(0.5)*0.92 ≈ 0.65,
            // so 2000x1500 becomes 1300x975; the 0.9 cap makes every pass shrink.
            var scale = Math.Min(0.9, Math.Sqrt(maxBytes / (double)sizeAtLowQuality) * 0.92);
            if (scale >= 0.99) scale = 0.9;
            Cv2.Resize(current, current, new Size(Math.Max(320, (int)Math.Floor(current.Width * scale)), Math.Max(320, (int)Math.Floor(current.Height * scale))), interpolation: InterpolationFlags.Area);
            var bytesToCheck = EncodeJpeg(current, 40);
            if (bytesToCheck.Length <= maxBytes) return new PreparedImage(bytesToCheck, originalWidth, originalHeight, current.Width, current.Height);
        }
        throw new OcrEngineException(OcrErrorCategory.Image, LocalizationService.Current["Ui.FreePoolOcrEngine.PrepareImage.Text02"], 3004, false);
    }

    private static Mat ResizeToLongEdge(Mat source, int maxLongEdge)
    {
        var longEdge = Math.Max(source.Width, source.Height);
        // Returns a clone even when no resize is needed, so the caller always owns and disposes a
        // separate Mat.
        if (longEdge <= maxLongEdge) return source.Clone();
        var ratio = maxLongEdge / (double)longEdge;
        var destination = new Mat();
        // Equal ratios keep the aspect ratio: 4000x3000 with a 2000 limit gives ratio 0.5 and
        // 2000x1500.
        Cv2.Resize(source, destination, default, ratio, ratio, InterpolationFlags.Area);
        return destination;
    }

    private static byte[] EncodeJpeg(Mat image, int quality)
    {
        Cv2.ImEncode(".jpg", image, out var encoded, [new ImageEncodingParam(ImwriteFlags.JpegQuality, quality)]);
        return encoded.ToArray();
    }

    private static OcrWord ToOcrWord(FreePoolOcrWord word, PreparedImage image)
    {
        // Example: 4000 original over 2000 uploaded gives scaleX 2, so a box at left 150 and width
        // 40 maps to left 300 and width 80.
        var scaleX = image.OriginalWidth / (double)image.UploadWidth;
        var scaleY = image.OriginalHeight / (double)image.UploadHeight;
        // A missing confidence becomes 0, and HasConfidence is true only for values from 0 to 1,
        // so missing or out-of-range scores are marked as absent.
        return new OcrWord
        {
            Text = word.Text,
            BoundingBox = new Rect(
                (int)Math.Round(word.Location.Left * scaleX),
                (int)Math.Round(word.Location.Top * scaleY),
                Math.Max(0, (int)Math.Round(word.Location.Width * scaleX)),
                Math.Max(0, (int)Math.Round(word.Location.Height * scaleY))),
            Confidence = word.Confidence ?? 0,
            HasConfidence = word.Confidence is >= 0 and <= 1
        };
    }

    private static OcrEngineException ToEngineException(int code, string? message, IReadOnlyList<string>? nextActions)
    {
        // In the community edition, this group of codes drops the server text for a single
        // pool-exhausted message.
        if (ProductEdition.IsCommunity && code is 3001 or 3002 or 3003 or 3009)
        {
            return new OcrEngineException(OcrErrorCategory.Quota, LocalizationService.Current["Community.PoolExhausted"], code, true);
        }
        var text = string.IsNullOrWhiteSpace(message) ? LocalizationService.Current["Ui.FreePoolOcrEngine.ToEngineException.Text01"] : message;
        if (code is 3001 or 3002 or 3003 or 3009)
        {
            // Only the first next action picks the hint; any other value, or none, gets the
            // default hint.
            var hint = nextActions?.FirstOrDefault() switch { "register" => LocalizationService.Current["Ui.FreePoolOcrEngine.ToEngineException.Text02"], "configureByok" => LocalizationService.Current["Ui.FreePoolOcrEngine.ToEngineException.Text03"], _ => LocalizationService.Current["Ui.FreePoolOcrEngine.ToEngineException.Text04"] };
            return new OcrEngineException(OcrErrorCategory.Quota, text + " " + hint, code, true);
        }
        // Codes not listed fall to Server with the flag false, the same result as 3007 and 3008.
        return code switch
        {
            1010 or 1011 or 1012 or 2000 or 2001 => new OcrEngineException(OcrErrorCategory.Auth, text, code, true),
            1000 or 3004 or 3005 => new OcrEngineException(OcrErrorCategory.Image, text, code, false),
            3000 => new OcrEngineException(OcrErrorCategory.Server, text, code, true),
            3007 => new OcrEngineException(OcrErrorCategory.Server, text, code, false), 3008 => new OcrEngineException(OcrErrorCategory.Server, text, code, false), _ => new OcrEngineException(OcrErrorCategory.Server, text, code, false)
        };
    }

    /// <summary>
    /// For example, 0 or -1 returns the fallback, and 500 returns 500.
    /// </summary>
    private static int PositiveOr(int value, int fallback) => value > 0 ? value : fallback;
    private sealed record PreparedImage(byte[] Bytes, int OriginalWidth, int OriginalHeight, int UploadWidth, int UploadHeight);
}
