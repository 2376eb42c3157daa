/*
 * Reply shape for XfyunPromotion OCR: the mode, the remaining quota, the promotion end time and
 * words located by X/Y point lists.
 */
namespace BatchTableRecognition.Models;

public sealed class XfyunPromotionOcrWord
{
    public string Words { get; set; } = string.Empty; // 识别文本
    public double? Confidence { get; set; } // 可信度
    public List<XfyunPromotionOcrPoint> Location { get; set; } = [];
}

public sealed class XfyunPromotionOcrPoint
{
    public double X { get; set; } // 横坐标
    public double Y { get; set; } // 纵坐标
}

public sealed class XfyunPromotionOcrResult
{
    public string Mode { get; set; } = string.Empty; // 运行模式
    public int Remaining { get; set; } // 剩余额度
    /// <summary>
    /// This is a plain DateTime, not a nullable one, so an unset end reads as DateTime.MinValue.
    /// </summary>
    public DateTime EndsAt { get; set; } // 活动结束时间
    public List<XfyunPromotionOcrWord> Words { get; set; } = []; // 识别结果
}
