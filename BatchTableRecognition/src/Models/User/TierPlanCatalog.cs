/*
 * Maps tier names to built-in feature limits and device limits. Matching is exact and
 * case-sensitive, and any unlisted name falls through to the default arm.
 */
namespace BatchTableRecognition.Models.User;

public static class TierPlanCatalog
{
    public static FeatureLimits LimitsFor(string tier)
    {
        return tier switch
        {
            "guest" => new FeatureLimits { Templates = 1, TemplateBatchImages = 10, RegularBatchImages = 20, Parallelism = 1 },
            "standard" => new FeatureLimits { Templates = 20, TemplateBatchImages = 200, RegularBatchImages = 200, Parallelism = 2 },
            "professional" or "pro" => new FeatureLimits { Parallelism = 4 },
            _ => new FeatureLimits { Templates = 5, TemplateBatchImages = 30, RegularBatchImages = 30, Parallelism = 1 }
        };
    }

    public static int DeviceLimitFor(string tier)
    {
        return tier switch
        {
            "guest" => 1,
            "standard" or "professional" or "pro" => 3,
            _ => 2
        };
    }
}
