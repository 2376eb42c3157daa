/*
 * Builds one application-wide generic host whose container holds the windows, pages, view models,
 * and the account, update and recognition services. Startup then runs in a fixed order: claim the
 * single instance, hook crash logging, set language and theme, start the host, gate on the privacy
 * notice, start update checks, try automatic login, start the heartbeat, and request the login
 * panel if needed. Unhandled exceptions from startup, the UI dispatcher and other threads all go
 * through TryWriteCrashLog, so a failure leaves a timestamped log whose path is shown to the user.
 * On exit the instance guard is released, and the host is stopped only if it had started, then
 * disposed.
 */
using System.IO;
using System.Windows;
using BatchTableRecognition.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using Wpf.Ui.DependencyInjection;

namespace BatchTableRecognition;

public partial class App
{
    /// <summary>
    /// Created with the App instance but only acquired in OnStartup; OnExit disposes it whether or
    /// not acquisition succeeded.
    /// </summary>
    private readonly Services.SingleInstanceManager _singleInstance = new();
    /// <summary>
    /// Static and built during type initialization, so all registrations exist before any instance
    /// code runs; the base path makes configuration files resolve from the executable folder rather
    /// than the working directory.
    /// </summary>
    private static readonly IHost _host = Host.CreateDefaultBuilder()
        .ConfigureAppConfiguration(c => c.SetBasePath(AppContext.BaseDirectory))
        .ConfigureServices((context, services) =>
        {
            // Registers the existing static instance rather than letting the container build one,
            // so static callers and injected consumers share the same object and the language set
            // in OnStartup.
            services.AddSingleton<Localization.LocalizationService>(Localization.LocalizationService.Current);
            services.AddNavigationViewPageProvider();

            // Hosted services run inside _host.StartAsync, so this one has started before
            // OnStartup continues past that await.
            services.AddHostedService<Services.ApplicationHostService>();

            services.AddSingleton<IThemeService, ThemeService>();
            services.AddSingleton<ITaskBarService, TaskBarService>();
            services.AddSingleton<INavigationService, NavigationService>();
            services.AddSingleton<IContentDialogService, ContentDialogService>();
            services.AddSingleton<ISnackbarService, SnackbarService>();

            // As a singleton behind INavigationWindow, every resolution returns the same main
            // window instance.
            services.AddSingleton<INavigationWindow, MainWindow>();
            services.AddSingleton<ViewModels.MainViewModel>();
            services.AddSingleton<Views.Pages.FileRecognitionView>();
            services.AddSingleton<ViewModels.FileRecognitionViewModel>();
            services.AddSingleton<Views.Pages.TemplateRecognitionView>();
            services.AddSingleton<ViewModels.TemplateRecognitionViewModel>();
            services.AddSingleton<Views.Pages.SettingsWindow>();
            services.AddSingleton<ViewModels.SettingsViewModel>();
            services.AddSingleton<Views.Pages.AboutOverviewPage>();
            services.AddSingleton<Views.Pages.HelpOverviewPage>();
            services.AddSingleton<Services.Interfaces.IAuthService, Services.Auth.AuthService>();
            services.AddSingleton<Services.Interfaces.IUserService, Services.Auth.UserService>();
            services.AddSingleton<Services.Interfaces.ILoginStorageService, Services.Auth.LoginStorageService>();
            services.AddSingleton<ViewModels.UserPanelViewModel>();
            // Login view and its view model are transient, so each resolution gets fresh
            // instances, while the LoginDialog that hosts them is a single shared instance.
            services.AddTransient<Views.Dialogs.LoginView>();
            services.AddSingleton<Views.Dialogs.LoginDialog>();
            services.AddTransient<ViewModels.LoginDialogViewModel>();
            services.AddTransient<Views.Dialogs.OcrSetupWizardDialog>();
            services.AddTransient<ViewModels.OcrSetupWizardViewModel>();
            services.AddSingleton<Services.Network.DeviceIdentityService>();
            services.AddSingleton<Services.Auth.LicenseCacheService>();
            services.AddSingleton<Services.Auth.AccountContractService>();
            services.AddSingleton<Services.Auth.HeartbeatService>();
            services.AddSingleton<Services.EntitlementPolicyService>();
            services.AddSingleton<Services.PrivacyPolicyService>();
            services.AddSingleton<Services.StartupRegistrationService>();
            services.AddSingleton<Services.OcrResultCache>();
            services.AddSingleton<Services.XfyunPromotionLifecycle>();
            // Typed client: ApiClient receives an HttpClient created by the factory, so it also
            // gets the default handler added below.
            services.AddHttpClient<Services.Network.ApiClient>();
            services.AddTransient<Services.Network.LocalOnlyHttpGuard>();
            // Defaults apply to every factory-created client, typed or named, so all of them send
            // requests through LocalOnlyHttpGuard; the guard is transient because each handler
            // pipeline needs its own instance.
            services.ConfigureHttpClientDefaults(builder => builder.AddHttpMessageHandler<Services.Network.LocalOnlyHttpGuard>());
            // Named clients are looked up by these exact strings; the manifest fetch gets a short
            // timeout, while package and component downloads get 30 minutes for large files.
            services.AddHttpClient("UpdateManifest", client =>
            {
                client.Timeout = TimeSpan.FromSeconds(10);
            });
            services.AddHttpClient("UpdatePackage", client =>
            {
                client.Timeout = TimeSpan.FromMinutes(30);
            });
            services.AddHttpClient("LocalOcrComponent", client =>
            {
                client.Timeout = TimeSpan.FromMinutes(30);
            });
            services.AddHttpClient("XfyunOcr", client =>
            {
                client.Timeout = TimeSpan.FromSeconds(30);
            });
            services.AddSingleton<Services.Updates.UpdatePackageDownloader>();
            services.AddSingleton<Services.Updates.AnnouncementHistoryService>();
            services.AddSingleton<Services.Updates.UpdateManifestService>();
            services.AddSingleton<Services.LocalOcrComponentManager>();

            // 消息公告页
            services.AddSingleton<ViewModels.MessageCenterViewModel>();
            services.AddSingleton<Views.Pages.MessageCenterPage>();

            // OCR
            services.AddSingleton<Services.Interfaces.IOcrConfigStore, Services.OcrConfigStore>();
            // Every IOcrEngine registration is kept: injecting IEnumerable<IOcrEngine> yields all
            // ten in this order, while resolving a single IOcrEngine returns the last one,
            // LocalOcrEngine.
            services.AddSingleton<Core.OCR.IOcrEngine, Core.OCR.BaiduGeneralOcrEngine>();
            services.AddSingleton<Core.OCR.IOcrEngine, Core.OCR.BaiduAccurateOcrEngine>();
            services.AddSingleton<Core.OCR.IOcrEngine, Core.OCR.FreePoolOcrEngine>();
            services.AddSingleton<Core.OCR.IOcrEngine, Core.OCR.TencentGeneralOcrEngine>();
            services.AddSingleton<Core.OCR.IOcrEngine, Core.OCR.TencentAccurateOcrEngine>();
            services.AddSingleton<Core.OCR.IOcrEngine, Core.OCR.XfyunGeneralOcrEngine>();
            services.AddSingleton<Core.OCR.IOcrEngine, Core.OCR.PaidOnboardingOcrEngine>();
            services.AddSingleton<Core.OCR.IOcrEngine, Core.OCR.XfyunPromotionOcrEngine>();
            services.AddSingleton<Core.OCR.IOcrEngine, Core.OCR.ProfessionalOcrEngine>();
            services.AddSingleton<Core.OCR.IOcrEngine, Core.OCR.LocalOcrEngine>();
            services.AddSingleton<Services.Interfaces.IOcrEngineFactory, Services.OcrEngineFactory>();
            services.AddSingleton<Core.OCR.Accuracy.IAccuracyEngineAccess, Core.OCR.Accuracy.AccuracyEngineAccess>();

            // Services
            services.AddSingleton<Services.Interfaces.IRecognitionService, Services.RecognitionService>();
            services.AddSingleton<Services.Interfaces.ITemplateStore, Services.TemplateStore>();
        }).Build();

    /// <summary>
    /// Runs before OnStartup, so ControlAffordances.Register is in effect before any window or page
    /// is created.
    /// </summary>
    public App()
    {
        Helpers.ControlAffordances.Register();
    }

    /// <summary>
    /// Gets registered service.
    /// </summary>
    public static IServiceProvider Services
    {
        // Gives code that cannot take constructor injection access to the container; hosted
        // services are only running after OnStartup has awaited StartAsync.
        get { return _host.Services; }
    }

    /// <summary>
    /// Occurs when the application is loading.
    /// </summary>
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        // Any exception in the sequence below lands in the catch, which logs it, shows the
        // innermost message and exits with code -1.
        try
        {
            // 单实例必须在桌面宿主、账号心跳或任何安装器工作线程启动前获得。
            if (!_singleInstance.TryAcquire())
            {
                // A second launch exits here before the host starts; _hostStarted stays false, so
                // OnExit skips StopAsync.
                Shutdown();
                return;
            }

            // 后台安装线程抛出的未处理异常只能在同一个 AppDomain 兜底捕获。
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                // Only Exception objects are logged; this handler records the crash but does not
                // keep the process alive.
                if (args.ExceptionObject is Exception ex)
                    TryWriteCrashLog(ex);
            };

            // 本地化须在容器构造 ViewModel 前完成,确保其构造期取值即目标语言。
            Localization.LocalizationService.Current.Initialize();

            // 应用主题初始化
            if (Enum.TryParse<Wpf.Ui.Appearance.ApplicationTheme>(BatchTableRecognition.Properties.Settings.Default.Theme, out var theme))
            {
                // An empty or unrecognized saved theme name leaves the default theme in place.
                Wpf.Ui.Appearance.ApplicationThemeManager.Apply(theme, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
            }

            await _host.StartAsync();
            // Set only after StartAsync returns, so a failed start leaves it false and OnExit
            // never stops a host that did not start.
            _hostStarted = true;
            // Listening begins after the host is running, so activation requests from later
            // launches arrive when a main window can exist.
            _singleInstance.StartListening(ActivateMainWindow);

            // 隐私声明必须在登录/主界面之前完成，二者共用应用生命周期。
            var privacy = _host.Services.GetRequiredService<Services.PrivacyPolicyService>();
            // The notice is shown only when the current version has not been accepted; declining
            // it exits before update checks, login or heartbeat begin.
            if (!privacy.HasAcceptedCurrentVersion && !privacy.Show(requireAcceptance: true))
            {
                Shutdown();
                return;
            }

            var updateManifestService =
                _host.Services.GetRequiredService<Services.Updates.UpdateManifestService>();
            updateManifestService.Start();

            var authService = _host.Services.GetRequiredService<Services.Interfaces.IAuthService>();
            // The auto-login result only decides whether the login panel is requested below; the
            // heartbeat starts either way.
            var autoLoggedIn = await authService.TryAutoLoginAsync();

            var heartbeatService =
                _host.Services.GetRequiredService<Services.Auth.HeartbeatService>();
            heartbeatService.Start();


            // 主窗口在用户至少确认一次隐私声明后才由 ApplicationHostService 创建。
            // 仅在未自动登录时通过 MainViewModel 请求登录面板（下一 Tick 由 ViewModel 处理对话框）
            if (!autoLoggedIn)
            {
                // MainViewModel is a singleton, so setting the flag here affects the instance
                // shared with the rest of the UI.
                var mainVm = _host.Services.GetRequiredService<ViewModels.MainViewModel>();
                mainVm.IsLoginVisible = true;
            }
        }
        catch (Exception ex)
        {
            // Falls back to a placeholder string if the log could not be written, so the message
            // box below always has text to show.
            var logPath = TryWriteCrashLog(ex);
            var localization = Localization.LocalizationService.Current;
            // GetInnermostMessage unwraps the InnerException chain, so the root cause is shown
            // instead of a wrapper exception's message.
            MessageBox.Show(
                localization["Ui.App.OnStartup.Text01"] +
                localization.Format("Ui.App.OnStartup.Text02", ("p0", GetInnermostMessage(ex))) +
                localization.Format("Ui.App.OnStartup.Text03", ("p0", logPath)),
                localization["Ui.App.OnStartup.Text04"], MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Occurs when the application is closing.
    /// </summary>
    private async void OnExit(object sender, ExitEventArgs e)
    {
        // The instance guard is released first, before the host shutdown is awaited.
        _singleInstance.Dispose();
        if (_hostStarted)
            await _host.StopAsync();
        _host.Dispose();
    }

    private bool _hostStarted;

    /// <summary>
    /// Does nothing when no main window exists yet, for example while the privacy notice is still
    /// open.
    /// </summary>
    private static void ActivateMainWindow()
    {
        var window = Current?.MainWindow;
        if (window is null)
            return;

        if (!window.IsVisible)
            window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
        // Toggling Topmost on and then off brings the window to the front without leaving it
        // pinned above other windows.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    private void OnDispatcherUnhandledException(object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Unlike the startup handler, this shows the outer exception message rather than the
        // innermost one.
        var logPath = TryWriteCrashLog(e.Exception);
        var localization = Localization.LocalizationService.Current;
        MessageBox.Show(
            localization["Ui.App.OnDispatcherUnhandledException.Text01"] +
            localization.Format("Ui.App.OnStartup.Text02", ("p0", e.Exception.Message)) +
            localization.Format("Ui.App.OnStartup.Text03", ("p0", logPath)),
            localization["Ui.App.OnDispatcherUnhandledException.Text02"], MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the user closes the
        // dialog.
        e.Handled = true;
    }

    /// <summary>
    /// 将未捕获的异常完整写入 %LocalAppData%\IxlaRa\Logs\ 下的日志文件,
    /// 便于排查启动失败/崩溃。返回日志文件路径;写入失败时返回提示文本。
    /// </summary>
    private static string TryWriteCrashLog(Exception ex)
    {
        // Every failure, including the directory or file write, returns placeholder text instead
        // of throwing, because callers embed the result in an error dialog.
        try
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IxlaRa", "Logs");
            Directory.CreateDirectory(logDir);
            // File names follow crash-yyyyMMdd-HHmmss.log in local time, so two crashes in the
            // same second write to the same file.
            var logPath = Path.Combine(logDir, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            // If Version is null, the interpolation below prints an empty string after the label.
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Writing the exception object uses its ToString output, which includes the type,
            // message, stack trace and inner exceptions.
            File.WriteAllText(logPath,
                $"时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
                $"版本：{version}{Environment.NewLine}{Environment.NewLine}{ex}");
            return logPath;
        }
        catch
        {
            return "（日志写入失败）";
        }
    }

    private static string GetInnermostMessage(Exception ex)
    {
        // For example, a wrapper whose InnerException is an IOException yields the IOException
        // message; an exception without an inner one returns its own message.
        while (ex.InnerException is not null)
            ex = ex.InnerException;
        return ex.Message;
    }
}
