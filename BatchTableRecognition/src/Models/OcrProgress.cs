/*
 * Percent maps Current/Total to 0–100; e.g. 3 of 12 gives 25, and a Total of 0 gives 0.
 */
namespace BatchTableRecognition.Models;

// 识别进度信息，用于向 UI 层报告识别状态
public class OcrProgress
{
    public int Current { get; set; }
    public int Total { get; set; }
    public double Percent => Total == 0 ? 0 : Current * 100d / Total;
    public string? FileName { get; set; }
}
