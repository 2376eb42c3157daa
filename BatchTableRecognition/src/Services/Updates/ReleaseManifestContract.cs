/*
 * Checks a release manifest, given as raw JSON bytes, against a fixed schema and reports the first
 * rule it breaks as a Chinese message. TryValidate caps the size, then parses the bytes and
 * rejects unknown or repeated root fields. It then checks each required field in a fixed order,
 * then the optional release-note translations and announcement. ValidateAnnouncement and
 * ValidateTranslationEntries reuse the same string, HTTPS and field-set helpers.
 * TryValidateTranslationFile applies the translation rules to a separate document. Only the format
 * of sha256 is checked here; comparing it with a downloaded file happens elsewhere.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BatchTableRecognition.Services.Updates;

/// <summary>
/// HTTPS JSON 唯一版本契约。调用者必须同时校验渠道和 SHA256。
/// </summary>
public static partial class ReleaseManifestContract
{
    /// <summary>
    /// Names are compared ordinally, so "Version" or "SHA256" counts as an unknown field and fails
    /// HasOnlyProperties.
    /// </summary>
    private static readonly HashSet<string> RootProperties = new(StringComparer.Ordinal)
    {
        "schemaVersion", "channel", "version", "url", "sha256", "sizeBytes", "releaseNotes",
        "releaseNotesI18n", "minVersion", "forceUpdate", "publishedAt", "announcement"
    };
    private static readonly HashSet<string> AnnouncementProperties = new(StringComparer.Ordinal)
    {
        "id", "level", "title", "body", "url", "localizations"
    };
    /// <summary>
    /// Matching is case-sensitive, so "Info" or "WARNING" fails the level check.
    /// </summary>
    private static readonly HashSet<string> AnnouncementLevels = new(StringComparer.Ordinal)
    {
        "info", "warning", "critical"
    };

    /// <summary>
    /// Returns true with an empty error only if every check passes. The first failing check sets
    /// error and returns false, so the message names only the earliest problem. expectedChannel
    /// must itself be "stable" or "community"; with any other value, every manifest fails with the
    /// channel message.
    /// </summary>
    public static bool TryValidate(ReadOnlyMemory<byte> content, out string error,
        string expectedChannel = "stable")
    {
        try
        {
            // 256 * 1024 = 262144 bytes, and a buffer of exactly that length still passes.
            // Checking before parsing means an oversized buffer is never parsed.
            if (content.Length > 256 * 1024)
            {
                return Fail("清单超过 256 KiB。", out error);
            }

            // Malformed JSON makes Parse throw JsonException, which the catch below turns into a
            // format error. The document is disposed on return, so no JsonElement from it may
            // outlive this method.
            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Fail("根节点不是对象。", out error);
            }

            // Repeated names also fail here, because HasOnlyProperties tracks the names it has
            // seen.
            if (!HasOnlyProperties(root, RootProperties))
            {
                return Fail("包含未知字段。", out error);
            }

            // TryGetInt32 rejects strings and fractions such as 1.5, so only the integer 1 passes.
            if (!TryGetInt32(root, "schemaVersion", out var schemaVersion) || schemaVersion != 1)
            {
                return Fail("schemaVersion 无效。", out error);
            }

            if (!TryGetString(root, "channel", out var channel) || channel != expectedChannel
                || expectedChannel is not ("stable" or "community"))
            {
                return Fail("channel 无效。", out error);
            }

            // The pattern needs three dot-separated numbers without leading zeros and allows
            // optional "-pre" and "+build" suffixes. "1.2.3-beta.1+abc" passes; "01.2.3" and "1.2"
            // fail. version is never compared with minVersion here.
            if (!TryGetString(root, "version", out var versionText) ||
                !SemanticVersionRegex().IsMatch(versionText))
            {
                return Fail("version 无效。", out error);
            }

            if (!TryGetString(root, "minVersion", out var minVersionText) ||
                !SemanticVersionRegex().IsMatch(minVersionText))
            {
                return Fail("minVersion 无效。", out error);
            }

            // The URL must be absolute with the https scheme, and its path must end in ".exe" in
            // any letter case. LocalPath leaves out the query, so a path ending in "Setup.EXE"
            // followed by "?x=1" still passes.
            if (!TryGetString(root, "url", out var url) || !IsHttps(url) ||
                !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                !Path.GetExtension(uri.LocalPath).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return Fail("安装包地址无效。", out error);
            }

            // Exactly 64 hex digits in either case; the value is not compared with anything here.
            if (!TryGetString(root, "sha256", out var sha256) || !Sha256Regex().IsMatch(sha256))
            {
                return Fail("SHA256 无效。", out error);
            }

            // Only a whole JSON number in Int64 range that is above zero passes; 0 and negative
            // values fail.
            if (!root.TryGetProperty("sizeBytes", out var size) || !size.TryGetInt64(out var sizeBytes)
                || sizeBytes <= 0)
            {
                return Fail("安装包大小无效。", out error);
            }

            if (!TryGetString(root, "releaseNotes", out var notes) || string.IsNullOrWhiteSpace(notes))
            {
                return Fail("更新说明为空。", out error);
            }

            // Only the literals true or false pass; the string "true" fails.
            if (!root.TryGetProperty("forceUpdate", out var force) || force.ValueKind is not
                (JsonValueKind.True or JsonValueKind.False))
            {
                return Fail("forceUpdate 无效。", out error);
            }

            // Only whether the value parses matters; the parsed value is discarded.
            if (!TryGetString(root, "publishedAt", out var publishedAt) ||
                !DateTimeOffset.TryParse(publishedAt, out _))
            {
                return Fail("发布时间无效。", out error);
            }

            // A missing or null releaseNotesI18n passes; any other value must meet the
            // translation-entry rules.
            if (!ValidateTranslations(root, "releaseNotesI18n", announcement: false))
            {
                return Fail("更新说明翻译无效。", out error);
            }

            // A missing or null announcement is skipped. On failure, ValidateAnnouncement has
            // already set error, so this method returns false without overwriting it.
            if (root.TryGetProperty("announcement", out var announcementValue) &&
                announcementValue.ValueKind is not JsonValueKind.Null &&
                !ValidateAnnouncement(announcementValue, out error))
            {
                return false;
            }

            error = string.Empty;
            return true;
        }
        catch (JsonException)
        {
            return Fail("JSON 格式错误。", out error);
        }
    }

    /// <summary>
    /// id and title allow 1 to 80 characters and body allows 1 to 1000, counted as string.Length;
    /// none may be whitespace only. url and localizations are optional, but each is checked if
    /// present.
    /// </summary>
    private static bool ValidateAnnouncement(JsonElement value, out string error)
    {
        if (value.ValueKind != JsonValueKind.Object || !HasOnlyProperties(value, AnnouncementProperties))
        {
            return Fail("公告结构无效。", out error);
        }
        if (!TryGetString(value, "id", out var id) || string.IsNullOrWhiteSpace(id) || id.Length > 80)
        {
            return Fail("公告 ID 无效。", out error);
        }
        if (!TryGetString(value, "level", out var level) || !AnnouncementLevels.Contains(level))
        {
            return Fail("公告等级无效。", out error);
        }
        if (!TryGetString(value, "title", out var title) || string.IsNullOrWhiteSpace(title) ||
            title.Length > 80)
        {
            return Fail("公告标题无效。", out error);
        }
        if (!TryGetString(value, "body", out var body) || string.IsNullOrWhiteSpace(body) ||
            body.Length > 1000)
        {
            return Fail("公告正文无效。", out error);
        }
        // A missing or null url passes. A number or any other non-string kind fails through
        // TryGetString, and a string fails unless IsHttps accepts it.
        if (value.TryGetProperty("url", out var url) && url.ValueKind is not JsonValueKind.Null &&
            (!TryGetString(value, "url", out var text) || !IsHttps(text)))
        {
            return Fail("公告地址无效。", out error);
        }
        if (!ValidateTranslations(value, "localizations", announcement: true))
        {
            return Fail("公告翻译无效。", out error);
        }
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// All stops at the first name that is not allowed or that repeats, because seen.Add returns
    /// false on a second occurrence. So two "id" fields fail even though "id" is allowed. An empty
    /// object passes, so required fields must be checked separately.
    /// </summary>
    private static bool HasOnlyProperties(JsonElement value, HashSet<string> allowed)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return value.EnumerateObject().All(property => allowed.Contains(property.Name) && seen.Add(property.Name));
    }

    private static bool ValidateTranslations(JsonElement parent, string name, bool announcement)
    {
        if (!parent.TryGetProperty(name, out var entries) || entries.ValueKind is JsonValueKind.Null)
        {
            return true;
        }

        return ValidateTranslationEntries(entries, announcement);
    }

    /// <summary>
    /// Applies the same 256 KiB cap and entry rules as an embedded section, but the root must
    /// itself be the object of language entries. It returns false with no message.
    /// </summary>
    public static bool TryValidateTranslationFile(ReadOnlyMemory<byte> content, bool announcement)
    {
        if (content.Length > 256 * 1024)
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(content);
            return ValidateTranslationEntries(document.RootElement, announcement);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// When announcement is false, each language maps to a note string. When it is true, each maps
    /// to an object with title, body and an optional url.
    /// </summary>
    private static bool ValidateTranslationEntries(JsonElement entries, bool announcement)
    {
        if (entries.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        // Tags are compared ignoring case, so "en-US" together with "en-us" counts as a duplicate
        // and fails.
        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // More than 128 languages fails before any entry is examined.
        if (entries.EnumerateObject().Count() > 128)
        {
            return false;
        }
        foreach (var language in entries.EnumerateObject())
        {
            // A tag needs 2 to 8 letters, then any number of hyphenated subtags of 1 to 8 letters
            // or digits, and at most 63 characters in all. "zh-Hans" passes; "e" and "zh_CN" fail.
            if (!Regex.IsMatch(language.Name, "^[a-zA-Z]{2,8}(?:-[a-zA-Z0-9]{1,8})*$") ||
                language.Name.Length > 63 || !tags.Add(language.Name))
            {
                return false;
            }
            if (!announcement)
            {
                // A note must be a string of 1 to 10000 characters that is not whitespace only.
                if (language.Value.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(language.Value.GetString()) ||
                    language.Value.GetString()!.Length > 10000)
                {
                    return false;
                }
                continue;
            }
            // Title and body use the same limits as the top-level announcement, and only title,
            // body and url may appear.
            if (language.Value.ValueKind != JsonValueKind.Object ||
                !HasOnlyProperties(language.Value,
                    new HashSet<string>(StringComparer.Ordinal) { "title", "body", "url" }) ||
                !TryGetString(language.Value, "title", out var title) ||
                string.IsNullOrWhiteSpace(title) || title.Length > 80 ||
                !TryGetString(language.Value, "body", out var body) || string.IsNullOrWhiteSpace(body) ||
                body.Length > 1000)
            {
                return false;
            }
            if (language.Value.TryGetProperty("url", out var url) && url.ValueKind is not JsonValueKind.Null &&
                (url.ValueKind != JsonValueKind.String || !IsHttps(url.GetString()!)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// On failure, result is empty. Only JSON strings pass, so a number is not converted to text.
    /// </summary>
    private static bool TryGetString(JsonElement value, string name, out string result)
    {
        result = string.Empty;
        if (!value.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        result = property.GetString() ?? string.Empty;
        return true;
    }

    private static bool TryGetInt32(JsonElement value, string name, out int result)
    {
        result = 0;
        return value.TryGetProperty(name, out var property) && property.TryGetInt32(out result);
    }

    /// <summary>
    /// A relative URL or any scheme other than https fails; the host is not checked.
    /// </summary>
    private static bool IsHttps(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sets error and returns false, so each check can end with a single return statement.
    /// </summary>
    private static bool Fail(string message, out string error)
    {
        error = message;
        return false;
    }

    [GeneratedRegex("^(0|[1-9]\\d*)\\.(0|[1-9]\\d*)\\.(0|[1-9]\\d*)(?:-[0-9A-Za-z.-]+)?(?:\\+[0-9A-Za-z.-]+)?$")]
    private static partial Regex SemanticVersionRegex();

    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex Sha256Regex();
}
