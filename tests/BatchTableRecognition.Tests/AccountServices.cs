using BatchTableRecognition.Models.User;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Auth;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Services.Network;
using LocalServices;
using Microsoft.Extensions.DependencyInjection;

namespace BatchTableRecognition.Tests;

/// <summary>The account services as App.xaml.cs registers them, with the sign-in kept in memory.</summary>
public static class AccountServices
{
    public static IServiceCollection AddAccountServices(this IServiceCollection services, ILoginStorageService? storage = null)
    {
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IUserService, UserService>();
        // login.dat is DPAPI-protected, which Linux lacks.
        services.AddSingleton<ILoginStorageService>(storage ?? new MemoryLoginStorage());
        services.AddSingleton<DeviceIdentityService>();
        services.AddSingleton<LicenseCacheService>();
        services.AddSingleton<AccountContractService>();
        services.AddSingleton<EntitlementPolicyService>();
        // Every HttpClient the factory builds, ApiClient's typed client included, gets the
        // LocalOnlyHttpGuard in its handler chain. That guard is how local-only scopes block
        // requests. It is transient because the factory needs a new handler instance for each
        // chain it builds.
        services.AddHttpClient<ApiClient>();
        services.AddTransient<LocalOnlyHttpGuard>();
        services.ConfigureHttpClientDefaults(b => b.AddHttpMessageHandler<LocalOnlyHttpGuard>());
        return services;
    }

    /// <summary>Signs a new account in with the code the stand-in account server sent; returns its e-mail.</summary>
    public static async Task<string> SignInAsync(this IServiceProvider services)
    {
        // A fresh GUID address registers a new account on every call, so tests never share a user.
        var email = $"u{Guid.NewGuid():N}@example.test";
        var auth = services.GetRequiredService<IAuthService>();
        Assert.True((await auth.SendCodeAsync(email)).Success);
        var login = await auth.LoginAsync(email, AccountServer.SentCode(email)!);
        Assert.True(login.Success, login.Message);
        return email;
    }
}

public sealed class MemoryLoginStorage : ILoginStorageService
{
    /// <summary>
    /// Only the latest cache is kept; Save replaces it and Clear leaves Load returning null.
    /// </summary>
    private LoginCache? _cache;
    public void Save(LoginCache cache) => _cache = cache;
    public LoginCache? Load() => _cache;
    public void Clear() => _cache = null;
}
