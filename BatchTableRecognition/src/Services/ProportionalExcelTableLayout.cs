/*
 * Turns recognised cell bounding boxes into Excel column widths and row heights. Calculate gets
 * per-column and per-row pixel sizes from Dimensions and picks one uniform scale for both: capped
 * at 1 for Original, or searched by ContentScale for Proportional. It then converts the scaled
 * pixels with ToColumnWidth and a point factor. Other modes, or boxes that give no usable grid,
 * fall back to ExcelTableLayout.Calculate.
 */
using BatchTableRecognition.Models.TableGrid;

namespace BatchTableRecognition.Services;

internal static class ProportionalExcelTableLayout
{
    internal static ExcelTableLayout Calculate(
        IReadOnlyList<TableCell> cells,
        int rows,
        int columns,
        ExcelExportLayoutOptions options)
    {
        if (options.Mode is not (ExcelExportLayoutMode.Original or ExcelExportLayoutMode.Proportional))
            return ExcelTableLayout.Calculate(cells, rows, columns);

        var widths = Dimensions(cells, columns, horizontal: true);
        var heights = Dimensions(cells, rows, horizontal: false);
        if (widths == null || heights == null)
            return ExcelTableLayout.Calculate(cells, rows, columns);

        // This cap keeps the tallest row and the widest column within those pixel limits, and
        // Original mode never enlarges beyond it.
        var preservedScale = Math.Min(
            545.3333333333334 / heights.Max(),
            1790d / widths.Max());
        var scale = options.Mode == ExcelExportLayoutMode.Proportional
            ? ContentScale(cells, widths, heights, preservedScale)
            : Math.Min(1, preservedScale);
        return new ExcelTableLayout(
            widths.Select(width => ToColumnWidth(width * scale)).ToArray(),
            heights.Select(height => Math.Round(height * scale * 72 / 96, 4)).ToArray());
    }

    private static double ContentScale(IReadOnlyList<TableCell> cells, double[] widths, double[] heights, double maximum)
    {
        // Anonymous-type equality compares every property, so Distinct checks cells with the same
        // text and spanned size only once.
        var demands = cells
            .Where(cell => !string.IsNullOrWhiteSpace(cell.Text))
            .Select(cell => new
            {
                cell.Text,
                Width = widths.Skip(cell.ColumnIndex).Take(cell.ColumnSpan).Sum(),
                Height = heights.Skip(cell.RowIndex).Take(cell.RowSpan).Sum(),
                MinimumWidth = Math.Min(32, ExcelTableLayout.MeasureUnwrappedWidth(cell.Text)) + 12
            })
            .Distinct()
            .ToArray();
        // With no text to fit, the table shrinks to fit the total size limits but never grows.
        if (demands.Length == 0)
            return Math.Min(maximum, Math.Min(1, Math.Min(
                960d / widths.Sum(),
                720d / heights.Sum())));
        // When even the largest allowed scale cannot fit the text, that scale is used anyway.
        if (!Fits(maximum))
            return maximum;

        var low = 0d;
        var high = maximum;
        // The bisection assumes that any scale above a fitting one also fits. high only ever holds
        // a fitting scale, so the result fits and is within maximum / 2^28 of the smallest fit.
        for (var i = 0; i < 28; i++)
        {
            var candidate = (low + high) / 2;
            if (Fits(candidate))
                high = candidate;
            else
                low = candidate;
        }
        return high;

        bool Fits(double scale) => demands.All(demand =>
        {
            var availableWidth = demand.Width * scale - 0.04 * widths.Length;
            var availableHeight = demand.Height * scale - 6;
            return availableWidth >= demand.MinimumWidth && availableHeight >= 24 &&
                ExcelTableLayout.MeasureWrappedHeight(demand.Text, Math.Max(1, availableWidth - 12), availableHeight + 2) <= availableHeight;
        });
    }

    private static double ToColumnWidth(double pixels)
    {
        // Below 12 pixels the width maps linearly, so 6 becomes 0.5; above that, 75 pixels becomes
        // (75 - 5) / 7 = 10. The result is rounded to 1/256 steps.
        var unit = pixels < 12 ? pixels / 12 : (pixels - 5) / 7;
        return Math.Clamp(Math.Round(unit * 256) / 256, 1d / 256, 255);
    }

    private static double[]? Dimensions(IReadOnlyList<TableCell> cells, int count, bool horizontal)
    {
        // boundaries[k] gathers the observed positions of grid line k: each cell adds its start at
        // its index and its end at index + span.
        var boundaries = Enumerable.Range(0, count + 1)
            .Select(_ => new List<double>()).ToArray();
        foreach (var cell in cells)
        {
            var index = horizontal ? cell.ColumnIndex : cell.RowIndex;
            var span = horizontal ? cell.ColumnSpan : cell.RowSpan;
            var start = horizontal ? cell.BoundingBox.Left : cell.BoundingBox.Top;
            var size = horizontal ? cell.BoundingBox.Width : cell.BoundingBox.Height;
            if (size <= 0 || index < 0 || span < 1 || index + span > count)
                continue;
            boundaries[index].Add(start);
            boundaries[index + span].Add((double)start + size);
        }
        // The outer lines must both be seen, or the table edges are unknown.
        if (boundaries[0].Count == 0 || boundaries[count].Count == 0)
            return null;

        var result = new double[count + 1];
        var previous = 0;
        for (var index = 0; index <= count; index++)
        {
            if (boundaries[index].Count == 0)
                continue;
            var sorted = boundaries[index].Order().ToArray();
            // The median of the observed positions keeps one stray box from moving a line.
            result[index] = sorted.Length % 2 == 0
                ? (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2
                : sorted[sorted.Length / 2];
            if (index > previous)
            {
                // Lines whose positions do not increase give no usable grid.
                if (result[index] <= result[previous])
                    return null;
                for (var missing = previous + 1; missing < index; missing++)
                {
                    result[missing] = result[previous] + (result[index] - result[previous])
                        * (missing - previous) / (index - previous);
                }
            }
            previous = index;
        }
        return Enumerable.Range(0, count).Select(index => result[index + 1] - result[index]).ToArray();
    }
}
