using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BatchTableRecognition.Models;

namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// 本地OCR后端接口
/// </summary>
internal interface ILocalOcrBackend : IDisposable
{
    /// <summary>
    /// 识别图片并返回带坐标的文本列表
    /// </summary>
    Task<List<OcrWord>> RecognizeWithBoxAsync(byte[] imageBytes, CancellationToken cancellationToken, IProgress<OcrRecognitionProgress>? progress = null);

    /// <summary>
    /// 识别单行文本
    /// </summary>
    Task<List<OcrWord>> RecognizeLineAsync(byte[] imageBytes, CancellationToken cancellationToken);

    /// <summary>
    /// 测试本地引擎是否可用
    /// </summary>
    Task<OcrTestResult> TestAsync(CancellationToken cancellationToken);

}
