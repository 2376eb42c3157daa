/*
 * Sends an image to the server's professional OCR endpoint and converts the returned words into
 * OcrWord values with pixel rectangles. RecognizeWithBoxAsync checks login, looks up
 * OcrResultCache under this engine's key and version tag, and posts only on a miss. Each
 * successful reply reports the new points balance through a static event before words are
 * converted and cached. TestConnectionAsync reads the account's points balance instead of
 * recognizing, so it deducts nothing.
 */
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.User;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Auth;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Services.Network;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// 专业 OCR 引擎：服务器识别并扣减积分，客户端继续后续输出流程。
/// </summary>
public sealed class ProfessionalOcrEngine : IOcrEngine
{
    /// <summary>
    /// Static and shared across instances. It carries the balance from the server reply and is
    /// raised only when a request actually reaches the server.
    /// </summary>
    public static event Action<long>? PointsBalanceChanged;
    private readonly ApiClient _apiClient;
    private readonly IUserService _userService;
    private readonly AccountContractService _accounts;
    private readonly OcrResultCache _resultCache;

    public IReadOnlyList<OcrConfigField> ConfigFields { get; } = Array.Empty<OcrConfigField>();

    public ProfessionalOcrEngine(
        ApiClient apiClient,
        IUserService userService,
        AccountContractService accounts,
        OcrResultCache resultCache)
    {
        _apiClient = apiClient;
        _userService = userService;
        _accounts = accounts;
        _resultCache = resultCache;
    }

    public string Key => "professional_ocr";
    public string DisplayName => LocalizationService.Current["Ui.ProfessionalOcrEngine.DisplayName.Text01"];
    public string Description => LocalizationService.Current["Ui.ProfessionalOcrEngine.Description.Text01"];
    /// <summary>生产发布允许登录用户使用；调试假鉴权不参与付费识别。</summary>
    public bool IsAvailable => true;
    public string ConfigGroup => "professional_ocr";
    public bool IsConfigured => _userService.IsLoggedIn && !AuthRuntime.UseFakeAuth;
    /// <summary>缺配置提示，区分调试假鉴权与其他情况。</summary>
    public string MissingConfigMessage => AuthRuntime.UseFakeAuth
        ? LocalizationService.Current["Ui.ProfessionalOcrEngine.MissingConfigMessage.Text01"]
        : LocalizationService.Current["Ui.ProfessionalOcrEngine.MissingConfigMessage.Text02"];
    public int MaxImageSize => 4096;
    public int PreferredRecoveryImageSize => 2000;

    /// <summary>调用专业 OCR，并把服务器返回的归一化词条转换为现有词模型。</summary>
    public async Task<List<OcrWord>> RecognizeWithBoxAsync(
        byte[] imageBytes,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            throw new OcrEngineException(
                OcrErrorCategory.Auth,
                MissingConfigMessage,
                null,
                true);
        // A hit returns cached words without contacting the server. On a miss, the lookup's
        // idempotency key goes with the request, and the same lookup must be passed to Complete.
        OcrCacheLookup cache = _resultCache.Open(
            Key,
            "professional-v1",
            imageBytes);
        if (cache.CachedWords != null)
            return cache.CachedWords;
        // No client config is read here. The limiter is given only the cancellation token, and the
        // slot stays held until the method returns, including conversion and caching.
        using var channel = await OcrChannelLimiter
            .EnterProfessionalAsync(cancellationToken);
        ApiResult<ProfessionalOcrResult> response = await _apiClient
            .PostImageAsync<ProfessionalOcrResult>(
                "/v1/ocr/professional/recognize",
                imageBytes,
                cache.IdempotencyKey,
                cancellationToken,
                fileName: "image.bin",
                contentType: "application/octet-stream");
        // A failed reply or missing data throws a categorized exception before the balance event
        // fires or anything is cached.
        if (!response.Success || response.Data == null)
            throw ToEngineException(response.Code, response.Message);
        PointsBalanceChanged?.Invoke(response.Data.RemainingPoints);
        List<OcrWord> words = response.Data.Words
            .Select(ToOcrWord)
            .ToList();
        // Runs only after every word converts, so a conversion failure leaves the cache entry
        // incomplete.
        _resultCache.Complete(cache, words);
        return words;
    }

    /// <summary>无次数读取账户快照，余额为正时标记为可用，不消耗 OCR。</summary>
    public async Task<OcrTestResult> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return OcrTestResult.Fail(
                MissingConfigMessage,
                OcrErrorCategory.Auth);

        var response = await _accounts.GetAccountAsync();
        if (!response.Success || response.Data == null)
            return OcrTestResult.Fail(response.Message, OcrErrorCategory.Network);

        // Only the points balance decides the result: above 0 succeeds with the balance in the
        // message, and 0 or below fails as Quota. A failed account fetch is reported as Network
        // whatever its cause.
        long balance = response.Data.Points.Balance;
        return balance > 0
            ? OcrTestResult.Success(
                LocalizationService.Current.Format(
                    "Ui.ProfessionalOcrEngine.TestConnectionAsync.Text01",
                    ("p0", balance)))
            : OcrTestResult.Fail(
                LocalizationService.Current["Ui.ProfessionalOcrEngine.TestConnectionAsync.Text02"],
                OcrErrorCategory.Quota);
    }


    /// <summary>由专业 OCR 坐标点求外接矩形；缺失坐标时保留文本并退回无坐标模式。</summary>
    private static OcrWord ToOcrWord(ProfessionalOcrWord word)
    {
        // Without points the text is kept with a zero rectangle. A null confidence becomes 0.0,
        // and HasConfidence is true only for values in 0..1, so null or out-of-range values give
        // false.
        if (word.Location.Count == 0)
            return new OcrWord
            {
                Text = word.Words,
                BoundingBox = default,
                Confidence = word.Confidence ?? 0.0,
                HasConfidence = word.Confidence is >= 0.0 and <= 1.0
            };

        // Example: points (3.0, 7.5), (12.6, 7.5) and (12.6, 18.2) give left 3 and top
        // Floor(7.5)=7, with width Ceiling(9.6)=10 and height Ceiling(10.7)=11, so Rect(3, 7, 10,
        // 11).
        double left = word.Location.Min(point => point.X);
        double top = word.Location.Min(point => point.Y);
        double right = word.Location.Max(point => point.X);
        double bottom = word.Location.Max(point => point.Y);
        return new OcrWord
        {
            Text = word.Words,
            Confidence = word.Confidence ?? 0.0,
            HasConfidence = word.Confidence is >= 0.0 and <= 1.0,
            BoundingBox = new Rect(
                (int)Math.Floor(left),
                (int)Math.Floor(top),
                Math.Max(0, (int)Math.Ceiling(right - left)),
                Math.Max(0, (int)Math.Ceiling(bottom - top)))
        };
    }

    /// <summary>专业 OCR 会话错误必须优先提示刷新登录，而不是误导用户检查网络。</summary>
    private static OcrEngineException ToEngineException(int code, string message)
    {
        string text = string.IsNullOrWhiteSpace(message)
            ? LocalizationService.Current["Ui.ProfessionalOcrEngine.ToEngineException.Text01"]
            : message;
        // A blank message falls back to localized text first. Codes 1010, 1011, 1012, 2000 and
        // 2001 map to Auth and 3010 to Quota, both with the extra true flag. 1000 maps to Image,
        // 3007 to Network, and any other code to Server.
        return code switch
        {
            1010 or 1011 or 1012 or 2000 or 2001 =>
                new OcrEngineException(OcrErrorCategory.Auth, text, code, true),
            3010 => new OcrEngineException(OcrErrorCategory.Quota, text, code, true),
            1000 => new OcrEngineException(OcrErrorCategory.Image, text, code),
            3007 => new OcrEngineException(OcrErrorCategory.Network, text, code),
            _ => new OcrEngineException(OcrErrorCategory.Server, text, code)
        };
    }
}
