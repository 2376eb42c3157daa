namespace BatchTableRecognition.Services.Auth;

public static class AuthRuntime
{
    /// <summary>
    /// Name of the environment variable that holds the auth mode; UseFakeAuth below does not read
    /// it.
    /// </summary>
    public const string EnvironmentVariable = "IXLARA_AUTH_MODE";

    /// <summary>The removed VERIFICATION-only fake identity provider can never run.</summary>
    public static bool UseFakeAuth => false;
}
