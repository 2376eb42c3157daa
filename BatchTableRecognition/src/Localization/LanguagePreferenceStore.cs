/*
 * Finds and persists the UI language, accepting only "zh-CN" and "en". Read and Save handle a
 * small JSON preference file at the constructor's path. FindExistingInstallation and
 * ReadInstallerLanguage probe older per-user config files and an installer hint file beside the
 * application. Resolve ranks all these sources in a fixed order. The readers return null rather
 * than throw for missing, oversized, malformed or unsupported data.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BatchTableRecognition.Localization;

public sealed class LanguagePreferenceStore(string path)
{
    public string? Read()
    {
        try
        {
            // Files over 4096 bytes are refused before parsing, so a huge file is never loaded.
            if (!File.Exists(path) || new FileInfo(path).Length > 4096)
                return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // A missing "language" property throws KeyNotFoundException and a non-string one
            // throws InvalidOperationException; both are caught below and read as null.
            var language = document.RootElement.GetProperty("language").GetString();
            return language is "zh-CN" or "en" ? language : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return null;
        }
    }

    public void Save(string language)
    {
        if (language is not ("zh-CN" or "en")) throw new ArgumentException("Unsupported UI language.", nameof(language));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a uniquely named temp file and then moving it over the target means readers
        // see either the old file or the new one, whole. The finally block deletes the temp file
        // only when the write or move failed.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(new LanguagePreference { Language = language }));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static (bool existing, string? language) FindExistingInstallation(string currentConfigPath, string loginPath)
    {
        // existing becomes true when the login file exists or when any candidate config is found,
        // even if no candidate holds a usable language.
        var existing = File.Exists(loginPath);
        try
        {
            var current = new FileInfo(currentConfigPath);
            var candidates = new List<string>();
            if (current.Exists) candidates.Add(current.FullName);
            var companyDirectory = current.Directory?.Parent;
            // After the current config, sibling folders whose names parse as versions (e.g. 2.1.0,
            // then 1.9) are searched, newest first, for a config file of the same name.
            if (companyDirectory is { Exists: true })
                candidates.AddRange(companyDirectory.EnumerateDirectories()
                    .Where(d => d.FullName != current.Directory!.FullName && Version.TryParse(d.Name, out _))
                    .OrderByDescending(d => Version.Parse(d.Name))
                    .Select(d => Path.Combine(d.FullName, current.Name))
                    .Where(File.Exists));
            foreach (var candidate in candidates)
            {
                existing = true;
                try
                {
                    // Candidates over 1 MiB, unreadable files and malformed XML are skipped. The
                    // first UiLanguage setting with a supported value wins.
                    if (new FileInfo(candidate).Length > 1048576) continue;
                    var value = XDocument.Load(candidate).Descendants("setting")
                        .FirstOrDefault(e => (string?)e.Attribute("name") == "UiLanguage")?.Element("value")?.Value;
                    if (value is "zh-CN" or "en") return (true, value);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return (existing, null);
    }

    public static string? ReadInstallerLanguage(string applicationDirectory)
    {
        try
        {
            var path = Path.Combine(applicationDirectory, "installer-language.txt");
            if (!File.Exists(path) || new FileInfo(path).Length > 64) return null;
            var language = File.ReadAllText(path).Trim();
            return language is "zh-CN" or "en" ? language : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Order of precedence: stored file, configured setting, previous installation, installer hint,
    /// then system language. For example, with stored null, configured "fr" and existing false, a
    /// system name of "zh_TW" gives "zh-CN", while "en-US" or "fr-FR" gives "en".
    /// </summary>
    public static string Resolve(
        string? stored, string? configured, bool existing, string? previous, string systemLanguage, string? installerLanguage = null)
    {
        if (stored is "zh-CN" or "en") return stored;
        if (configured is "zh-CN" or "en") return configured;
        if (previous is "zh-CN" or "en") return previous;
        // A detected earlier installation without a readable language forces "zh-CN" ahead of the
        // installer hint.
        if (existing) return "zh-CN";
        if (installerLanguage is "zh-CN" or "en") return installerLanguage;
        return systemLanguage.Replace('_', '-').Split('-')[0].Equals("zh", StringComparison.OrdinalIgnoreCase)
            ? "zh-CN" : "en";
    }

    private sealed class LanguagePreference
    {
        [JsonPropertyName("version")] public int Version { get; set; } = 1;
        [JsonPropertyName("language")] public string Language { get; set; } = string.Empty;
    }
}
