/*
 * One recognized word with its OpenCV bounding rectangle and confidence statistics.
 */
using OpenCvSharp;

namespace BatchTableRecognition.Models;

/// <summary>
/// 单个文字识别结果，包含识别文本及其在原图中的位置坐标
/// </summary>
public class OcrWord
{
    /// <summary>
    /// 识别出的文字内容
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// 文字在原始图像中的包围矩形
    /// </summary>
    public Rect BoundingBox { get; set; }
    public double Confidence { get; set; }
    /// <summary>
    /// Confidence is a non-nullable double, so this flag is what tells an absent score from a real
    /// zero.
    /// </summary>
    public bool HasConfidence { get; set; }
    public bool IsSplitChar;
    public double MinConfidence { get; set; }
    public double Variance { get; set; }
}
