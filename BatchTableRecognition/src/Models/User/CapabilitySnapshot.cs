/*
 * Account feature flags, with Byok settings grouped in a nested ByokCapability.
 */
namespace BatchTableRecognition.Models.User;

public sealed class CapabilitySnapshot
{
    public bool MultiProviderByok { get; set; }
    public bool OfflineOcr { get; set; }
    public bool CloudTemplateSync { get; set; }

    public ByokCapability Byok { get; set; } = new();
}

public sealed class ByokCapability
{
    public bool Enabled { get; set; }

    /// <summary>
    /// Defaults to an empty array, so it is never null unless null is assigned.
    /// </summary>
    public IReadOnlyList<string> Providers { get; set; } = Array.Empty<string>();
}
