/*
 * Turns the grid cells under chosen headers into a column-major table. Each header collects the
 * cells beneath it, sorted top to bottom, with blank cells trimmed from both ends. The columns,
 * longest first, are then merged into shared rows by an edit-distance alignment on vertical
 * position. Any gaps become abnormal placeholder cells.
 */
using System.Collections.Generic;
using System.Linq;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Services;

public static class TemplateTableExtractor
{
    public static List<List<TableCell>> Extract(ComplexTableGrid grid, IEnumerable<TableCell> headers)
    {
        var selected = headers.ToList();
        var columns = selected.Select(header => grid.Cells.Where(cell =>
        {
            var box = cell.BoundingBox; var h = header.BoundingBox;
            double center = h.X + h.Width / 2.0;
            int overlap = System.Math.Max(0, System.Math.Min(box.Right, h.Right) - System.Math.Max(box.X, h.X));
            // For a header at X 100 with width 80, a cell needs X at most 140, Right above 140, an
            // overlap of at least 56 and a width of at most 120. It may start up to 2 px above the
            // header bottom.
            return box.Width > 0 && box.Height > 0 && box.Y >= h.Bottom - 2 && box.X <= center && box.Right > center && overlap >= .7 * h.Width && box.Width <= 1.5 * h.Width;
        }).OrderBy(cell => cell.BoundingBox.Y).ToList()).ToList();
        foreach (var column in columns) { while (column.Count > 0 && string.IsNullOrWhiteSpace(column[^1].Text)) column.RemoveAt(column.Count - 1); while (column.Count > 0 && string.IsNullOrWhiteSpace(column[0].Text)) column.RemoveAt(0); }
        var rows = new List<TableCell?[]>();
        foreach (int columnIndex in Enumerable.Range(0, columns.Count).OrderByDescending(i => columns[i].Count))
        {
            var column = columns[columnIndex];
            if (rows.Count == 0) { foreach (TableCell cell in column) { var row = new TableCell?[columns.Count]; row[columnIndex] = cell; rows.Add(row); } continue; }
            int n = rows.Count, m = column.Count;
            // step holds the chosen move: 1 keeps a row without a cell from this column, 2 opens a
            // new row for a cell, and 3 fills an existing row. Moves 1 and 2 each cost 1.
            var cost = new double[n + 1, m + 1]; var step = new byte[n + 1, m + 1];
            for (int i = 1; i <= n; i++) { cost[i, 0] = i; step[i, 0] = 1; }
            for (int j = 1; j <= m; j++) { cost[0, j] = j; step[0, j] = 2; }
            for (int i = 1; i <= n; i++) for (int j = 1; j <= m; j++)
            {
                cost[i, j] = cost[i - 1, j] + 1; step[i, j] = 1;
                if (cost[i, j - 1] + 1 < cost[i, j]) { cost[i, j] = cost[i, j - 1] + 1; step[i, j] = 2; }
                var box = column[j - 1].BoundingBox;
                // Every row holds at least one cell, so Min always has input.
                double matchCost = rows[i - 1].Where(c => c is not null).Min(c => MatchCost(c!.BoundingBox, box));
                if (cost[i - 1, j - 1] + matchCost < cost[i, j]) { cost[i, j] = cost[i - 1, j - 1] + matchCost; step[i, j] = 3; }
            }
            var newRows = new List<TableCell?[]>();
            int r = n, c = m;
            // Backtracking collects the rows bottom-up, which is why the list is reversed below.
            while (r > 0 || c > 0)
                if (step[r, c] == 1) newRows.Add(rows[--r]);
                else if (step[r, c] == 3) { rows[r - 1][columnIndex] = column[--c]; newRows.Add(rows[--r]); }
                else { var row = new TableCell?[columns.Count]; row[columnIndex] = column[--c]; newRows.Add(row); }
            newRows.Reverse(); rows = newRows;
        }
        return Enumerable.Range(0, columns.Count).Select(column => rows.Select((row, index) => row[column]?.CopyForExportRow(index) ?? new TableCell { RowIndex = index, ColumnIndex = selected[column].ColumnIndex, IsAbnormal = true }).ToList()).ToList();
    }

    private static double MatchCost(Rect a, Rect b)
    {
        double overlap = System.Math.Max(0, System.Math.Min(a.Bottom, b.Bottom) - System.Math.Max(a.Y, b.Y));
        // Less vertical overlap than half the shorter height never matches. Boxes of height 20 at
        // Y 100 and 104 overlap by 16, giving a cost of 1 − 0.8 + 4/20 = 0.4.
        if (overlap < .5 * System.Math.Min(a.Height, b.Height)) return double.PositiveInfinity;
        return 1 - overlap / System.Math.Min(a.Height, b.Height) + System.Math.Abs(a.Bottom - b.Bottom) / (double)System.Math.Max(a.Height, b.Height);
    }
}
