/*
 * Code-behind for a page that lists recognition tasks and shows the recognized table as an
 * editable grid of text boxes. The constructor takes the view model from the application service
 * container and adds a details button column to the task queue. While the page is loaded, it
 * listens to view model changes. Row or column count changes rebuild the table, and selection
 * changes only restyle the existing cell borders, which are tracked in _restoredCellBorders.
 * Dropped files are filtered by extension and imported only while the view model is neither
 * running nor importing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BatchTableRecognition.Helpers;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.ViewModels;
using BatchTableRecognition.Views.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BatchTableRecognition.Models;

namespace BatchTableRecognition.Views.Pages;

public partial class FileRecognitionView : Page
{
    /// <summary>
    /// Path.GetExtension returns the extension with its dot, and the drop handlers compare it
    /// case-insensitively, so "SCAN.PDF" is accepted.
    /// </summary>
    private static readonly string[] SupportedFileExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".pdf"];

    private readonly FileRecognitionViewModel _viewModel;
    /// <summary>
    /// Holds the Border of each placed cell so selection changes can restyle it without a rebuild.
    /// It is cleared on every rebuild, and it never holds headers or placeholders.
    /// </summary>
    private readonly Dictionary<TableCell, Border> _restoredCellBorders = [];

    public FileRecognitionView()
    {
        InitializeComponent();
        TaskQueueColumnWidths.Attach(TaskQueueDataGrid);
        // Setting the view model as DataContext is what lets the drop handlers pass their
        // DataContext type check.
        _viewModel = App.Services.GetRequiredService<FileRecognitionViewModel>();
        DataContext = _viewModel;


        // The details column is built in code. Each row's button inherits that row's item as
        // DataContext, and the click handler depends on this.
        var detailButtonFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Button));
        detailButtonFactory.SetValue(System.Windows.Controls.ContentControl.ContentProperty,
            BatchTableRecognition.Localization.AccuracyText.Get("Details"));
        detailButtonFactory.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
            new System.Windows.RoutedEventHandler((s, _) =>
            {
                if (s is System.Windows.Controls.Button button && button.DataContext is BatchTableRecognition.Models.FileOcrItem item)
                {
                    // Uses all detected grids when there are any. Otherwise it uses CurrentGrid
                    // alone, or an empty list when that is null, in which case the dialog still
                    // opens with nothing to show.
                    System.Collections.Generic.IReadOnlyList<BatchTableRecognition.Models.TableGrid.ComplexTableGrid> toShow =
                        item.DetectedGrids.Count > 0
                            ? item.DetectedGrids
                            : (item.CurrentGrid is { } primary ? new[] { primary } : System.Array.Empty<BatchTableRecognition.Models.TableGrid.ComplexTableGrid>());
                    var dialog = new BatchTableRecognition.Views.Windows.AccuracyResultsWindow(
                        toShow)
                    {
                        Owner = System.Windows.Window.GetWindow(this)
                    };
                    dialog.ShowDialog();
                    // ShowDialog blocks until the window closes, so the row summary is recomputed
                    // only after the dialog is gone.
                    item.RefreshResultSummary();
                }
            }));
        // Appended after the columns defined in XAML, so the details column is always last.
        TaskQueueDataGrid.Columns.Add(new System.Windows.Controls.DataGridTemplateColumn
        {
            Header = BatchTableRecognition.Localization.AccuracyText.Get("Details"),
            Width = 170,
            CellTemplate = new System.Windows.DataTemplate { VisualTree = detailButtonFactory }
        });

        // The subscription follows Loaded and Unloaded, so a page that has left the visual tree
        // stops reacting to the view model.
        Loaded += FileRecognitionView_Loaded;
        Unloaded += FileRecognitionView_Unloaded;
    }

    private void FileRecognitionView_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so removing the handler first keeps exactly one
        // subscription.
        _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        // Rebuilds on every load because changes made while the page was unloaded were not
        // observed.
        RebuildRestoredTableColumns();
    }

    private void FileRecognitionView_Unloaded(object sender, RoutedEventArgs e)
    {
        _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(FileRecognitionViewModel.RestoredRows):
            case nameof(FileRecognitionViewModel.ResultColumnCount):
                RebuildRestoredTableColumns();
                break;
            case nameof(FileRecognitionViewModel.SelectedCell):
                UpdateRestoredTableSelection();
                break;
        }
    }

    /// <summary>
    /// Data cell (r, c) goes to grid position (r + 1, c + 1). Grid row 0 and grid column 0 hold the
    /// headers.
    /// </summary>
    private void RebuildRestoredTableColumns()
    {
        // Returns early if the named XAML element is not available.
        if (RestoredTableGrid == null)
            return;

        RestoredTableGrid.Children.Clear();
        RestoredTableGrid.RowDefinitions.Clear();
        RestoredTableGrid.ColumnDefinitions.Clear();
        // The border map is cleared along with the children, so selection never restyles borders
        // that have been removed.
        _restoredCellBorders.Clear();

        var rowCount = _viewModel.ResultRowCount;
        var columnCount = _viewModel.ResultColumnCount;
        // An empty result leaves an empty grid with no headers.
        if (rowCount == 0 || columnCount == 0)
            return;

        RestoredTableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        for (var column = 0; column < columnCount; column++)
            RestoredTableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140), MinWidth = 90 });
        RestoredTableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = 30 });
        for (var row = 0; row < rowCount; row++)
            RestoredTableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = 32 });

        AddRestoredHeader("#", 0, 0);
        for (var column = 0; column < columnCount; column++)
            AddRestoredHeader(GetSpreadsheetColumnName(column), 0, column + 1);
        for (var row = 0; row < rowCount; row++)
            AddRestoredHeader((row + 1).ToString(), row + 1, 0);

        // Tracks coverage in data coordinates, without the header offset.
        var occupied = new bool[rowCount, columnCount];
        // Cells are processed from the top-left. A cell whose origin is out of range, or already
        // covered by an earlier cell's span, is skipped and not shown.
        foreach (var cell in _viewModel.Cells.OrderBy(item => item.RowIndex).ThenBy(item => item.ColumnIndex))
        {
            if (cell.RowIndex < 0 || cell.RowIndex >= rowCount || cell.ColumnIndex < 0 || cell.ColumnIndex >= columnCount || occupied[cell.RowIndex, cell.ColumnIndex])
                continue;

            // Each span is forced to be at least 1 and clamped to the table edge. For example,
            // with rowCount 5, RowIndex 3 and RowSpan 4, the row span becomes min(4, 2) = 2.
            var rowSpan = Math.Min(Math.Max(1, cell.RowSpan), rowCount - cell.RowIndex);
            var columnSpan = Math.Min(Math.Max(1, cell.ColumnSpan), columnCount - cell.ColumnIndex);
            // The row span shrinks first, then the column span. Example: a 2x2 cell at (0,0) with
            // (1,1) already taken drops to rowSpan 1, and then 1x2 fits. The origin is known to be
            // free, so a 1x1 span always fits and both loops end.
            while (rowSpan > 1 && SpanOverlaps(occupied, cell.RowIndex, cell.ColumnIndex, rowSpan, columnSpan))
                rowSpan--;
            while (columnSpan > 1 && SpanOverlaps(occupied, cell.RowIndex, cell.ColumnIndex, rowSpan, columnSpan))
                columnSpan--;
            MarkOccupied(occupied, cell.RowIndex, cell.ColumnIndex, rowSpan, columnSpan);
            AddRestoredCell(cell, cell.RowIndex + 1, cell.ColumnIndex + 1, rowSpan, columnSpan);
        }

        // Uncovered data positions get empty bordered placeholders so the grid lines stay
        // continuous.
        for (var row = 0; row < rowCount; row++)
        for (var column = 0; column < columnCount; column++)
            if (!occupied[row, column])
                AddRestoredPlaceholder(row + 1, column + 1);

        // Applies the current selection style to the borders just created.
        UpdateRestoredTableSelection();
    }

    private void AddRestoredHeader(string text, int row, int column)
    {
        var border = CreateRestoredBorder(new TextBlock
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold
        });
        // Uses the theme brush when the resource resolves, and Gainsboro otherwise.
        border.Background = TryFindResource("ControlFillColorSecondaryBrush") as Brush ?? Brushes.Gainsboro;
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        RestoredTableGrid.Children.Add(border);
    }

    private void AddRestoredCell(TableCell cell, int row, int column, int rowSpan, int columnSpan)
    {
        var textBox = new TextBox
        {
            ToolTip = BatchTableRecognition.Localization.LocalizationService.Current["Ui.FileRecognitionView.AddRestoredCell.Text01"],
            Padding = new Thickness(7, 5, 7, 5),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            VerticalContentAlignment = VerticalAlignment.Center,
            DataContext = cell
        };
        // A TwoWay binding with the PropertyChanged trigger writes each keystroke into
        // TableCell.Text. A null Text is shown as an empty box.
        textBox.SetBinding(
            System.Windows.Controls.TextBox.TextProperty,
            new System.Windows.Data.Binding(nameof(TableCell.Text))
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
                TargetNullValue = string.Empty
            });
        // Selection is set both by a mouse press and by keyboard focus, so tabbing into a cell
        // selects it too. ViewModel_PropertyChanged then handles the resulting SelectedCell
        // notification.
        textBox.PreviewMouseLeftButtonDown += (_, _) => _viewModel.SelectedCell = cell;
        textBox.GotKeyboardFocus += (_, _) => _viewModel.SelectedCell = cell;

        var border = CreateRestoredBorder(textBox);
        border.DataContext = cell;
        // The background follows the cell's NeedsReview value through the converter, and it
        // updates whenever that value changes.
        border.SetBinding(
            Border.BackgroundProperty,
            new System.Windows.Data.Binding(nameof(TableCell.NeedsReview))
            {
                Converter = new NeedsReviewBackgroundConverter()
            });
        // Catches presses on the part of the border outside the text box.
        border.PreviewMouseLeftButtonDown += (_, _) => _viewModel.SelectedCell = cell;
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        Grid.SetRowSpan(border, rowSpan);
        Grid.SetColumnSpan(border, columnSpan);
        RestoredTableGrid.Children.Add(border);
        _restoredCellBorders[cell] = border;
    }

    private void AddRestoredPlaceholder(int row, int column)
    {
        var border = CreateRestoredBorder(new TextBlock());
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        RestoredTableGrid.Children.Add(border);
    }

    /// <summary>
    /// Draws only the right and bottom edges, so neighbouring cells share one 1-pixel
    /// semi-transparent grey line.
    /// </summary>
    private static Border CreateRestoredBorder(UIElement child)
    {
        return new Border
        {
            Child = child,
            BorderBrush = new SolidColorBrush(Color.FromArgb(90, 128, 128, 128)),
            BorderThickness = new Thickness(0, 0, 1, 1),
            MinHeight = 32
        };
    }

    /// <summary>
    /// Matches cells by reference. The selected border gets the accent brush, a 2-pixel border on
    /// all sides and ZIndex 1, so its thicker edge draws over its neighbours. Every other border is
    /// reset to the default style.
    /// </summary>
    private void UpdateRestoredTableSelection()
    {
        foreach (var pair in _restoredCellBorders)
        {
            var selected = ReferenceEquals(pair.Key, _viewModel.SelectedCell);
            pair.Value.BorderBrush = selected
                ? TryFindResource("AccentFillColorDefaultBrush") as Brush ?? Brushes.DodgerBlue
                : new SolidColorBrush(Color.FromArgb(90, 128, 128, 128));
            pair.Value.BorderThickness = selected ? new Thickness(2) : new Thickness(0, 0, 1, 1);
            Panel.SetZIndex(pair.Value, selected ? 1 : 0);
        }
    }

    /// <summary>
    /// Callers pass spans already clamped to the table size, so every index stays inside the array.
    /// </summary>
    private static bool SpanOverlaps(bool[,] occupied, int startRow, int startColumn, int rowSpan, int columnSpan)
    {
        for (var row = startRow; row < startRow + rowSpan; row++)
        for (var column = startColumn; column < startColumn + columnSpan; column++)
            if (occupied[row, column])
                return true;
        return false;
    }

    private static void MarkOccupied(bool[,] occupied, int startRow, int startColumn, int rowSpan, int columnSpan)
    {
        for (var row = startRow; row < startRow + rowSpan; row++)
        for (var column = startColumn; column < startColumn + columnSpan; column++)
            occupied[row, column] = true;
    }

    /// <summary>
    /// Works as bijective base 26, decrementing before each letter. Example: index 27 gives number
    /// 28, then 27 gives 'B' with 27 / 26 = 1, then 0 gives 'A', so the result is "AB".
    /// </summary>
    private static string GetSpreadsheetColumnName(int zeroBasedIndex)
    {
        var number = zeroBasedIndex + 1;
        var name = string.Empty;
        while (number > 0)
        {
            number--;
            name = (char)('A' + (number % 26)) + name;
            number /= 26;
        }
        return name;
    }

    /// <summary>
    /// DragEnter and DragOver share the same logic, so the cursor effect is recomputed as the drag
    /// moves.
    /// </summary>
    private void FileListGrid_DragEnter(object sender, DragEventArgs e) => SetDropEffect(e);

    private void FileListGrid_DragOver(object sender, DragEventArgs e) => SetDropEffect(e);

    /// <summary>
    /// Unsupported paths are filtered out lazily; the Where is evaluated only when ImportFilesAsync
    /// enumerates it. If no path matches, an empty sequence is still passed.
    /// </summary>
    private async void FileListGrid_Drop(object sender, DragEventArgs e)
    {
        if (DataContext is not FileRecognitionViewModel vm || vm.IsRunning || vm.IsImporting)
            return;

        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        var paths = ((string[])e.Data.GetData(DataFormats.FileDrop)!)
            .Where(path => SupportedFileExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase));

        await vm.ImportFilesAsync(paths);
    }

    private void SetDropEffect(DragEventArgs e)
    {
        // The drop is allowed when at least one dropped path has a supported extension and no run
        // or import is in progress.
        var hasFile = e.Data.GetDataPresent(DataFormats.FileDrop) &&
                      ((string[])e.Data.GetData(DataFormats.FileDrop)!)
                      .Any(path => SupportedFileExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase));

        var vm = DataContext as FileRecognitionViewModel;
        e.Effects = (vm is { IsRunning: false, IsImporting: false } && hasFile)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        // Marking the event handled keeps default drag handling from overriding Effects.
        e.Handled = true;
    }

    private void TaskQueueDataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not System.Windows.Controls.DataGrid dataGrid)
            return;

        // The event is always marked handled, which suppresses the default menu opening. The menu
        // opens only when the right-click lands inside a row, and that row is selected first.
        var row = FindAncestor<System.Windows.Controls.DataGridRow>(e.OriginalSource as DependencyObject);
        e.Handled = true;
        if (row == null || dataGrid.ContextMenu == null)
            return;

        row.IsSelected = true;
        dataGrid.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        dataGrid.ContextMenu.PlacementTarget = dataGrid;
        dataGrid.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Walks up the visual tree starting at current itself, and returns the first element of type T
    /// or null if there is none.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match)
                return match;
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        return null;
    }
}
