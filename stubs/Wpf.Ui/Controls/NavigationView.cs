// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Abstractions;

namespace Wpf.Ui.Controls;

/// <summary>What <see cref="INavigationService"/> and <see cref="INavigationWindow"/> drive.</summary>
public interface INavigationView
{
    bool Navigate(Type pageType, object? dataContext = null);

    void SetPageProviderService(INavigationViewPageProvider navigationViewPageProvider);

    void SetServiceProvider(IServiceProvider serviceProvider);
}

/// <summary>A side menu of <see cref="NavigationViewItem"/>s whose selection follows navigation.</summary>
public class NavigationView : Control, INavigationView
{
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
        nameof(Header), typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly DependencyProperty ContentOverlayProperty = DependencyProperty.Register(
        nameof(ContentOverlay), typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly DependencyProperty PaneFooterProperty = DependencyProperty.Register(
        nameof(PaneFooter), typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly DependencyProperty MenuItemsSourceProperty = DependencyProperty.Register(
        nameof(MenuItemsSource), typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly DependencyProperty FooterMenuItemsSourceProperty = DependencyProperty.Register(
        nameof(FooterMenuItemsSource), typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly DependencyProperty IsPaneOpenProperty = DependencyProperty.Register(
        nameof(IsPaneOpen), typeof(bool), typeof(NavigationView),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsPaneOpenChanged));

    private INavigationViewPageProvider? _pageProvider;
    private IServiceProvider? _serviceProvider;

    public event TypedEventHandler<NavigationView, RoutedEventArgs>? PaneOpened;

    public event TypedEventHandler<NavigationView, RoutedEventArgs>? PaneClosed;

    public event TypedEventHandler<NavigationView, RoutedEventArgs>? SelectionChanged;

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public object? ContentOverlay
    {
        get => GetValue(ContentOverlayProperty);
        set => SetValue(ContentOverlayProperty, value);
    }

    public object? PaneFooter
    {
        get => GetValue(PaneFooterProperty);
        set => SetValue(PaneFooterProperty, value);
    }

    /// <summary>The menu items; an enumerable of <see cref="INavigationViewItem"/>s.</summary>
    public object? MenuItemsSource
    {
        get => GetValue(MenuItemsSourceProperty);
        set => SetValue(MenuItemsSourceProperty, value);
    }

    /// <summary>The footer menu items; an enumerable of <see cref="INavigationViewItem"/>s.</summary>
    public object? FooterMenuItemsSource
    {
        get => GetValue(FooterMenuItemsSourceProperty);
        set => SetValue(FooterMenuItemsSourceProperty, value);
    }

    public bool IsPaneOpen
    {
        get => (bool)GetValue(IsPaneOpenProperty);
        set => SetValue(IsPaneOpenProperty, value);
    }

    /// <summary>The menu item of the page last navigated to.</summary>
    public INavigationViewItem? SelectedItem { get; private set; }

    public void SetPageProviderService(INavigationViewPageProvider navigationViewPageProvider)
    {
        ArgumentNullException.ThrowIfNull(navigationViewPageProvider);
        _pageProvider = navigationViewPageProvider;
    }

    public void SetServiceProvider(IServiceProvider serviceProvider)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Resolves the page for <paramref name="pageType"/> and selects its menu item. The stand-in has
    /// no template, so the page itself is not displayed.
    /// </summary>
    public bool Navigate(Type pageType, object? dataContext = null)
    {
        // No history is kept here, so the view has no way back to an earlier page, unlike the
        // library's NavigationView, which keeps a journal it can go back through.
        ArgumentNullException.ThrowIfNull(pageType);
        var page = _pageProvider?.GetPage(pageType) ?? _serviceProvider?.GetService(pageType);
        if (page is null)
            return false;
        if (dataContext is not null && page is FrameworkElement element)
            element.DataContext = dataContext;

        // Selection changes only through this method: clicking a NavigationViewItem does nothing
        // in this stub, while in the library a click navigates to the item's TargetPageType.
        var item = FindItem(MenuItemsSource, pageType) ?? FindItem(FooterMenuItemsSource, pageType);
        if (item is not null && !ReferenceEquals(item, SelectedItem))
        {
            SelectedItem = item;
            SelectionChanged?.Invoke(this, new RoutedEventArgs());
        }
        return true;
    }

    private static INavigationViewItem? FindItem(object? source, Type pageType)
    {
        if (source is not IEnumerable items)
            return null;
        foreach (var candidate in items)
        {
            if (candidate is INavigationViewItem item && item.TargetPageType == pageType)
                return item;
        }
        return null;
    }

    private static void OnIsPaneOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (NavigationView)d;
        if ((bool)e.NewValue)
            view.PaneOpened?.Invoke(view, new RoutedEventArgs());
        else
            view.PaneClosed?.Invoke(view, new RoutedEventArgs());
    }
}
