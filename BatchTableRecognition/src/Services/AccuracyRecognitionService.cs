using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Core.OCR.Accuracy;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Services;

/// <summary>
/// The accuracy pass for a recognition that has no engine access of a batch run (e.g. the template
/// preview): the primary engine re-reads doubtful cells; other providers, having no access to
/// resolve them through, are reported as unavailable. Null when accuracy checks are off.
/// </summary>
public static class AccuracyRecognitionService
{
    public static async Task<AccuracyRunReport?> RunAsync(Mat image, ComplexTableGrid grid, IOcrEngine engine, AccuracyOptions options, CancellationToken token)
        => await AccuracyCoordinator.RunAsync(image, grid, engine, options, token);
}
