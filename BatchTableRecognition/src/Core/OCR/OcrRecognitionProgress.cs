namespace BatchTableRecognition.Core.OCR;

/// <summary>识别阶段与可量化的在线请求进度。</summary>
public sealed record OcrRecognitionProgress(int Stage, int Completed = 0, int Total = 0);
