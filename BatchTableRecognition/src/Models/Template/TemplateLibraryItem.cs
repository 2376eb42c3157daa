using System.Windows.Media.Imaging;
using BatchTableRecognition.Helpers;

namespace BatchTableRecognition.Models.Template;

/// <summary>
/// A row of the saved-template list.
/// </summary>
public class TemplateLibraryItem
{
    public required RecognitionTemplate Template { get; init; }
    public string? ThumbnailPath { get; init; }

    public string Id => Template.Id;
    public string Name => Template.Name;
    public DateTime UpdatedAt => Template.UpdatedAt;

    /// <summary>
    /// Loaded fully on read, so the preview file stays free for the store to overwrite.
    /// </summary>
    public BitmapSource? Thumbnail => ThumbnailPath is null ? null : BitmapHelper.LoadImage(ThumbnailPath);

    public static TemplateLibraryItem From(RecognitionTemplate template, string? thumbnailPath) =>
        new() { Template = template, ThumbnailPath = thumbnailPath };
}
