/*
 * Value converter that maps a bool to Visible or Collapsed, optionally inverted, and maps a
 * Visibility back to a bool.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BatchTableRecognition.Helpers;

public class BoolToVisibilityConverter : IValueConverter
{
    public bool Inverse { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
        {
            if (Inverse) b = !b;
            return b ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        // Null or non-bool input collapses the element regardless of Inverse.
        return System.Windows.Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is System.Windows.Visibility vis)
            return Inverse ? vis != System.Windows.Visibility.Visible : vis == System.Windows.Visibility.Visible;
        return false;
    }
}
