namespace BatchTableRecognition.Core.OCR.Accuracy;

/// <summary>
/// 单次精度识别请求的状态。
/// FailedOrUnknown 表示请求已发出但响应在到达绑定实例前丢失（超时、连接中断）：
/// 请求可能已被服务端计费，绝不返回第二次 Sent，也不实例级降级。
/// CancelledOrUnknown 表示 HttpClient.SendAsync 已发出后被取消，窗口与上一状态相同；
/// 非 HttpClient 适配器取消前一律不产生该状态。
/// </summary>
public enum AccuracyRequestState
{
    /// <summary>
    /// Sent is returned at most once per request; after a lost response no retry may produce it
    /// again.
    /// </summary>
    Sent,
    Succeeded,
    FailedOrUnknown,
    CancelledOrUnknown
}
