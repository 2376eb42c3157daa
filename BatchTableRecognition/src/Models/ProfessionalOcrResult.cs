/*
 * Reply shape for professional OCR. Words are located by lists of X/Y points, and the balance is
 * held in RemainingPoints. The mode starts as standard_with_location.
 */
namespace BatchTableRecognition.Models;

public sealed class ProfessionalOcrWord
{
    public string Words { get; set; } = string.Empty; // 识别文本
    public double? Confidence { get; set; } // 可信度
    public List<ProfessionalOcrPoint> Location { get; set; } = [];
}

public sealed class ProfessionalOcrPoint
{
    public double X { get; set; } // 横坐标
    public double Y { get; set; } // 纵坐标
}

public sealed class ProfessionalOcrResult
{
    public string Mode { get; set; } = "standard_with_location"; // 运行模式
    /// <summary>
    /// Held as a long, unlike the int quotas in the other reply shapes.
    /// </summary>
    public long RemainingPoints { get; set; } // 剩余点数
    public List<ProfessionalOcrWord> Words { get; set; } = []; // 识别结果
}
