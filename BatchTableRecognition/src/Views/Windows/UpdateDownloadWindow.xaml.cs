/*
 * A progress window for an update download, driven by a caller through BeginDownload,
 * ReportProgress and ShowInterrupted. BeginDownload starts a stopwatch and a one-second timer that
 * changes the status text once progress has not advanced for 15 seconds, and ReportProgress
 * formats percent, megabytes and speed until the fraction reaches 1. While a transfer is active,
 * closing the window hides it and raises Backgrounded instead, unless PrepareForApplicationExit or
 * ClosePermanently has allowed the close. ShowInterrupted returns a task that resolves true on
 * Retry and false once the window closes, and closing also raises CancellationRequested. The
 * window paints its own opaque theme colours and reapplies them on activation and theme changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using BatchTableRecognition.Localization;
using Wpf.Ui.Appearance;

namespace BatchTableRecognition.Views.Windows;

public partial class UpdateDownloadWindow
{
    private readonly DispatcherTimer _timer;
    private readonly System.Diagnostics.Stopwatch _clock = new();
    /// <summary>
    /// Non-null from ShowInterrupted until the next BeginDownload; while it is set, Cancel closes
    /// the window instead of requesting cancellation.
    /// </summary>
    private TaskCompletionSource<bool>? _retry;
    /// <summary>
    /// Stopwatch time at which the fraction last increased; the stall check in the timer measures
    /// from here.
    /// </summary>
    private TimeSpan _lastProgress;
    private double _lastValue;
    /// <summary>
    /// True from BeginDownload until completion or interruption; outside that span ReportProgress
    /// ignores calls and the stall check stays silent.
    /// </summary>
    private bool _downloading;
    private bool _allowClose;
    private bool _backgroundRequested;

    public bool IsTransferActive { get; private set; }

    /// <summary>
    /// Counts as backgrounded when the window was sent there explicitly, is hidden, is minimized or
    /// has a minimized owner, but never after it has closed.
    /// </summary>
    public bool IsBackgrounded =>
        !IsClosed && (_backgroundRequested || !IsVisible ||
        WindowState == WindowState.Minimized || Owner?.WindowState == WindowState.Minimized);

    public bool IsClosed { get; private set; }

    public event EventHandler? CancellationRequested;

    public event EventHandler? Backgrounded;

    public UpdateDownloadWindow()
    {
        InitializeComponent();
        ApplyOpaqueTheme();
        ApplicationThemeManager.Changed += ThemeChanged;
        // The window handle and its composition target exist only from SourceInitialized onward,
        // so software-only rendering for this window is set here and not earlier in the
        // constructor.
        SourceInitialized += (_, _) =>
        {
            if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource source &&
                source.CompositionTarget is not null)
            {
                source.CompositionTarget.RenderMode =
                    System.Windows.Interop.RenderMode.SoftwareOnly;
            }
        };
        Activated += (_, _) => ApplyOpaqueTheme();
        Closing += OnClosing;
        // The timer runs on this window's dispatcher, so its tick may change StatusText directly.
        // For example, if progress last advanced at 10 s, the first tick after 25 s shows the
        // stalled text.
        _timer = new DispatcherTimer(
            TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
            {
                if (_downloading && _clock.Elapsed - _lastProgress > TimeSpan.FromSeconds(15))
                {
                    StatusText.Text = LocalizationService.Current["Ui.UpdateDownloadWindow.Text.Text01"];
                }
            }, Dispatcher);
        // Unsubscribing from the static theme event keeps it from holding this window.
        // CancellationRequested lets the caller stop a running transfer, and a pending retry task
        // resolves false.
        Closed += (_, _) =>
        {
            IsClosed = true;
            _timer.Stop();
            ApplicationThemeManager.Changed -= ThemeChanged;
            CancellationRequested?.Invoke(this, EventArgs.Empty);
            _retry?.TrySetResult(false);
        };
    }

    private void ApplyOpaqueTheme()
    {
        var highContrast = SystemParameters.HighContrast ||
            ApplicationThemeManager.GetAppTheme() == ApplicationTheme.HighContrast;
        var dark = ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark;
        var background = highContrast ? SystemColors.WindowColor : dark
            ? Color.FromRgb(32, 32, 32) : Color.FromRgb(249, 249, 249);
        var foreground = highContrast ? SystemColors.WindowTextColor : dark
            ? Color.FromRgb(245, 245, 245) : Color.FromRgb(27, 27, 27);
        // Rebuilding each colour from only R, G and B drops any alpha, so the brushes are fully
        // opaque even when a system colour is translucent.
        Background = new SolidColorBrush(Color.FromRgb(
            background.R, background.G, background.B));
        Foreground = new SolidColorBrush(Color.FromRgb(
            foreground.R, foreground.G, foreground.B));
        ContentRoot.Background = Background;
    }

    private void ThemeChanged(ApplicationTheme theme, Color accent)
    {
        // The repaint is queued through the dispatcher instead of running inline, and it is
        // skipped once the window has closed.
        if (!IsClosed)
            Dispatcher.InvokeAsync(ApplyOpaqueTheme);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowClose || !IsTransferActive) return;
        e.Cancel = true;
        _backgroundRequested = true;
        // WPF does not allow Hide while Closing is in progress, so the move is deferred, and the
        // state is checked again because an exit or interruption may come first.
        Dispatcher.InvokeAsync(() =>
        {
            if (!_allowClose && !IsClosed && IsTransferActive) MoveToBackground();
        });
    }

    private void MoveToBackground()
    {
        _backgroundRequested = true;
        Hide();
        Backgrounded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only sets the flag, so an application shutdown can close the window even in the middle of a
    /// transfer.
    /// </summary>
    public void PrepareForApplicationExit() => _allowClose = true;

    public void ClosePermanently()
    {
        _allowClose = true;
        Close();
    }

    public void RestoreProgress()
    {
        _backgroundRequested = false;
        if (!IsVisible) Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void Background_Click(object sender, RoutedEventArgs e) => MoveToBackground();

    /// <summary>
    /// Resets the view for a new attempt and clears _retry so that Cancel requests cancellation
    /// again; the bar stays indeterminate until the first report.
    /// </summary>
    public void BeginDownload(string version)
    {
        _retry = null;
        IsTransferActive = true;
        Heading.Text = LocalizationService.Current.Format(
            "Ui.UpdateDownloadWindow.BeginDownload.Text01", ("p0", version));
        ProgressText.Text = LocalizationService.Current["Ui.UpdateDownloadWindow.BeginDownload.Text02"];
        StatusText.Text = LocalizationService.Current["Ui.UpdateDownloadWindow.BeginDownload.Text03"];
        DownloadProgress.Value = 0;
        DownloadProgress.IsIndeterminate = true;
        RetryButton.Visibility = Visibility.Collapsed;
        BackgroundButton.Visibility = Visibility.Visible;
        BackgroundButton.Content = LocalizationService.Current["Ui.UpdateDownloadWindow.BeginDownload.Text04"];
        CancelButton.Content = LocalizationService.Current["Ui.UpdateDownloadWindow.BeginDownload.Text05"];
        CancelButton.IsEnabled = true;
        _lastValue = 0;
        _lastProgress = TimeSpan.Zero;
        _clock.Restart();
        _downloading = true;
        _timer.Start();
    }

    public void ReportProgress(double value, long totalBytes)
    {
        if (IsClosed || !_downloading) return;
        value = Math.Clamp(value, 0, 1);
        // Only an increase refreshes the stall timestamp, so repeated or lower values still count
        // toward a stall.
        if (value > _lastValue) _lastProgress = _clock.Elapsed;
        _lastValue = value;
        // Value is a fraction of totalBytes. For example, 52,428,800 bytes at 0.25 after 5 s give
        // 12.5 of 50 MB at 2.5 MB/s. The speed is an average over the whole download, and the 0.1
        // s floor avoids dividing by zero.
        var downloadedMb = totalBytes * value / 1_048_576;
        var totalMb = totalBytes / 1_048_576.0;
        var speed = downloadedMb / Math.Max(_clock.Elapsed.TotalSeconds, .1);
        // At completion the bar turns indeterminate again while the finished text shows, and
        // _downloading is cleared so later reports are ignored.
        DownloadProgress.IsIndeterminate = value >= 1;
        DownloadProgress.Value = value * 100;
        ProgressText.Text = value >= 1
            ? LocalizationService.Current["Ui.UpdateDownloadWindow.ReportProgress.Text02"]
            : LocalizationService.Current.Format("Ui.UpdateDownloadWindow.ReportProgress.Text05",
                ("p0", value * 100), ("p1", downloadedMb), ("p2", totalMb),
                ("p3", speed));
        if (value >= 1)
        {
            _downloading = false;
            Heading.Text = LocalizationService.Current["Ui.UpdateDownloadWindow.ReportProgress.Text01"];
            StatusText.Text = LocalizationService.Current["Ui.UpdateDownloadWindow.ReportProgress.Text03"];
            BackgroundButton.Content = LocalizationService.Current["Ui.UpdateDownloadWindow.ReportProgress.Text04"];
        }
        else
        {
            StatusText.Text = LocalizationService.Current["Ui.UpdateDownloadWindow.BeginDownload.Text03"];
        }
    }

    public Task<bool> ShowInterrupted(bool canceled, string message)
    {
        _downloading = false;
        IsTransferActive = false;
        _timer.Stop();
        // Clearing IsTransferActive means closing is no longer intercepted.
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside the
        // Retry or Closed handler.
        _retry = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Heading.Text = canceled ? LocalizationService.Current["Ui.UpdateDownloadWindow.ShowInterrupted.Text01"]
            : LocalizationService.Current["Ui.UpdateDownloadWindow.ShowInterrupted.Text02"];
        DownloadProgress.IsIndeterminate = false;
        ProgressText.Text = message;
        StatusText.Text = LocalizationService.Current["Ui.UpdateDownloadWindow.ShowInterrupted.Text03"];
        RetryButton.Visibility = Visibility.Visible;
        BackgroundButton.Visibility = Visibility.Collapsed;
        RetryButton.IsEnabled = true;
        CancelButton.Content = LocalizationService.Current["Ui.AppDialogService.Choose.Text01"];
        CancelButton.IsEnabled = true;
        return _retry.Task;
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button blocks repeat clicks, and TrySetResult ignores any second
        // completion.
        RetryButton.IsEnabled = false;
        _retry?.TrySetResult(true);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // After an interruption, Close lets the Closed handler resolve the retry task false.
        // During a download, Cancel only raises CancellationRequested and leaves the outcome to
        // the caller.
        if (_retry is not null) Close();
        else
        {
            CancelButton.IsEnabled = false;
            ProgressText.Text = LocalizationService.Current["Ui.UpdateDownloadWindow.Cancel_Click.Text01"];
            CancellationRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
