namespace BatchTableRecognition.Models.Template;

/// <summary>
/// The stored field type keys (text, identifier, date, number); FieldTypeNameConverter localises them.
/// </summary>
public static class DocumentFieldTypes
{
    public static IReadOnlyList<string> All { get; } = new[] { "文本", "编号", "日期", "数字" };
}
