/*
 * Turns a list of input files into a flat list of images for recognition: non-PDF paths pass
 * through unchanged with no page number, while each PDF is rendered page by page to PNG files at
 * cache paths. Errors in one PDF are collected as localized failures so the rest of the batch goes
 * on, while cancellation aborts the whole expansion. A PDF adds all of its pages or none, because
 * pages already written are deleted when rendering fails.
 */
using BatchTableRecognition.Helpers;
using PDFtoImage;
using PDFtoImage.Exceptions;

namespace BatchTableRecognition.Services;

internal static class PdfRasterizationService
{
    /// <summary>
    /// At 300 DPI a page 8.5 inches wide renders 2550 pixels wide.
    /// </summary>
    private const int RenderDpi = 300;

    internal static bool IsPdf(string path)
        => string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

    internal static async Task<PdfRasterizationResult> ExpandAsync(
        IEnumerable<string> inputPaths,
        IProgress<PdfRasterizationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        List<RasterizedInput> files = [];
        List<PdfImportFailure> failures = [];

        foreach (string inputPath in inputPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Paths are made absolute first, so entries and failure records hold full paths.
            string fullPath = Path.GetFullPath(inputPath);
            if (!IsPdf(fullPath))
            {
                files.Add(new(fullPath, Path.GetFileName(fullPath), fullPath, null));
                continue;
            }

            try
            {
                files.AddRange(await RasterizePdfAsync(fullPath, progress, cancellationToken));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (PdfPasswordProtectedException)
            {
                failures.Add(new(fullPath, BatchTableRecognition.Localization.LocalizationService.Current["Ui.PdfRasterizationService.ExpandAsync.Text01"]));
            }
            catch (PdfCannotOpenFileException)
            {
                failures.Add(new(fullPath, BatchTableRecognition.Localization.LocalizationService.Current["Ui.PdfRasterizationService.ExpandAsync.Text02"]));
            }
            catch (Exception ex)
            {
                failures.Add(new(fullPath, BatchTableRecognition.Localization.LocalizationService.Current.Format("Ui.PdfRasterizationService.ExpandAsync.Text03", ("p0", ex.Message))));
            }
        }

        return new(files, failures);
    }

    private static Task<IReadOnlyList<RasterizedInput>> RasterizePdfAsync(
        string pdfPath,
        IProgress<PdfRasterizationProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Rendering runs on the thread pool; a token that is already cancelled keeps the work from
        // starting.
        return Task.Run<IReadOnlyList<RasterizedInput>>(() =>
        {
            List<string> outputPaths = [];
            List<RasterizedInput> inputs = [];
            try
            {
                using FileStream pdf = File.OpenRead(pdfPath);
                // leaveOpen keeps the one stream usable for the page count and for every page
                // render.
                int pageCount = Conversion.GetPageCount(pdf, leaveOpen: true);
                if (pageCount <= 0)
                    throw new InvalidDataException(BatchTableRecognition.Localization.LocalizationService.Current["Ui.PdfRasterizationService.RasterizePdfAsync.Text01"]);

                // Progress starts at 0 of the page count before any rendering, then each finished
                // page reports its one-based number.
                progress?.Report(new(pdfPath, 0, pageCount, BatchTableRecognition.Localization.LocalizationService.Current.Format("Ui.PdfRasterizationService.RasterizePdfAsync.Text02", ("p0", pageCount))));
                RenderOptions options = new()
                {
                    Dpi = RenderDpi,
                    WithAnnotations = true,
                    WithFormFill = true,
                    UseTiling = true
                };

                string sourceName = Path.GetFileName(pdfPath);
                for (int index = 0; index < pageCount; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Page numbers are one-based both in the cache path request and in the entry,
                    // which keeps the PDF path as its source.
                    string outputPath = CachePathProvider.CreatePdfPagePath(pdfPath, index + 1);
                    Conversion.SavePng(outputPath, pdf, index, leaveOpen: true, options: options);
                    outputPaths.Add(outputPath);
                    inputs.Add(new(outputPath, BatchTableRecognition.Localization.LocalizationService.Current.Format("Ui.PdfRasterizationService.RasterizePdfAsync.Text03", ("p0", sourceName), ("p1", index + 1)), pdfPath, index + 1));
                    progress?.Report(new(pdfPath, index + 1, pageCount, BatchTableRecognition.Localization.LocalizationService.Current.Format("Ui.PdfRasterizationService.RasterizePdfAsync.Text04", ("p0", index + 1), ("p1", pageCount))));
                }
                return inputs;
            }
            catch
            {
                // Any failure, cancellation included, removes the pages rendered so far before
                // rethrowing; a failed delete does not hide the original exception.
                foreach (string outputPath in outputPaths)
                {
                    try { File.Delete(outputPath); } catch { /* ignore cleanup errors */ }
                }
                throw;
            }
        }, cancellationToken);
    }
}
