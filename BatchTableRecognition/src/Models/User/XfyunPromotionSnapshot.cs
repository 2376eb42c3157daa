/*
 * Promotion quota snapshot whose defaults, a Status of "unavailable" and a GrantLevel of "none",
 * describe no promotion.
 */
namespace BatchTableRecognition.Models.User;

public sealed class XfyunPromotionSnapshot
{
    public bool Available { get; set; }

    public string Status { get; set; } = "unavailable";

    public string GrantLevel { get; set; } = "none";

    public int Granted { get; set; }

    public int Remaining { get; set; }

    public int Consumed { get; set; }

    /// <summary>
    /// Non-nullable, so it reads DateTime.MinValue when unset.
    /// </summary>
    public DateTime EndsAt { get; set; }
}
