/*
 * Loads table images off the UI thread, deskews and perspective-corrects them, then chooses table
 * grid structures by comparing several detectors. LoadAndCorrectAsync records each image whose
 * perspective was already corrected during deskewing in a static weak table. ChoosePhotoCandidate
 * later checks that table to rerun detection in photo-recovery mode. Detection runs the
 * long-column panel detector first, then the traditional grid detector. It calls the
 * structure-model fallback only when the primary result is weak, and compares an accepted fallback
 * against a ruled-line pass. GetComplexTableGridAsync reduces the list to the grid with the most
 * cells.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using BatchTableRecognition.Core.ImageProcessing;
using BatchTableRecognition.Helpers;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services.Interfaces;
using OpenCvSharp;

namespace BatchTableRecognition.Services;

public class ImageService : IImageService
{
    private readonly ITableStructureFallbackRecognizer _fallbackRecognizer;
    /// <summary>
    /// Keys are matched by Mat reference, so only the exact instance returned by
    /// LoadAndCorrectAsync is found, not a clone. Entries go away when the Mat is collected, and
    /// the stored object is only a presence marker.
    /// </summary>
    private static readonly ConditionalWeakTable<Mat, object> CorrectedPhotos = [];

    public ImageService(ITableStructureFallbackRecognizer? fallbackRecognizer = null)
    {
        // Without an injected recognizer, the shared structure-model recognizer is used.
        _fallbackRecognizer = fallbackRecognizer ?? SlanetPlusTableStructureRecognizer.Shared;
    }

    public async Task<Mat> LoadAndCorrectAsync(string path)
    {
        // 在线程池而不是 UI 线程上执行:OpenCV 的 resize、模糊、匹配模板、结构化宽线
        // 检测和透视校正全都是 CPU 密集型。
        return await Task.Run(() =>
        {
            var debugPrefix = CachePathProvider.CreateDebugPrefix(path);
            var result = TableSkewCorrection.CorrectTableSkew(path, debugPrefix);
            using var deskewedImage = result.Image;
            // The deskewed image is disposed when the task ends, so an already-corrected image is
            // cloned to outlive it. Only that clone is marked in CorrectedPhotos; images corrected
            // here are not marked.
            var correctedImage = result.PerspectiveCorrected
                ? deskewedImage.Clone()
                : TablePerspectiveCorrection.PerspectiveCorrection(deskewedImage, debugPrefix);
            // 已做过透视校正的照片记录在弱引用表中，供候选选择时在原图上再检测一次。
            if (result.PerspectiveCorrected)
                CorrectedPhotos.Add(correctedImage, new object());

            return correctedImage;
        });
    }

    /// <summary>
    /// 返回单元格最多的一个复杂表格结构。
    /// </summary>
    public async Task<ComplexTableGrid> GetComplexTableGridAsync(Mat src)
    {
        var grids = await GetComplexTableGridsAsync(src);
        if (grids.Count == 0)
            return new ComplexTableGrid();

        // OrderByDescending is stable, so on equal cell counts the grid the detector listed first
        // wins.
        var best = grids
            .OrderByDescending(grid => grid.Cells.Count)
            .First();
        // The appended warning carries the total grid count so the caller knows other tables were
        // dropped.
        if (grids.Count > 1)
            best.StructureWarnings = best.StructureWarnings.Append(
                LocalizationService.Current.Format("Ui.ImageService.GetComplexTableGridAsync.Text01", ("p0", grids.Count))).ToArray();
        return best;
    }

    /// <summary>
    /// 返回图像中检测到的全部复杂表格结构。
    /// </summary>
    public async Task<IReadOnlyList<ComplexTableGrid>> GetComplexTableGridsAsync(Mat src)
    {
        // A null or empty image yields an empty list rather than an exception.
        if (src is null || src.Empty())
            return Array.Empty<ComplexTableGrid>();

        // 先尝试长列面板检测；检测到时直接使用它的结果。
        try
        {
            // A failure here is only logged as a warning, and detection falls through to the
            // traditional grid detector.
            var longColumnGrid = await Task.Run(() => LongColumnPanelDetector.TryDetect(src));
            if (longColumnGrid is not null)
                return [longColumnGrid];
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(LocalizationService.Current.Format("Ui.ImageService.GetComplexTableGridsAsync.Text01", ("p0", ex.Message)));
        }

        var primary = await Task.Run(() => src is null || src.Empty()
            ? Array.Empty<ComplexTableGrid>()
            : TableStructureDetector.DetectGrids(src, false, false));
        // Several grids are returned as they are, with no fallback or photo re-check.
        if (primary.Count > 1)
            return primary;

        var primaryGrid = primary.FirstOrDefault() ?? new ComplexTableGrid();
        // A primary grid of two or more cells that is not flagged for fallback is kept, though it
        // may still be swapped for a photo-recovery result.
        if (primaryGrid.Cells.Count >= 2 && !primaryGrid.ShouldTryStructureFallback)
            return ChoosePhotoCandidate(src, primary);

        if (!_fallbackRecognizer.IsAvailable)
        {
            // 传统网格已给出有限结构时仍返回它；
            // 仅在传统网格没有候选结构时才把缺模型视为失败。
            if (primaryGrid.Cells.Count >= 2)
                return ChoosePhotoCandidate(src, primary);

            // The missing model is fatal only when the primary grid has fewer than two cells; the
            // inner exception is written to diagnostics and wrapped.
            var missing = new FileNotFoundException("The table structure model is unavailable.");
            RecognitionDiagnostics.Write("structure-model-missing", missing);
            throw new InvalidOperationException(LocalizationService.Current["Recognition.StructureModelMissing"], missing);
        }
        ComplexTableGrid? fallback;
        try
        {
            fallback = await _fallbackRecognizer.RecognizeAsync(src);
        }
        catch (Exception ex)
        {
            RecognitionDiagnostics.Write("structure-inference-failed", ex);
            Trace.TraceWarning(LocalizationService.Current.Format("Ui.ImageService.GetComplexTableGridsAsync.Text02", ("p0", ex.Message)));
            // An inference failure is rethrown only when there is no usable primary grid. The
            // message depends on whether a native library failed to load; otherwise the primary
            // result is used.
            if (primaryGrid.Cells.Count < 2)
                throw new InvalidOperationException(LocalizationService.Current[RecognitionDiagnostics.IsNativeLoadFailure(ex) ? "Recognition.StructureNativeLoadFailed" : "Recognition.StructureInferenceFailed"], ex);
            fallback = null;
        }

        if (fallback is null || fallback.Cells.Count == 0)
            return ChoosePhotoCandidate(src, primary);

        var fallbackQuality = TableStructureQualityEvaluator.Evaluate(fallback, src.Size());
        // Confidence is capped by the quality score: own 0.9 with score 0.7 gives 0.7, and own 0
        // also gives 0.7.
        fallback.StructureConfidence = Math.Min(
            fallback.StructureConfidence > 0 ? fallback.StructureConfidence : fallbackQuality.Score,
            fallbackQuality.Score);
        fallback.StructureWarnings = fallback.StructureWarnings
            .Concat(fallbackQuality.Warnings)
            .Distinct()
            .ToArray();
        fallback.ShouldTryStructureFallback = fallbackQuality.ShouldTryFallback;

        // If either check rejects the fallback, the primary result is used.
        if (TableCandidateSelection.RejectOverlappingFallback(primaryGrid, fallback)
            || TableCandidateSelection.RejectImageContradictingFallback(src, primaryGrid, fallback))
        {
            return ChoosePhotoCandidate(src, primary);
        }

        // 结构模型候选被接受后，再运行一次线框提取，由两者比较决定是否改用线框结果。
        var ruled = TableStructureDetector.DetectGrids(src, false, true);
        // Only a single ruled-line grid can replace the fallback, and only when PreferRuled
        // favours it.
        if (ruled.Count == 1 && TableCandidateSelection.PreferRuled(src, fallback, ruled[0]))
            return ChoosePhotoCandidate(src, ruled);

        // 结构模型置信度明显更高，或传统网格没有可用单元格时，采用结构模型候选。
        var chooseFallback = fallback.StructureConfidence >= primaryGrid.StructureConfidence + 0.03
            || primaryGrid.Cells.Count < 2;
        IReadOnlyList<ComplexTableGrid> candidates = chooseFallback ? [fallback] : primary;
        return ChoosePhotoCandidate(src, candidates);
    }

    private static IReadOnlyList<ComplexTableGrid> ChoosePhotoCandidate(
        Mat? image,
        IReadOnlyList<ComplexTableGrid> original)
    {
        // Only images marked by LoadAndCorrectAsync get the photo-recovery re-check.
        if (image is null || image.Empty()
            || !CorrectedPhotos.TryGetValue(image, out _))
            return original;

        // 没有任何候选时，直接使用照片恢复模式检测的结果。
        if (original.Count == 0)
            return TableStructureDetector.DetectGrids(image, true, false);

        // 只有单个需要复核的候选才另用照片恢复模式检测。
        if (original.Count != 1 || !original[0].RequiresStructureReview)
            return original;

        var raw = TableStructureDetector.DetectGrids(image, true, false);
        if (raw.Count != 1)
            return original;

        var rawGrid = raw[0];
        var currentGrid = original[0];
        Trace.TraceInformation(LocalizationService.Current.Format("Ui.ImageService.ChoosePhotoCandidate.Text01", ("p0", currentGrid.Cells.Count), ("p1", currentGrid.StructureConfidence), ("p2", rawGrid.Cells.Count), ("p3", rawGrid.StructureConfidence)));

        // 置信度明显更高，或单元格明显更多且置信度相差不大时，采用照片恢复结果。
        if (rawGrid.StructureConfidence >= currentGrid.StructureConfidence + 0.03
            || (rawGrid.Cells.Count > currentGrid.Cells.Count * 1.2 && rawGrid.StructureConfidence >= currentGrid.StructureConfidence - 0.05))
            return raw;

        return original;
    }
}
