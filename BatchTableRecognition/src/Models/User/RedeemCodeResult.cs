/*
 * Outcome of redeeming a code, with an optional tier, maintenance end, points added and points
 * expiry.
 */
namespace BatchTableRecognition.Models.User;

public sealed class RedeemCodeResult
{
    public string Result { get; set; } = string.Empty;

    public string RedeemType { get; set; } = string.Empty;

    public string? Tier { get; set; }

    public DateTime? MaintenanceUntil { get; set; }

    public long? PointsAdded { get; set; }

    /// <summary>
    /// Unlike PointsAdded this is non-nullable, so it reads 0 when unset.
    /// </summary>
    public long PointsBalance { get; set; }

    public DateTime? PointsExpireAt { get; set; }
}
