/*
 * Carries an OCR failure's category, an optional numeric error code and a fatal flag alongside the
 * message and optional inner exception, each fixed by the constructor.
 */
namespace BatchTableRecognition.Core.OCR;

public sealed class OcrEngineException : Exception
{
    public int? ErrorCode { get; }
    public OcrErrorCategory Category { get; }
    public bool IsFatal { get; }

    public OcrEngineException(OcrErrorCategory category, string message,
        int? errorCode = null, bool isFatal = false, Exception? innerException = null)
        : base(message, innerException)
    {
        Category = category;
        ErrorCode = errorCode;
        IsFatal = isFatal;
    }
}
