/*
 * Wraps the Baidu SDK to recognize words with bounding boxes, and maps SDK, transport and service
 * errors to OcrEngineException. Each call reads the key pair from the config store through the
 * Client property, which keeps one SDK client and rebuilds it when the keys or base address
 * change. The blocking SDK call runs on the thread pool. ParseWordsWithBox reads the JSON reply
 * and raises any service error code through the error catalog, while thrown exceptions go through
 * BuildTransportError. TestConnectionAsync reuses the general path with a tiny blank image.
 */
using Baidu.Aip.Ocr;
using BatchTableRecognition.Services.Interfaces;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace BatchTableRecognition.Core.OCR;

public class BaiduOCR
{
    private readonly IOcrConfigStore _configStore;
    private Ocr? _client;
    /// <summary>
    /// Holds the keys and base address the cached client was built with; it starts empty and the
    /// client starts null, so the first access always builds.
    /// </summary>
    private string _credentialFingerprint = string.Empty;

    public BaiduOCR(IOcrConfigStore configStore)
    {
        _configStore = configStore;
    }

    /// <summary>是否已配置API Key和Secret Key</summary>
    public bool HasCredentials => !string.IsNullOrWhiteSpace(GetApiKey()) && !string.IsNullOrWhiteSpace(GetSecretKey());

    /// <summary>获取API Key</summary>
    private string GetApiKey() => _configStore.Get(BaiduOcrEngineBase.ConfigGroupValue, BaiduOcrEngineBase.ApiKeyField);

    /// <summary>获取Secret Key</summary>
    private string GetSecretKey() => _configStore.Get(BaiduOcrEngineBase.ConfigGroupValue, BaiduOcrEngineBase.SecretKeyField);

    /// <summary>
    /// Credentials are read from the store on every access; the SDK client is rebuilt only when the
    /// key pair (or the base address setting) changes, so edited settings apply without restart.
    /// </summary>
    private Ocr Client
    {
        get
        {
            var apiKey = GetApiKey();
            var secretKey = GetSecretKey();
            var baseUrl = Engines.VendorOcrEndpoints.BaiduBaseUrl;
            // The separator keeps different pairs apart: keys "ab"/"c" and "a"/"bc" give "ab|c|"
            // and "a|bc|" rather than the same text, and a null base address adds nothing.
            var fingerprint = apiKey + "|" + secretKey + "|" + baseUrl;
            if (_client == null || _credentialFingerprint != fingerprint)
            {
                // The SDK's own addresses unless a base address is set for another server.
                _client = baseUrl == null ? new Ocr(apiKey, secretKey) : new Engines.RedirectedBaiduOcr(apiKey, secretKey, baseUrl);
                _credentialFingerprint = fingerprint;
            }
            return _client;
        }
    }

    private void LogCredentialMissing()
    {
    }

    /// <summary>将传输层异常映射为 <see cref="OcrEngineException"/>。</summary>
    private static OcrEngineException BuildTransportError(Exception ex)
    {
        // Walks the whole inner-exception chain, so a network cause wrapped by the SDK or by
        // Task.Run is still found.
        for (var inner = ex; inner != null; inner = inner.InnerException!)
        {
            // A WebException with Timeout status does not match here, so unless a deeper cause
            // matches, it ends as a non-fatal Timeout.
            if (inner is HttpRequestException
                || inner is SocketException
                || (inner is WebException we && we.Status != WebExceptionStatus.Timeout))
            {
                return new OcrEngineException(
                    OcrErrorCategory.Network,
                    Localization.LocalizationService.Current["Ui.BaiduOCR.BuildTransportError.Text01"],
                    isFatal: true,
                    innerException: ex);
            }
        }

        // Anything else, including exceptions unrelated to the network, is reported as a non-fatal
        // Timeout.
        return new OcrEngineException(
            OcrErrorCategory.Timeout,
            Localization.LocalizationService.Current["Ui.BaiduOCR.BuildTransportError.Text02"],
            isFatal: false,
            innerException: ex);
    }

    /// <summary>
    /// 百度OCR - 通用文字识别（带bounding box）
    /// </summary>
    /// <param name="imgBytes">图片字节数组</param>
    /// <returns>识别结果列表（包含坐标信息）</returns>
    public async Task<List<Models.OcrWord>> RecognizeWithBoxAsync(byte[] imgBytes)
    {
        // Asks the service for per-line probability data, which ParseWordsWithBox reads into the
        // confidence fields.
        var options = new Dictionary<string, object>
        {
            { "probability", "true" }
        };

        JObject result;
        try
        {
            // The SDK call returns its result synchronously, so it runs on the thread pool;
            // reading Client inside the lambda picks up the latest keys.
            result = await Task.Run(() => Client.General(imgBytes, options));
        }
        catch (OcrEngineException)
        {
            // Rethrowing as is keeps an already classified error from being rewrapped as a
            // transport error by the next handler.
            throw;
        }
        catch (Exception ex)
        {
            throw BuildTransportError(ex);
        }

        return ParseWordsWithBox(result);
    }

    /// <summary>
    /// 百度OCR - 通用高精度识别（带bounding box）
    /// </summary>
    public async Task<List<Models.OcrWord>> AccurateRecognizeWithBoxAsync(byte[] imgBytes)
    {
        var options = new Dictionary<string, object>
        {
            { "probability", "true" }
        };

        // 检查是否已配置API Key和Secret Key
        if (!HasCredentials)
        {
            LogCredentialMissing();
            // Failing here avoids a network round trip when either key is blank or whitespace.
            throw new OcrEngineException(
                OcrErrorCategory.Auth,
                Localization.LocalizationService.Current["Ui.BaiduOCR.AccurateRecognizeWithBoxAsync.Text01"],
                isFatal: true);
        }

        JObject result;
        try
        {
            result = await Task.Run(() => Client.Accurate(imgBytes, options));
        }
        catch (OcrEngineException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw BuildTransportError(ex);
        }

        return ParseWordsWithBox(result);
    }

    private static List<Models.OcrWord> ParseWordsWithBox(JObject? result)
    {
        var words = new List<Models.OcrWord>();

        if (result == null)
            return words;

        // 检查是否有错误
        if (result["error_code"] != null)
        {
            var rawMsg = result["error_msg"]?.ToString() ?? string.Empty;
            // ThrowBaiduError throws on every path, so parsing never continues past an error
            // reply.
            ThrowBaiduError(result["error_code"], rawMsg);
        }

        // 获取识别结果
        var wordsResult = result["words_result"] as JArray;
        // A reply without a words_result array counts as no text found and yields an empty list.
        if (wordsResult == null)
            return words;

        foreach (var item in wordsResult)
        {
            var location = item["location"];
            // Entries without a location are dropped; missing coordinates inside one default to 0.
            if (location != null)
            {
                // Confidence, MinConfidence and Variance fall back to 0 when absent or out of
                // range; HasConfidence separates that case from a real average of 0.
                words.Add(new Models.OcrWord
                {
                    Text = item["words"]?.ToString() ?? string.Empty,
                    BoundingBox = new OpenCvSharp.Rect(
                        location["left"]?.Value<int>() ?? 0,
                        location["top"]?.Value<int>() ?? 0,
                        location["width"]?.Value<int>() ?? 0,
                        location["height"]?.Value<int>() ?? 0
                    ),
                    Confidence = GetProbability(item, "average"),
                    HasConfidence = ReadProbability(item, "average").HasValue,
                    MinConfidence = GetProbability(item, "min"),
                    Variance = GetProbability(item, "variance")
                });
            }
        }

        return words;
    }

    /// <summary>将百度错误码映射为 <see cref="OcrEngineException"/> 并抛出。</summary>
    private static void ThrowBaiduError(JToken? errorCodeToken, string rawMsg)
    {
        var codeStr = errorCodeToken?.ToString() ?? string.Empty;
        // A missing or non-numeric code becomes -1, which the catalog maps through its default
        // case.
        if (!int.TryParse(codeStr, out var code))
            code = -1;

        if (BaiduOcrErrorCatalog.TryGet(code, out var info))
        {
            throw new OcrEngineException(info.Category, info.Message, code, info.IsFatal);
        }

        // 未知错误码：保留原始错误信息，避免屏蔽掉百度返回的细节
        throw new OcrEngineException(
            OcrErrorCategory.Unknown,
            string.IsNullOrWhiteSpace(rawMsg)
                ? Localization.LocalizationService.Current.Format("Ui.BaiduOCR.ThrowBaiduError.Text01", ("p0", code))
                : Localization.LocalizationService.Current.Format("Ui.BaiduOCR.ThrowBaiduError.Text02", ("p0", code), ("p1", rawMsg)),
            code, isFatal: false);
    }

    private static double GetProbability(JToken item, string field)
    {
        return ReadProbability(item, field) ?? 0;
    }

    /// <summary>
    /// Accepts only finite values in [0, 1] parsed with invariant culture. For example, "0.93"
    /// gives 0.93, while "1.2", "NaN" or a missing probability object give null.
    /// </summary>
    private static double? ReadProbability(JToken item, string field)
    {
        var probability = item["probability"] as JObject;
        var raw = probability?[field]?.ToString();
        return double.TryParse(
            raw,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var value)
            && double.IsFinite(value)
            && value >= 0d
            && value <= 1d
                ? value
                : null;
    }

    /// <summary>快速探活：发送一张极小的白图。</summary>
    public async Task<OcrTestResult> TestConnectionAsync()
    {
        if (!HasCredentials)
            return OcrTestResult.Fail(Localization.LocalizationService.Current["Ui.BaiduOCR.TestConnectionAsync.Text01"],
                OcrErrorCategory.Auth);

        try
        {
            // Uses a 100x100 white three-channel image, JPEG-encoded in memory; success means only
            // that the call completed without throwing.
            using var test = new OpenCvSharp.Mat(100, 100, OpenCvSharp.MatType.CV_8UC3, OpenCvSharp.Scalar.All(255));
            OpenCvSharp.Cv2.ImEncode(".jpg", test, out var buf);
            // Uses the general call for either engine, so the probe does not exercise the accurate
            // endpoint.
            await RecognizeWithBoxAsync(buf.ToArray());
            return OcrTestResult.Success(Localization.LocalizationService.Current["Ui.BaiduOCR.TestConnectionAsync.Text02"]);
        }
        catch (OcrEngineException oex)
        {
            return OcrTestResult.Fail(oex.Message, oex.Category);
        }
        catch (Exception ex)
        {
            // Other failures, such as one from image encoding, are classified the same way as
            // transport errors, and their message gets a localized prefix.
            var mapped = BuildTransportError(ex);
            return OcrTestResult.Fail(Localization.LocalizationService.Current["Ui.BaiduOCR.TestConnectionAsync.Text03"] + mapped.Message, mapped.Category);
        }
    }
}
