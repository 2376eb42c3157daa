using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using OpenCvSharp;

namespace BatchTableRecognition.Models.Template;

/// <summary>
/// A document-level field box drawn on the template image (in its pixel coordinates); its text is
/// extracted from the OCR words of each scan by DocumentFieldExtractor.
/// </summary>
public partial class DocumentField : ObservableObject
{
    [ObservableProperty] private string name = string.Empty;
    /// <summary>One of DocumentFieldTypes.All; number and date values are validated.</summary>
    [ObservableProperty] private string fieldType = DocumentFieldTypes.All[0];

    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }

    public string Text { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public bool HasConfidence { get; set; }
    public bool IsAbnormal { get; set; }
    public string Error { get; set; } = string.Empty;

    [JsonIgnore]
    public Rect BoundingBox => new(X, Y, W, H);

    [JsonIgnore]
    public string Display => $"[{X},{Y} {W}×{H}]";

    /// <summary>
    /// A copy of this field (its configuration and last values) placed at the given box.
    /// </summary>
    public DocumentField CloneAt(Rect box) => new()
    {
        Name = Name,
        FieldType = FieldType,
        X = box.X,
        Y = box.Y,
        W = box.Width,
        H = box.Height,
        Text = Text,
        Confidence = Confidence,
        HasConfidence = HasConfidence,
        IsAbnormal = IsAbnormal,
        Error = Error
    };
}
