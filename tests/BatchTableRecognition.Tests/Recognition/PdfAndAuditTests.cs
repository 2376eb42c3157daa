/*
 * Tests PdfRasterizationService.ExpandAsync on a mixed list of inputs. Each PDF page becomes its
 * own image with a 1-based page number, a non-PDF path passes through with no page number, and an
 * unreadable PDF is reported as a failure instead of a file. MakePdf builds the PDF with SkiaSharp
 * from OpenCV images, and each test instance works in its own temporary folder, which is deleted
 * on dispose.
 */
using BatchTableRecognition.Services;
using OpenCvSharp;
using SkiaSharp;

namespace BatchTableRecognition.Tests.Recognition;

public sealed class PdfAndAuditTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pdf-audit-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>A PDF with one page per drawn image, each drawn to fill an A4 page.</summary>
    internal static string MakePdf(string path, params Mat[] pages)
    {
        using (var stream = File.Create(path))
        using (var document = SKDocument.CreatePdf(stream))
            foreach (var page in pages)
            {
                using var bitmap = SKBitmap.Decode(page.Png());
                // 595 by 842 points is A4. The image is drawn 555 points wide from (20, 20), with
                // its height scaled to keep its aspect ratio.
                var canvas = document.BeginPage(595, 842);
                canvas.DrawBitmap(bitmap, new SKRect(20, 20, 575, 20 + 555f * bitmap.Height / bitmap.Width));
                document.EndPage();
                // MakePdf disposes every Mat it is given, so callers hand over images they no
                // longer need.
                page.Dispose();
            }
        return path;
    }

    [Fact]
    public async Task A_pdf_becomes_one_page_image_per_page_and_other_inputs_pass_through()
    {
        var pdf = MakePdf(Path.Combine(_root, "two pages.pdf"), TestImages.DrawTable([["A", "B"], ["1", "2"]]), TestImages.DrawText("Page two"));
        var broken = Path.Combine(_root, "broken.pdf");
        File.WriteAllText(broken, "not a pdf");
        // scan.png is never written; it is expected to pass through by its path alone.
        var image = Path.Combine(_root, "scan.png");

        var result = await PdfRasterizationService.ExpandAsync([pdf, broken, image]);

        Assert.Equal([(pdf, 1), (pdf, 2), (image, (int?)null)], result.Files.Select(f => (f.SourcePath, f.SourcePageNumber)));
        try
        {
            using var first = Cv2.ImRead(result.Files[0].ImagePath);
            // 300 DPI: an A4 page is about 2480 pixels wide.
            Assert.InRange(first.Width, 2400, 2560);
        }
        finally
        {
            // Only the rendered page images are deleted, because the passed-through path is not
            // one of the service's outputs.
            foreach (var file in result.Files.Where(f => f.SourcePageNumber is not null)) File.Delete(file.ImagePath);
        }
        Assert.Equal(broken, Assert.Single(result.Failures).SourcePath);
    }
}
