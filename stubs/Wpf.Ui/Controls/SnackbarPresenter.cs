// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>The place where snackbar notices are shown.</summary>
public class SnackbarPresenter : ContentPresenter
{
}
