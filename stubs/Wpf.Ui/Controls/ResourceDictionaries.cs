// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
using System.Windows;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>The theme resources App.xaml merges.</summary>
public class ThemesDictionary : ResourceDictionary
{
    public ApplicationTheme Theme { get; set; } = ApplicationTheme.Light;
}

/// <summary>The control styles App.xaml merges.</summary>
public class ControlsDictionary : ResourceDictionary;
