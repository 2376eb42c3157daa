/*
 * Sends an image to the server's paid onboarding endpoint and turns the returned words into
 * OcrWord values with pixel rectangles. RecognizeWithBoxAsync checks login, then asks
 * OcrResultCache for a prior result keyed on the engine key, a version tag and the image bytes.
 * Only on a miss does it read client config, wait for a channel slot and post the image. A
 * successful reply raises the static RemainingChanged event, is mapped through ToOcrWord and is
 * stored back in the cache. TestConnectionAsync reads the account snapshot instead, so it spends
 * no uses.
 */
using BatchTableRecognition.Models;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models.User;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Auth;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Services.Network;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// 有偿福利识别引擎：服务器调用商业 OCR，客户端只负责转换返回的词条。
/// </summary>
public sealed class PaidOnboardingOcrEngine : IOcrEngine
{
    /// <summary>
    /// Static, so subscribers hear counts reported by any instance; raised after each successful
    /// server reply, never for cache hits.
    /// </summary>
    public static event Action<int>? RemainingChanged;
    private readonly ApiClient _apiClient;
    private readonly IUserService _userService;
    private readonly AccountContractService _accounts;
    private readonly OcrResultCache _resultCache;

    public IReadOnlyList<OcrConfigField> ConfigFields { get; } = Array.Empty<OcrConfigField>();

    public PaidOnboardingOcrEngine(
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

    public string Key => "paid_onboarding";
    public string DisplayName => LocalizationService.Current["Ui.PaidOnboardingOcrEngine.DisplayName.Text01"];
    public string Description => LocalizationService.Current["Ui.PaidOnboardingOcrEngine.Description.Text01"];
    /// <summary>生产发布允许登录用户使用；调试假鉴权不参与付费识别。</summary>
    public bool IsAvailable => true;
    public string ConfigGroup => "paid_onboarding";
    /// <summary>
    /// False in fake-auth mode even for a logged-in user, so recognition throws and the connection
    /// test fails before any request.
    /// </summary>
    public bool IsConfigured => _userService.IsLoggedIn && !AuthRuntime.UseFakeAuth;
    /// <summary>缺配置提示，区分调试假鉴权与其他情况。</summary>
    public string MissingConfigMessage => AuthRuntime.UseFakeAuth
        ? LocalizationService.Current["Ui.PaidOnboardingOcrEngine.MissingConfigMessage.Text01"]
        : LocalizationService.Current["Ui.PaidOnboardingOcrEngine.MissingConfigMessage.Text02"];
    public int MaxImageSize => 4096;

    /// <summary>调用付费识别，并将服务器归一化词条转换为现有文本流水线模型。</summary>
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
        // A hit returns the stored words with no request. On a miss, the lookup supplies the
        // idempotency key sent with the request and is later handed to Complete.
        OcrCacheLookup cache = _resultCache.Open(
            Key,
            "standard-location-v1",
            imageBytes);
        if (cache.CachedWords != null)
            return cache.CachedWords;
        // Config is read on every miss, and its free-pool limits bound parallelism and upstream
        // rate. The channel is disposed when the method returns, so the slot is held through
        // conversion and caching.
        ClientConfig config = await _accounts.GetClientConfigAsync();
        using var channel = await OcrChannelLimiter.EnterExperienceAsync(
            config.FreePool.MaxParallelism,
            config.FreePool.UpstreamQps,
            cancellationToken);
        ApiResult<PaidOnboardingOcrResult> response = await _apiClient
            .PostImageAsync<PaidOnboardingOcrResult>(
                "/v1/ocr/paid-onboarding/recognize",
                imageBytes,
                cache.IdempotencyKey,
                cancellationToken,
                fileName: "image.bin",
                contentType: "application/octet-stream");
        if (!response.Success || response.Data == null)
            throw ToEngineException(response.Code, response.Message);
        RemainingChanged?.Invoke(response.Data.Remaining);
        List<OcrWord> words = response.Data.Words
            .Select(ToOcrWord)
            .ToList();
        // Reached only after every word converts, so a failure in ToOcrWord or a failed reply
        // leaves nothing cached.
        _resultCache.Complete(cache, words);
        return words;
    }

    /// <summary>无次数读取账户快照，有次数时直接标记为可用，不消耗 OCR。</summary>
    public async Task<OcrTestResult> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return OcrTestResult.Fail(
                MissingConfigMessage,
                OcrErrorCategory.Auth);

        var response = await _accounts.GetAccountAsync();
        if (!response.Success || response.Data == null)
            return OcrTestResult.Fail(response.Message, OcrErrorCategory.Network);

        PaidOnboardingSnapshot paid = response.Data.PaidOnboarding;
        // Eligibility is checked before the count, so an ineligible account fails as Auth even
        // with uses left. An eligible one with zero or fewer remaining fails as Quota, and a
        // failed account fetch is always reported as Network.
        if (!paid.Eligible)
            return OcrTestResult.Fail(
                LocalizationService.Current["Ui.UserPanelViewModel.UsePaidOnboardingAsync.Text01"],
                OcrErrorCategory.Auth);
        if (paid.Remaining <= 0)
            return OcrTestResult.Fail(
                LocalizationService.Current["Ui.PaidOnboardingOcrEngine.TestConnectionAsync.Text01"],
                OcrErrorCategory.Quota);
        return OcrTestResult.Success(
            LocalizationService.Current.Format(
                "Ui.PaidOnboardingOcrEngine.TestConnectionAsync.Text02",
                ("p0", paid.Remaining),
                ("p1", paid.Granted)));
    }

    /// <summary>由服务器坐标点求外接矩形；缺失坐标时保留文本并退回无坐标模式。</summary>
    private static OcrWord ToOcrWord(PaidOnboardingOcrWord word)
    {
        // With no points, the word keeps its text but gets an all-zero rectangle. In both branches
        // a null confidence becomes 0.0, and HasConfidence is true only for values in 0..1, so
        // null, 1.5 or NaN give false.
        if (word.Location.Count == 0)
            return new OcrWord
            {
                Text = word.Words,
                BoundingBox = default,
                Confidence = word.Confidence ?? 0.0,
                HasConfidence = word.Confidence is >= 0.0 and <= 1.0
            };

        // The box spans the smallest and largest coordinates over all points, so rotated or
        // unordered quads still give an axis-aligned rectangle. Example: points (10.4, 20.7) and
        // (50.2, 35.1) floor to left 10 and top 20, with width Ceiling(39.8)=40 and height
        // Ceiling(14.4)=15, giving Rect(10, 20, 40, 15).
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

    private static OcrEngineException ToEngineException(int code, string message)
    {
        string text = string.IsNullOrWhiteSpace(message)
            ? LocalizationService.Current["Ui.PaidOnboardingOcrEngine.ToEngineException.Text01"]
            : message;
        // A blank server message is first replaced by localized fallback text. Codes 1010, 1011,
        // 1012 and 2000 map to Auth and 3001 to Quota, both with the extra true flag. 1000 maps to
        // Image, and any other code maps to Server.
        return code switch
        {
            1010 or 1011 or 1012 or 2000 => new OcrEngineException(OcrErrorCategory.Auth, text, code, true),
            3001 => new OcrEngineException(OcrErrorCategory.Quota, text, code, true),
            1000 => new OcrEngineException(OcrErrorCategory.Image, text, code),
            _ => new OcrEngineException(OcrErrorCategory.Server, text, code)
        };
    }
}
