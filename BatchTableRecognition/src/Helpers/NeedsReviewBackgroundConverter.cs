/*
 * Turns a needs-review flag into a cell background: true gives a translucent amber brush, and
 * anything else gives Transparent.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace BatchTableRecognition.Helpers;

/// <summary>
/// 为需要人工复核的单元格背景：Amber ~15%。
/// </summary>
public sealed class NeedsReviewBackgroundConverter : IValueConverter
{
    /// <summary>
    /// Alpha 0x26 is 38 of 255, about 15% opacity; every conversion shares this one brush instance.
    /// </summary>
    private static readonly Brush WarningBrush = new SolidColorBrush(Color.FromArgb(0x26, 0xF5, 0x9E, 0x0B));

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool b && b) return WarningBrush;
        return System.Windows.Media.Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
}
