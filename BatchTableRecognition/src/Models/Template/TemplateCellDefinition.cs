namespace BatchTableRecognition.Models.Template;

/// <summary>
/// An anchor or header cell of a template: its grid position and its box in the sample image.
/// </summary>
public class TemplateCellDefinition
{
    public int Row { get; set; }
    public int Col { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public string Text { get; set; } = string.Empty;
    /// <summary>Column name used in the export; may be missing in older files.</summary>
    public string? Name { get; set; }
}
