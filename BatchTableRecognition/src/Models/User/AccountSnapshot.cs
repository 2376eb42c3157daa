/*
 * Account state grouped into user identity, entitlement, free-pool, paid-onboarding,
 * XfyunPromotion, points and license parts. Each part starts as a new object, so nested members
 * can be read without null checks. Entitlement defaults to tier "free" and trial status "none".
 * Its dates and remaining days are nullable for values an account may not have.
 */
namespace BatchTableRecognition.Models.User;

public sealed class AccountSnapshot
{
    public AccountUser User { get; set; } = new();
    public EntitlementSnapshot Entitlement { get; set; } = new();
    public FreePoolSnapshot FreePool { get; set; } = new();
    public PaidOnboardingSnapshot PaidOnboarding { get; set; } = new();
    public XfyunPromotionSnapshot XfyunPromotion { get; set; } = new();
    public PointsSnapshot Points { get; set; } = new();
    public LicenseSnapshot License { get; set; } = new();
}

public sealed class AccountUser
{
    public string PublicId { get; set; } = string.Empty; // 公开编号
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
}

public sealed class EntitlementSnapshot
{
    /// <summary>
    /// Tier and trial status are plain strings, so any value assigned is kept as is, with no check
    /// against a fixed set.
    /// </summary>
    public string Tier { get; set; } = "free"; // 账户等级
    public DateTime? MaintenanceUntil { get; set; } // 维护到
    public TrialSnapshot Trial { get; set; } = new();
    public CapabilitySnapshot Capabilities { get; set; } = new();
    public FeatureLimits Limits { get; set; } = new();
}

public sealed class TrialSnapshot
{
    public string Status { get; set; } = "none"; // 试用状态
    public DateTime? StartedAt { get; set; } // 开始时间
    public DateTime? ExpiresAt { get; set; } // 到期时间
    public int? RemainingDays { get; set; } // 剩余天数
}
