/*
 * Describes a downloadable local OCR component by version, download URL, SHA-256 hash and size in
 * bytes.
 */
namespace BatchTableRecognition.Models;

public sealed class LocalOcrComponentManifest
{
    public string Version { get; set; } = string.Empty; // 版本
    public string Url { get; set; } = string.Empty; // 下载链接
    public string Sha256 { get; set; } = string.Empty; // 哈希
    public long SizeBytes { get; set; } // 大小
}
