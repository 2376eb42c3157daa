namespace BatchTableRecognition.Core.OCR.Engines;

/// <summary>
/// The cloud OCR vendors' API base addresses. Each environment variable below points that vendor's
/// engines at another server (a local or test one); read on each request, so a change applies
/// without a restart.
/// </summary>
public static class VendorOcrEndpoints
{
    public const string BaiduBaseUrlEnvironmentVariable = "IXLARA_BAIDU_OCR_BASE_URL";
    public const string TencentBaseUrlEnvironmentVariable = "IXLARA_TENCENT_OCR_BASE_URL";
    public const string XfyunBaseUrlEnvironmentVariable = "IXLARA_XFYUN_OCR_BASE_URL";
    public const string TencentDefaultBaseUrl = "https://ocr.tencentcloudapi.com";
    public const string XfyunDefaultBaseUrl = "https://api.xf-yun.com";

    /// <summary>Null when unset: the Baidu SDK then uses its own built-in addresses.</summary>
    public static string? BaiduBaseUrl => Read(BaiduBaseUrlEnvironmentVariable);
    public static string TencentBaseUrl => Read(TencentBaseUrlEnvironmentVariable) ?? TencentDefaultBaseUrl;
    public static string XfyunBaseUrl => Read(XfyunBaseUrlEnvironmentVariable) ?? XfyunDefaultBaseUrl;

    private static string? Read(string variable) =>
        Environment.GetEnvironmentVariable(variable) is { } value && !string.IsNullOrWhiteSpace(value)
            ? value.Trim().TrimEnd('/')
            : null;
}
