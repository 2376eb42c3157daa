/*
 * Client settings made up of version numbers, free-pool caps, guest and registered feature limits,
 * and purchase switches. SafeFallback builds a conservative instance with the free pool disabled
 * and tier limits taken from TierPlanCatalog.
 */
namespace BatchTableRecognition.Models.User;

public sealed class ClientConfig
{
    public int PolicyContractVersion { get; set; }

    public int ConfigVersion { get; set; }

    public string? MinClientVersion { get; set; }

    public FreePoolClientConfig FreePool { get; set; } = new();

    public FeatureLimits GuestLimits { get; set; } = new();

    public FeatureLimits RegisteredLimits { get; set; } = new();

    public PurchaseClientConfig Purchase { get; set; } = new();

    /// <summary>
    /// In this fallback ConfigVersion stays 0, MinClientVersion stays null and both Purchase
    /// switches stay false. The free-pool caps are filled in even though the pool is disabled.
    /// </summary>
    public static ClientConfig SafeFallback() => new()
    {
        PolicyContractVersion = 1,
        FreePool = new FreePoolClientConfig
        {
            Enabled = false,
            MaxImageBytes = 307200,
            MaxLongEdge = 2000,
            MaxParallelism = 2,
            UpstreamQps = 2
        },
        GuestLimits = TierPlanCatalog.LimitsFor("guest"),
        RegisteredLimits = TierPlanCatalog.LimitsFor("free")
    };
}

public sealed class FreePoolClientConfig
{
    public bool Enabled { get; set; }

    public int MaxImageBytes { get; set; }

    public int MaxLongEdge { get; set; }

    public int MaxParallelism { get; set; }

    public int UpstreamQps { get; set; }
}

public sealed class PurchaseClientConfig
{
    public bool RedeemEnabled { get; set; }

    public bool PointsEnabled { get; set; }
}
