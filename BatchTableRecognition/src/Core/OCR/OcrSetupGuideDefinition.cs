/*
 * Bundles one engine's setup-guide content: the engine key, provider and dialog title texts, an
 * image folder, console and guide URLs, and the steps in order.
 */
namespace BatchTableRecognition.Core.OCR;

public sealed class OcrSetupGuideDefinition
{
    public string EngineKey { get; init; } = string.Empty;
    public string ProviderName { get; init; } = string.Empty;
    public string DialogTitle { get; init; } = string.Empty;
    public string ImageFolder { get; init; } = string.Empty;
    public string ConsoleUrl { get; init; } = string.Empty;
    public string OfficialGuideUrl { get; init; } = string.Empty;
    public IReadOnlyList<OcrSetupStep> Steps { get; init; } = [];
}
