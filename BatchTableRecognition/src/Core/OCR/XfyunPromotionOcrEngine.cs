/*
 * Runs OCR through a backend promotion endpoint reached via ApiClient and turns the returned words
 * into OcrWord boxes. A recognition call checks login first, then re-encodes images over 3 MB as
 * JPEG. Next it opens an OcrResultCache entry keyed by the engine key, a version tag and the
 * original bytes. On a miss it posts the upload with that entry's idempotency key, raises
 * RemainingChanged with the server's remaining count and stores the words with Complete. The
 * connection test reads fresh account data and maps an unavailable promotion's status to a
 * localized Quota failure.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.User;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Auth;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Services.Network;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

public sealed class XfyunPromotionOcrEngine : IOcrEngine
{
    /// <summary>
    /// 3 * 1024 * 1024 = 3,145,728 bytes; images of this size or smaller are uploaded unchanged.
    /// </summary>
    private const int MaxUploadBytes = 3 * 1024 * 1024;
    private readonly ApiClient _apiClient;
    private readonly IUserService _userService;
    private readonly AccountContractService _accounts;
    private readonly XfyunPromotionLifecycle _lifecycle;
    private readonly OcrResultCache _resultCache;

    public XfyunPromotionOcrEngine(ApiClient apiClient, IUserService userService, AccountContractService accounts, XfyunPromotionLifecycle lifecycle, OcrResultCache resultCache)
    {
        _apiClient = apiClient;
        _userService = userService;
        _accounts = accounts;
        _lifecycle = lifecycle;
        _resultCache = resultCache;
    }

    public IReadOnlyList<OcrConfigField> ConfigFields { get; } = [];
    /// <summary>
    /// Static, so subscribers hear from every instance, once per successful recognition that was
    /// not served from the cache.
    /// </summary>
    public static event System.Action<int>? RemainingChanged;
    public string Key => "xfyun_promotion";
    public string DisplayName => LocalizationService.Current["Ui.UserPanelViewModel.UseXfyunPromotionAsync.Text03"];
    public string Description => LocalizationService.Current["Ui.XfyunPromotionOcrEngine.Description.Text01"];
    public bool IsAvailable => !_lifecycle.IsExpired;
    public string ConfigGroup => "xfyun_promotion";
    /// <summary>
    /// Needs a logged-in user with fake auth off; under fake auth MissingConfigMessage gives the
    /// first message instead.
    /// </summary>
    public bool IsConfigured => _userService.IsLoggedIn && !AuthRuntime.UseFakeAuth;

    public string MissingConfigMessage => AuthRuntime.UseFakeAuth
        ? LocalizationService.Current["Ui.XfyunPromotionOcrEngine.MissingConfigMessage.Text01"]
        : LocalizationService.Current["Ui.XfyunPromotionOcrEngine.MissingConfigMessage.Text02"];

    public int MaxImageSize => 4096;

    public async Task<List<OcrWord>> RecognizeWithBoxAsync(byte[] imageBytes, CancellationToken cancellationToken = default)
    {
        // Checked before any encoding or cache access, so an unconfigured engine never touches the
        // cache or the network.
        if (!IsConfigured)
            throw new OcrEngineException(OcrErrorCategory.Auth, MissingConfigMessage, null, true);

        // This runs before the cache lookup, so an oversized image that cannot be decoded or
        // shrunk throws even when a cached result exists.
        var uploadBytes = PrepareUpload(imageBytes);
        // The cache is keyed on the original bytes, not the re-encoded upload.
        var cache = _resultCache.Open(Key, "standard-location-v1", imageBytes);
        // A cache hit returns the stored words without calling the server or raising
        // RemainingChanged.
        if (cache.CachedWords != null)
            return cache.CachedWords;
        var result = await _apiClient.PostImageAsync<XfyunPromotionOcrResult>(
            "/v1/ocr/xfyun-promo/recognize",
            uploadBytes,
            cache.IdempotencyKey,
            cancellationToken);

        // Throwing here skips Complete, so nothing is cached for a failed or empty response.
        if (!result.Success || result.Data == null)
            throw ToEngineException(result.Code, result.Message);

        RemainingChanged?.Invoke(result.Data.Remaining);
        var words = result.Data.Words.Select(ToOcrWord).ToList();
        _resultCache.Complete(cache, words);
        return words;
    }

    public async Task<OcrTestResult> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return OcrTestResult.Fail(MissingConfigMessage, OcrErrorCategory.Auth);

        var account = await _accounts.GetAccountAsync();
        if (!account.Success || account.Data == null)
            return OcrTestResult.Fail(account.Message, OcrErrorCategory.Network);

        var promotion = account.Data.XfyunPromotion;
        if (!promotion.Available)
        {
            // Unknown statuses get a generic message, and each unavailable case is reported as
            // Quota.
            var reason = promotion.Status switch
            {
                "expired" => LocalizationService.Current["Ui.UserPanelViewModel.UseXfyunPromotionAsync.Text01"],
                "full" => LocalizationService.Current["Ui.XfyunPromotionOcrEngine.TestConnectionAsync.Text01"],
                "paused" => LocalizationService.Current["Ui.XfyunPromotionOcrEngine.TestConnectionAsync.Text02"],
                _ => LocalizationService.Current["Ui.XfyunPromotionOcrEngine.TestConnectionAsync.Text03"]
            };
            return OcrTestResult.Fail(reason, OcrErrorCategory.Quota);
        }

        // Joins remaining-of-granted text with the end time converted to local time.
        return OcrTestResult.Success(LocalizationService.Current.Format(
            "Ui.XfyunPromotionOcrEngine.TestConnectionAsync.Text04",
            ("p0", promotion.Remaining), ("p1", promotion.Granted))
            + LocalizationService.Current.Format(
                "Ui.XfyunPromotionOcrEngine.TestConnectionAsync.Text05",
                ("p0", promotion.EndsAt.ToLocalTime())));
    }

    internal static byte[] PrepareUpload(byte[] imageBytes)
    {
        if (imageBytes.Length <= MaxUploadBytes)
            return imageBytes;

        // Decoding as colour makes every re-encode a three-channel JPEG, whatever the source
        // format.
        using var mat = Cv2.ImDecode(imageBytes, ImreadModes.Color);
        if (mat.Empty())
            throw new OcrEngineException(OcrErrorCategory.Image, LocalizationService.Current["Ui.XfyunPromotionOcrEngine.PrepareUpload.Text01"]);

        // Tries quality 85, 75, 65, 55, 45 and 35 in turn, six attempts, and returns the first
        // encoding within the limit; if even 35 is too large it throws.
        for (var quality = 85; quality >= 35; quality -= 10)
        {
            Cv2.ImEncode(".jpg", mat, out var encoded, [new ImageEncodingParam(ImwriteFlags.JpegQuality, quality)]);
            var candidate = encoded.ToArray();
            if (candidate.Length <= MaxUploadBytes)
                return candidate;
        }

        throw new OcrEngineException(OcrErrorCategory.Image, LocalizationService.Current["Ui.XfyunPromotionOcrEngine.PrepareUpload.Text02"]);
    }

    private static OcrWord ToOcrWord(XfyunPromotionOcrWord word)
    {
        // Without location points the word keeps its text and confidence but gets an empty default
        // box.
        if (word.Location.Count == 0)
        {
            return new OcrWord
            {
                Text = word.Words,
                Confidence = word.Confidence ?? 0,
                HasConfidence = word.Confidence is >= 0 and <= 1,
                BoundingBox = default
            };
        }

        // The box is the axis-aligned bounds of all points, with the origin floored and the span
        // ceiled, e.g. x from 10.4 to 20.2 gives left 10 and width ceil(9.8) = 10.
        var left = word.Location.Min(point => point.X);
        var top = word.Location.Min(point => point.Y);
        var right = word.Location.Max(point => point.X);
        var bottom = word.Location.Max(point => point.Y);
        return new OcrWord
        {
            Text = word.Words,
            Confidence = word.Confidence ?? 0,
            HasConfidence = word.Confidence is >= 0 and <= 1,
            // 保持官方坐标不变，避免表格线裁剪时明显缩小图形框。
            BoundingBox = new Rect(
                (int)System.Math.Floor(left),
                (int)System.Math.Floor(top),
                System.Math.Max(0, (int)System.Math.Ceiling(right - left)),
                System.Math.Max(0, (int)System.Math.Ceiling(bottom - top)))
        };
    }

    private static OcrEngineException ToEngineException(int code, string message)
    {
        // A blank server message is replaced with a localized default.
        var safeMessage = string.IsNullOrWhiteSpace(message) ? LocalizationService.Current["Ui.XfyunPromotionOcrEngine.ToEngineException.Text01"] : message;
        // The listed codes map to Auth, 3001 to Quota and 1000 to Image, and any other code
        // becomes Server; only Auth and Quota pass true as the last argument.
        return code switch
        {
            1010 or 1011 or 1012 or 2000 or 2001 => new OcrEngineException(OcrErrorCategory.Auth, safeMessage, code, true),
            3001 => new OcrEngineException(OcrErrorCategory.Quota, safeMessage, code, true),
            1000 => new OcrEngineException(OcrErrorCategory.Image, safeMessage, code),
            _ => new OcrEngineException(OcrErrorCategory.Server, safeMessage, code)
        };
    }
}
