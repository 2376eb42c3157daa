/*
 * Tests the rules of table recognition on images drawn with known cell positions, so cell counts,
 * widths and texts can be asserted exactly. It covers TableStructureDetector's numbering,
 * filtering and boundary handling, and the flattening of a photographed page before its grid is
 * read. It also covers TableStructureQualityEvaluator's fallback signals, the alignment of a
 * model-predicted grid to the page's rulings while text is filled, and the parsing of cell
 * line-break and Excel layout settings.
 */
using BatchTableRecognition.Core.ImageProcessing;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services;
using OpenCvSharp;

namespace BatchTableRecognition.Tests.Recognition;

public class RecognitionRuleTests
{
    [Fact]
    public void Detector_numbers_separate_tables_from_top_and_ignores_tiny_images()
    {
        using var first = TestImages.DrawTable([["a", "b"], ["c", "d"]]);
        using var second = TestImages.DrawTable([["a", "b", "c"], ["d", "e", "f"]]);
        // Stacks the 2 by 2 table above the 2 by 3 one on a page as wide as the wider. Tables are
        // numbered from the top, and each grid records that two regions were found.
        using var page = new Mat(first.Rows + second.Rows, second.Cols, MatType.CV_8UC3, Scalar.White);
        first.CopyTo(page[new Rect(0, 0, first.Cols, first.Rows)]);
        second.CopyTo(page[new Rect(0, first.Rows, second.Cols, second.Rows)]);
        using var tiny = new Mat(50, 50, MatType.CV_8UC3, Scalar.White);

        var grids = TableStructureDetector.DetectGrids(page);

        Assert.Equal([(1, 4), (2, 6)], grids.Select(g => (g.PageTableNumber, g.Cells.Count)));
        Assert.All(grids, g => Assert.Equal(2, g.DetectedRegionCount));
        // A 50 by 50 image yields no grids at all.
        Assert.Empty(TableStructureDetector.DetectGrids(tiny));
    }

    [Fact]
    public void Detector_keeps_a_box_drawn_inside_a_cell_and_a_doubled_frame_out_of_the_cells()
    {
        using var boxed = TestImages.DrawTable([["a", "b", "c"], ["d", "e", "f"]]);
        // A framed stamp inside the first cell (cells are 220×70 from 40,40).
        Cv2.Rectangle(boxed, new Rect(150, 55, 90, 45), Scalar.Black, 2);
        using var framed = TestImages.DrawTable([["a", "b", "c"]]);
        // A second frame 12 px outside the table's own.
        Cv2.Rectangle(framed, new Rect(28, 28, 3 * 220 + 24, 70 + 24), Scalar.Black, 2);

        var boxedGrid = Assert.Single(TableStructureDetector.DetectGrids(boxed));
        var framedGrid = Assert.Single(TableStructureDetector.DetectGrids(framed));

        Assert.Equal(6, boxedGrid.Cells.Count);
        Assert.Equal(3, framedGrid.Cells.Count);
        // Widths from 200 to 220 show that neither the stamp nor the extra frame split or widened
        // any cell.
        Assert.All(boxedGrid.Cells.Concat(framedGrid.Cells), c => Assert.InRange(c.BoundingBox.Width, 200, 220));
    }

    [Fact]
    public void Detector_straightens_the_outer_boundary_of_a_ruled_table()
    {
        using var page = TestImages.DrawTable([["a", "b"], ["c", "d"], ["e", "f"]]);
        // The right border leans 8 px outwards from top to bottom.
        Cv2.Line(page, new Point(480, 38), new Point(480, 252), Scalar.White, 4);
        Cv2.Line(page, new Point(480, 40), new Point(488, 250), Scalar.Black, 2);
        foreach (var y in new[] { 40, 110, 180, 250 })
            Cv2.Line(page, new Point(470, y), new Point(480 + 8 * (y - 40) / 210, y), Scalar.Black, 2);

        var grid = Assert.Single(TableStructureDetector.DetectGrids(page));

        // All right-column cells share one right edge, which shows the leaning border was replaced
        // by a straight one.
        Assert.Single(grid.Cells.Where(c => c.ColumnIndex == 1).Select(c => c.BoundingBox.Right).Distinct());
    }

    [Fact]
    public async Task A_photographed_page_is_flattened_before_its_table_is_read()
    {
        // A 1000 by 700 sheet with the table copied in at (60, 120).
        using var paper = new Mat(700, 1000, MatType.CV_8UC3, Scalar.White);
        using (var table = TestImages.DrawTable([["a", "b", "c"], ["d", "e", "f"], ["g", "h", "i"]]))
            table.CopyTo(paper[new Rect(60, 120, table.Cols, table.Rows)]);
        // The sheet lies on a dark desk, seen at an angle: its far edge is shorter.
        using var warp = Cv2.GetPerspectiveTransform(
            new[] { new Point2f(0, 0), new Point2f(999, 0), new Point2f(999, 699), new Point2f(0, 699) },
            new[] { new Point2f(260, 120), new Point2f(1040, 140), new Point2f(1180, 820), new Point2f(110, 800) });
        using var photo = new Mat();
        // The sheet's corners map onto a quadrilateral whose top edge spans 780 px and bottom edge
        // 1070 px. Everything outside it is filled with a dark colour.
        Cv2.WarpPerspective(paper, photo, warp, new Size(1300, 950), InterpolationFlags.Linear, BorderTypes.Constant, new Scalar(40, 50, 60));
        var path = Path.Combine(Path.GetTempPath(), $"photo-{Guid.NewGuid():N}.png");
        photo.SaveImage(path);
        try
        {
            var images = new ImageService(null);
            using var page = await images.LoadAndCorrectAsync(path);
            var grid = await images.GetComplexTableGridAsync(page);

            // Nine cells means the full 3 by 3 table was found on the corrected page.
            Assert.Equal(9, grid.Cells.Count);
            // The page is cut out of the desk: about as wide as the sheet's near edge.
            Assert.InRange(page.Width, 1000, 1150);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Builds a grid from row and column pairs, each cell 200 by 60 at its position. A repeated
    /// pair therefore gives two identical overlapping cells.
    /// </summary>
    private static ComplexTableGrid Grid(params (int Row, int Column)[] cells) => ComplexTableGrid.FromCells(
        cells.Select(c => new TableCell { RowIndex = c.Row, ColumnIndex = c.Column, BoundingBox = new Rect(c.Column * 200, c.Row * 60, 200, 60) }));

    [Fact]
    public void Quality_evaluator_asks_for_the_fallback_on_one_row_or_repeated_positions()
    {
        var size = new Size(700, 300);
        // A full 3 by 3 grid in a 700 by 300 size scores 1 to three decimal places. A single row
        // and a repeated (1, 0) each add their own warning and ask for the fallback. The single
        // row also scores at most 0.6.
        var good = TableStructureQualityEvaluator.Evaluate(Grid((0, 0), (0, 1), (0, 2), (1, 0), (1, 1), (1, 2), (2, 0), (2, 1), (2, 2)), size);
        var oneRow = TableStructureQualityEvaluator.Evaluate(Grid((0, 0), (0, 1), (0, 2)), size);
        var repeated = TableStructureQualityEvaluator.Evaluate(Grid((0, 0), (0, 1), (1, 0), (1, 0)), size);

        Assert.Equal(1.0, good.Score, 3);
        Assert.False(good.ShouldTryFallback);
        Assert.Contains("只检测到单行或单列", oneRow.Warnings);
        Assert.True(oneRow.ShouldTryFallback && oneRow.Score <= 0.6);
        Assert.Contains("存在重复单元格位置", repeated.Warnings);
        Assert.True(repeated.ShouldTryFallback);
    }

    [Fact]
    public void A_model_grid_is_aligned_to_the_page_rulings_when_a_title_stands_above_the_table()
    {
        string[][] rows = [["Apple", "Pear", "Plum"], ["Lemon", "Grape", "Kiwi"], ["Melon", "Peach", "Lime"], ["Mango", "Olive", "Fig"]];
        // Rulings only, every 70 px from y 40; a title word above the table.
        using var page = new Mat(360, 740, MatType.CV_8UC3, Scalar.White);
        var words = new List<OcrWord>();
        void Write(string text, int x, int baseline)
        {
            Cv2.PutText(page, text, new Point(x, baseline), HersheyFonts.HersheySimplex, 1.0, Scalar.Black, 2, LineTypes.AntiAlias);
            var size = Cv2.GetTextSize(text, HersheyFonts.HersheySimplex, 1.0, 2, out _);
            words.Add(new OcrWord { Text = text, BoundingBox = new Rect(x, baseline - size.Height, size.Width, size.Height), Confidence = 0.99, HasConfidence = true });
        }
        // Baseline 28 places the title above the first ruling at y 40.
        Write("Fruit", 60, 28);
        for (var r = 0; r <= rows.Length; r++)
            Cv2.Line(page, new Point(40, 40 + r * 70), new Point(700, 40 + r * 70), Scalar.Black, 2);
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < 3; c++)
                Write(rows[r][c], 60 + c * 220, 87 + r * 70);
        // The model's second row is squeezed above its text, which it hands to the third row.
        int[] edges = [40, 100, 140, 230, 320];
        // Row r of the model grid spans edges[r] to edges[r + 1], so row 1 runs from 100 to 140
        // and row 2 from 140 to 230. The rulings are at 110 and 180, so Lemon, on baseline 157,
        // lies mostly in the model's row 2.
        var grid = ComplexTableGrid.FromRects(Enumerable.Range(0, 12)
            .Select(i => new Rect(40 + i % 3 * 220, edges[i / 3], 220, edges[i / 3 + 1] - edges[i / 3])).ToList());
        // Marks the grid as a model result. After filling, the method must read
        // slanet-image-aligned and every word must sit in its ruled row.
        grid.DetectionMethod = "slanet-plus";

        grid.FillCellsTextFromOcrWords(page, words);

        Assert.Equal("slanet-image-aligned", grid.DetectionMethod);
        Assert.Equal(rows, Enumerable.Range(0, 4).Select(r => Enumerable.Range(0, 3).Select(c => grid.GetCell(r, c)!.Text).ToArray()));
    }

    /// <summary>
    /// Mode 0 keeps the text as it is. Mode 1 joins lines but keeps one break before a unit in
    /// parentheses such as (MPa), though not before a number such as (12). Mode 2 trims and joins
    /// every line. The unknown setting 9 leaves a\nb unchanged.
    /// </summary>
    [Theory]
    [InlineData(0, "最大压力\n(MPa)", "最大压力\n(MPa)")]
    [InlineData(1, "最大\n压力(MPa)", "最大压力\n(MPa)")]
    [InlineData(1, "编号\n(12)", "编号(12)")]
    [InlineData(2, " 最大\r\n压力 \n\n(MPa)", "最大压力(MPa)")]
    [InlineData(9, "a\nb", "a\nb")]
    public void Cell_text_line_breaks_follow_the_mode(int setting, string text, string expected) =>
        Assert.Equal(expected, CellTextFormatting.Format(text, CellTextFormatting.Parse(setting)));

    /// <summary>
    /// 1 and 2 select Original and Proportional. Any other value, such as 7 or -1, gives Smart.
    /// </summary>
    [Theory]
    [InlineData(1, ExcelExportLayoutMode.Original)]
    [InlineData(2, ExcelExportLayoutMode.Proportional)]
    [InlineData(7, ExcelExportLayoutMode.Smart)]
    [InlineData(-1, ExcelExportLayoutMode.Smart)]
    public void Export_layout_setting_falls_back_to_smart(int setting, ExcelExportLayoutMode expected) =>
        Assert.Equal(expected, ExcelExportLayoutOptions.ParseMode(setting));
}
