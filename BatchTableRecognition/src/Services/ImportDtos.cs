/*
 * Immutable records that carry PDF rasterization output: rendered page images with source and
 * optional page number, per-file failures with reasons, and progress reports.
 */
namespace BatchTableRecognition.Services;

internal sealed record RasterizedInput(string ImagePath, string DisplayName, string SourcePath, int? SourcePageNumber);

internal sealed record PdfImportFailure(string SourcePath, string Reason);

internal sealed record PdfRasterizationResult(IReadOnlyList<RasterizedInput> Files, IReadOnlyList<PdfImportFailure> Failures);

internal sealed record PdfRasterizationProgress(string SourcePath, int CurrentPage, int TotalPages, string Message);
