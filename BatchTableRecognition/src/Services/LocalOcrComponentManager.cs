using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;

namespace BatchTableRecognition.Services;

/// <summary>
/// The offline OCR component: the PP-OCRv6 small model files the local backend loads from the
/// application folder. Recognition only requires them; the Settings "prepare" test installs them from
/// the component manifest (size and SHA-256 checked). The manifest address has a default; the
/// environment variable named below points it elsewhere.
/// </summary>
public sealed class LocalOcrComponentManager
{
    public const string ManifestUrlEnvironmentVariable = "IXLARA_LOCAL_OCR_MANIFEST_URL";
    public const string DefaultManifestUrl = "https://updates.example/components/local-ocr/manifest.json";

    /// <summary>Relative to the application folder, as LocalOcrBackend loads them.</summary>
    private static readonly string[] ModelFiles =
    [
        "models/v6/PP-OCRv6_det_small.onnx",
        "models/v6/PP-OCRv6_rec_small.onnx",
        "models/v6/ppocrv6_small_dict.txt",
        "models/v5/ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx",
    ];

    private readonly IHttpClientFactory _httpClientFactory;

    public LocalOcrComponentManager(IHttpClientFactory httpClientFactory) => _httpClientFactory = httpClientFactory;

    /// <summary>Read on each use, so a changed setting takes effect without a restart.</summary>
    public static string ManifestUrl =>
        Environment.GetEnvironmentVariable(ManifestUrlEnvironmentVariable) is { } value && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : DefaultManifestUrl;

    public bool IsInstalled => ModelFiles.All(file => File.Exists(Path.Combine(AppContext.BaseDirectory, file)));

    /// <summary>Recognition never downloads: missing components stop the run with a fatal error.</summary>
    public void RequireInstalled()
    {
        if (!IsInstalled)
            throw new OcrEngineException(OcrErrorCategory.Unknown,
                LocalizationService.Current["Ui.LocalOcrComponentManager.RequireInstalled.Text01"], null, true);
    }

    public async Task EnsureInstalledAsync(CancellationToken cancellationToken)
    {
        if (IsInstalled) return;
        var client = _httpClientFactory.CreateClient("LocalOcrComponent");
        var manifestUri = new Uri(ManifestUrl);
        var manifest = await client.GetFromJsonAsync<LocalOcrComponentManifest>(manifestUri, cancellationToken).ConfigureAwait(false);
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Url) || manifest.SizeBytes <= 0 || manifest.Sha256.Length != 64)
            throw new InvalidDataException(LocalizationService.Current["Ui.LocalOcrComponentManager.EnsureInstalledAsync.Text01"]);

        // The package is downloaded to a temporary file and checked before anything is extracted.
        var package = Path.Combine(Path.GetTempPath(), "local-ocr-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            using (var response = await client.GetAsync(new Uri(manifestUri, manifest.Url), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var target = File.Create(package);
                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            }

            byte[] hash;
            await using (var downloaded = File.OpenRead(package))
            {
                if (downloaded.Length != manifest.SizeBytes)
                    throw new InvalidDataException(LocalizationService.Current["Ui.LocalOcrComponentManager.EnsureInstalledAsync.Text02"]);
                hash = await SHA256.HashDataAsync(downloaded, cancellationToken).ConfigureAwait(false);
            }
            if (!Convert.ToHexString(hash).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(LocalizationService.Current["Ui.LocalOcrComponentManager.EnsureInstalledAsync.Text02"]);

            ZipFile.ExtractToDirectory(package, AppContext.BaseDirectory, overwriteFiles: true);
        }
        finally
        {
            File.Delete(package);
        }
    }
}
