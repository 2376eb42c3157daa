using LocalServices;
using Microsoft.AspNetCore.Builder;

namespace BatchTableRecognition.Tests;

/// <summary>
/// Starts the local stand-in services in-process on 127.0.0.1 and a free port, once for every test
/// class in the "LocalServices" collection. Those classes run one after another, so each may point
/// the program's settings (environment variables) at <see cref="BaseUrl"/>.
/// </summary>
public sealed class LocalServicesFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        App = LocalServicesApp.Build(["--urls", "http://127.0.0.1:0"]);
        await App.StartAsync();
        BaseUrl = App.Urls.First().TrimEnd('/');
    }

    public async Task DisposeAsync() => await App.DisposeAsync();
}

[CollectionDefinition("LocalServices")]
public sealed class LocalServicesCollection : ICollectionFixture<LocalServicesFixture>;
