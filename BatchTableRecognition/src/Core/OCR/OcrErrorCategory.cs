namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// OCR 调用失败的错误类别。
/// 归类于服务适配器（按各平台返回码 / 格式判定）；调用方与熔断器据此分支：
/// 鉴权 / 配额 / 服务不可用 / 响应格式变更等结构性故障走状态级熔断，
/// 图片质量类失败只收集诊断、不升级配置状态。
/// </summary>
public enum OcrErrorCategory
{
    /// <summary>
    /// Image failures only gather diagnostics; the other categories can trip state-level circuit
    /// breaking.
    /// </summary>
    Unknown = 0,
    Auth = 1,    // AKSK/Secret 错误、APP 未开通、沙箱反查鉴权失败
    Quota = 2,   // 当日额度用尽
    Image = 3,   // 图片格式/大小越界、base64 异常、单次 QPS 超限
    Server = 4,  // 服务端 5xx / 超时 / 协议错误 / 响应格式变更
    Network = 5, // VPN 未开、代理地址错、DNS/SSL 失败
    Timeout = 6, // 请求超时（非致命，可稍后重试）
    // 以下两项是 Auth 的细分名称，取值与 Auth 相同，所以百度目录里的 Auth 也会引导用户去控制台。
    Credentials = Auth,       // 密钥错误、签名不匹配
    ServiceNotEnabled = Auth, // 服务未开通
}
