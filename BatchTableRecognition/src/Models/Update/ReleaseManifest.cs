using System.Text.Json.Serialization;

namespace BatchTableRecognition.Models.Update;

/// <summary>
/// The update manifest as <see cref="Services.Updates.ReleaseManifestContract"/> validates it.
/// </summary>
public sealed class ReleaseManifest
{
    /// <summary>
    /// The JSON names are set explicitly in camelCase, so renaming a C# property does not change
    /// the wire format.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
    [JsonPropertyName("channel")] public string Channel { get; init; } = string.Empty;
    [JsonPropertyName("version")] public string Version { get; init; } = string.Empty;
    [JsonPropertyName("minVersion")] public string MinVersion { get; init; } = string.Empty;
    [JsonPropertyName("url")] public string Url { get; init; } = string.Empty;
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = string.Empty;
    /// <summary>
    /// A long, so package sizes above the int range still fit.
    /// </summary>
    [JsonPropertyName("sizeBytes")] public long SizeBytes { get; init; }
    [JsonPropertyName("releaseNotes")] public string ReleaseNotes { get; init; } = string.Empty;
    [JsonPropertyName("releaseNotesI18n")] public Dictionary<string, string>? ReleaseNotesI18n { get; init; }
    [JsonPropertyName("forceUpdate")] public bool ForceUpdate { get; init; }
    /// <summary>
    /// A DateTimeOffset keeps the offset written in the manifest instead of converting to local
    /// time.
    /// </summary>
    [JsonPropertyName("publishedAt")] public DateTimeOffset PublishedAt { get; init; }
    [JsonPropertyName("announcement")] public ReleaseAnnouncement? Announcement { get; init; }
}

/// <summary>
/// An optional notice carried in the manifest. Its localizations use the same Title, Body and Url
/// shape.
/// </summary>
public sealed class ReleaseAnnouncement
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    /// <summary>
    /// A manifest without a level reads as "info".
    /// </summary>
    [JsonPropertyName("level")] public string Level { get; init; } = "info";
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
    [JsonPropertyName("body")] public string Body { get; init; } = string.Empty;
    [JsonPropertyName("url")] public string? Url { get; init; }
    /// <summary>
    /// Null when the manifest gives no localizations. The top-level Title, Body and Url are then
    /// the only text.
    /// </summary>
    [JsonPropertyName("localizations")] public Dictionary<string, AnnouncementTranslation>? Localizations { get; init; }
}
