/*
 * Holds one announcement from the local history together with its per-language translations. The
 * text shown is chosen on each access through RemoteContent.Select. JsonIgnore keeps every
 * computed member out of the serialized form, so only the stored fields round-trip.
 */
using System.Text.Json.Serialization;
using BatchTableRecognition.Localization;

namespace BatchTableRecognition.Models.Update;

/// <summary>
/// One received announcement as stored in the local history.
/// Immutable once created; read state is tracked by <see cref="IsRead"/>.
/// </summary>
public sealed record AnnouncementHistoryEntry
{
    public string Id { get; init; } = string.Empty;
    public string Level { get; init; } = "info";
    public string Title { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public Dictionary<string, AnnouncementTranslation> Localizations { get; init; } = new();

    [JsonIgnore]
    public AnnouncementTranslation Display => RemoteContent.Select(Title, Body, Url, Localizations);

    [JsonIgnore]
    public string DisplayTitle => Display.Title;

    [JsonIgnore]
    public string DisplayBody => Display.Body;

    [JsonIgnore]
    public string DisplayUrl => Display.Url;

    public DateTimeOffset PublishedAt { get; init; }
    public DateTimeOffset ReceivedAt { get; init; }
    public bool IsRead { get; init; }

    [JsonIgnore]
    public string LevelText => Level switch
    {
        "critical" => LocalizationService.Current["Ui.AnnouncementHistoryEntry.LevelText.Text01"],
        "warning"  => LocalizationService.Current["Ui.AppDialogService.ToastWarning.Text01"],
        _          => LocalizationService.Current["Ui.MainViewModel.CreateMessageCenterLabel.Text01"]
    };

    [JsonIgnore]
    public string PublishedAtText => PublishedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    [JsonIgnore]
    public bool HasDetailsUrl => !string.IsNullOrWhiteSpace(DisplayUrl);
}
