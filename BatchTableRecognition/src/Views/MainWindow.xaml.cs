/*
 * Hosts the main navigation shell. The window is its own DataContext, so XAML binds through the
 * ViewModel property. The constructor hands the navigation control, the dialog host and the
 * snackbar presenter to services resolved from App.Services. Once loaded, the window updates the
 * header title on each navigation selection and keeps the user account panel in step with the
 * pane. On close, it asks for confirmation only while an operation runs or an update download is
 * pending.
 */
using System.ComponentModel;
using System.Windows;
using BatchTableRecognition.Controls;
using BatchTableRecognition.Localization;
using BatchTableRecognition.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;

namespace BatchTableRecognition.Views;

public partial class MainWindow : FluentWindow, INavigationWindow
{
    public MainViewModel ViewModel { get; }

    public MainWindow(
        MainViewModel viewModel,
        INavigationViewPageProvider navigationViewPageProvider,
        INavigationService navigationService)
    {
        ViewModel = viewModel;
        // Bindings resolve against the window, so XAML paths go through ViewModel rather than
        // straight to the view model.
        DataContext = this;

        InitializeComponent();
        // Runs after InitializeComponent because RootNavigation exists only once the XAML has been
        // loaded.
        SetPageService(navigationViewPageProvider);

        navigationService.SetNavigationControl(RootNavigation);

        // 绑定对话框宿主
        App.Services.GetRequiredService<IContentDialogService>()
            .SetDialogHost(DialogHost);

        // 绑定 Snackbar
        App.Services.GetRequiredService<ISnackbarService>()
            .SetSnackbarPresenter(SnackbarPresenter);

        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Sets the account panel's expansion to match the pane's starting state before the user
        // toggles anything.
        SyncUserPanelLayout();

        // The handler is attached in Loaded rather than in the constructor, so the header title
        // changes only on selections made after the window has loaded.
        RootNavigation.SelectionChanged += (s, args) =>
        {
            if (RootNavigation.SelectedItem is NavigationViewItem item)
            {
                var title = item.TargetPageType == typeof(Pages.MessageCenterPage)
                    ? LocalizationService.Current["Ui.MainViewModel.CreateMessageCenterLabel.Text01"]
                    : item.Content?.ToString() ?? "";
                // Each known page type maps to its own localized header. Any other page type falls
                // back to title, which is the item's Content text, or an empty string when Content
                // is null.
                CurrentPageTitle.Text = item.TargetPageType switch
                {
                    var t when t == typeof(Pages.FileRecognitionView) => LocalizationService.Current["Ui.MainWindow.MainWindow_Loaded.Text01"],
                    var t when t == typeof(Pages.TemplateRecognitionView) => LocalizationService.Current["Ui.MainWindow.MainWindow_Loaded.Text02"],
                    var t when t == typeof(Pages.MessageCenterPage) => LocalizationService.Current["Ui.MainWindow.MainWindow_Loaded.Text03"],
                    var t when t == typeof(Pages.HelpOverviewPage) => LocalizationService.Current["Ui.MainWindow.MainWindow_Loaded.Text04"],
                    var t when t == typeof(Pages.SettingsWindow) => LocalizationService.Current["Ui.MainWindow.MainWindow_Loaded.Text05"],
                    var t when t == typeof(Pages.AboutOverviewPage) => LocalizationService.Current["Ui.MainWindow.MainWindow_Loaded.Text06"],
                    _ => title
                };
            }
        };
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        var hasActiveTask = ViewModel.HasActiveOperation;
        var hasPendingUpdate = App.Services.GetRequiredService<Services.Updates.UpdateManifestService>().HasPendingDownload;

        // With no running operation and no pending download, the close goes ahead without a
        // prompt.
        if (!hasActiveTask && !hasPendingUpdate) return;

        // 构建提示信息
        var msg = hasActiveTask
            ? LocalizationService.Current["Ui.MainWindow.MainWindow_Closing.Text01"]
            : LocalizationService.Current["Ui.MainWindow.MainWindow_Closing.Text02"];

        // Builds the prompt from the texts in order. A running operation alone gives Text01 +
        // Text04, a pending update alone gives Text02 + Text04, and both give Text01 + Text03 +
        // Text04.
        if (hasActiveTask && hasPendingUpdate)
        {
            msg += LocalizationService.Current["Ui.MainWindow.MainWindow_Closing.Text03"];
        }

        // No is the default button, so the user must choose Yes explicitly to close.
        var result = System.Windows.MessageBox.Show(
            msg + LocalizationService.Current["Ui.MainWindow.MainWindow_Closing.Text04"],
            LocalizationService.Current["Ui.MainWindow.MainWindow_Closing.Text05"],
            System.Windows.MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);

        if (result != System.Windows.MessageBoxResult.Yes)
        {
            // Any result other than Yes cancels the close and leaves the window open.
            e.Cancel = true;
            return;
        }

        // 用户确认关闭程序，取消更新下载或应用
        if (hasPendingUpdate)
        {
            // Runs only after the user confirms and only when a download is pending. A running
            // operation alone gets no extra handling here.
            App.Services.GetRequiredService<Services.Updates.UpdateManifestService>().CancelForApplicationExit();
        }
    }

    private void RootNavigation_PaneStateChanged(NavigationView sender, RoutedEventArgs args)
    {
        SyncUserPanelLayout();
    }

    private void SyncUserPanelLayout()
    {
        // The account panel is expanded exactly when the navigation pane is open.
        UserAccountPanel.IsExpanded = RootNavigation.IsPaneOpen;
    }

    /// <summary>
    /// Implements INavigationWindow by passing each call on to RootNavigation.
    /// </summary>
    public INavigationView GetNavigation() => RootNavigation;

    public bool Navigate(Type pageType) => RootNavigation.Navigate(pageType);

    public void SetPageService(INavigationViewPageProvider navigationViewPageProvider)
        => RootNavigation.SetPageProviderService(navigationViewPageProvider);

    public void ShowWindow() => Show();

    public void CloseWindow() => Close();

    void INavigationWindow.SetServiceProvider(IServiceProvider serviceProvider)
        => RootNavigation.SetServiceProvider(serviceProvider);
}
