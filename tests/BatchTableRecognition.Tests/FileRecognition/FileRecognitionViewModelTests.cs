using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Core.OCR.Accuracy;
using BatchTableRecognition.Core.OCR.Engines;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Models.User;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Services.Network;
using BatchTableRecognition.ViewModels;
using DocumentFormat.OpenXml.Packaging;
using LocalServices;
using Microsoft.Extensions.DependencyInjection;
using OpenCvSharp;

namespace BatchTableRecognition.Tests.FileRecognition;

/// <summary>
/// The file page's view model as App registers it, against the stand-in account server and the
/// Baidu stand-in (the free pool can't run here: its result cache needs DPAPI).
/// </summary>
[Collection("LocalServices")]
public sealed class FileRecognitionViewModelTests : IDisposable
{
    private readonly ServiceProvider _services;
    /// <summary>
    /// Each instance gets its own temporary folder, and Dispose deletes it with everything written
    /// there.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("btr-file-page-").FullName;

    public FileRecognitionViewModelTests(LocalServicesFixture fixture)
    {
        // Both base URLs are set before the provider is built, so account and OCR requests go to
        // the fixture.
        Environment.SetEnvironmentVariable(ApiEndpoints.BaseUrlEnvironmentVariable, fixture.BaseUrl + "/api");
        Environment.SetEnvironmentVariable(VendorOcrEndpoints.BaiduBaseUrlEnvironmentVariable, fixture.BaseUrl + "/baidu");
        var keys = VendorOcrKeys.From(fixture.App.Configuration);
        var services = new ServiceCollection();
        services.AddAccountServices();
        services.AddSingleton<IOcrConfigStore, OcrConfigStore>();
        // The only engine here, so the factory's current engine falls back to it.
        services.AddSingleton<IOcrEngine, BaiduGeneralOcrEngine>();
        services.AddSingleton<IOcrEngineFactory, OcrEngineFactory>();
        services.AddSingleton<IAccuracyEngineAccess, AccuracyEngineAccess>();
        services.AddSingleton<FileRecognitionViewModel>();
        _services = services.BuildServiceProvider();
        var store = _services.GetRequiredService<IOcrConfigStore>();
        store.Set("baidu", "apiKey", keys.BaiduApiKey);
        store.Set("baidu", "secretKey", keys.BaiduSecretKey);
    }

    public void Dispose()
    {
        _services.Dispose();
        Directory.Delete(_directory, true);
    }

    private FileRecognitionViewModel ViewModel => _services.GetRequiredService<FileRecognitionViewModel>();

    /// <summary>A signed-in (registered) account may use its own Baidu keys.</summary>
    private Task SignInAsync() => _services.SignInAsync();

    /// <summary>
    /// Takes ownership of the image and disposes it once the PNG is on disk; returns the file's
    /// path.
    /// </summary>
    private string Write(string name, Mat image)
    {
        using (image)
        {
            var path = Path.Combine(_directory, name);
            File.WriteAllBytes(path, image.Png());
            return path;
        }
    }

    /// <summary>
    /// Lists the cells row by row, then column by column, with spaces inside each cell removed, so
    /// a 2 × 2 table gives its four words in reading order.
    /// </summary>
    private static string TableText(FileOcrItem file) =>
        string.Join(" ", file.Cells.OrderBy(c => c.RowIndex).ThenBy(c => c.ColumnIndex).Select(c => c.Text.Replace(" ", "")));

    [Fact]
    public async Task Two_drawn_tables_are_recognised_into_restored_tables_and_exported()
    {
        await SignInAsync();
        var vm = ViewModel;
        string[] first = ["Apple", "Pear", "Lemon", "Grape"], second = ["Melon", "Peach", "Mango", "Olive"];
        var paths = new[]
        {
            Write("first.png", TestImages.DrawTable([[first[0], first[1]], [first[2], first[3]]])),
            Write("second.png", TestImages.DrawTable([[second[0], second[1]], [second[2], second[3]], ["Plum", "Kiwi"]]))
        };

        // Both PNGs are supported, so both are added before recognition runs over all of them.
        var imported = await vm.AddFilesAsync(paths);
        Assert.Equal(2, imported.Added);
        var result = await vm.RecognizeFilesAsync(vm.Files.ToList());

        Assert.Equal(2, result.Completed);
        Assert.All(vm.Files, file => Assert.True(file.RecognitionCompleted && file.HasDetectedTable, file.Status));
        // The first table's cells come back in reading order as Apple Pear Lemon Grape.
        Assert.Equal(first, TableText(vm.Files[0]).Split(' '));
        // Selecting a file fills the restored rows and the counts; the second table has 3 rows and
        // 2 columns.
        vm.SelectedFile = vm.Files[1];
        Assert.Equal((3, 2), (vm.ResultRowCount, vm.ResultColumnCount));
        Assert.Equal(["Melon", "Peach"], vm.RestoredRows[0].Cells.Select(c => c.Text.Replace(" ", "")));
        // The result text separates cells with tabs, so the last row reads "Plum<tab>Kiwi".
        Assert.Contains("Plum\tKiwi", vm.BuildResultText().Replace(" ", ""));

        // The setting is process-wide, so its value is saved here and restored in the finally
        // block.
        var layout = Properties.Settings.Default.ExcelExportLayoutMode;
        // The Smart and Proportional layouts measure text with WPF.
        Properties.Settings.Default.ExcelExportLayoutMode = (int)ExcelExportLayoutMode.Original;
        try
        {
            var folder = Path.Combine(_directory, "out");
            // Per-file export writes one workbook per file, 2 here. Combined export writes a
            // single workbook, with one worksheet per file.
            var separate = await vm.ExportFilesAsync(folder, oneWorkbookPerFile: true, mergeContinuations: true);
            var combined = await vm.ExportFilesAsync(Path.Combine(_directory, "all.xlsx"), oneWorkbookPerFile: false, mergeContinuations: false);

            Assert.Equal((2, 1), (separate.Succeeded, combined.Succeeded));
            Assert.Empty(separate.Errors.Concat(combined.Errors));
            // Sorted by name, first.xlsx comes before second.xlsx, so each workbook can be matched
            // to its table.
            var workbooks = Directory.GetFiles(folder, "*.xlsx").Order().ToArray();
            Assert.Equal(2, workbooks.Length);
            Assert.Contains("Grape", WorkbookText(workbooks[0]));
            Assert.Contains("Kiwi", WorkbookText(workbooks[1]));
            using var all = SpreadsheetDocument.Open(Path.Combine(_directory, "all.xlsx"), false);
            Assert.Equal(2, all.WorkbookPart!.WorksheetParts.Count());
        }
        finally
        {
            Properties.Settings.Default.ExcelExportLayoutMode = layout;
        }
    }

    private static string WorkbookText(string path)
    {
        using var document = SpreadsheetDocument.Open(path, false);
        // The export writes inline strings.
        return string.Concat(document.WorkbookPart!.WorksheetParts.Select(part => part.Worksheet?.InnerText)).Replace(" ", "");
    }

    [Fact]
    public async Task An_unsupported_file_is_refused_with_its_message()
    {
        var vm = ViewModel;
        var text = Path.Combine(_directory, "notes.txt");
        File.WriteAllText(text, "not an image");

        // A text file is reported as unsupported, nothing is added, and the status names the file.
        var outcome = await vm.AddFilesAsync([text]);

        Assert.Equal(["notes.txt"], outcome.Unsupported);
        Assert.Empty(vm.Files);
        Assert.Equal(LocalizationService.Current.Format("Ui.FileRecognitionViewModel.ImportFilesAsync.Text01", ("p0", "notes.txt")), vm.Status);
    }

    [Fact]
    public async Task A_batch_above_the_guest_limit_is_refused_by_the_entitlement_rule()
    {
        var vm = ViewModel;
        // Twenty-one pages are imported as a guest.
        var paths = Enumerable.Range(1, 21).Select(i => Write($"page{i}.png", TestImages.DrawText($"Page {i}"))).ToList();

        var outcome = await vm.AddFilesAsync(paths);

        // The guest plan allows 20 images in a regular batch.
        Assert.Equal(20, vm.Files.Count);
        // The files that fit the limit are kept, and the refusal carries the limit and the message
        // shown in the status.
        var refusal = Assert.IsType<EntitlementDecision>(outcome.Refusal);
        Assert.False(refusal.Allowed);
        Assert.Equal(20, refusal.Limit);
        Assert.Equal(refusal.Message, vm.Status);
    }

    [Fact]
    public async Task Cancelling_stops_the_run_and_keeps_the_files_waiting()
    {
        await SignInAsync();
        var vm = ViewModel;
        await vm.AddFilesAsync([Write("a.png", TestImages.DrawTable([["Apple", "Pear"]])), Write("b.png", TestImages.DrawTable([["Lemon", "Grape"]]))]);

        // The run is started without awaiting it, so cancellation lands while it is still in
        // progress.
        var run = vm.RecognizeFilesAsync(vm.Files.ToList());
        Assert.True(vm.CancelCommand.CanExecute(null));
        vm.CancelCommand.Execute(null);
        var result = await run;

        Assert.True(result.Canceled);
        Assert.False(vm.IsRunning);
        Assert.All(vm.Files, file =>
        {
            Assert.False(file.RecognitionCompleted);
            // After cancelling, each file is left unfinished and shows the waiting status.
            Assert.Equal(LocalizationService.Current["Ui.FileRecognitionViewModel.CommitFile.Text03"], file.Status);
        });
    }

    [Fact]
    public async Task Copies_of_one_scan_are_marked_as_duplicates_and_a_blank_page_as_flat()
    {
        var vm = ViewModel;
        var table = Write("table.png", TestImages.DrawTable([["Apple", "Pear"], ["Lemon", "Grape"]]));
        File.Copy(table, Path.Combine(_directory, "table copy.png"));
        // A PDF page as the program renders it (A4 at 300 DPI): a ruled table in the top third of a white sheet.
        var sheet = new Mat(3508, 2480, MatType.CV_8UC3, Scalar.White);
        using (var drawn = TestImages.DrawTable([["Date", "Amount"], ["May 1", "120"], ["May 2", "75"], ["May 3", "310"]], 1100, 250))
            drawn.CopyTo(sheet[new Rect(0, 0, drawn.Width, drawn.Height)]);
        var page = Write("page.png", sheet);
        File.Copy(page, Path.Combine(_directory, "page copy.png"));
        // An empty image file can't be read, and is left out of the scan.
        var empty = Path.Combine(_directory, "empty.png");
        // A zero-byte file is still imported but is left out of the scan, so its flags stay false.
        File.WriteAllBytes(empty, []);
        await vm.AddFilesAsync([table, Path.Combine(_directory, "table copy.png"),
            Write("other.png", TestImages.DrawText("Invoice 2048", "Total 99", "Paid")),
            Write("blank.png", new Mat(400, 400, MatType.CV_8UC3, Scalar.White)),
            page, Path.Combine(_directory, "page copy.png"), empty]);

        // File order: table, table copy, other, blank, page, page copy, empty.
        var scan = await vm.ScanDuplicatesAsync(vm.Files.ToList());

        Assert.Equal(2, scan.Groups.Count);
        Assert.Equal(["table.png", "table copy.png"], scan.Groups[0].Members.Select(m => m.File.FileName));
        Assert.Equal(["page.png", "page copy.png"], scan.Groups[1].Members.Select(m => m.File.FileName));
        // Each copy pair is flagged, so indexes 0, 1, 4 and 5 are true; the text image, the blank
        // page and the empty file are not.
        Assert.Equal([true, true, false, false, true, true, false], vm.Files.Select(f => f.IsDuplicateSuspect));
        // The second member of the first group is the copy, and its note is shown on that file.
        Assert.Equal(scan.Groups[0].Members[1].Note, vm.Files[1].DuplicateNote);
        // Only the all-white image is flat; the page with a table in its top third is not, though
        // it is mostly white.
        Assert.Equal([false, false, false, true, false, false, false], vm.Files.Select(f => f.IsFlatImage));
    }

    [Fact]
    public void A_merged_cell_fills_every_slot_it_covers_and_is_copied_once()
    {
        var vm = ViewModel;
        // The header spans two columns; row 2 has no cell at column 0.
        var cells = new[]
        {
            new TableCell { RowIndex = 0, ColumnIndex = 0, ColumnSpan = 2, Text = "Fruit" },
            new TableCell { RowIndex = 1, ColumnIndex = 0, Text = "Apple" },
            new TableCell { RowIndex = 1, ColumnIndex = 1, Text = "12" },
            new TableCell { RowIndex = 2, ColumnIndex = 1, Text = "7" }
        };
        var file = new FileOcrItem { CurrentGrid = ComplexTableGrid.FromCells(cells) };

        vm.SelectedFile = file;

        Assert.Equal((3, 2), (vm.ResultRowCount, vm.ResultColumnCount));
        // Both slots of the merged header hold the same cell object, not two copies.
        Assert.Same(vm.RestoredRows[0].Cells[0], vm.RestoredRows[0].Cells[1]);
        // A slot that no cell covers reads as empty text.
        Assert.Equal("", vm.RestoredRows[2].Cells[0].Text);
        // The merged text is written once, with an empty cell after it, and the empty slot in row
        // 2 leaves a leading tab.
        Assert.Equal(string.Join(Environment.NewLine, "Fruit\t", "Apple\t12", "\t7"), vm.BuildResultText());
    }
}
