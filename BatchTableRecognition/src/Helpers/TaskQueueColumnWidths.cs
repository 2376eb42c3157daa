/*
 * Keeps DataGrid column widths at whatever the user last dragged them to. Attach stores one State
 * object per grid in a private attached property. State watches drags on header grips and takes a
 * snapshot of the column widths when a drag ends. It then reapplies them as fixed pixel widths on
 * Loaded and on every LayoutUpdated, so later layout passes cannot change them. Nothing is
 * reapplied until the first drag completes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BatchTableRecognition.Helpers;

public static class TaskQueueColumnWidths
{
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(State),
            typeof(TaskQueueColumnWidths));

    public static void Attach(DataGrid grid)
    {
        // Checking the property first means repeated calls on the same grid register the handlers
        // only once.
        if (grid.GetValue(StateProperty) is null)
            grid.SetValue(StateProperty, new State(grid));
    }

    private sealed class State
    {
        private readonly DataGrid _grid;
        private readonly Dictionary<DataGridColumn, double> _widths = new();
        private bool _dragging;
        private bool _restoring;

        public State(DataGrid grid)
        {
            _grid = grid;
            // handledEventsToo is true, so drag events still arrive after the header or grip marks
            // them handled.
            grid.AddHandler(
                Thumb.DragStartedEvent,
                new DragStartedEventHandler(OnDragStarted),
                true);
            grid.AddHandler(
                Thumb.DragCompletedEvent,
                new DragCompletedEventHandler(OnDragCompleted),
                true);
            grid.LayoutUpdated += (_, _) => Restore();
            grid.Loaded += (_, _) => Restore();
        }

        /// <summary>
        /// Walks up from the event source to the first column header, stopping at this grid. Drags
        /// on thumbs outside a header, such as scrollbars, or on a nested grid's header therefore
        /// return false.
        /// </summary>
        private bool IsColumnGrip(object source)
        {
            for (var element = source as DependencyObject;
                element is not null;
                element = VisualTreeHelper.GetParent(element))
            {
                if (element is DataGridColumnHeader header)
                {
                    return header.Column is not null &&
                        _grid.Columns.Contains(header.Column);
                }
                if (ReferenceEquals(element, _grid))
                    break;
            }
            return false;
        }

        private void OnDragStarted(object sender, DragStartedEventArgs args)
        {
            if (IsColumnGrip(args.OriginalSource))
                _dragging = true;
        }

        private void OnDragCompleted(object sender, DragCompletedEventArgs args)
        {
            if (!_dragging || !IsColumnGrip(args.OriginalSource))
                return;

            _dragging = false;
            if (args.Canceled)
            {
                // A cancelled drag keeps the previous snapshot and puts those widths back.
                Restore();
                return;
            }

            _widths.Clear();
            foreach (var column in _grid.Columns)
            {
                // The snapshot is rebuilt on each drag, so a column that is hidden at that moment
                // loses its stored width.
                if (column.Visibility == Visibility.Visible &&
                    double.IsFinite(column.ActualWidth) &&
                    column.ActualWidth > 0)
                {
                    _widths[column] = column.ActualWidth;
                }
            }
            Restore();
        }

        private void Restore()
        {
            // Skipped during a drag so the resize is not undone mid-gesture, and skipped while
            // already restoring.
            if (_dragging || _restoring || _widths.Count == 0)
                return;

            _restoring = true;
            try
            {
                foreach (var (column, width) in _widths)
                {
                    if (!_grid.Columns.Contains(column))
                        continue;
                    // Columns already within 0.1 pixel of the stored width are left alone, so each
                    // LayoutUpdated does not set Width again and start another layout pass.
                    if (column.Width.IsAbsolute &&
                        Math.Abs(column.Width.Value - width) <= 0.1)
                    {
                        continue;
                    }
                    column.Width = new DataGridLength(width);
                }
            }
            finally
            {
                _restoring = false;
            }
        }
    }
}
