/*
 * Covers filling table cells when the first OCR pass misses some of them. ReaderEngine is an
 * IOcrEngine that reads with ImageTextReader and counts its calls. DrawnTable is a four-row,
 * two-column grid laid out like TestImages.DrawTable. The tests check that empty cells are re-read
 * in one extra request and that reviewed cells are left alone. They also check that letter-spaced
 * text is recovered and that a word spanning two cells is split at its space.
 */
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using LocalServices;
using OpenCvSharp;

namespace BatchTableRecognition.Tests.Ocr;

/// <summary>An online engine that reads with the stand-ins' text reader.</summary>
internal sealed class ReaderEngine : IOcrEngine
{
    /// <summary>
    /// Counts calls to RecognizeWithBoxAsync. It is incremented with Interlocked, so concurrent
    /// calls are not lost.
    /// </summary>
    public int Requests;
    public string Key => "reader";
    public string DisplayName => Key;
    public string Description => Key;
    public bool IsAvailable => true;
    public string ConfigGroup => Key;
    public IReadOnlyList<OcrConfigField> ConfigFields => [];
    public bool IsConfigured => true;
    public string MissingConfigMessage => "";
    public int MaxImageSize => 4096;

    public async Task<List<OcrWord>> RecognizeWithBoxAsync(byte[] imageBytes, CancellationToken cancellationToken = default)
    {
        Interlocked.Increment(ref Requests);
        // A null result from the reader is treated as no lines.
        var lines = await ImageTextReader.ReadAsync(imageBytes, cancellationToken) ?? [];
        // Each line becomes one word with its box and confidence, flagged as having a confidence.
        return lines.Select(l => new OcrWord { Text = l.Text, BoundingBox = new Rect(l.X, l.Y, l.Width, l.Height), Confidence = l.Confidence, HasConfidence = true }).ToList();
    }

    public Task<OcrTestResult> TestConnectionAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
}

internal static class DrawnTable
{
    public static readonly string[][] Rows = [["Apple", "Pear"], ["Lemon", "Grape"], ["Melon", "Peach"], ["Mango", "Olive"]];

    /// <summary>The table's grid, cell for cell as <see cref="TestImages.DrawTable"/> draws it, as a trusted structure.</summary>
    public static ComplexTableGrid Grid()
    {
        // Cell i lies in column i % 2 and row i / 2, and each cell is 220 by 70 from (40, 40). For
        // example, i = 3 gives x 260, y 110, which is row 1, column 1.
        var grid = ComplexTableGrid.FromRects(
            Enumerable.Range(0, Rows.Length * 2).Select(i => new Rect(40 + i % 2 * 220, 40 + i / 2 * 70, 220, 70)).ToList());
        grid.StructureConfidence = 1;
        return grid;
    }
}

public class RecoveryPipelineTests
{
    [Fact]
    public async Task FillsCellsTheFirstPassLeftEmptyAndLeavesAReviewedCellAlone()
    {
        using var image = TestImages.DrawTable(DrawnTable.Rows);
        var grid = DrawnTable.Grid();
        var engine = new ReaderEngine();
        // The first pass misses the whole right column; the last of its cells has been reviewed.
        var firstPass = (await engine.RecognizeWithBoxAsync(image.Png())).Where(w => w.BoundingBox.X < 260).ToList();
        // Cell (3, 1) is the last cell of the right column. Because it is reviewed, it must stay
        // empty even though the page has "Olive" there.
        grid.GetCell(3, 1)!.IsReviewed = true;

        await grid.FillCellsTextFromOcrWordsAsync(image, firstPass, engine);

        Assert.Equal(["Pear", "Grape", "Peach", ""], Enumerable.Range(0, 4).Select(r => grid.GetCell(r, 1)!.Text));
        Assert.Equal("Apple", grid.GetCell(0, 0)!.Text);
        // One read of the page, one montage for the three empty cells: the online budget per page.
        Assert.Equal(2, engine.Requests);
    }

    [Fact]
    public async Task FillsAnEmptyCellHoldingLetterSpacedText()
    {
        // The right cell of the first row holds A and B far apart. The assertion drops spaces, so
        // only the two letters in order must be recovered.
        string[][] rows = [["Apple", "A      B"], ["Lemon", "Grape"], ["Melon", "Peach"], ["Mango", "Olive"]];
        using var image = TestImages.DrawTable(rows);
        var grid = DrawnTable.Grid();
        var engine = new ReaderEngine();
        var firstPass = (await engine.RecognizeWithBoxAsync(image.Png())).Where(w => w.BoundingBox.X < 260).ToList();

        await grid.FillCellsTextFromOcrWordsAsync(image, firstPass, engine);

        Assert.Equal("AB", grid.GetCell(0, 1)!.Text.Replace(" ", ""));
    }

    [Fact]
    public void AWordMergedAcrossAGutterIsSplitAtItsSpace()
    {
        // A one-row table of two blank cells split at x 200. Apple is drawn from x 100 in the left
        // cell and Pear from x 210 in the right cell.
        using var image = TestImages.DrawTable([[" ", " "]], 160);
        Cv2.PutText(image, "Apple", new Point(100, 85), HersheyFonts.HersheySimplex, 1.0, Scalar.Black, 2);
        Cv2.PutText(image, "Pear", new Point(210, 85), HersheyFonts.HersheySimplex, 1.0, Scalar.Black, 2);
        var grid = ComplexTableGrid.FromRects([new Rect(40, 40, 160, 70), new Rect(200, 40, 160, 70)]);
        // A single word box from x 98 to 283 that covers both drawn words across the cell
        // boundary.
        var merged = new OcrWord { Text = "Apple Pear", BoundingBox = new Rect(98, 60, 185, 30), Confidence = 0.99, HasConfidence = true };

        grid.FillCellsTextFromOcrWords(image, [merged]);

        Assert.Equal(["Apple", "Pear"], grid.Cells.Select(c => c.Text));
    }
}
