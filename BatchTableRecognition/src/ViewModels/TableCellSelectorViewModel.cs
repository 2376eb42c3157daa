/*
 * Builds a searchable list of grid cells for picking cells in a header or another role. The
 * constructor wraps every grid cell, ordered by row then column, and pre-selects those whose
 * position matches currentSelection. FilteredItems is the default WPF view over Items, filtered by
 * MatchesSearch. When an item's IsSelected changes, the view model raises SelectedCount and
 * SelectionSummary notifications. Choices stay on the items until CommitSelection writes trimmed
 * names back to each cell's ExportName and refills SelectedCells.
 */
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using BatchTableRecognition.Localization;

namespace BatchTableRecognition.ViewModels;

public partial class TableCellSelectorViewModel : ObservableObject
{
    public TableCellSelectorViewModel(
        ComplexTableGrid grid,
        SelectorMode mode,
        IEnumerable<TableCell>? currentSelection = null)
    {
        Mode = mode;

        // When currentSelection has duplicate positions, the first cell wins, so two cells at (1,
        // 2) produce one entry.
        var selectedByPosition = (currentSelection ?? Array.Empty<TableCell>())
            .GroupBy(cell => (cell.RowIndex, cell.ColumnIndex))
            .ToDictionary(group => group.Key, group => group.First());

        Items = new ObservableCollection<TableCellSelectionItem>(
            grid.Cells
                .OrderBy(cell => cell.RowIndex)
                .ThenBy(cell => cell.ColumnIndex)
                .Select(cell =>
                {
                    // If the position is absent, selected stays null, so the item starts
                    // unselected and takes the grid cell's own export name.
                    selectedByPosition.TryGetValue((cell.RowIndex, cell.ColumnIndex), out var selected);
                    var item = new TableCellSelectionItem(
                        cell,
                        selected is not null,
                        selected?.ExportName ?? cell.ExportName);
                    item.PropertyChanged += OnItemPropertyChanged;
                    return item;
                }));

        FilteredItems = CollectionViewSource.GetDefaultView(Items);
        FilteredItems.Filter = MatchesSearch;
    }

    public SelectorMode Mode { get; }

    public string Title => Mode == SelectorMode.TableHeader
        ? LocalizationService.Current["Ui.TableCellSelectorViewModel.Title.Text02"]
        : LocalizationService.Current["Ui.TableCellSelectorViewModel.Title.Text01"];

    public string Description => Mode == SelectorMode.TableHeader
        ? LocalizationService.Current["Ui.TableCellSelectorViewModel.Description.Text02"]
        : LocalizationService.Current["Ui.TableCellSelectorViewModel.Description.Text01"];

    public string RoleName => Mode == SelectorMode.TableHeader
        ? LocalizationService.Current["Ui.TableCellSelectorViewModel.RoleName.Text02"]
        : LocalizationService.Current["Ui.TableCellSelectorViewModel.RoleName.Text01"];

    public ObservableCollection<TableCellSelectionItem> Items { get; }

    public ICollectionView FilteredItems { get; }

    public ObservableCollection<TableCell> SelectedCells { get; } = new();

    public int SelectedCount => Items.Count(item => item.IsSelected);

    public string SelectionSummary => LocalizationService.Current.Format("Ui.TableCellSelectorViewModel.SelectionSummary.Text01",
        ("p0", SelectedCount),
        ("p1", RoleName));

    [ObservableProperty]
    private string searchText = string.Empty;

    /// <summary>
    /// Refresh re-runs MatchesSearch on every item; without it the view would keep the previous
    /// filter result.
    /// </summary>
    partial void OnSearchTextChanged(string value)
        => FilteredItems.Refresh();

    [RelayCommand]
    private void SelectAll()
    {
        // This selects only items visible under the current filter, while ClearSelection below
        // clears every item, including hidden ones.
        foreach (TableCellSelectionItem item in FilteredItems.Cast<TableCellSelectionItem>())
            item.IsSelected = true;
    }

    [RelayCommand]
    private void ClearSelection()
    {
        foreach (TableCellSelectionItem item in Items)
            item.IsSelected = false;
    }

    /// <summary>
    /// Unselected cells keep their existing ExportName, because only selected items are written
    /// back.
    /// </summary>
    public void CommitSelection()
    {
        SelectedCells.Clear();

        foreach (TableCellSelectionItem item in Items.Where(item => item.IsSelected))
        {
            item.Cell.ExportName = item.Name.Trim();
            SelectedCells.Add(item.Cell);
        }
    }

    private bool MatchesSearch(object value)
    {
        // Objects that are not items, and a blank search, always pass, so an empty search shows
        // everything.
        if (value is not TableCellSelectionItem item || string.IsNullOrWhiteSpace(SearchText))
            return true;

        // The trimmed search is matched case-insensitively against the display, the text (the
        // placeholder for a blank cell) and the name, so "ab" matches "AB".
        string search = SearchText.Trim();
        return item.Display.Contains(search, StringComparison.OrdinalIgnoreCase)
            || item.Text.Contains(search, StringComparison.OrdinalIgnoreCase)
            || item.Name.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TableCellSelectionItem.IsSelected))
        {
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(SelectionSummary));
        }
    }
}
