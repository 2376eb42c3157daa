/*
 * Tests installing the local OCR component from a manifest served by LocalServicesFixture, and the
 * gate in front of local recognition. Manager points the manifest environment variable at the
 * fixture and builds a LocalOcrComponentManager from its own service collection. It can optionally
 * add a handler that corrupts the downloaded package, so a tampered manager and a clean one can be
 * compared in the same test.
 */
using System.Net.Http;
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BatchTableRecognition.Tests.Ocr;

/// <summary>
/// Joins the shared collection, which lets it use the fixture's running services and its base
/// address.
/// </summary>
[Collection("LocalServices")]
public class LocalOcrComponentTests(LocalServicesFixture fixture)
{
    /// <summary>Changes the package's last byte on the way: same size, another hash.</summary>
    private sealed class Tamper : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            // Only .zip requests are altered, so the manifest itself passes through untouched.
            if (!request.RequestUri!.AbsolutePath.EndsWith(".zip")) return response;
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            // XOR with 0xFF always changes the byte, so the length still matches but the hash
            // cannot.
            bytes[^1] ^= 0xFF;
            response.Content = new ByteArrayContent(bytes);
            return response;
        }
    }

    private LocalOcrComponentManager Manager(bool tamper = false)
    {
        Environment.SetEnvironmentVariable(LocalOcrComponentManager.ManifestUrlEnvironmentVariable, fixture.BaseUrl + "/local-ocr/manifest.json");
        var services = new ServiceCollection();
        // The tampering handler is added to this named client only.
        var client = services.AddHttpClient("LocalOcrComponent");
        if (tamper) client.AddHttpMessageHandler(() => new Tamper());
        return services.AddSingleton<LocalOcrComponentManager>().BuildServiceProvider().GetRequiredService<LocalOcrComponentManager>();
    }

    [Fact]
    public async Task PreparingInstallsTheComponentFromItsManifestAndRefusesAPackageWhoseHashDiffers()
    {
        // Removes models/v6 under the test output so the test starts without it.
        var folder = Path.Combine(AppContext.BaseDirectory, "models", "v6");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        var tampered = Manager(tamper: true);
        // Recognition never downloads: missing components stop the run.
        Assert.True(Assert.Throws<OcrEngineException>(tampered.RequireInstalled).IsFatal);

        // TestConnectionAsync prepares the component. With the altered package it reports failure,
        // and the manager does not count as installed afterwards.
        var refused = await new LocalOcrEngine(tampered).TestConnectionAsync();
        Assert.False(refused.Ok);
        Assert.False(tampered.IsInstalled);

        var manager = Manager();
        var prepared = await new LocalOcrEngine(manager).TestConnectionAsync();
        Assert.True(prepared.Ok, prepared.Message);
        Assert.True(manager.IsInstalled);
    }

    [Fact]
    public async Task LocalEngineRefusesWithoutTheOfflineEntitlementWhileTheInstalledBackendReads()
    {
        var manager = Manager();
        await manager.EnsureInstalledAsync(default);
        using var image = TestImages.DrawText("Invoice 12345");

        // Even with the component installed, LocalOcrEngine refuses with the OfflineDenied text.
        // LocalOcrBackend, used directly, still reads the drawn number.
        var denied = await Assert.ThrowsAsync<InvalidOperationException>(() => new LocalOcrEngine(manager).RecognizeWithBoxAsync(image.Png()));
        Assert.Equal(AccuracyText.Get("OfflineDenied"), denied.Message);

        using var backend = new LocalOcrBackend();
        var words = await backend.RecognizeWithBoxAsync(image.Png(), default);
        Assert.Contains("12345", string.Join(" ", words.Select(w => w.Text)));
    }
}
