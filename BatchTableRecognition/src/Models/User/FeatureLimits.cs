/*
 * Per-tier caps, where TierPlanCatalog leaves all three counts null for professional tiers.
 */
namespace BatchTableRecognition.Models.User;

public sealed class FeatureLimits
{
    public int? Templates { get; set; }

    public int? TemplateBatchImages { get; set; }

    public int? RegularBatchImages { get; set; }

    public int Parallelism { get; set; }
}
