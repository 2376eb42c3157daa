/*
 * Calls Tencent Cloud OCR directly over HTTP for both engine modes, which differ only in the
 * Action they send. RecognizeWithBoxAsync checks the shared SecretId/SecretKey pair, serialises
 * the image as base64 JSON and signs that exact body with VendorRequestSigning.Tc3Authorization.
 * It sends the request through VendorOcrHttp and then reads the Response object: an error code
 * either becomes an empty result or an OcrEngineException from MapError, and each TextDetections
 * entry becomes one OcrWord through ToOcrWord. The connection test reuses this recognition path,
 * so it goes through the same signing and error mapping.
 */
using System.Net.Http;
using System.Text;
using BatchTableRecognition.Core.OCR.Engines;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Services.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// 腾讯云 OCR 系列引擎基类：两种模式共用 "tencent" 配置组与 SecretId/SecretKey，
/// 以 TC3-HMAC-SHA256 签名直接调用云 API 3.0（没有可用的 SDK 包）。
/// </summary>
public abstract class TencentOcrEngineBase : IOcrEngine
{
    /// <summary>配置文件中的小节名，两个腾讯引擎共享。</summary>
    public const string ConfigGroupValue = "tencent";
    public const string SecretIdField = "secretId";
    public const string SecretKeyField = "secretKey";
    /// <summary>
    /// Sent as X-TC-Version; like X-TC-Action it is not among the signed headers, so changing it
    /// leaves the signature unchanged.
    /// </summary>
    private const string ApiVersion = "2018-11-19";
    /// <summary>
    /// Signed as the content-type header, so it must match what the request carries: StringContent
    /// with Encoding.UTF8 and "application/json" sends "application/json; charset=utf-8". Changing
    /// either side alone breaks the signature.
    /// </summary>
    private const string ContentType = "application/json; charset=utf-8";

    private readonly IHttpClientFactory _httpClientFactory;

    protected TencentOcrEngineBase(IOcrConfigStore configStore, IHttpClientFactory httpClientFactory)
    {
        ConfigStore = configStore;
        _httpClientFactory = httpClientFactory;
    }

    protected IOcrConfigStore ConfigStore { get; }

    public abstract string Key { get; }
    public abstract string DisplayName { get; }
    public abstract string Description { get; }

    /// <summary>云 API 的 Action：GeneralBasicOCR 或 GeneralAccurateOCR。</summary>
    protected abstract string Action { get; }

    /// <summary>Both modes share these two fields and the "tencent" group, so one saved key pair serves both.</summary>
    public IReadOnlyList<OcrConfigField> ConfigFields { get; } = new[]
    {
        new OcrConfigField
        {
            Key = SecretIdField,
            DisplayName = "SecretId",
            IsSecret = true,
            Placeholder = LocalizationService.Current["Ui.TencentOcrEngineBase.ConfigFields.Text01"],
            Hint = LocalizationService.Current["Ui.TencentOcrEngineBase.ConfigFields.Text02"],
        },
        new OcrConfigField
        {
            Key = SecretKeyField,
            DisplayName = "SecretKey",
            IsSecret = true,
            Placeholder = LocalizationService.Current["Ui.TencentOcrEngineBase.ConfigFields.Text03"],
            Hint = LocalizationService.Current["Ui.TencentOcrEngineBase.ConfigFields.Text04"],
        },
    };

    public virtual bool IsAvailable => true;
    public string ConfigGroup => ConfigGroupValue;
    /// <summary>
    /// True only when both keys of the shared group are set; recognition checks it first, which the
    /// non-null assertions on the config reads below rely on.
    /// </summary>
    public bool IsConfigured => ConfigStore.IsConfigured(ConfigGroup, SecretIdField, SecretKeyField);
    public virtual string MissingConfigMessage => LocalizationService.Current["Ui.TencentOcrEngineBase.MissingConfigMessage.Text01"];
    public virtual int MaxImageSize => 4096;

    private static string ProviderName => LocalizationService.Current["Ui.OcrSetupGuide.CreateTencent.Text01"];

    public async Task<List<OcrWord>> RecognizeWithBoxAsync(byte[] imageBytes, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            throw new OcrEngineException(OcrErrorCategory.Credentials, MissingConfigMessage, isFatal: true);

        // The trailing slash gives an AbsolutePath of "/", the path written into the canonical
        // request. The same Uri supplies both the request target and the signed host, so the two
        // cannot diverge.
        var endpoint = new Uri(VendorOcrEndpoints.TencentBaseUrl + "/");
        var body = JsonConvert.SerializeObject(new { ImageBase64 = Convert.ToBase64String(imageBytes) });
        // One timestamp feeds both the X-TC-Timestamp header and the signature, and its UTC date
        // also selects the signing key, so both must use this single value rather than reading the
        // clock twice.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-TC-Action", Action);
        request.Headers.Add("X-TC-Version", ApiVersion);
        request.Headers.Add("X-TC-Timestamp", timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // TryAddWithoutValidation stores the value exactly as built, without the parsing that Add
        // applies. The body passed here is the same string placed in the content, because the
        // signature covers its SHA-256 hash.
        request.Headers.TryAddWithoutValidation("Authorization", VendorRequestSigning.Tc3Authorization(
            ConfigStore.Get(ConfigGroup, SecretIdField)!, ConfigStore.Get(ConfigGroup, SecretKeyField)!,
            "ocr", endpoint.Authority, endpoint.AbsolutePath, ContentType, body, timestamp));

        // Timeout is set on this instance only, since each CreateClient call returns a new
        // HttpClient.
        var client = _httpClientFactory.CreateClient();
        client.Timeout = VendorOcrHttp.RequestTimeout;
        var (_, json) = await VendorOcrHttp.SendAsync(client, request, ProviderName, cancellationToken);

        JToken? response;
        try
        {
            // Text that is not a JSON object becomes an unreadable-response error; a missing
            // Response property is handled just below.
            response = JObject.Parse(json)["Response"];
        }
        catch (JsonException ex)
        {
            throw VendorOcrHttp.UnreadableResponse(ProviderName, ex);
        }
        if (response == null)
            throw VendorOcrHttp.UnreadableResponse(ProviderName);

        if (response["Error"] is { } error)
        {
            // A missing Code gives an empty string, which matches no rule in MapError and ends in
            // its Unknown category.
            var code = error["Code"]?.ToString() ?? string.Empty;
            // A page without text is an answer, not a failure.
            if (code == "FailedOperation.ImageNoText")
                return [];
            throw MapError(code, error["Message"]?.ToString() ?? string.Empty);
        }

        // A response without a TextDetections array yields an empty list rather than an error.
        return (response["TextDetections"] as JArray ?? []).Select(ToOcrWord).ToList();
    }

    /// <summary>
    /// Like the Baidu test: a blank image sent for real. Tencent answers it with ImageNoText, which
    /// recognition turns into an empty list, so a working key passes.
    /// </summary>
    public Task<OcrTestResult> TestConnectionAsync(CancellationToken cancellationToken = default)
        => VendorOcrHttp.TestWithBlankImageAsync(this,
            LocalizationService.Current["Ui.TencentOcrEngineBase.TestConnectionAsync.Text01"],
            LocalizationService.Current["Ui.TencentOcrEngineBase.TestConnectionAsync.Text02"], cancellationToken);

    /// <summary>
    /// Box = hull of Polygon (ItemPolygon when there is none); Confidence arrives as 0-100.
    /// </summary>
    private static OcrWord ToOcrWord(JToken item)
    {
        // Polygon points with a missing X or Y count as 0. With at least one point, the box is the
        // hull of the points. Otherwise the ItemPolygon rectangle is used, and if that is absent
        // too, the box is an empty Rect at 0,0.
        var polygon = (item["Polygon"] as JArray ?? [])
            .Select(p => (X: p["X"]?.Value<double>() ?? 0, Y: p["Y"]?.Value<double>() ?? 0)).ToList();
        var rect = item["ItemPolygon"];
        var box = polygon.Count > 0
            ? VendorOcrHttp.Hull(polygon)
            : new OpenCvSharp.Rect(rect?["X"]?.Value<int>() ?? 0, rect?["Y"]?.Value<int>() ?? 0,
                rect?["Width"]?.Value<int>() ?? 0, rect?["Height"]?.Value<int>() ?? 0);
        // Only a value from 0 to 100 counts as a score and is scaled to 0-1, so 87 becomes 0.87. A
        // missing or out-of-range value gives Confidence 0 with HasConfidence false.
        var confidence = item["Confidence"]?.Value<double?>();
        var scored = confidence is >= 0 and <= 100;
        return new OcrWord
        {
            Text = item["DetectedText"]?.ToString() ?? string.Empty,
            BoundingBox = box,
            Confidence = scored ? confidence!.Value / 100d : 0,
            HasConfidence = scored,
        };
    }

    /// <summary>
    /// Tencent error code → category. Credential, not-enabled and quota errors are fatal, since
    /// every later request would fail the same way; image and server errors fail only this page.
    /// </summary>
    public static OcrEngineException MapError(string code, string message)
    {
        string L(string key) => LocalizationService.Current[key];
        if (code.StartsWith("AuthFailure", StringComparison.Ordinal))
            return new OcrEngineException(OcrErrorCategory.Credentials, L("Ui.TencentOcrEngineBase.MapError.Text01"), isFatal: true);
        if (code is "FailedOperation.UnOpenError" or "ResourceUnavailable.NotExist")
            return new OcrEngineException(OcrErrorCategory.ServiceNotEnabled, L("Ui.TencentOcrEngineBase.MapError.Text02"), isFatal: true);
        // Checks run in order and the first match wins. "LimitExceeded.TooLargeFileError" is
        // caught here as a non-fatal image error before the LimitExceeded prefix below could make
        // it a fatal quota error, so reordering these branches changes its category.
        if (code is "FailedOperation.ImageDecodeFailed" or "FailedOperation.ImageSizeTooLarge" or "LimitExceeded.TooLargeFileError"
            || code.StartsWith("InvalidParameterValue", StringComparison.Ordinal))
            return new OcrEngineException(OcrErrorCategory.Image, L("Ui.BaiduOcrErrorCatalog.MapImageMessage.Text08"));
        if (code is "ResourceUnavailable.InArrears" or "ResourcesSoldOut.ChargeStatusException"
            || code.StartsWith("LimitExceeded", StringComparison.Ordinal) || code.StartsWith("RequestLimitExceeded", StringComparison.Ordinal))
            return new OcrEngineException(OcrErrorCategory.Quota, L("Ui.TencentOcrEngineBase.MapError.Text03"), isFatal: true);
        // Server errors are not fatal, so only the current page fails and later pages are still
        // sent.
        if (code.StartsWith("InternalError", StringComparison.Ordinal) || code == "FailedOperation.UnKnowError")
            return new OcrEngineException(OcrErrorCategory.Server, L("Ui.TencentOcrEngineBase.MapError.Text04"));
        // Unknown codes keep the vendor's own text.
        return new OcrEngineException(OcrErrorCategory.Unknown,
            LocalizationService.Current.Format("Ui.TencentOcrEngineBase.MapError.Text05", ("p0", code), ("p1", message)));
    }
}
