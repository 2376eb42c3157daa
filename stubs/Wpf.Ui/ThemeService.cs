// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
namespace Wpf.Ui;

/// <summary>Theme service; the app only registers it.</summary>
public interface IThemeService
{
}

public class ThemeService : IThemeService
{
}
