namespace BatchTableRecognition.Models.Template;

/// <summary>
/// A saved template as TemplateStore writes it to {Id}.json: the anchor and header cells picked on
/// a sample scan, the document field boxes, and the sample's size for scaling other scans.
/// </summary>
public class RecognitionTemplate
{
    public int Version { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>File name of the preview, relative to the store's root.</summary>
    public string? ThumbnailFile { get; set; }
    /// <summary>Absolute path of the sample image; the image itself is not copied into the store.</summary>
    public string? TemplateImagePath { get; set; }
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
    public List<TemplateCellDefinition> Anchors { get; set; } = new();
    public List<TemplateCellDefinition> Headers { get; set; } = new();
    /// <summary>Null in files written before document fields existed.</summary>
    public List<DocumentField>? DocumentFields { get; set; } = new();
}
