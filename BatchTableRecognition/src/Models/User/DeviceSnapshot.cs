/*
 * Models the device license, the account's bound devices, and the result of unbinding one. The
 * list snapshot carries the active count, the limit and the self-unbinds left this month. Device
 * labels come from LocalizationService.Current.
 */
using BatchTableRecognition.Localization;

namespace BatchTableRecognition.Models.User;

public sealed class LicenseSnapshot
{
    public bool Available { get; set; }

    public string? Token { get; set; }

    public string? KeyId { get; set; }

    public DateTime? IssuedAt { get; set; }

    public DateTime? ExpiresAt { get; set; }

    public int OfflineGraceDays { get; set; }

    public bool IsOffline { get; set; }
}

public sealed class DeviceListSnapshot
{
    public int ActiveCount { get; set; }

    public int Limit { get; set; }

    public int SelfUnbindRemainingThisMonth { get; set; }

    public IReadOnlyList<DeviceSnapshot> Items { get; set; } = Array.Empty<DeviceSnapshot>();
}

public sealed class DeviceSnapshot
{
    public long Id { get; set; }

    /// <summary>
    /// The localized default is read when the object is constructed, so a later language switch
    /// leaves it unchanged. Any assigned name replaces it.
    /// </summary>
    public string Name { get; set; } = LocalizationService.Current["Ui.DeviceSnapshot.Name.Text01"];

    public bool IsCurrent { get; set; }

    public DateTime FirstSeenAt { get; set; }

    public DateTime LastSeenAt { get; set; }

    public DateTime AutoReleaseAt { get; set; }

    /// <summary>
    /// Only the current device gets the formatted label, with Name passed as p0. Because it is read
    /// on each access, it follows the current language.
    /// </summary>
    public string DisplayName => IsCurrent
        ? LocalizationService.Current.Format("Ui.DeviceSnapshot.DisplayName.Text01", ("p0", Name))
        : Name;
}

public sealed class DeviceUnbindResult
{
    public long DeviceId { get; set; }

    public bool CurrentDeviceReleased { get; set; }

    public int ActiveCount { get; set; }

    public int SelfUnbindRemainingThisMonth { get; set; }
}
