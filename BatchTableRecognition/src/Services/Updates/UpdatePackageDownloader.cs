using System.Net.Http;
using System.Security.Cryptography;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models.Update;

namespace BatchTableRecognition.Services.Updates;

/// <summary>
/// Streams a manifest's installer to the update data root and checks its size and SHA-256; a file
/// that fails either check, or whose download fails or is cancelled, is deleted.
/// </summary>
public sealed class UpdatePackageDownloader
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string _dataRoot;

    public UpdatePackageDownloader(IHttpClientFactory httpClientFactory) : this(httpClientFactory, ProductEdition.UpdateDataRoot)
    {
    }

    public UpdatePackageDownloader(IHttpClientFactory httpClientFactory, string dataRoot)
    {
        _httpClientFactory = httpClientFactory;
        _dataRoot = dataRoot;
    }

    /// <summary>
    /// Returns the path of the verified installer. Progress is the fraction of sizeBytes received.
    /// </summary>
    public async Task<string> DownloadAsync(ReleaseManifest manifest, IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_dataRoot);
        var path = Path.Combine(_dataRoot, Path.GetFileName(new Uri(manifest.Url).LocalPath));
        try
        {
            using var response = await _httpClientFactory.CreateClient("UpdatePackage")
                .GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    progress?.Report(Math.Min(1, (double)received / manifest.SizeBytes));
                }
            }
            if (received != manifest.SizeBytes)
            {
                throw new InvalidDataException(LocalizationService.Current.Format(
                    "Ui.UpdatePackageDownloader.DownloadAsync.Text01", ("p0", manifest.SizeBytes), ("p1", received)));
            }
            // The manifest may give the hash in upper or lower case.
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(LocalizationService.Current["Ui.UpdatePackageDownloader.DownloadAsync.Text02"]);
            }
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }
}
