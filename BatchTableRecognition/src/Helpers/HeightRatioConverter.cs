/*
 * Scales a height by a ratio passed as the converter parameter; for example, height 500 with
 * parameter "0.6" gives 300.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BatchTableRecognition.Helpers;

public class HeightRatioConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The parameter is parsed with the current thread culture, not the culture argument.
        if (value is double height && double.TryParse(parameter?.ToString(), out var ratio))
        {
            return height * ratio;
        }
        // A non-double value or an unparsable parameter yields a fixed 300.
        return 300;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
