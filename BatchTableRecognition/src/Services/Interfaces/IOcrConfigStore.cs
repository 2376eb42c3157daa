using System.Collections.Generic;

namespace BatchTableRecognition.Services.Interfaces;

/// <summary>
/// OCR 各服务的配置读写抽象。
/// 以 key 为粒度（而非服务类型）：确保 local/ 与 {provider}/ 两种格式
/// 均可正确读写，切换 BaiduGeneral ↔ BaiduAccurate 不破坏对方。
/// </summary>
public interface IOcrConfigStore
{
    /// <summary>读取 ocr 节点下某组某字段的原始值；缺失返回 null</summary>
    string? Get(string group, string key);

    /// <summary>写入并持久化</summary>
    void Set(string group, string key, string value);

    /// <summary>该组所需配置是否已全部填写</summary>
    bool IsConfigured(string group, params IEnumerable<string> requiredKeys);

    /// <summary>
    /// Set already persists on its own; Save and Reload sync the whole store with the file on disk.
    /// </summary>
    void Save();
    void Reload();
}
