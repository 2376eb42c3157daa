// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>The WPF window, under the library's name.</summary>
public class FluentWindow : Window
{
}
