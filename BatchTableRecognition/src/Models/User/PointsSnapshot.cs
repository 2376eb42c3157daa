/*
 * Points balance as a long, with a nullable nearest expiry.
 */
namespace BatchTableRecognition.Models.User;

public sealed class PointsSnapshot
{
    public long Balance { get; set; }

    public DateTime? NearestExpiryAt { get; set; }
}
