/*
 * Computes Excel column widths in character units and row heights in points for a recognized table
 * grid. Column widths start from WPF measurements of each cell's unwrapped text. Each column is
 * then scaled by how wide its source bounding boxes are relative to the table's median column.
 * Columns under spanning cells that do not fit are widened. Row heights come from wrapping each
 * cell's text at the final quantized column widths with WPF's TextFormatter. Cells must have row
 * and column indices inside rowCount and columnCount, because the height array is indexed
 * directly.
 */
using System.Globalization;
using BatchTableRecognition.Models.TableGrid;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace BatchTableRecognition.Services;

internal sealed record ExcelTableLayout(double[] ColumnWidths, double[] RowHeights)
{
    /// <summary>
    /// Converts points to WPF device-independent pixels (96/72 ≈ 1.333); row heights are in points
    /// while every width and measurement is in pixels.
    /// </summary>
    private const double PixelsPerPoint = 96.0 / 72.0;
    private const double MinimumRowHeight = 18.0;
    private const double MaximumRowHeight = 409.0;
    private const double HorizontalPadding = 10.0;
    private const double VerticalPadding = 4.0;
    /// <summary>
    /// Content width is capped at 200 px before the source-width scaling, and the final column at
    /// 220 px.
    /// </summary>
    private const double MinimumColumnPixels = 28.0;
    private const double MaximumContentPixels = 200.0;
    private const double MaximumColumnPixels = 220.0;
    private const double MeasurementSafetyPixels = 2.0;
    internal static ExcelTableLayout Calculate(
        IReadOnlyList<TableCell> cells,
        int rowCount,
        int columnCount)
    {
        var sourceWidths = new double[columnCount];
        for (var column = 0; column < columnCount; column++)
        {
            // Cells covering this column with a positive box width, including cells that start in
            // an earlier column and span into it.
            var spanning = cells
                .Where(c => c.ColumnIndex <= column
                            && c.ColumnIndex + c.ColumnSpan > column
                            && c.BoundingBox.Width > 0)
                .ToArray();
            var source = spanning
                .Where(c => c.ColumnSpan == 1)
                .ToArray();
            // Single-column cells are preferred; spanning cells are used only as a fallback and
            // split evenly, so a 300 px box spanning 3 columns counts as 100 px each.
            sourceWidths[column] = Median((source.Length > 0 ? source : spanning)
                .Select(c => c.BoundingBox.Width / (double)c.ColumnSpan));
        }

        // Median of the columns that have a source width; it is 0 when none do, which makes every
        // weight 1.0.
        var reference = Median(sourceWidths.Where(width => width > 0));
        // Relative source width clamped to [0.6, 1.8]; for example, a 50 px column against a 100
        // px reference gives 0.5, clamped to 0.6.
        double Weight(int column) =>
            reference > 0 && sourceWidths[column] > 0
                ? Math.Clamp(sourceWidths[column] / reference, 0.6, 1.8)
                : 1.0;

        var columnWidths = new double[columnCount];
        var textWidths = new double[columnCount];
        for (var column = 0; column < columnCount; column++)
        {
            // Padded text widths of non-blank single-column cells, sorted ascending as Percentile
            // requires.
            var ordered = cells
                .Where(c => c.ColumnIndex == column
                            && c.ColumnSpan == 1
                            && !string.IsNullOrWhiteSpace(c.Text))
                .Select(c => MeasureUnwrappedWidth(c.Text) +
                             HorizontalPadding + MeasurementSafetyPixels)
                .Order()
                .ToArray();
            // Exclude table-spanning titles/section labels before percentiles
            // so they do not define ordinary column widths.
            var naturalPeak = ordered.Where(d => d <= 120.0)
                .DefaultIfEmpty(0).Max();
            // Takes the larger of the 85th percentile and the widest entry up to 120 px, so one
            // long outlier alone does not set the width, then clamps to 28..200 px.
            var contentWidth = Math.Clamp(
                Math.Max(Percentile(ordered, 0.85), naturalPeak),
                MinimumColumnPixels, MaximumContentPixels);
            var widthRatio = sourceWidths[column] > 0 && reference > 0
                ? Math.Clamp(sourceWidths[column] / reference, 0.6, 1.8)
                : 1.0;
            // The factor 0.7 + 0.3·ratio runs from 0.88 to 1.24, and Max keeps narrow columns from
            // shrinking: content 100 with ratio 1.8 gives 124, while ratio 0.6 gives 88 and stays
            // 100.
            textWidths[column] = Math.Clamp(
                Math.Max(contentWidth, contentWidth * (0.7 + 0.3 * widthRatio)),
                MinimumColumnPixels,
                MaximumColumnPixels);
        }

        // Give a spanning title extra room only when the ordinary columns
        // it spans do not already fit it.
        foreach (var cell in cells
                     .Where(c => c.ColumnSpan > 1 && !string.IsNullOrWhiteSpace(c.Text))
                     .OrderBy(c => c.ColumnSpan))
        {
            // Even a long title asks for at most 200 px in total across its span.
            var required = Math.Min(
                MaximumContentPixels,
                MeasureUnwrappedWidth(cell.Text) +
                HorizontalPadding + MeasurementSafetyPixels);
            // Skip/Take tolerates spans running past the last column, matching the filtered span
            // below.
            var available = textWidths.Skip(cell.ColumnIndex).Take(cell.ColumnSpan).Sum();
            if (available >= required)
                continue;
            var span = Enumerable.Range(cell.ColumnIndex, cell.ColumnSpan)
                .Where(column => column < columnCount).ToArray();
            var weight = span.Sum(Weight);
            // The shortfall is split by weight; with a 60 px deficit and weights 0.6 and 1.8, the
            // columns gain 15 and 45 px. Because cells are ordered by span, narrower spans grow
            // first and wider spans see those gains.
            foreach (var column in span)
                textWidths[column] += (required - available) * Weight(column) / weight;
        }

        for (var column = 0; column < columnCount; column++)
        {
            // Clamped again because spanning-cell growth can push a column past 220 px.
            var width = Math.Clamp(textWidths[column],
                MinimumColumnPixels, MaximumColumnPixels);
            // Persist the quantized width: Excel stores column widths in
            // 1/256-character units.
            columnWidths[column] = Math.Round(Math.Clamp(
                (width - 5.0) / 7.0, 2.0, 255.0) * 256.0) / 256.0;
            // Pixels are converted back from the rounded character width so row heights wrap at
            // the stored width; for example, 100 px gives 95/7 ≈ 13.5714, stored as 3474/256 ≈
            // 13.5703, which is about 99.99 px.
            textWidths[column] = columnWidths[column] * 7.0 + 5.0;
        }

        // Row height follows the measured text height, including wrapping.
        var heights = Enumerable.Repeat(MinimumRowHeight, rowCount).ToArray();
        // Single-row cells set the floor for their own row; the largest requirement in a row wins.
        foreach (var cell in cells.Where(c => c.RowSpan == 1))
            heights[cell.RowIndex] = Math.Max(
                heights[cell.RowIndex], RequiredHeight(cell, textWidths));
        // Multi-row cells, shortest span first, add only what their already-sized rows lack.
        foreach (var cell in cells.Where(c => c.RowSpan > 1).OrderBy(c => c.RowSpan))
        {
            var required = RequiredHeight(cell, textWidths);
            var available = heights.Skip(cell.RowIndex).Take(cell.RowSpan).Sum();
            if (required <= available)
                continue;
            var deficit = required - available;
            var growable = Enumerable.Range(cell.RowIndex, cell.RowSpan)
                .Where(row => heights[row] < MaximumRowHeight).ToList();
            // The deficit is shared evenly among rows below the cap, and rows that hit 409 drop
            // out so the others absorb the remainder; for example, a 30 pt deficit over 3 rows
            // adds 10 to each. The loop ends when the deficit is negligible or every row is
            // capped.
            while (deficit > 0.001 && growable.Count > 0)
            {
                var evenShare = deficit / growable.Count;
                foreach (var row in growable)
                {
                    var increase = Math.Min(evenShare, MaximumRowHeight - heights[row]);
                    heights[row] += increase;
                    deficit -= increase;
                }
                growable.RemoveAll(row => heights[row] >= MaximumRowHeight);
            }
        }
        // Rounds up to a quarter point, so 18.1 becomes 18.25.
        for (var row = 0; row < heights.Length; row++)
            heights[row] = Math.Clamp(Math.Ceiling(heights[row] * 4.0) / 4.0,
                MinimumRowHeight, MaximumRowHeight);

        return new(columnWidths, heights);
    }

    /// <summary>
    /// Wraps at the summed width of the spanned columns minus horizontal padding (at least 1 px).
    /// Measurement stops once it exceeds the tallest possible span in pixels. The result is
    /// converted back to points, vertical padding is added, and it is clamped to 18..409·RowSpan.
    /// Whitespace-only text is still measured; only empty or null text returns the minimum.
    /// </summary>
    private static double RequiredHeight(
        TableCell cell,
        IReadOnlyList<double> widths)
    {
        if (string.IsNullOrEmpty(cell.Text))
            return MinimumRowHeight;
        var contentWidth = Enumerable.Range(cell.ColumnIndex, cell.ColumnSpan)
            .Where(column => column < widths.Count)
            .Sum(column => widths[column]);
        var width = Math.Max(1, contentWidth - HorizontalPadding);
        var wrappedPixels = MeasureWrappedHeight(
            cell.Text, width, MaximumRowHeight * cell.RowSpan * PixelsPerPoint);
        return Math.Min(MaximumRowHeight * cell.RowSpan,
            Math.Max(MinimumRowHeight,
                wrappedPixels / PixelsPerPoint + VerticalPadding));
    }

    /// Measure the height of the text wrapped at the given width, line by line.
    internal static double MeasureWrappedHeight(
        string text,
        double width,
        double maximumHeight)
    {
        // Line breaks are normalized to '\n' so that every break is treated the same way.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        // Store content exactly; measure a trailing newline as its own blank
        // line without changing the cell's authored text.
        if (text.EndsWith('\n'))
            text += " ";
        var source = new MeasurementTextSource(text);
        var paragraph = new MeasurementParagraph(source.Properties);
        using var formatter = TextFormatter.Create();
        var total = 0.0;
        var characterIndex = 0;
        TextLineBreak? previous = null;
        try
        {
            // Stops early at maximumHeight, so very long text is not fully formatted.
            while (characterIndex < text.Length && total < maximumHeight)
            {
                using var line = formatter.FormatLine(
                    source, characterIndex, width, paragraph, previous);
                // Each line's break state feeds the next FormatLine call; the older one is
                // disposed once replaced, and the finally block disposes the last.
                previous?.Dispose();
                previous = line.GetTextLineBreak();
                total += line.Height;
                // Advancing by at least one character guarantees progress even when a line reports
                // zero length.
                characterIndex += Math.Max(1, line.Length);
            }
        }
        finally
        {
            previous?.Dispose();
        }
        return total;
    }

    /// Measure one unwrapped line, ignoring trailing whitespace.
    internal static double MeasureUnwrappedWidth(string text) =>
        Format(text.TrimEnd()).WidthIncludingTrailingWhitespace;

    /// <summary>
    /// Left-to-right, left-aligned, wrapping paragraph with no indent; LineHeight 0 leaves line
    /// height to the font.
    /// </summary>
    private sealed class MeasurementParagraph(TextRunProperties properties) :
        TextParagraphProperties
    {
        public override FlowDirection FlowDirection => FlowDirection.LeftToRight;
        public override TextAlignment TextAlignment => TextAlignment.Left;
        public override double LineHeight => 0;
        public override bool FirstLineInParagraph => true;
        public override TextRunProperties DefaultTextRunProperties =>
            properties;
        public override TextWrapping TextWrapping => TextWrapping.Wrap;
        public override TextMarkerProperties? TextMarkerProperties => null;
        public override double Indent => 0;
    }

    /// <summary>
    /// Exposes the rest of the string as one run from any index, and an end-of-paragraph marker
    /// past the end.
    /// </summary>
    private sealed class MeasurementTextSource(string text) : TextSource
    {
        internal TextRunProperties Properties { get; } =
            new MeasurementRunProperties();

        public override TextRun GetTextRun(int index) =>
            index >= text.Length
                ? new TextEndOfParagraph(1)
                : new TextCharacters(
                    text, index, text.Length - index, Properties);

        /// <summary>
        /// Supplies all text before the index as context for line breaking.
        /// </summary>
        public override TextSpan<CultureSpecificCharacterBufferRange>
            GetPrecedingText(int index) => new(index,
                new(Properties.CultureInfo,
                    new(text, 0, index)));

        public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int index) => index;
    }

    private sealed class MeasurementRunProperties : TextRunProperties
    {
        /// <summary>
        /// 14.666… px equals 11 pt at 96 DPI (11·96/72), the same size and typeface that Format
        /// uses, so widths and wrapped heights agree.
        /// </summary>
        public override double FontRenderingEmSize => 14.666666666666666;
        public override double FontHintingEmSize => FontRenderingEmSize;
        public override TextDecorationCollection TextDecorations => null!;
        public override Brush ForegroundBrush => Brushes.Black;
        public override Brush? BackgroundBrush => null;
        public override CultureInfo CultureInfo => CultureInfo.GetCultureInfo("zh-CN");
        public override TextEffectCollection TextEffects => null!;
        public override Typeface Typeface { get; } = new("Calibri");
    }

    /// <summary>
    /// Linear interpolation between neighbours. With 5 values at 0.85, the position is 3.4, giving
    /// ordered[3] + 0.4·(ordered[4] − ordered[3]). An empty list gives 0.
    /// </summary>
    private static double Percentile(
        IReadOnlyList<double> ordered,
        double fraction)
    {
        if (ordered.Count == 0)
            return 0;
        var position = (ordered.Count - 1) * fraction;
        var lower = (int)position;
        var upper = Math.Min(lower + 1, ordered.Count - 1);
        return ordered[lower] + (ordered[upper] - ordered[lower]) * (position - lower);
    }

    private static FormattedText Format(string text) => new(
        text.Replace("\r\n", "\n").Replace('\r', '\n'),
        CultureInfo.GetCultureInfo("zh-CN"),
        FlowDirection.LeftToRight,
        new Typeface("Calibri"),
        14.666666666666666,
        Brushes.Black,
        1);

    /// <summary>
    /// Sorts a copy; empty input gives 0, and an even count averages the middle pair.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        var numbers = values.Order().ToArray();
        if (numbers.Length == 0)
            return 0;
        var middle = numbers.Length / 2;
        return numbers.Length % 2 == 0
            ? (numbers[middle - 1] + numbers[middle]) / 2
            : numbers[middle];
    }
}
