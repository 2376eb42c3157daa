/*
 * Wraps one table cell as a row in a selection list, with a selected flag and an editable name
 * that raise change notifications, while Display and Text read from the cell.
 */
using BatchTableRecognition.Models.TableGrid;
using CommunityToolkit.Mvvm.ComponentModel;
using BatchTableRecognition.Localization;

namespace BatchTableRecognition.ViewModels;

public partial class TableCellSelectionItem : ObservableObject
{
    public TableCellSelectionItem(TableCell cell, bool isSelected, string name)
    {
        Cell = cell;
        this.isSelected = isSelected;
        // A null name becomes empty, so later Trim and Contains calls on Name do not throw.
        this.name = name ?? string.Empty;
    }

    public TableCell Cell { get; }

    public string Display => Cell.Display;

    public string Text => string.IsNullOrWhiteSpace(Cell.Text) ? LocalizationService.Current["Ui.TableCellSelectionItem.Text.Text01"] : Cell.Text;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private string name;
}
