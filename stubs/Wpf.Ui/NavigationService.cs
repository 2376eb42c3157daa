// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
using System;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Navigates the <see cref="INavigationView"/> it was given.</summary>
public interface INavigationService
{
    bool Navigate(Type pageType);

    void SetNavigationControl(INavigationView navigation);
}

public class NavigationService : INavigationService
{
    private readonly INavigationViewPageProvider _pageProvider;
    private INavigationView? _navigation;

    public NavigationService(INavigationViewPageProvider pageProvider)
    {
        ArgumentNullException.ThrowIfNull(pageProvider);
        _pageProvider = pageProvider;
    }

    public bool Navigate(Type pageType)
    {
        if (_navigation is null)
            throw new InvalidOperationException("No navigation control is set; call SetNavigationControl first.");
        return _navigation.Navigate(pageType);
    }

    public void SetNavigationControl(INavigationView navigation)
    {
        ArgumentNullException.ThrowIfNull(navigation);
        _navigation = navigation;
        _navigation.SetPageProviderService(_pageProvider);
    }
}
