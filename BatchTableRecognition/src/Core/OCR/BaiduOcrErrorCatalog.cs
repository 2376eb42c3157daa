/*
 * Classifies numeric Baidu OCR error codes into a category, a localized user message and a fatal
 * flag, which BaiduOCR raises as OcrEngineException. Codes are grouped by case labels. The quota
 * and authentication groups are fatal; server, request parameter, image and unlisted codes only
 * fail the current call. Image codes get a per-code message from MapImageMessage, and
 * BaiduOcrErrorInfo is the immutable result that carries the three values.
 */
namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// 百度 OCR 错误码 → (分类, 面向用户的简短中文提示, 是否终止批处理)。
///
/// 说明：
/// 1. 配额与鉴权类错误为致命项，批处理应立即停止；
/// 2. 其它图片/服务端/参数错误仅影响当前页，继续处理后续页面即可。
/// </summary>
public static class BaiduOcrErrorCatalog
{
    /// <summary>查询错误码映射，未知错误码返回 true 但 Category 为 Unknown。</summary>
    public static bool TryGet(int code, out BaiduOcrErrorInfo info)
    {
        // Every path assigns info and returns true, so callers get a result for any code; to move
        // a code to another group, move its case label.
        switch (code)
        {
            // === 配额/频率超限（应立即停止批处理节省 token） ===
            case 4:          // 集群并发超限
            case 17:         // 日调用量超限
            case 18:         // 稳定超限
            case 19:         // 每分钟限流
                info = new BaiduOcrErrorInfo(OcrErrorCategory.Quota,
                    Localization.LocalizationService.Current["Ui.BaiduOcrErrorCatalog.TryGet.Text01"], isFatal: true);
                return true;

            // === 服务端/系统错误（当前页失败，后续可继续） ===
            case 2:
            case 216633:
            case 216634:
            case 216638:
            case 217202:
            case 217203:
            case 282000:
            case 282001:
                info = new BaiduOcrErrorInfo(OcrErrorCategory.Server,
                    Localization.LocalizationService.Current["Ui.BaiduOcrErrorCatalog.TryGet.Text02"], isFatal: false);
                return true;

            // === 鉴权/签名错误（应立即停止） ===
            case 6:          // 没有UserInfo权限
            case 13:         // 获取access token失败
            case 14:         // IAM 鉴权失败
            case 15:         // appid 不存在
            case 110:        // access token 失效
            case 111:        // access token 过期
            case 216110:     // APPID 非法
            case 216111:     // identify token 为空
                info = new BaiduOcrErrorInfo(OcrErrorCategory.Auth,
                    Localization.LocalizationService.Current["Ui.BaiduOcrErrorCatalog.TryGet.Text03"], isFatal: true);
                return true;

            // === 请求参数错误（当前页失败，不终止批处理） ===
            case 100:
            case 216100:
            case 216101:
            case 216102:
            case 216103:
                // Request parameter codes are built with isFatal false, so only the current call
                // fails and the batch goes on.
                info = new BaiduOcrErrorInfo(OcrErrorCategory.Auth,
                    Localization.LocalizationService.Current["Ui.BaiduOcrErrorCatalog.TryGet.Text04"], isFatal: false);
                return true;

            // === 图片相关（当前页失败，不终止批处理） ===
            case 216200:     // 图像为空
            case 216201:     // 无法完成图片格式转换
            case 216202:     // 图片格式错误
            case 216203:     // 图片大小错误
            case 216205:     // 图片宽高过大或过小
            case 216630:     // 图片过大
            case 216640:     // 图片中文字方向检测异常
                // The message depends on the exact code, so 216630 and 216200 show different texts
                // although both are image errors.
                info = new BaiduOcrErrorInfo(OcrErrorCategory.Image, MapImageMessage(code), isFatal: false);
                return true;

            default:
                // Unlisted codes, including -1 for an unparseable code, are non-fatal, and their
                // message includes the number.
                info = new BaiduOcrErrorInfo(OcrErrorCategory.Unknown, Localization.LocalizationService.Current.Format("Ui.BaiduOcrErrorCatalog.TryGet.Text05", ("p0", code)),
                    isFatal: false);
                return true;
        }
    }

    /// <summary>
    /// Gives each listed image code its own localized text, with a general image text for any other
    /// code.
    /// </summary>
    private static string MapImageMessage(int code) => code switch
    {
        216200 => Localization.LocalizationService.Current["Ui.BaiduOcrErrorCatalog.MapImageMessage.Text01"],
        216201 => Localization.LocalizationService.Current["Ui.BaiduOcrErrorCatalog.MapImageMessage.Text02"],
        216202 => Localization.LocalizationService.Current["Ui.BaiduOcrErrorCatalog.MapImageMessage.Text03"],
        216203 => Localization.LocalizationService.Current["Ui.BaiduOcrErrorCatalog.MapImageMessage.Text04"],
        216205 => Localization.LocalizationService.Current["Ui.BaiduOcrErrorCatalog.MapImageMessage.Text05"],
        216640 => Localization.LocalizationService.Current["Ui.BaiduOcrErrorCatalog.MapImageMessage.Text06"],
        216630 => Localization.LocalizationService.Current["Ui.BaiduOcrErrorCatalog.MapImageMessage.Text07"],
        _ => Localization.LocalizationService.Current["Ui.BaiduOcrErrorCatalog.MapImageMessage.Text08"],
    };
}

/// <summary>百度 OCR 错误码的可读描述。</summary>
public readonly struct BaiduOcrErrorInfo
{
    /// <summary>错误分类（鉴权/配额/图片/服务端/未知）。</summary>
    public OcrErrorCategory Category { get; }

    /// <summary>面向用户的提示信息。</summary>
    public string Message { get; }

    /// <summary>是否致命错误（影响后续所有调用）。</summary>
    public bool IsFatal { get; }

    /// <summary>构造错误描述。</summary>
    /// <param name="category">错误分类</param>
    /// <param name="message">提示信息</param>
    /// <param name="isFatal">是否致命</param>
    public BaiduOcrErrorInfo(OcrErrorCategory category, string message, bool isFatal)
    {
        // The struct is readonly, so the three values set here never change after construction.
        Category = category;
        Message = message;
        IsFatal = isFatal;
    }
}
