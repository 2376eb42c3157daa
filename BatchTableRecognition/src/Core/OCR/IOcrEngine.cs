/*
 * Contract for every OCR backend: identity and configuration metadata, an image size limit, boxed
 * word recognition and a connection test.
 */
using BatchTableRecognition.Models;

namespace BatchTableRecognition.Core.OCR;

public interface IOcrEngine
{
    string Key { get; }
    string DisplayName { get; }
    string Description { get; }
    bool IsAvailable { get; }
    string ConfigGroup { get; }
    IReadOnlyList<OcrConfigField> ConfigFields { get; }
    bool IsConfigured { get; }
    string MissingConfigMessage { get; }
    int MaxImageSize { get; }
    /// <summary>
    /// Defaults to MaxImageSize, so an engine overrides it only when recovery should use another
    /// size.
    /// </summary>
    int PreferredRecoveryImageSize => MaxImageSize;
    Task<List<OcrWord>> RecognizeWithBoxAsync(byte[] imageBytes, CancellationToken cancellationToken = default);
    Task<OcrTestResult> TestConnectionAsync(CancellationToken cancellationToken = default);
}
