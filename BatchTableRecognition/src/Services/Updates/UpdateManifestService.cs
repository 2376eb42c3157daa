using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models.Update;
using BatchTableRecognition.Views.Windows;

namespace BatchTableRecognition.Services.Updates;

/// <summary>
/// Checks the release manifest at start-up, every few hours and on request; records its
/// announcement in the message history, reports a newer version and, on the user's yes, downloads
/// and starts the installer, then closes the program. Its UI work runs on the thread that calls
/// Start and CheckNowAsync (the UI thread).
/// </summary>
public sealed class UpdateManifestService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromHours(6);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly UpdatePackageDownloader _downloader;
    private readonly AnnouncementHistoryService _history;
    private UpdateDownloadWindow? _window;
    private CancellationTokenSource? _transfer;
    private bool _started;
    private bool _prompting;
    private bool _exiting;

    public UpdateManifestService(IHttpClientFactory httpClientFactory, UpdatePackageDownloader downloader,
        AnnouncementHistoryService history)
    {
        _httpClientFactory = httpClientFactory;
        _downloader = downloader;
        _history = history;
    }

    /// <summary>
    /// Raised with the version text when the manifest offers a newer version; the main view model
    /// shows it as the About page's update badge.
    /// </summary>
    public event EventHandler<string>? UpdateFound;

    /// <summary>
    /// True from the start of a download until the installer has been started or the download
    /// window is gone.
    /// </summary>
    public bool HasPendingDownload { get; private set; }

    public void Start()
    {
        if (_started) return;
        _started = true;
        _ = PollAsync();
    }

    public async Task CheckNowAsync()
    {
        try
        {
            // A running or backgrounded download is brought back instead of checking again.
            if (_window is { IsClosed: false })
            {
                _window.RestoreProgress();
                return;
            }
            await CheckAsync(userInitiated: true);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Update check failed: " + ex);
        }
    }

    public void CancelForApplicationExit()
    {
        _exiting = true;
        _window?.PrepareForApplicationExit();
        _transfer?.Cancel();
    }

    private async Task PollAsync()
    {
        using var timer = new PeriodicTimer(PollInterval);
        do
        {
            try
            {
                await CheckAsync(userInitiated: false);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Update check failed: " + ex);
            }
        } while (await timer.WaitForNextTickAsync());
    }

    /// <summary>
    /// Automatic checks only set the badge, except for a mandatory update; a check the user asked
    /// for always answers.
    /// </summary>
    private async Task CheckAsync(bool userInitiated)
    {
        var caption = LocalizationService.Current["Ui.UpdateManifestService.CheckNowAsync.Text03"];
        ReleaseManifest? manifest;
        try
        {
            manifest = await FindUpdateAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            if (userInitiated)
                MessageBox.Show(LocalizationService.Current.Format("Ui.UpdateManifestService.CheckNowAsync.Text02",
                    ("p0", ex.Message)), caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (manifest is null)
        {
            if (userInitiated)
                MessageBox.Show(LocalizationService.Current.Format("Ui.UpdateManifestService.CheckNowAsync.Text01",
                    ("p0", CurrentVersionText)), caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (userInitiated || IsMandatory(manifest))
            await OfferAsync(manifest);
    }

    /// <summary>
    /// Fetches and validates the manifest, records its announcement, and returns it when it offers
    /// a version newer than the running one (raising UpdateFound); otherwise null.
    /// </summary>
    internal async Task<ReleaseManifest?> FindUpdateAsync(CancellationToken cancellationToken)
    {
        var address = UpdateManifestLocation.Resolve(
            Environment.GetEnvironmentVariable(ProductEdition.UpdateManifestEnvironmentVariable),
            AppContext.BaseDirectory, ProductEdition.UpdateDataRoot);
        var content = await _httpClientFactory.CreateClient("UpdateManifest").GetByteArrayAsync(address, cancellationToken);
        var manifest = Parse(content);
        if (manifest.Announcement is not null)
            await _history.AddAsync(manifest.Announcement, manifest.PublishedAt);
        if (!SemanticVersion.TryParse(manifest.Version, out var latest) || latest.CompareTo(CurrentVersion) <= 0)
            return null;
        UpdateFound?.Invoke(this, manifest.Version);
        return manifest;
    }

    /// <summary>
    /// Validates against the contract for this edition's channel; the package's SHA-256 is checked
    /// after download by UpdatePackageDownloader.
    /// </summary>
    internal static ReleaseManifest Parse(byte[] content)
    {
        if (!ReleaseManifestContract.TryValidate(content, out var error, ProductEdition.UpdateChannel))
            throw new InvalidDataException(error);
        return JsonSerializer.Deserialize<ReleaseManifest>(content, JsonOptions)!;
    }

    private static SemanticVersion CurrentVersion
    {
        get
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            return new SemanticVersion(version.Major, version.Minor, Math.Max(version.Build, 0), null);
        }
    }

    private static string CurrentVersionText =>
        $"{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Patch}";

    private static bool IsMandatory(ReleaseManifest manifest) => manifest.ForceUpdate ||
        SemanticVersion.TryParse(manifest.MinVersion, out var minimum) && CurrentVersion.CompareTo(minimum) < 0;

    private async Task OfferAsync(ReleaseManifest manifest)
    {
        if (_prompting || HasPendingDownload) return;
        _prompting = true;
        try
        {
            var text = LocalizationService.Current.Format(IsMandatory(manifest)
                    ? "Ui.UpdateManifestService.OfferAsync.Text02" : "Ui.UpdateManifestService.OfferAsync.Text01",
                ("p0", manifest.Version), ("p1", CurrentVersionText), ("p2", RemoteContent.Notes(manifest) ?? string.Empty));
            if (MessageBox.Show(text, LocalizationService.Current["Ui.UpdateManifestService.OfferAsync.Text03"],
                    MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                return;
        }
        finally
        {
            _prompting = false;
        }
        await DownloadAndInstallAsync(manifest);
    }

    /// <summary>
    /// Downloads until the installer starts, the user gives up, or the program exits; each failure
    /// offers a retry in the download window.
    /// </summary>
    private async Task DownloadAndInstallAsync(ReleaseManifest manifest)
    {
        var window = _window = new UpdateDownloadWindow { Owner = Application.Current.MainWindow };
        // Raised by the Cancel button and when the window closes.
        window.CancellationRequested += (_, _) => _transfer?.Cancel();
        HasPendingDownload = true;
        window.Show();
        try
        {
            while (!_exiting && !window.IsClosed)
            {
                using var transfer = _transfer = new CancellationTokenSource();
                window.BeginDownload(manifest.Version);
                try
                {
                    var path = await _downloader.DownloadAsync(manifest,
                        new Progress<double>(value => window.ReportProgress(value, manifest.SizeBytes)), transfer.Token);
                    window.ReportProgress(1, manifest.SizeBytes);
                    if (_exiting || transfer.IsCancellationRequested) return;
                    if (window.IsBackgrounded) window.RestoreProgress();
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                    HasPendingDownload = false;
                    window.ClosePermanently();
                    Application.Current.Shutdown();
                    return;
                }
                catch (Exception ex)
                {
                    // Closing the window or the program ends the download without a retry offer.
                    if (_exiting || window.IsClosed) return;
                    var canceled = transfer.IsCancellationRequested;
                    if (!await window.ShowInterrupted(canceled, canceled
                            ? LocalizationService.Current["Ui.UpdateManifestService.DownloadAndInstallAsync.Text01"]
                            : ex.Message))
                        return;
                }
            }
        }
        finally
        {
            _transfer = null;
            _window = null;
            HasPendingDownload = false;
            if (!_exiting && !window.IsClosed) window.ClosePermanently();
        }
    }
}
