/*
 * Maps OCR engine keys to their provider names, picks secondary accuracy engines, and resolves a
 * key to a usable engine. SecondaryKeys and ResolveAsync both use Provider to treat unknown keys
 * and "local" as ineligible. ResolveAsync checks the edition, the provider, what the factory
 * returns and the entitlement decision, in that order. It returns the first failure as a null
 * engine with a reason string.
 */
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Interfaces;

namespace BatchTableRecognition.Core.OCR.Accuracy;

public sealed record AccuracyEngineResolution(IOcrEngine? Engine, string Reason);

public static class AccuracyProviders
{
    public static string? Provider(string key) => key switch
    {
        "baidu_general" or "baidu_accurate" => "baidu",
        "tencent_general" or "tencent_accurate" => "tencent",
        "xfyun_general" => "xfyun",
        "local" => "local",
        _ => null
    };

    public static IReadOnlyList<string> SecondaryKeys(AccuracyOptions options, string primaryKey)
    {
        // Returns an empty list when the feature is off or the primary key is unknown or local.
        if (!options.Enabled || Provider(primaryKey) is null or "local")
            return [];
        List<string> keys = [];
        if (options.AllowBaidu) keys.Add("baidu_accurate");
        if (options.AllowTencent) keys.Add("tencent_accurate");
        if (options.AllowXfyun) keys.Add("xfyun_general");
        // Keeps only providers that differ from the primary: for "baidu_general" with all three
        // allowed, this yields "tencent_accurate" and "xfyun_general".
        return keys.Where(key => Provider(key) != Provider(primaryKey)).ToArray();
    }
}

public sealed class AccuracyEngineAccess : IAccuracyEngineAccess
{
    private readonly IOcrEngineFactory factory;
    private readonly EntitlementPolicyService entitlements;

    public AccuracyEngineAccess(IOcrEngineFactory factory, EntitlementPolicyService entitlements)
    {
        this.factory = factory;
        this.entitlements = entitlements;
    }

    public async Task<AccuracyEngineResolution> ResolveAsync(string engineKey, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (ProductEdition.IsCommunity) return new AccuracyEngineResolution(null, "resource-not-permitted");
        if (AccuracyProviders.Provider(engineKey) is null or "local")
            return new AccuracyEngineResolution(null, "resource-not-permitted");
        var engine = factory.GetEngine(engineKey);
        // Rejects a factory result whose Key differs from the one requested, or an engine that is
        // not available or configured.
        if (engine.Key != engineKey || !engine.IsAvailable || !engine.IsConfigured)
            return new AccuracyEngineResolution(null, "resource-unavailable");
        var decision = await entitlements.CheckOcrEngineAsync(engineKey);
        // Checked again after the awaited entitlement call so that a cancellation during it
        // surfaces before an engine is returned.
        token.ThrowIfCancellationRequested();
        return decision.Allowed ? new AccuracyEngineResolution(engine, "available") : new AccuracyEngineResolution(null, "resource-not-permitted");
    }
}
