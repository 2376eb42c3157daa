/*
 * Holds one guide step: a title, bullet points, an optional link or settings action, and an
 * illustration with a caption. Unset strings default to empty, not null.
 */
namespace BatchTableRecognition.Core.OCR;

public sealed class OcrSetupStep
{
    public string Title { get; init; } = string.Empty;

    public IReadOnlyList<string> Points { get; init; } = new List<string>();

    public string ActionText { get; init; } = string.Empty;

    public string ActionUrl { get; init; } = string.Empty;

    public bool NavigateToSettings { get; init; }

    public string ImageFile { get; init; } = string.Empty;

    public string ImageCaption { get; init; } = string.Empty;
}
