// Stands in for the update server: the release manifest (the JSON that ReleaseManifestContract
// checks, one per channel) and the installer package it names. The package is a file of random bytes
// made at start-up; its size and SHA-256 go into the manifest. It is not a runnable installer.
using System.Security.Cryptography;

namespace LocalServices;

public static class UpdateHost
{
    public static void MapUpdateHost(this WebApplication app)
    {
        // The offered version; pass --UpdateHost:Version=0.9.0 to try the "up to date" answer.
        var version = app.Configuration["UpdateHost:Version"] ?? "1.1.0";
        var folder = Directory.CreateTempSubdirectory("update-host-").FullName;
        var package = Path.Combine(folder, "setup.exe");
        var bytes = RandomNumberGenerator.GetBytes(256 * 1024);
        File.WriteAllBytes(package, bytes);
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var publishedAt = DateTimeOffset.Now;
        app.Lifetime.ApplicationStopped.Register(() => { try { Directory.Delete(folder, true); } catch (IOException) { } });

        app.MapGet("/updates/{channel}.json", (string channel, HttpRequest request) =>
            channel is not ("stable" or "community") ? Results.NotFound() : Results.Json(new
            {
                schemaVersion = 1,
                channel,
                version,
                minVersion = "1.0.0",
                url = PackageUrl(app, request),
                sha256,
                sizeBytes = bytes.LongLength,
                releaseNotes = $"版本 {version}：本地替身服务发布的更新包。",
                releaseNotesI18n = new Dictionary<string, string> { ["en"] = $"Version {version}: an update package published by the local stand-in services." },
                forceUpdate = false,
                publishedAt,
                announcement = new
                {
                    id = $"release-{version}",
                    level = "info",
                    title = $"版本 {version} 已发布",
                    body = $"新版本 {version} 可以下载了。",
                    localizations = new Dictionary<string, object>
                    {
                        ["en"] = new { title = $"Version {version} released", body = $"Version {version} is ready to download." }
                    }
                }
            }));
        app.MapGet("/updates/packages/setup.exe", () => Results.File(package, "application/octet-stream"));
    }

    /// <summary>
    /// The contract accepts only an https installer address. It names the https address the host
    /// listens on (start it with e.g. --urls "http://127.0.0.1:5080;https://127.0.0.1:5081" and a
    /// trusted development certificate for the program to download it); when the host listens on
    /// http only, it names https on the request's own host, which it does not serve: there the package
    /// is fetched directly over http at the same path.
    /// </summary>
    private static string PackageUrl(WebApplication app, HttpRequest request)
    {
        var https = app.Urls.FirstOrDefault(url => url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        var authority = https is null ? request.Host.Value : $"{request.Host.Host}:{new Uri(https.Replace("*", "localhost").Replace("+", "localhost")).Port}";
        return $"https://{authority}/updates/packages/setup.exe";
    }
}
