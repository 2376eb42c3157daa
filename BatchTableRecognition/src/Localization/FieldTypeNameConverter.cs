/*
 * A one-way WPF binding converter that shows the four stored field type names as labels in the
 * active UI language. Any other string or non-string value passes through unchanged, and
 * ConvertBack leaves the source untouched through Binding.DoNothing.
 */
using System;
using System.Windows.Data;

namespace BatchTableRecognition.Localization;

public sealed class FieldTypeNameConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is string key
            ? key switch
            {
                "文本" => LocalizationService.Current["FieldType.Text"],
                "编号" => LocalizationService.Current["FieldType.Identifier"],
                "日期" => LocalizationService.Current["FieldType.Date"],
                "数字" => LocalizationService.Current["FieldType.Number"],
                _ => value,
            }
            : value;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
