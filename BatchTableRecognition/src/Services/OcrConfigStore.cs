/*
 * Keeps OCR engine settings as a two-level map from group, then key, to a string value, and
 * persists the whole map as one JSON blob in the OcrEngineConfigJson application setting. The
 * constructor loads and decrypts that blob, then moves any legacy Baidu API and secret keys into
 * the "baidu" group and saves. Callers read and edit the in-memory map with Get and Set, and must
 * call Save for changes to persist. Reload throws away unsaved edits by reading the stored blob
 * again. Stored text that carries the "DPAPI:" prefix is decrypted for the current Windows user,
 * and any other text is read as plain JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BatchTableRecognition.Models;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Services.Interfaces;

namespace BatchTableRecognition.Services;

public class OcrConfigStore : IOcrConfigStore
{
    private Dictionary<string, Dictionary<string, string>> _values = new(StringComparer.OrdinalIgnoreCase);

    public OcrConfigStore()
    {
        // Migration runs after Load because it checks the loaded values before copying legacy
        // keys, and it then saves the merged map.
        Load();
        MigrateLegacyBaiduSettings();
    }

    public string Get(string group, string key)
    {
        // A blank group or key, a missing group and a missing key all read as an empty string,
        // never as null.
        if (string.IsNullOrWhiteSpace(group) || string.IsNullOrWhiteSpace(key)) return string.Empty;
        return _values.TryGetValue(group, out var items) && items.TryGetValue(key, out var value) ? value : string.Empty;
    }

    public void Set(string group, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(group) || string.IsNullOrWhiteSpace(key)) return;
        if (!_values.TryGetValue(group, out var items))
        {
            items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _values[group] = items;
        }
        // A blank value deletes the key instead of storing whitespace, so Get then returns empty.
        // Any other value is stored trimmed.
        if (string.IsNullOrWhiteSpace(value)) items.Remove(key);
        else items[key] = value.Trim();
    }

    public bool IsConfigured(string group, params IEnumerable<string> requiredKeys)
        => requiredKeys.All(key => !string.IsNullOrWhiteSpace(Get(group, key)));

    public void Save()
    {
        // The previous blob is kept so that, if the settings save fails, the in-memory setting is
        // restored before the exception is rethrown.
        var previous = BatchTableRecognition.Properties.Settings.Default.OcrEngineConfigJson;
        var protectedJson = Protect(JsonSerializer.Serialize(_values));
        try
        {
            BatchTableRecognition.Properties.Settings.Default.OcrEngineConfigJson = protectedJson;
            BatchTableRecognition.Properties.Settings.Default.Save();
        }
        catch
        {
            BatchTableRecognition.Properties.Settings.Default.OcrEngineConfigJson = previous;
            throw;
        }
    }

    public void Reload() => Load();

    private void Load()
    {
        var raw = Unprotect(BatchTableRecognition.Properties.Settings.Default.OcrEngineConfigJson);
        if (string.IsNullOrWhiteSpace(raw))
        {
            _values = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            return;
        }
        try
        {
            _values = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(raw) ??
                      new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            _values = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void MigrateLegacyBaiduSettings()
    {
        var apiKey = BatchTableRecognition.Properties.Settings.Default.BaiduApiKey;
        var secretKey = BatchTableRecognition.Properties.Settings.Default.BaiduSecretKey;
        // Runs only when at least one legacy key is non-blank. Values already in the group win
        // over legacy ones, and the legacy settings are cleared before saving so the copy happens
        // once.
        if (string.IsNullOrWhiteSpace(apiKey) && string.IsNullOrWhiteSpace(secretKey)) return;
        if (string.IsNullOrWhiteSpace(Get("baidu", "apiKey"))) Set("baidu", "apiKey", apiKey);
        if (string.IsNullOrWhiteSpace(Get("baidu", "secretKey"))) Set("baidu", "secretKey", secretKey);
        BatchTableRecognition.Properties.Settings.Default.BaiduApiKey = string.Empty;
        BatchTableRecognition.Properties.Settings.Default.BaiduSecretKey = string.Empty;
        Save();
    }

    private static string Protect(string plainText)
        => CredentialProtection.Protect(plainText,
            bytes => System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser),
            bytes => System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));

    private static string Unprotect(string stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return string.Empty;
        if (!stored.StartsWith("DPAPI:", StringComparison.Ordinal)) return stored;
        // A corrupt payload, or one encrypted for another user, yields an empty string, which Load
        // turns into an empty map instead of failing.
        try { return UnprotectCore(stored); }
        catch (Exception) { return string.Empty; }
    }

    private static string UnprotectCore(string stored)
    {
        var payload = stored["DPAPI:".Length..];
        var plain = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(payload), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return System.Text.Encoding.UTF8.GetString(plain);
    }
}
