using System;
using System.Globalization;
using System.Windows.Data;

namespace BatchTableRecognition.Helpers;

/// <summary>
/// Passes the value through, but writes no null back: a selector clears its selection when its
/// items are swapped (as the table chooser's are when another file is selected), and that must not
/// clear the source it is bound to.
/// </summary>
public class IgnoreNullBackConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value ?? Binding.DoNothing;
}
