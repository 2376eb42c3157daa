using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Core.ImageProcessing;

/// <summary>
/// Straightens the outer boundary of a ruled grid: the cells along each side of the table end at
/// the same frame line, so their outer edges are set to the outermost edge among those that lie
/// near the side's median. Cells that stand clearly in or out (a ragged table) are left alone.
/// </summary>
public static class RuledOuterBoundaryNormalizer
{
    public static void Normalize(ComplexTableGrid grid)
    {
        if (grid.Cells.Count < 2) return;
        var rows = grid.Cells.Max(cell => cell.RowIndex + Math.Max(1, cell.RowSpan));
        var columns = grid.Cells.Max(cell => cell.ColumnIndex + Math.Max(1, cell.ColumnSpan));
        // Tolerance is a quarter of the smallest cell height, between 3 and 12 px.
        var tolerance = Math.Clamp(grid.Cells.Min(cell => cell.BoundingBox.Height) / 4, 3, 12);

        Snap(grid.Cells.Where(c => c.ColumnIndex == 0).ToList(), b => b.Left, outward: -1, tolerance,
            (b, v) => new Rect(v, b.Y, b.Right - v, b.Height));
        Snap(grid.Cells.Where(c => c.ColumnIndex + Math.Max(1, c.ColumnSpan) == columns).ToList(), b => b.Right, outward: 1, tolerance,
            (b, v) => new Rect(b.X, b.Y, v - b.X, b.Height));
        Snap(grid.Cells.Where(c => c.RowIndex == 0).ToList(), b => b.Top, outward: -1, tolerance,
            (b, v) => new Rect(b.X, v, b.Width, b.Bottom - v));
        Snap(grid.Cells.Where(c => c.RowIndex + Math.Max(1, c.RowSpan) == rows).ToList(), b => b.Bottom, outward: 1, tolerance,
            (b, v) => new Rect(b.X, b.Y, b.Width, v - b.Y));
    }

    private static void Snap(List<TableCell> side, Func<Rect, int> edge, int outward, int tolerance, Func<Rect, int, Rect> move)
    {
        if (side.Count < 2) return;
        var values = side.Select(c => edge(c.BoundingBox)).OrderBy(v => v).ToArray();
        var median = values[values.Length / 2];
        var near = side.Where(c => Math.Abs(edge(c.BoundingBox) - median) <= tolerance).ToList();
        var target = outward < 0 ? near.Min(c => edge(c.BoundingBox)) : near.Max(c => edge(c.BoundingBox));
        foreach (var cell in near)
            cell.BoundingBox = move(cell.BoundingBox, target);
    }
}
