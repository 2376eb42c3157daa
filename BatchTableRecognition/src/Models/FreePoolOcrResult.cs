/*
 * Data shapes for a free-pool OCR reply. They hold the request and mode, the image size, each
 * recognized word with an optional confidence and an integer pixel box, remaining quotas and a
 * list of next actions. Nested objects and lists start non-null, so a reply missing them still
 * reads as empty values.
 */
namespace BatchTableRecognition.Models;

public sealed class FreePoolOcrResult
{
    public string RequestId { get; set; } = string.Empty; // 请求ID
    public string ActualMode { get; set; } = string.Empty; // 真实运行模式
    public bool Degraded { get; set; } // 是否发生降级
    public FreePoolImageInfo Image { get; set; } = new(); // 图片信息
    public List<FreePoolOcrWord> Words { get; set; } = []; // 全部文本块
    public FreePoolQuota Quota { get; set; } = new(); // 额度信息
    public List<string> NextActions { get; set; } = []; // 可用操作
}

public sealed class FreePoolImageInfo
{
    public int Width { get; set; } // 图片宽度
    public int Height { get; set; } // 图片高度
}

public sealed class FreePoolOcrWord
{
    public string Text { get; set; } = string.Empty; // 识别文本
    /// <summary>
    /// Null when no confidence is given, unlike OcrWord, which keeps a separate flag.
    /// </summary>
    public double? Confidence { get; set; } // 可信度
    public FreePoolOcrLocation Location { get; set; } = new();
}

public sealed class FreePoolOcrLocation
{
    public int Left { get; set; } // 左侧坐标
    public int Top { get; set; } // 顶部坐标
    public int Width { get; set; } // 宽度
    public int Height { get; set; } // 高度
}

public sealed class FreePoolQuota
{
    public int StandardRemainingToday { get; set; } // 今日标准剩余
    public int HighAccuracyRemainingToday { get; set; } // 今日高精度剩余
    public int PaidHighAccuracyRemainingThisMonth { get; set; } // 本月付费高精度剩余
    public int GuideCreditsRemaining { get; set; } // 新手引导剩余
    public DateTimeOffset ResetsAt { get; set; } // 重置时间
}
