/*
 * Holds one rebuilt table row: its zero-based index, a one-based RowNumber for display, and its
 * cells. GetCell returns null for any column index outside the list.
 */
using OpenCvSharp;
using System.Collections.Generic;

namespace BatchTableRecognition.Models.TableGrid;

/// <summary>
/// Row-major logical cells.
/// </summary>
public sealed class RestoredTableRow
{
    public RestoredTableRow(int rowIndex, IReadOnlyList<TableCell> cells)
    {
        RowIndex = rowIndex;
        Cells = cells;
    }

    public int RowIndex { get; }
    public int RowNumber => RowIndex + 1;
    public IReadOnlyList<TableCell> Cells { get; }

    public TableCell? GetCell(int columnIndex)
    {
        return columnIndex >= 0 && columnIndex < Cells.Count ? Cells[columnIndex] : null;
    }
}
