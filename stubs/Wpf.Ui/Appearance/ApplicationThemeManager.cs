// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public delegate void ThemeChangedEvent(ApplicationTheme currentApplicationTheme, Color systemAccent);

/// <summary>Keeps the application theme and announces changes to it.</summary>
public static class ApplicationThemeManager
{
    private static ApplicationTheme _current = ApplicationTheme.Unknown;

    public static event ThemeChangedEvent? Changed;

    public static void Apply(
        ApplicationTheme applicationTheme,
        WindowBackdropType backgroundEffect = WindowBackdropType.Mica,
        bool updateAccent = true)
    {
        _current = applicationTheme;
        Changed?.Invoke(applicationTheme, SystemColors.HighlightColor);
    }

    public static ApplicationTheme GetAppTheme() => _current;
}
