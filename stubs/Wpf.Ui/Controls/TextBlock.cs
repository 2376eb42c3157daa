// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
namespace Wpf.Ui.Controls;

/// <summary>The WPF text block, under the library's name.</summary>
public class TextBlock : System.Windows.Controls.TextBlock
{
}
