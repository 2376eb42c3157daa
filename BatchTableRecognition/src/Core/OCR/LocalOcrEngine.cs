/*
 * Presents the local RapidOCR backend as a selectable engine with the key "local", always reported
 * as available and configured, with no settings. Each recognition call checks disposal and
 * cancellation, authorizes offline inference, requires the local components to be installed, and
 * then delegates to one backend shared by all calls and created on first use. The connection test
 * instead installs components if needed and turns any failure other than cancellation into a
 * failed result rather than an exception.
 */
using OpenCvSharp;
using SkiaSharp;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Services;
using System.Runtime.CompilerServices;

namespace BatchTableRecognition.Core.OCR;

public sealed class LocalOcrEngine : IOcrEngine, IProgressOcrEngine
{
    public LocalOcrEngine(LocalOcrComponentManager components, EntitlementPolicyService? entitlements = null)
    {
        _components = components;
        _entitlements = entitlements;
        _backendLock = new object();
        ConfigFields = [];
    }

    private readonly LocalOcrComponentManager _components;
    private readonly EntitlementPolicyService? _entitlements;
    private readonly object _backendLock;
    private ILocalOcrBackend? _backend;
    private bool _disposed;


    public string Key => "local";

    public string DisplayName => Localization.LocalizationService.Current["Ui.LocalOcrEngine.DisplayName.Text01"];

    public string Description => Localization.LocalizationService.Current["Ui.LocalOcrEngine.Description.Text01"];

    public bool IsAvailable => true;

    public bool IsConfigured => true;

    public string ConfigGroup => Key;

    public IReadOnlyList<OcrConfigField> ConfigFields { get; }

    public string MissingConfigMessage => Localization.LocalizationService.Current["Ui.LocalOcrEngine.MissingConfigMessage.Text01"];

    public int MaxImageSize => 6000;

    /// <summary>
    /// Entry point without progress reporting; it forwards a null progress sink.
    /// </summary>
    public Task<List<OcrWord>> RecognizeWithBoxAsync(byte[] imageBytes, CancellationToken cancellationToken = default)
        => RecognizeWithBoxAsync(imageBytes, null, cancellationToken);

    public async Task<List<OcrWord>> RecognizeWithBoxAsync(
        byte[] imageBytes,
        IProgress<OcrRecognitionProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        // Authorization runs before the install check and backend creation, so a denied call loads
        // no models.
        AuthorizeInference();
        _components.RequireInstalled();
        return await GetBackend().RecognizeWithBoxAsync(imageBytes, cancellationToken, progress).ConfigureAwait(false);
    }

    public async Task<OcrTestResult> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        try
        {
            // Unlike recognition, the test installs missing components instead of only requiring
            // them.
            await _components.EnsureInstalledAsync(cancellationToken).ConfigureAwait(false);
            return await GetBackend().TestAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Failures are returned as a server-category failed result carrying the innermost
            // message instead of being thrown.
            return OcrTestResult.Fail(Localization.LocalizationService.Current.Format("Ui.LocalOcrEngine.TestConnectionAsync.Text01", ("p0", GetInnermostMessage(ex))), OcrErrorCategory.Server);
        }
    }

    /// <summary>
    /// 空格补识专用：只用 V6 行识别器识别单行图像，不启动检测流程。
    /// </summary>
    internal async Task<List<OcrWord>> RecognizeLineAsync(byte[] imageBytes, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        token.ThrowIfCancellationRequested();
        AuthorizeInference();
        _components.RequireInstalled();
        return await GetBackend().RecognizeLineAsync(imageBytes, token).ConfigureAwait(false);
    }

    private void AuthorizeInference()
    {
        // A supplied entitlement service decides; otherwise the cached license must load and grant
        // offline OCR, and a failed load, a null snapshot or a missing capability all throw.
        if (_entitlements != null)
        {
            _entitlements.AuthorizeLocalInference();
        }
        else
        {
            var cache = new Services.Auth.LicenseCacheService();
            if (!cache.TryLoad(null, out var snapshot, out _) || snapshot?.Entitlement.Capabilities.OfflineOcr != true)
                throw new InvalidOperationException(AccuracyText.Get("OfflineDenied"));
        }
    }

    private ILocalOcrBackend GetBackend()
    {
        if (_backend is not null) return _backend;
        // The fast path reads the field without locking; the lock with ??= makes sure only one
        // backend is created when several callers race on first use.
        lock (_backendLock) return _backend ??= CreateBackend();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static ILocalOcrBackend CreateBackend() => new LocalOcrBackend();

    private static string GetInnermostMessage(Exception ex)
    {
        while (ex.InnerException is not null) ex = ex.InnerException;
        return ex.Message;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The backend is disposed only if it was ever created.
        _backend?.Dispose();
    }
}
