/*
 * Describes one input an engine needs: a storage key, label, placeholder and hint texts (all empty
 * by default), and a flag marking the value secret.
 */
namespace BatchTableRecognition.Core.OCR;

/// <summary>引擎各自需要用户保存的 OCR 配置字段。</summary>
public sealed class OcrConfigField
{
    public string Key { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Placeholder { get; init; } = string.Empty;
    public string Hint { get; init; } = string.Empty;
    public bool IsSecret { get; init; }
}
