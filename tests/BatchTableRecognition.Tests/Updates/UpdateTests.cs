/*
 * Tests update checking against the manifest served by the fixture at /updates/stable.json. The
 * constructor joins the services with a LocalOnlyHttpGuard added to every factory-made HttpClient,
 * named manifest and package clients with their timeouts, and a downloader and announcement
 * history both rooted in a temporary folder. The tests cover finding the newer release and
 * recording its announcement once, refusing a manifest for another channel or with a malformed
 * hash, keeping a package only when its hash matches, and read state that persists on disk across
 * history instances.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using BatchTableRecognition.Models.Update;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Updates;
using Microsoft.Extensions.DependencyInjection;

namespace BatchTableRecognition.Tests.Updates;

[Collection("LocalServices")]
public sealed class UpdateTests : IDisposable
{
    private readonly LocalServicesFixture _fixture;
    private readonly string _root = Directory.CreateTempSubdirectory("updates-").FullName;
    private readonly ServiceProvider _services;

    public UpdateTests(LocalServicesFixture fixture)
    {
        _fixture = fixture;
        // Set before UpdateManifestService is resolved, so it reads the manifest from the
        // fixture's server.
        Environment.SetEnvironmentVariable(ProductEdition.UpdateManifestEnvironmentVariable, fixture.BaseUrl + "/updates/stable.json");
        // Joined as App.xaml.cs joins them, with the data root in a temporary folder.
        var services = new ServiceCollection();
        services.AddTransient<Services.Network.LocalOnlyHttpGuard>();
        // Adds the guard to every client's handler pipeline; it is registered as transient, so
        // each pipeline gets its own instance.
        services.ConfigureHttpClientDefaults(builder => builder.AddHttpMessageHandler<Services.Network.LocalOnlyHttpGuard>());
        services.AddHttpClient("UpdateManifest", client => client.Timeout = TimeSpan.FromSeconds(10));
        services.AddHttpClient("UpdatePackage", client => client.Timeout = TimeSpan.FromMinutes(30));
        // The downloader and history both write under the temporary root, which Dispose deletes.
        services.AddSingleton(provider => new UpdatePackageDownloader(provider.GetRequiredService<IHttpClientFactory>(), _root));
        services.AddSingleton(new AnnouncementHistoryService(_root));
        services.AddSingleton<UpdateManifestService>();
        services.AddSingleton<ViewModels.MainViewModel>();
        _services = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        _services.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// A plain HttpClient outside the factory, so the guard is not in its pipeline; it fetches the
    /// raw manifest bytes.
    /// </summary>
    private async Task<byte[]> ServedManifestAsync() =>
        await new HttpClient().GetByteArrayAsync(_fixture.BaseUrl + "/updates/stable.json");

    [Fact]
    public async Task A_newer_manifest_is_an_update_and_its_announcement_is_recorded_once()
    {
        var service = _services.GetRequiredService<UpdateManifestService>();
        // The About page's badge binds to the main view model.
        var main = _services.GetRequiredService<ViewModels.MainViewModel>();

        // Called twice to show the second call still reports the update but adds no second
        // announcement.
        var first = await service.FindUpdateAsync(CancellationToken.None);
        var second = await service.FindUpdateAsync(CancellationToken.None);

        Assert.Equal("1.1.0", first?.Version);
        Assert.NotNull(second);
        // The view model was resolved before the calls, yet it reflects the found update without
        // the test passing it any data.
        Assert.True(main.HasAvailableUpdate);
        Assert.Equal("1.1.0", main.AvailableUpdateVersion);
        var entry = Assert.Single(await _services.GetRequiredService<AnnouncementHistoryService>().GetAllAsync());
        Assert.Equal("release-1.1.0", entry.Id);
        Assert.False(entry.IsRead);
    }

    [Theory]
    [InlineData("channel", "community")]
    [InlineData("sha256", "not-a-sha-256")]
    public async Task A_manifest_for_another_channel_or_with_a_bad_hash_is_refused(string field, string value)
    {
        var manifest = JsonNode.Parse(await ServedManifestAsync())!;
        // One field is overwritten, and the JSON is re-serialized before parsing; either change
        // must make Parse throw.
        manifest[field] = value;

        Assert.Throws<InvalidDataException>(() => UpdateManifestService.Parse(
            System.Text.Encoding.UTF8.GetBytes(manifest.ToJsonString())));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_package_is_kept_only_when_its_bytes_match_the_manifest_hash(bool matching)
    {
        var served = UpdateManifestService.Parse(await ServedManifestAsync());
        // The stand-in listens on http here; the manifest's https address names the same path.
        var manifest = new ReleaseManifest
        {
            Version = served.Version,
            Url = served.Url.Replace("https://", "http://"),
            SizeBytes = served.SizeBytes,
            Sha256 = matching ? served.Sha256.ToUpperInvariant() : new string('0', 64)
        };
        var downloader = _services.GetRequiredService<UpdatePackageDownloader>();
        var target = Path.Combine(_root, "setup.exe");

        if (matching)
        {
            // The package lands at setup.exe under the root, and its length must equal the
            // manifest's size.
            Assert.Equal(target, await downloader.DownloadAsync(manifest, null, CancellationToken.None));
            Assert.Equal(served.SizeBytes, new FileInfo(target).Length);
        }
        else
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(manifest, null, CancellationToken.None));
            // A mismatch throws and leaves no file at the target path.
            Assert.False(File.Exists(target));
        }
    }

    [Fact]
    public async Task Read_state_persists_across_a_new_history_service()
    {
        var history = new AnnouncementHistoryService(_root);
        var changes = 0;
        // Counts every Changed event on this instance.
        history.Changed += (_, _) => changes++;
        // Dated a day earlier, so it sorts after the newer entry.
        await history.AddAsync(new ReleaseAnnouncement { Id = "old", Title = "Old", Body = "Body" }, DateTimeOffset.Now.AddDays(-1));
        await history.AddAsync(new ReleaseAnnouncement { Id = "new", Title = "New", Body = "Body" }, DateTimeOffset.Now);
        await history.MarkReadAsync("old");

        // A fresh instance over the same root reads only what was persisted.
        var reloaded = await new AnnouncementHistoryService(_root).GetAllAsync();
        // Newest first, with only the older entry marked read.
        Assert.Equal(["new", "old"], reloaded.Select(entry => entry.Id));
        Assert.Equal([false, true], reloaded.Select(entry => entry.IsRead));
        // Two adds and one mark-read, each raising Changed once.
        Assert.Equal(3, changes);

        await new AnnouncementHistoryService(_root).MarkAllReadAsync();
        // The original instance sees the marks made by another instance.
        Assert.All(await history.GetAllAsync(), entry => Assert.True(entry.IsRead));
    }
}
