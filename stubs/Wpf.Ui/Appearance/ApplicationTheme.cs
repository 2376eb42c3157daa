// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Unknown,
    Dark,
    Light,
    HighContrast,
}
