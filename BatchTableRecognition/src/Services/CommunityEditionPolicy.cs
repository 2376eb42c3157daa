namespace BatchTableRecognition.Services;

using BatchTableRecognition.Models.User;

/// <summary>
/// Mirrors the server-side community-edition limits as a client-side UI guard.
/// The server enforces the same limits independently.
/// </summary>
public static class CommunityEditionPolicy
{
    /// <summary>
    /// Both tiers allow parallelism of only one.
    /// </summary>
    public static FeatureLimits Limits(bool loggedIn) => loggedIn
        ? new FeatureLimits { Templates = 5, TemplateBatchImages = 30, RegularBatchImages = 30, Parallelism = 1 }
        : new FeatureLimits { Templates = 1, TemplateBatchImages = 10, RegularBatchImages = 20, Parallelism = 1 };

    public static bool IsEngineIncluded(string key) => key is "free_pool" or "baidu_general" or "baidu_accurate";
}
