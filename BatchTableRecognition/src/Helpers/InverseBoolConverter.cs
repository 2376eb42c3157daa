/*
 * Negates a bool in both directions, so a two-way binding can drive a property of opposite
 * meaning.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BatchTableRecognition.Helpers;

public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unboxing throws if the value is null or not a bool.
        return !(bool)value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return !(bool)value;
    }
}
