/*
 * String constants that name each OCR interface. Because they are const, their values are compiled
 * into callers, so any code that uses one must be rebuilt if a value changes.
 */
namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// OCR 接口硬编码 key，与 config.json 的 "ocr" 组名一一对应。
/// </summary>
public static class OcrEngineKeys
{
    public const string BaiduGeneral = "baidu_general";
    public const string BaiduAccurate = "baidu_accurate";
    public const string TencentGeneral = "tencent_general";
    public const string TencentAccurate = "tencent_accurate";
    public const string XfyunGeneral = "xfyun_general";
    public const string FreePool = "free_pool";
    public const string PaidOnboarding = "paid_onboarding";
    public const string XfyunPromotion = "xfyun_promotion";
    /// <summary>
    /// The value is not spelled like the constant name, so configuration must use professional_ocr.
    /// </summary>
    public const string Professional = "professional_ocr";
    public const string Local = "local";
}
