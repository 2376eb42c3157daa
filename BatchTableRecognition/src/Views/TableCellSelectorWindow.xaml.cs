/*
 * Dialog for picking cells from a ComplexTableGrid through a TableCellSelectorViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.ViewModels;
using Wpf.Ui.Controls;

namespace BatchTableRecognition.Views;

public partial class TableCellSelectorWindow : FluentWindow
{
    public SelectorMode Mode { get; }
    public TableCell? SelectedCell { get; private set; }

    /// <summary>
    /// With this constructor, Mode keeps its default value because only the grid constructor
    /// assigns it.
    /// </summary>
    public TableCellSelectorWindow(TableCellSelectorViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    public TableCellSelectorWindow(ComplexTableGrid grid, SelectorMode mode)
    {
        InitializeComponent();
        Mode = mode;
        DataContext = new TableCellSelectorViewModel(grid, mode);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is TableCellSelectorViewModel vm)
        {
            // Commits the selection into the view model before the dialog reports success.
            vm.CommitSelection();
        }

        // The dialog result is set to true even when DataContext is not a
        // TableCellSelectorViewModel.
        DialogResult = true;
        Close();
    }
}
