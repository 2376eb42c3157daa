/*
 * Sends one image to Xfyun's general text recognition HTTP service using the user's APPID, APIKey
 * and APISecret. RecognizeWithBoxAsync prepares the upload and builds a JSON body that names the
 * service in both its parameter and its payload. It signs the URL, not the body, with
 * VendorRequestSigning.XfyunSignedUrl and posts it through the named "XfyunOcr" client. The reply
 * is read in two stages: the outer header carries the status code that MapError turns into an
 * exception, and payload.result.text is base64 of a second JSON document whose pages and lines
 * become one OcrWord per line.
 */
using System.Net.Http;
using System.Text;
using BatchTableRecognition.Core.OCR.Engines;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Services.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// 讯飞通用文字识别（用户自己的 APPID/APIKey/APISecret）：按讯飞的 HMAC-SHA256 URL 签名直接调用
/// HTTP 接口，经注册的 "XfyunOcr" 客户端发送。
/// </summary>
public sealed class XfyunGeneralOcrEngine : IOcrEngine
{
    public const string ConfigGroupValue = "xfyun";
    public const string AppIdField = "appId";
    public const string ApiKeyField = "apiKey";
    public const string ApiSecretField = "apiSecret";
    /// <summary>
    /// Used three times, and the three uses must agree: as the last segment of the URL path, as the
    /// key under parameter, and as the prefix of the payload key ending in "_data_1".
    /// </summary>
    private const string ServiceId = "sf8e6aca1";

    private readonly IOcrConfigStore _configStore;
    private readonly IHttpClientFactory _httpClientFactory;

    public XfyunGeneralOcrEngine(IOcrConfigStore configStore, IHttpClientFactory httpClientFactory)
    {
        _configStore = configStore;
        _httpClientFactory = httpClientFactory;
    }

    public string Key => "xfyun_general";
    public string DisplayName => LocalizationService.Current["Ui.XfyunGeneralOcrEngine.DisplayName.Text01"];
    public string Description => LocalizationService.Current["Ui.XfyunGeneralOcrEngine.Description.Text01"];
    public bool IsAvailable => true;
    public string ConfigGroup => ConfigGroupValue;

    public IReadOnlyList<OcrConfigField> ConfigFields { get; } = new[]
    {
        new OcrConfigField
        {
            Key = AppIdField,
            DisplayName = "APPID",
            Placeholder = LocalizationService.Current["Ui.XfyunGeneralOcrEngine.ConfigFields.Text01"],
            Hint = LocalizationService.Current["Ui.XfyunGeneralOcrEngine.ConfigFields.Text02"],
        },
        new OcrConfigField
        {
            Key = ApiKeyField,
            DisplayName = "APIKey",
            IsSecret = true,
            Placeholder = LocalizationService.Current["Ui.XfyunGeneralOcrEngine.ConfigFields.Text03"],
            Hint = LocalizationService.Current["Ui.XfyunGeneralOcrEngine.ConfigFields.Text02"],
        },
        new OcrConfigField
        {
            Key = ApiSecretField,
            DisplayName = "APISecret",
            IsSecret = true,
            Placeholder = LocalizationService.Current["Ui.XfyunGeneralOcrEngine.ConfigFields.Text04"],
            Hint = LocalizationService.Current["Ui.XfyunGeneralOcrEngine.ConfigFields.Text05"],
        },
    };

    /// <summary>
    /// All three values must be present; the non-null assertions on the APIKey and APISecret reads
    /// below rely on this check running first.
    /// </summary>
    public bool IsConfigured => _configStore.IsConfigured(ConfigGroup, AppIdField, ApiKeyField, ApiSecretField);
    public string MissingConfigMessage => LocalizationService.Current["Ui.XfyunGeneralOcrEngine.MissingConfigMessage.Text01"];
    public int MaxImageSize => 4096;

    private static string ProviderName => LocalizationService.Current["Ui.OcrSetupGuide.CreateXfyun.Text01"];

    public async Task<List<OcrWord>> RecognizeWithBoxAsync(byte[] imageBytes, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            throw new OcrEngineException(OcrErrorCategory.Credentials, MissingConfigMessage, isFatal: true);

        // Images over 3 MiB are re-encoded as the promotion engine does.
        var upload = XfyunPromotionOcrEngine.PrepareUpload(imageBytes);
        // Both "status" entries are 3, and the result is requested as raw utf8 JSON, which the
        // parsing below expects. The encoding field is read from the prepared upload, not the
        // original bytes, so a re-encoded image is labelled by its new format. Anything not
        // starting with the PNG or BMP signature is labelled jpg.
        var body = new JObject
        {
            ["header"] = new JObject { ["app_id"] = _configStore.Get(ConfigGroup, AppIdField), ["status"] = 3 },
            ["parameter"] = new JObject
            {
                [ServiceId] = new JObject
                {
                    ["category"] = "ch_en_public_cloud",
                    ["result"] = new JObject { ["encoding"] = "utf8", ["compress"] = "raw", ["format"] = "json" },
                },
            },
            ["payload"] = new JObject
            {
                [ServiceId + "_data_1"] = new JObject
                {
                    ["encoding"] = ImageEncoding(upload),
                    ["image"] = Convert.ToBase64String(upload),
                    ["status"] = 3,
                },
            },
        };
        // The signature covers host, date and the request line only, so the body is not signed. A
        // new URL is built for every call from DateTimeOffset.UtcNow.
        var url = VendorRequestSigning.XfyunSignedUrl(new Uri(VendorOcrEndpoints.XfyunBaseUrl + "/v1/private/" + ServiceId),
            _configStore.Get(ConfigGroup, ApiKeyField)!, _configStore.Get(ConfigGroup, ApiSecretField)!, DateTimeOffset.UtcNow);
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"),
        };
        // The status code is checked before the body is parsed, so a 401 or 403 is reported as a
        // credential error whatever its body holds.
        var (status, json) = await VendorOcrHttp.SendAsync(_httpClientFactory.CreateClient("XfyunOcr"), request, ProviderName, cancellationToken);

        // The gateway refuses a bad signature, an unknown APIKey or a skewed clock with 401/403.
        if (status is 401 or 403)
            throw new OcrEngineException(OcrErrorCategory.Credentials,
                LocalizationService.Current["Ui.XfyunGeneralOcrEngine.MapError.Text01"], status, isFatal: true);

        JObject result;
        try
        {
            var answer = JObject.Parse(json);
            // A reply without a numeric header.code is treated as unreadable. Any non-zero code is
            // turned by MapError into an OcrEngineException carrying the vendor's message.
            var code = answer["header"]?["code"]?.Value<int?>() ?? throw VendorOcrHttp.UnreadableResponse(ProviderName);
            if (code != 0)
                throw MapError(code, answer["header"]?["message"]?.ToString() ?? string.Empty);
            // A zero code with no result text is also unreadable. The text is base64 of UTF-8
            // JSON: bad base64 raises FormatException and bad JSON raises JsonException, and both
            // are caught below and reported as unreadable.
            var text = answer["payload"]?["result"]?["text"]?.ToString();
            if (string.IsNullOrEmpty(text))
                throw VendorOcrHttp.UnreadableResponse(ProviderName);
            result = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(text)));
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw VendorOcrHttp.UnreadableResponse(ProviderName, ex);
        }

        // One word per line: the line's words joined, its box the hull of the line's coordinates.
        return (result["pages"] as JArray ?? [])
            .SelectMany(page => page["lines"] as JArray ?? [])
            .Select(ToOcrWord)
            .Where(word => word.Text.Length > 0)
            .ToList();
    }

    /// <summary>Like the Baidu test: a blank image sent for real, which checks the keys and the network.</summary>
    public Task<OcrTestResult> TestConnectionAsync(CancellationToken cancellationToken = default)
        => VendorOcrHttp.TestWithBlankImageAsync(this,
            LocalizationService.Current["Ui.XfyunGeneralOcrEngine.TestConnectionAsync.Text01"],
            LocalizationService.Current["Ui.XfyunGeneralOcrEngine.TestConnectionAsync.Text02"], cancellationToken);

    private static OcrWord ToOcrWord(JToken line)
    {
        // Coordinates with a missing x or y count as 0, and a line without coord keeps a default
        // Rect. The line's Text is its words' content joined with no separator, and a line whose
        // words are all empty is dropped by the caller's filter.
        var points = (line["coord"] as JArray ?? [])
            .Select(p => (X: p["x"]?.Value<double>() ?? 0, Y: p["y"]?.Value<double>() ?? 0)).ToList();
        var confidence = line["conf"]?.Value<double?>();
        // Unlike Tencent's, conf is taken as already 0-1: 0.93 is kept as is, while a missing
        // value or one outside the range, such as 93, gives Confidence 0 and HasConfidence false.
        var scored = confidence is >= 0 and <= 1;
        return new OcrWord
        {
            Text = string.Concat((line["words"] as JArray ?? []).Select(word => word["content"]?.ToString())),
            BoundingBox = points.Count > 0 ? VendorOcrHttp.Hull(points) : default,
            Confidence = scored ? confidence!.Value : 0,
            HasConfidence = scored,
        };
    }

    /// <summary>
    /// Xfyun header.code → category: not licensed and quota codes are fatal; image and other
    /// service errors fail only this page.
    /// </summary>
    private static OcrEngineException MapError(int code, string message) => code switch
    {
        10313 => new OcrEngineException(OcrErrorCategory.Credentials,
            LocalizationService.Current["Ui.XfyunGeneralOcrEngine.MapError.Text01"], code, isFatal: true),
        11200 => new OcrEngineException(OcrErrorCategory.ServiceNotEnabled,
            LocalizationService.Current["Ui.XfyunGeneralOcrEngine.MapError.Text02"], code, isFatal: true),
        11201 or 11202 or 11203 => new OcrEngineException(OcrErrorCategory.Quota,
            LocalizationService.Current["Ui.XfyunGeneralOcrEngine.MapError.Text03"], code, isFatal: true),
        10163 or 10222 => new OcrEngineException(OcrErrorCategory.Image,
            LocalizationService.Current["Ui.BaiduOcrErrorCatalog.MapImageMessage.Text08"], code),
        _ => new OcrEngineException(OcrErrorCategory.Server,
            LocalizationService.Current.Format("Ui.XfyunGeneralOcrEngine.MapError.Text04", ("p0", code), ("p1", message)), code),
    };

    /// <summary>The encoding field names the image format, read from its first bytes.</summary>
    private static string ImageEncoding(byte[] image) => image switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => "png",
        [0x42, 0x4D, ..] => "bmp",
        _ => "jpg",
    };
}
