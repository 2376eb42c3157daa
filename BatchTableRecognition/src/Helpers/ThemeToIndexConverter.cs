using System.Globalization;
using System.Windows.Data;
using Wpf.Ui.Appearance;

namespace BatchTableRecognition.Helpers;

/// <summary>
/// ApplicationTheme → SelectedIndex 互转,用于主题 SelectorBar
/// </summary>
public class ThemeToIndexConverter : IValueConverter
{
    /// <summary>
    /// Light 0, Dark 1, HighContrast 2; Unknown (follow the system, as ConvertBack stores it) or any
    /// value whose text is "System" maps to 3, all else to 0.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value switch
        {
            ApplicationTheme.Light => 0,
            ApplicationTheme.Dark => 1,
            ApplicationTheme.HighContrast => 2,
            ApplicationTheme.Unknown => 3,
            _ => value?.ToString() == "System" ? 3 : 0, // 其他值默认浅色
        };
    }

    /// <summary>
    /// Index 3 becomes Unknown rather than a named theme; out-of-range indexes fall back to Light.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value switch
        {
            0 => ApplicationTheme.Light,
            1 => ApplicationTheme.Dark,
            2 => ApplicationTheme.HighContrast,
            3 => ApplicationTheme.Unknown, // Auto → 跟随系统
            _ => ApplicationTheme.Light,
        };
    }
}
