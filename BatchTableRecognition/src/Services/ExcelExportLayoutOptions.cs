namespace BatchTableRecognition.Services;

/// <summary>
/// Holds the layout mode chosen for spreadsheet export; the default mode is Smart, which is also
/// the fallback for stored values that no longer match a defined mode.
/// </summary>
public sealed record ExcelExportLayoutOptions(ExcelExportLayoutMode Mode = ExcelExportLayoutMode.Smart)
{
    /// <summary>Parses a persisted value to its intended option.</summary>
    /// <param name="value">The stored numeric option value.</param>
    /// <returns>The matching option, or <see cref="ExcelExportLayoutMode.Smart"/> for an unknown value.</returns>
    public static ExcelExportLayoutMode ParseMode(int value) =>
        Enum.IsDefined(typeof(ExcelExportLayoutMode), value)
            ? (ExcelExportLayoutMode)value
            : ExcelExportLayoutMode.Smart;

    /// <returns>The current application setting.</returns>
    public static ExcelExportLayoutOptions FromSettings() =>
        new(ParseMode(Properties.Settings.Default.ExcelExportLayoutMode));
}
