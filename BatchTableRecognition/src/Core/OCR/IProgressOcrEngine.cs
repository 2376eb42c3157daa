using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BatchTableRecognition.Models;

namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// 支持阶段进度上报的 OCR 引擎(批量 OCR 单页长耗时时向 UI 暴露阶段)。
/// 与 <see cref="IOcrEngine"/> 分离:进度是可选增强,不污染所有引擎实现;
/// 调用方用 `engine as IProgressOcrEngine` 判断。
/// </summary>
public interface IProgressOcrEngine : IOcrEngine
{
    /// <summary>
    /// Progress is required here, unlike the optional progress on the local backend, so callers
    /// that hold this interface always get stage reports.
    /// </summary>
    Task<List<OcrWord>> RecognizeWithBoxAsync(
        byte[] imageBytes,
        IProgress<OcrRecognitionProgress> progress,
        CancellationToken cancellationToken = default);
}
