/*
 * Success sets Ok with a message and no category; Fail clears Ok and may attach a category. A
 * default value has Ok false and no message.
 */
namespace BatchTableRecognition.Core.OCR;

/// <summary>OCR 凭据自检的结构化结果。</summary>
public readonly struct OcrTestResult
{
    public bool Ok { get; init; }
    public string? Message { get; init; }
    public OcrErrorCategory? Category { get; init; }

    public static OcrTestResult Success(string message) => new() { Ok = true, Message = message };
    public static OcrTestResult Fail(string message, OcrErrorCategory? category = null)
        => new() { Ok = false, Message = message, Category = category };
}
