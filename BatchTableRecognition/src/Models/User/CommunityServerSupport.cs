/*
 * Community-server support flags, where trial-on-login defaults to true and support itself
 * defaults to false.
 */
namespace BatchTableRecognition.Models.User;

public sealed class CommunityServerSupport
{
    public bool CommunitySupported { get; set; }

    public bool CommunityLoginStartsTrial { get; set; } = true;

    public int SchemaVersion { get; set; }
}
