using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Services;
using BatchTableRecognition.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace BatchTableRecognition.ViewModels;

/// <summary>
/// The main window's state: the navigation items, the login dialog request, the update badge, and
/// whether a long job is running.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Pages and the other view models are resolved only when needed: UserPanelViewModel and
    /// LoginDialogViewModel take this view model, so resolving them here would be a cycle.
    /// </summary>
    private readonly IServiceProvider _services;
    private ObservableCollection<object>? _menuItems;
    private ObservableCollection<object>? _footerMenuItems;
    private bool _loginOpen;

    [ObservableProperty]
    private bool isLoginVisible;

    [ObservableProperty]
    private bool hasAvailableUpdate;

    [ObservableProperty]
    private string? availableUpdateVersion;

    public MainViewModel(IServiceProvider services, Services.Updates.UpdateManifestService updates)
    {
        _services = services;
        // The About page's badge shows the newer version the update check found.
        updates.UpdateFound += (_, version) =>
        {
            AvailableUpdateVersion = version;
            HasAvailableUpdate = true;
        };
    }

    /// <summary>True while the file page recognises, imports or exports, or the template page is busy.</summary>
    public bool HasActiveOperation =>
        _services.GetRequiredService<FileRecognitionViewModel>().HasActiveOperation ||
        _services.GetRequiredService<TemplateRecognitionViewModel>().IsBusy;

    public ObservableCollection<object> MenuItems => _menuItems ??=
    [
        Item(LocalizationService.Current["Ui.MainWindow.MainWindow_Loaded.Text01"], SymbolRegular.DocumentTable24, typeof(FileRecognitionView)),
        Item(LocalizationService.Current["Ui.MainWindow.MainWindow_Loaded.Text02"], SymbolRegular.TableSimple24, typeof(TemplateRecognitionView)),
        Item(CreateMessageCenterLabel(), SymbolRegular.Mail24, typeof(MessageCenterPage))
    ];

    public ObservableCollection<object> FooterMenuItems => _footerMenuItems ??=
    [
        Item(LocalizationService.Current["Ui.MainWindow.MainWindow_Loaded.Text04"], SymbolRegular.QuestionCircle24, typeof(HelpOverviewPage)),
        Item(LocalizationService.Current["Ui.MainWindow.MainWindow_Loaded.Text05"], SymbolRegular.Settings24, typeof(SettingsWindow)),
        Item(LocalizationService.Current["Ui.MainWindow.MainWindow_Loaded.Text06"], SymbolRegular.Info24, typeof(AboutOverviewPage))
    ];

    private static NavigationViewItem Item(object content, SymbolRegular symbol, Type page) =>
        new() { Content = content, Icon = new SymbolIcon(symbol), TargetPageType = page };

    /// <summary>The message centre's label, with the unread count beside it while there is one.</summary>
    private object CreateMessageCenterLabel()
    {
        var messages = _services.GetRequiredService<MessageCenterViewModel>();
        var badge = new System.Windows.Controls.TextBlock { Margin = new Thickness(6, 0, 0, 0), FontWeight = FontWeights.SemiBold };
        badge.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding(nameof(MessageCenterViewModel.UnreadCount)) { Source = messages });
        badge.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(MessageCenterViewModel.HasUnread))
        { Source = messages, Converter = new BooleanToVisibilityConverter() });
        _ = messages.RefreshAsync();
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { new System.Windows.Controls.TextBlock { Text = LocalizationService.Current["Ui.MainViewModel.CreateMessageCenterLabel.Text01"] }, badge }
        };
    }

    partial void OnIsLoginVisibleChanged(bool value)
    {
        if (!value)
        {
            if (_loginOpen)
                _services.GetRequiredService<Views.Dialogs.LoginDialog>().Hide();
            return;
        }
        // The dialog opens on the next dispatcher tick, once the main window and its dialog host exist.
        Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(OpenLogin));
    }

    private async void OpenLogin()
    {
        if (_loginOpen || !IsLoginVisible)
            return;
        if (_services.GetRequiredService<INavigationWindow>() is Window { IsLoaded: false } window)
        {
            window.Loaded += (_, _) => OpenLogin();
            return;
        }
        _loginOpen = true;
        try
        {
            await new AppDialogService().LoginAsync();
        }
        finally
        {
            // However the dialog closed, the request is over.
            _loginOpen = false;
            IsLoginVisible = false;
        }
    }
}
