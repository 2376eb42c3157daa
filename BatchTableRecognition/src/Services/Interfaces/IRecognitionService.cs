using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.Template;
using BatchTableRecognition.Models.TableGrid;

namespace BatchTableRecognition.Services.Interfaces;

/// <summary>
/// 识别服务接口
/// </summary>
public interface IRecognitionService
{
    /// <summary>
    /// 批量OCR识别
    /// </summary>
    /// <param name="files">要识别的文件路径数组</param>
    /// <param name="Anchors">锚点单元格集合</param>
    /// <param name="Tables">表格单元格集合</param>
    /// <param name="DocumentFields">文档级字段框集合（在目标图全局坐标系）</param>
    /// <param name="progress">进度报告器</param>
    /// <param name="outputPath">输出路径，null表示使用默认路径</param>
    /// <param name="templateImageSize">模板基准图尺寸（宽×高）；null 或非正数视为退化。</param>
    /// <param name="cancellationToken">取消令牌 - 用户请求取消批量识别时取消</param>
    Task<BatchOcrResult> StartBatchOcr(
        string[] files,
        ObservableCollection<TableCell> Anchors,
        ObservableCollection<TableCell> Tables,
        ObservableCollection<DocumentField> DocumentFields,
        IProgress<OcrProgress> progress,
        string? outputPath = null,
        Size? templateImageSize = null,
        CancellationToken cancellationToken = default);
}
