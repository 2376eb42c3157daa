/*
 * Reply shape for paid-onboarding OCR: the mode, the remaining quota and the words. Each word has
 * text, an optional confidence and a location given as X/Y points rather than a box.
 */
namespace BatchTableRecognition.Models;

public sealed class PaidOnboardingOcrWord
{
    public string Words { get; set; } = string.Empty; // 识别文本
    public double? Confidence { get; set; } // 可信度
    /// <summary>
    /// Points are doubles, and the list starts empty, so a word without a location has no points.
    /// </summary>
    public List<PaidOnboardingOcrPoint> Location { get; set; } = [];
}

public sealed class PaidOnboardingOcrPoint
{
    public double X { get; set; } // 横坐标
    public double Y { get; set; } // 纵坐标
}

public sealed class PaidOnboardingOcrResult
{
    public string Mode { get; set; } = string.Empty; // 运行模式
    public int Remaining { get; set; } // 剩余额度
    public List<PaidOnboardingOcrWord> Words { get; set; } = []; // 识别结果
}
