/*
 * Tests end-to-end table recognition. Ruled tables drawn by TestImages are saved to a per-test
 * temporary folder, then loaded and corrected by ImageService, turned into a complex grid, and
 * filled by full-page OCR with the factory's current engine. The constructor points the account
 * API and Baidu base URLs at the fixture's server, joins the services, stores the Baidu keys and
 * switches the global InterfaceType setting to "baidu_general". Dispose restores that setting,
 * disposes the provider and deletes the folder. The tests cover Excel export with a merged cell, a
 * saved template applied in a batch, and a table continued across two PDF pages.
 */
using System.Collections.ObjectModel;
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Core.OCR.Engines;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.Template;
using BatchTableRecognition.Models.User;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Services.Network;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LocalServices;
using Microsoft.Extensions.DependencyInjection;
using OpenCvSharp;
using Settings = BatchTableRecognition.Properties.Settings;

namespace BatchTableRecognition.Tests.Recognition;

/// <summary>
/// The table jobs with the program's Baidu engine reading against the vendor stand-in, and the
/// account stand-in behind the entitlement checks; services joined as App.xaml.cs registers them.
/// </summary>
[Collection("LocalServices")]
public sealed class TableRecognitionTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, which Dispose removes recursively along with every
    /// image and workbook written in it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("recognition-").FullName;
    private readonly ServiceProvider _services;
    /// <summary>
    /// Read before the constructor overwrites it, so Dispose can put back the process-wide setting
    /// for later tests in the collection.
    /// </summary>
    private readonly string _engineSetting = Settings.Default.InterfaceType;

    public TableRecognitionTests(LocalServicesFixture fixture)
    {
        // Both variables are set before the provider is built or any service resolved, under the
        // fixture's /api and /baidu paths.
        Environment.SetEnvironmentVariable(ApiEndpoints.BaseUrlEnvironmentVariable, fixture.BaseUrl + "/api");
        Environment.SetEnvironmentVariable(VendorOcrEndpoints.BaiduBaseUrlEnvironmentVariable, fixture.BaseUrl + "/baidu");
        var services = new ServiceCollection();
        services.AddAccountServices();
        services.AddSingleton<IOcrConfigStore, OcrConfigStore>();
        services.AddSingleton<IOcrEngine, BaiduGeneralOcrEngine>();
        services.AddSingleton<IOcrEngineFactory, OcrEngineFactory>();
        services.AddSingleton<IRecognitionService, RecognitionService>();
        services.AddSingleton<ITemplateStore, TemplateStore>();
        _services = services.BuildServiceProvider();
        var keys = VendorOcrKeys.From(fixture.App.Configuration);
        // The keys come from the fixture's configuration and are stored under the "baidu" section
        // that the Baidu engine's settings use.
        Get<IOcrConfigStore>().Set("baidu", "apiKey", keys.BaiduApiKey);
        Get<IOcrConfigStore>().Set("baidu", "secretKey", keys.BaiduSecretKey);
        // Selects the engine by name for the factory's Current; Dispose restores the captured
        // value.
        Settings.Default.InterfaceType = "baidu_general";
    }

    public void Dispose()
    {
        Settings.Default.InterfaceType = _engineSetting;
        _services.Dispose();
        Directory.Delete(_root, true);
    }

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Writes the image, then disposes the Mat, so the caller must not use it afterwards; only the
    /// path comes back.
    /// </summary>
    private string Save(Mat image, string name)
    {
        var path = Path.Combine(_root, name);
        image.SaveImage(path);
        image.Dispose();
        return path;
    }

    /// <summary>
    /// The Apples row's Qty cell holds a single space, so after the merge the joined cell's text is
    /// just "Apples".
    /// </summary>
    private static readonly string[][] Rows = [["Name", "Qty", "Price"], ["Apples", " ", "12"], ["Pears", "75", "30"]];

    /// <summary>The table of <see cref="Rows"/> with the middle row's first two cells merged.</summary>
    private static Mat DrawMergedTable()
    {
        var image = TestImages.DrawTable(Rows);
        // Erases the wall between them (cells are 220×70 from 40,40).
        Cv2.Rectangle(image, new Rect(255, 112, 10, 66), Scalar.White, -1);
        return image;
    }

    /// <summary>Erases the walls between the first row's three cells.</summary>
    private static Mat MergeTopRow(Mat image)
    {
        // Row 0 spans y 40 to 110, so y 42 to 108 spares its rules; the walls at x 260 and 480
        // fall inside 255 to 265 and 475 to 485.
        Cv2.Rectangle(image, new Rect(255, 42, 10, 66), Scalar.White, -1);
        Cv2.Rectangle(image, new Rect(475, 42, 10, 66), Scalar.White, -1);
        return image;
    }

    private async Task<ComplexTableGrid> ReadAsync(string path)
    {
        var images = new ImageService(null);
        // The corrected page stays open until OCR has filled the grid; the grid returned outlives
        // it.
        using var page = await images.LoadAndCorrectAsync(path);
        var grid = await images.GetComplexTableGridAsync(page);
        await grid.FillCellsTextByFullOcr(page, Get<IOcrEngineFactory>().Current);
        return grid;
    }

    /// <summary>
    /// Orders by row, then column, and joins the texts with "|"; a merged cell appears once, so the
    /// merged table yields eight texts rather than nine.
    /// </summary>
    private static string Texts(IEnumerable<TableCell> cells) =>
        string.Join("|", cells.OrderBy(c => c.RowIndex).ThenBy(c => c.ColumnIndex).Select(c => c.Text));

    /// <summary>
    /// Maps each cell reference to its text, resolving shared strings by index. With no name it
    /// reads the first sheet, otherwise exactly one sheet of that name, and Single throws if there
    /// is none. Cells with neither a value nor an inline string are left out, so empty cells are
    /// missing keys.
    /// </summary>
    private static Dictionary<string, string> ReadSheet(SpreadsheetDocument document, string? name = null)
    {
        var workbook = document.WorkbookPart!;
        var sheet = name is null ? workbook.Workbook.Descendants<Sheet>().First() : workbook.Workbook.Descendants<Sheet>().Single(s => s.Name == name);
        var part = (WorksheetPart)workbook.GetPartById(sheet.Id!);
        var strings = workbook.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().Select(s => s.InnerText).ToArray();
        return part.Worksheet.Descendants<Cell>().Where(c => c.CellValue is not null || c.InlineString is not null)
            .ToDictionary(c => c.CellReference!.Value!, c => c.DataType?.Value == CellValues.SharedString ? strings![int.Parse(c.CellValue!.Text)] : c.InnerText);
    }

    [Fact]
    public async Task A_drawn_ruled_table_becomes_a_grid_of_the_drawn_text_and_its_Original_layout_export_keeps_text_and_merges()
    {
        var grid = await ReadAsync(Save(DrawMergedTable(), "table.png"));
        Assert.Equal("Name|Qty|Price|Apples|12|Pears|75|30", Texts(grid.Cells));
        var path = Path.Combine(_root, "table.xlsx");

        new ExcelExportService().ExportTable(path, grid.Cells, "T", new ExcelExportLayoutOptions(ExcelExportLayoutMode.Original));

        using var document = SpreadsheetDocument.Open(path, false);
        var values = ReadSheet(document);
        // B2 is absent because the merge leaves its text in A2; C2 still holds the row's 12.
        Assert.Equal(["Name", "Qty", "Price", "Apples", "12", "Pears", "75", "30"],
            new[] { "A1", "B1", "C1", "A2", "C2", "A3", "B3", "C3" }.Select(r => values[r]));
        // Exactly one merge is expected in the single worksheet.
        var merge = Assert.Single(document.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<MergeCell>());
        Assert.Equal("A2:B2", merge.Reference!.Value);
    }

    [Fact]
    public async Task A_saved_template_applied_to_three_pages_writes_one_workbook_with_all()
    {
        // Sign in: the batch and the Baidu engine (own keys) need a registered account.
        await _services.SignInAsync();
        // The template, as the template page saves it from the sample's grid: the order number's
        // cell as an anchor, the header cells of the item columns, each with its export name.
        var sample = await ReadAsync(Save(TestImages.DrawTable([["No", "A17"], ["Item", "Count"], ["Bolt", "4"]]), "sample.png"));
        // Copies the sample cell's box and text; the null-forgiving operator assumes the grid has
        // a cell at that row and column.
        TemplateCellDefinition Define(int row, int col, string name)
        {
            var cell = sample.GetCell(row, col)!;
            return new() { Row = row, Col = col, X = cell.BoundingBox.X, Y = cell.BoundingBox.Y, W = cell.BoundingBox.Width, H = cell.BoundingBox.Height, Text = cell.Text, Name = name };
        }
        var template = new RecognitionTemplate
        {
            Version = 3, Id = Guid.NewGuid().ToString("N"), Name = "Orders", CreatedAt = DateTime.Now,
            Anchors = [Define(0, 1, "Order")], Headers = [Define(1, 0, "Item"), Define(1, 1, "Count")],
        };
        var store = Get<ITemplateStore>();
        store.Save(template);
        try
        {
            // The saved template must come back from LoadAll under its id, showing it was written
            // and read back.
            var saved = Assert.Single(store.LoadAll(), t => t.Id == template.Id);
            // Turns a stored definition back into a TableCell; a missing export name becomes an
            // empty string.
            TableCell Cell(TemplateCellDefinition d) => new() { RowIndex = d.Row, ColumnIndex = d.Col, BoundingBox = new Rect(d.X, d.Y, d.W, d.H), Text = d.Text, ExportName = d.Name ?? "" };
            var pages = new[]
            {
                Save(TestImages.DrawTable([["No", "B21"], ["Item", "Count"], ["Nut", "12"], ["Washer", "30"]]), "page1.png"),
                Save(TestImages.DrawTable([["No", "C34"], ["Item", "Count"], ["Screw", "8"]]), "page2.png"),
                // The order number's row is one merged cell: no cell stands at the anchor's row and
                // column, so the cell under the anchor's box is read.
                Save(MergeTopRow(TestImages.DrawTable([["No D56"], ["Item", "Count", "Note"], ["Pin", "40", "-"]])), "page3.png"),
            };
            var output = Path.Combine(_root, "batch.xlsx");

            var result = await Get<IRecognitionService>().StartBatchOcr(pages,
                new ObservableCollection<TableCell>(saved.Anchors.Select(Cell)), new ObservableCollection<TableCell>(saved.Headers.Select(Cell)),
                new ObservableCollection<DocumentField>(saved.DocumentFields!), new Progress<OcrProgress>(), output);

            // All three pages succeed, none fail, and the workbook is saved.
            Assert.Equal((3, 0, true), (result.Succeeded, result.FailedCount, result.SaveSucceeded));
            using var document = SpreadsheetDocument.Open(output, false);
            var anchors = ReadSheet(document, "Anchors");
            var tables = ReadSheet(document, "Tables");
            // B1 holds the anchor's export name, then one row per page in input order; page 3's
            // merged cell is read whole as "No D56".
            Assert.Equal(["Order", "B21", "C34", "No D56"], new[] { "B1", "B2", "B3", "B4" }.Select(r => anchors[r]));
            // Row 1 is the header, then every data row from the pages in order; only columns B and
            // C are compared, so page 3's extra Note column takes no part.
            Assert.Equal(["Item|Count", "Nut|12", "Washer|30", "Screw|8", "Pin|40"],
                Enumerable.Range(1, 5).Select(r => tables["B" + r] + "|" + tables["C" + r]));
        }
        finally { store.Delete(template.Id); }
    }

    [Fact]
    public async Task A_table_split_over_two_pdf_pages_is_joined_without_its_repeated_header()
    {
        // Both pages repeat the Item and Count header row, which the join must drop from the
        // second page.
        var pdf = PdfAndAuditTests.MakePdf(Path.Combine(_root, "split.pdf"),
            TestImages.DrawTable([["Item", "Count"], ["Nut", "12"], ["Bolt", "40"]]),
            TestImages.DrawTable([["Item", "Count"], ["Washer", "30"], ["Screw", "85"]]));
        var pages = new List<FileOcrItem>();
        // Each rasterized page is read to a grid, its image deleted, and its source path and page
        // number kept for matching pages of the same file.
        foreach (var page in (await PdfRasterizationService.ExpandAsync([pdf])).Files)
        {
            var grid = await ReadAsync(page.ImagePath);
            File.Delete(page.ImagePath);
            pages.Add(new FileOcrItem { FilePath = page.ImagePath, SourceFilePath = page.SourcePath, SourcePageNumber = page.SourcePageNumber, HasDetectedTable = true, DetectedGrids = [grid] });
        }
        var service = new CrossPageContinuationService();

        // Exactly one continuation is expected: page 2 carrying on page 1's table.
        var candidate = Assert.Single(service.FindCandidates(pages));
        // The chain is found from the second page and merged into one cell list.
        var merged = service.BuildMergedCells(service.GetConfirmedChain(pages[1], [candidate]), [candidate]);

        Assert.True(candidate.SkipRepeatedHeader);
        // "Item|Count" appears once among ten texts.
        Assert.Equal("Item|Count|Nut|12|Bolt|40|Washer|30|Screw|85", Texts(merged));
    }
}
