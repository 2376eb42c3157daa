// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
using System;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>A window that hosts a <see cref="NavigationView"/>.</summary>
public interface INavigationWindow
{
    INavigationView GetNavigation();

    bool Navigate(Type pageType);

    void SetServiceProvider(IServiceProvider serviceProvider);

    void SetPageService(INavigationViewPageProvider navigationViewPageProvider);

    void ShowWindow();

    void CloseWindow();
}
