// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
using System;

namespace Wpf.Ui.Abstractions;

/// <summary>Supplies the page instance for a page type.</summary>
public interface INavigationViewPageProvider
{
    object? GetPage(Type pageType);
}
