namespace BatchTableRecognition.Services.Network;

/// <summary>
/// The account server's base address. The official address is the default; the environment
/// variable named below points the program at another server (a local, Docker or test one), which
/// the login window then shows.
/// </summary>
public static class ApiEndpoints
{
    public const string BaseUrlEnvironmentVariable = "IXLARA_API_BASE_URL";
    public const string DefaultBaseUrl = "https://api.ixlara.com/api";

    /// <summary>Read on each use, so a changed setting takes effect without a restart.</summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable) is { } value && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : DefaultBaseUrl;
}
