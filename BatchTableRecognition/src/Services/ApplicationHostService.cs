/*
 * Opens the main UI when the generic host starts. StartAsync calls HandleActivationAsync, which
 * resolves the navigation window from the container, shows it and navigates it to
 * FileRecognitionView. It does this only when no MainWindow is already open in the application.
 * StopAsync does nothing.
 */
using BatchTableRecognition.Views;
using BatchTableRecognition.Views.Pages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui;

namespace BatchTableRecognition.Services;

/// <summary>
/// 托管窗口与初始页面初始化服务。
/// </summary>
/// <remarks>
/// 通用主机启动时创建主窗体，并将首个业务页面注册为默认导航目标。此服务不保存业务数据，仅承担界面入口初始化职责。
/// </remarks>
public class ApplicationHostService : IHostedService
{
    /// <summary>
    /// 用于解析窗体与视图的依赖注入容器。
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// 保存导航窗体实例的引用，窗口关闭后由运行时处理释放。
    /// </summary>
    private INavigationWindow? _navigationWindow;

    /// <summary>
    /// 初始化托管服务。
    /// </summary>
    /// <param name="serviceProvider">依赖注入容器。</param>
    public ApplicationHostService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// 在主机启动阶段处理应用激活。
    /// </summary>
    /// <param name="cancellationToken">终止主机启动的取消令牌。</param>
    /// <returns>启动任务。</returns>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // HandleActivationAsync has no pending await, so the window is shown and navigated before
        // StartAsync returns to the host.
        await HandleActivationAsync();
    }

    /// <summary>
    /// 在主机停止阶段保留应用生命周期所需的托管接口钩子。
    /// </summary>
    /// <param name="cancellationToken">终止主机停止的取消令牌。</param>
    /// <returns>已完成的停止任务。</returns>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// 创建主窗体并导航至文件识别页面。
    /// </summary>
    /// <returns>界面初始化完成后的任务。</returns>
    /// <remarks>
    /// 根据现有窗口判定是否为首次激活，确保不会重复创建导航窗口。
    /// </remarks>
    private async Task HandleActivationAsync()
    {
        // 通过现有主窗口确认当前激活是否为最终入口。
        if (!Application.Current.Windows.OfType<MainWindow>().Any())
        {
            // GetRequiredService throws when no INavigationWindow is registered, and that
            // exception surfaces through StartAsync and fails host startup.
            _navigationWindow = _serviceProvider.GetRequiredService<INavigationWindow>();
            _navigationWindow.ShowWindow();
            // Navigation comes after ShowWindow, so the first page is loaded into the window that
            // is already displayed.
            _navigationWindow.Navigate(typeof(FileRecognitionView));
        }

        await Task.CompletedTask;
    }
}
