namespace BatchTableRecognition.Models.Update;

/// <summary>
/// One language's text of an announcement: the manifest's localizations and what is shown.
/// </summary>
public sealed record AnnouncementTranslation
{
    public string Title { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public string? Url { get; init; }
}
