// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    Primary,
    Secondary,
    Info,
    Dark,
    Light,
    Danger,
    Success,
    Caution,
    Transparent,
}

public enum ContentDialogResult
{
    None,
    Primary,
    Secondary,
}

public enum ContentDialogButton
{
    Primary,
    Secondary,
    Close,
}

public enum WindowBackdropType
{
    None,
    Auto,
    Mica,
    Acrylic,
    Tabbed,
}
