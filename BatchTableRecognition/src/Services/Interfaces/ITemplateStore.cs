using System.Collections.Generic;
using BatchTableRecognition.Models.Template;
using OpenCvSharp;

namespace BatchTableRecognition.Services.Interfaces;

/// <summary>
/// 模板持久化接口：每个模板是磁盘上的一个文件夹（template.json + thumbnail.png + samples/）。
/// </summary>
public interface ITemplateStore
{
    /// <summary>模板根目录(data/templates)</summary>
    string RootDirectory { get; }

    /// <summary>按 SortOrder 升序读出全部有效模板；目录损坏/解析失败静默跳过</summary>
    IReadOnlyList<RecognitionTemplate> LoadAll();

    /// <summary>
    /// 保存(新建或覆盖)。thumbnail 非空则写/覆盖缩略图：保存当前页会传入当前页 Mat 的 clone，
    /// 从未打开过该模板的批量/载入场景传 null 不动已有缩略图。
    /// </summary>
    void Save(RecognitionTemplate template, Mat? thumbnail = null);

    /// <summary>
    /// The id names a template folder, so deleting removes its json, thumbnail and samples
    /// together.
    /// </summary>
    void Delete(string id);

    /// <summary>模板缩略图绝对路径（可能尚未生成/不存在）</summary>
    string GetThumbnailPath(RecognitionTemplate template);
}
