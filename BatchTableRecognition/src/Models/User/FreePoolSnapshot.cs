/*
 * Free-pool availability and remaining quotas. Each count is nullable, so an unset value stays
 * distinct from zero.
 */
namespace BatchTableRecognition.Models.User;

public sealed class FreePoolSnapshot
{
    public bool Available { get; set; }

    public int? StandardRemainingToday { get; set; }

    public int? HighAccuracyRemainingToday { get; set; }

    public int? PaidHighAccuracyRemainingThisMonth { get; set; }
}
