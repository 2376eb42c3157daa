using BatchTableRecognition.Core.ImageProcessing;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using OpenCvSharp;

namespace BatchTableRecognition.Tests.Recognition;

public sealed class TableRecognitionTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("recognition-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Save(Mat image, string name)
    {
        var path = Path.Combine(_root, name);
        image.SaveImage(path);
        image.Dispose();
        return path;
    }

    /// <summary>A 3×3 ruled table whose middle row's first two cells are one merged cell.</summary>
    private static Mat DrawMergedTable()
    {
        var image = TestImages.DrawTable([["Name", "Qty", "Price"], ["Apples", "5", "12"], ["Pears", "7", "30"]]);
        // Erases the wall between the first two cells of the middle row (cells are 220×70 from 40,40).
        Cv2.Rectangle(image, new Rect(255, 112, 10, 66), Scalar.White, -1);
        return image;
    }

    [Fact]
    public async Task A_drawn_ruled_table_becomes_a_grid_of_its_cells()
    {
        var images = new ImageService(null);
        using var page = await images.LoadAndCorrectAsync(Save(DrawMergedTable(), "table.png"));
        var grid = await images.GetComplexTableGridAsync(page);

        Assert.Equal(8, grid.Cells.Count);
        var merged = Assert.Single(grid.Cells, cell => cell.ColumnSpan == 2);
        Assert.Equal((1, 0), (merged.RowIndex, merged.ColumnIndex));
        Assert.Equal([0, 1, 2], grid.Cells.Select(c => c.RowIndex).Distinct().Order());
        Assert.False(grid.RequiresStructureReview);
    }

    [Fact]
    public async Task Original_layout_export_writes_the_grid_text_and_merges()
    {
        var images = new ImageService(null);
        using var page = await images.LoadAndCorrectAsync(Save(DrawMergedTable(), "table.png"));
        var grid = await images.GetComplexTableGridAsync(page);
        foreach (var cell in grid.Cells) cell.Text = $"r{cell.RowIndex}c{cell.ColumnIndex}";
        var path = Path.Combine(_root, "table.xlsx");

        new ExcelExportService().ExportTable(path, grid.Cells, "T", new ExcelExportLayoutOptions(ExcelExportLayoutMode.Original));

        using var document = SpreadsheetDocument.Open(path, false);
        var part = document.WorkbookPart!.WorksheetParts.Single();
        var strings = document.WorkbookPart.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().Select(s => s.InnerText).ToArray();
        var values = part.Worksheet.Descendants<Cell>().Where(c => c.CellValue is not null || c.InlineString is not null)
            .ToDictionary(c => c.CellReference!.Value!, c => c.DataType?.Value == CellValues.SharedString ? strings![int.Parse(c.CellValue!.Text)] : c.InnerText);
        Assert.Equal("r0c0", values["A1"]);
        Assert.Equal("r1c0", values["A2"]);
        Assert.Equal("r2c2", values["C3"]);
        Assert.Equal("A2:B2", Assert.Single(part.Worksheet.Descendants<MergeCell>()).Reference!.Value);
    }
}
