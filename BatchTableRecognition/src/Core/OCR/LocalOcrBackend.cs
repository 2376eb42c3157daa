/*
 * Runs RapidOCR locally in two modes: full detection plus recognition on a whole image, or
 * recognition alone on an image that already is one text line. Both model sets load lazily on
 * first use, and one semaphore serializes every inference and initialization, so the shared
 * instances never serve two calls at once. Detected blocks become words with integer boxes clamped
 * to the image and an average character confidence. Unexpected failures in full recognition are
 * wrapped as server-category engine errors carrying the innermost exception message.
 */
using BatchTableRecognition.Models;
using OpenCvSharp;
using RapidOcrNet;
using SkiaSharp;
using System.IO;

namespace BatchTableRecognition.Core.OCR;

internal sealed class LocalOcrBackend : ILocalOcrBackend
{
    // RapidOCR 的检测与识别内部缓存不是并发安全的，
    // 同一实例内串行化推理以避免损坏其内部缓冲。
    private readonly SemaphoreSlim _inferenceGate = new(1, 1);
    /// <summary>
    /// Full detection pipeline, created by EnsureInitialized on first use while the gate is held.
    /// </summary>
    private RapidOcr? _ocr;
    /// <summary>
    /// Recognition-only model for single lines, created on the first line request while the gate is
    /// held and reused afterwards.
    /// </summary>
    private TextRecognizer? _lineRecognizer;
    private bool _disposed;

    public async Task<List<OcrWord>> RecognizeWithBoxAsync(byte[] imageBytes, CancellationToken cancellationToken, IProgress<OcrRecognitionProgress>? progress = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Null or empty input fails as an image error before the gate is taken.
        if (imageBytes is not { Length: > 0 })
            throw new OcrEngineException(OcrErrorCategory.Image, Localization.LocalizationService.Current["Ui.LocalOcrBackend.RecognizeWithBoxAsync.Text01"]);
        // Decoding happens outside the gate, so an unreadable image fails without waiting behind
        // other inferences.
        using var bitmap = SKBitmap.Decode(imageBytes);
        if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0)
            throw new OcrEngineException(OcrErrorCategory.Image, Localization.LocalizationService.Current["Ui.LocalOcrBackend.RecognizeWithBoxAsync.Text02"]);
        await _inferenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureInitialized();
            // Stage 0 with zero counts marks the start; detection then reports stage 1 with its
            // current and total counts.
            progress?.Report(new OcrRecognitionProgress(0, 0, 0));
            var detectionProgress = new InlineProgress<(int Current, int Total)>(value =>
                progress?.Report(new OcrRecognitionProgress(1, value.Current, value.Total)));
            // RapidOCR 不支持并发调用；使用 V6 Small ONNX 资源。
            var result = await _ocr!.DetectAsync(bitmap, RapidOcrOptions.PPOCRv6, detectionProgress, cancellationToken).ConfigureAwait(false);
            // Blocks with blank text or no box points are dropped, since no usable box can be
            // derived for them.
            return result.TextBlocks
                .Where(block => !string.IsNullOrWhiteSpace(block.Text) && block.BoxPoints is { Length: > 0 })
                .Select(block => ToOcrWord(block, bitmap.Width, bitmap.Height))
                .ToList();
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unwrapped, so callers see it as cancellation and not as
            // an engine failure.
            throw;
        }
        catch (OcrEngineException)
        {
            // Errors that already carry a category keep it instead of being rewrapped as server
            // errors.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure becomes a server-category error built from the innermost
            // exception's message.
            throw new OcrEngineException(OcrErrorCategory.Server, Localization.LocalizationService.Current.Format("Ui.LocalOcrBackend.RecognizeWithBoxAsync.Text03", ("p0", GetInnermostMessage(ex))), null, true, ex);
        }
        finally
        {
            _inferenceGate.Release();
        }
    }


    public async Task<List<OcrWord>> RecognizeLineAsync(byte[] imageBytes, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var bitmap = SKBitmap.Decode(imageBytes);
        // Unlike full recognition, an undecodable image here yields an empty list instead of an
        // error.
        if (bitmap is null) return new List<OcrWord>();
        await _inferenceGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The work runs on a thread-pool thread while the gate is held, so the lazy creation
            // below needs no further locking.
            return await Task.Run(() =>
            {
                // 短行图像只走 V6 Small 识别头，不经过检测；同一共享实例必须串行。
                if (_lineRecognizer is null)
                {
                    var recognizer = new TextRecognizer();
                    try
                    {
                        recognizer.InitModel(GetModelPath("PP-OCRv6_rec_small.onnx"), GetModelPath("ppocrv6_small_dict.txt"), 1);
                    }
                    catch
                    {
                        // A recognizer that failed to load is disposed and not stored, so the next
                        // call tries again.
                        recognizer.Dispose();
                        throw;
                    }
                    _lineRecognizer = recognizer;
                }
                var line = _lineRecognizer.GetTextLine(bitmap, token);
                var text = string.Concat(line.Chars ?? []).Trim();
                // Missing text or missing character scores yields an empty list, so callers never
                // get a word without a confidence.
                if (string.IsNullOrEmpty(text) || line.CharScores is not { Length: > 0 })
                    return new List<OcrWord>();
                return new List<OcrWord>
                {
                    // 局部补行图像本身就是行，不能丢弃识别头返回的运行时置信度。
                    // 识别器本身不输出检测框，用整张图像尺寸作为该行的框。
                    new OcrWord
                    {
                        // Character scores of 0.98 and 0.82 give a Confidence of 0.90 and a
                        // MinConfidence of 0.82.
                        Text = text,
                        BoundingBox = new Rect(0, 0, bitmap.Width, bitmap.Height),
                        HasConfidence = true,
                        Confidence = line.CharScores.Average(),
                        MinConfidence = line.CharScores.Min()
                    }
                };
            }, token).ConfigureAwait(false);
        }
        finally
        {
            _inferenceGate.Release();
        }
    }

    private static string GetModelPath(string fileName)
        => Path.Combine(AppContext.BaseDirectory, "models", "v6", fileName);

    /// <summary>
    /// The classifier model comes from the v5 folder, while detection, recognition and keys come
    /// from v6.
    /// </summary>
    private static string GetClassifierPath()
        => Path.Combine(AppContext.BaseDirectory, "models", "v5", "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx");

    public async Task<OcrTestResult> TestAsync(CancellationToken cancellationToken)
    {
        await _inferenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureInitialized();
            // A blank 96 by 48 white image only shows that the models load and detection runs; the
            // result is discarded, and success does not depend on finding text.
            using var bitmap = new SKBitmap(96, 48, isOpaque: false);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);
            }
            await _ocr!.DetectAsync(bitmap, RapidOcrOptions.PPOCRv6, null, cancellationToken).ConfigureAwait(false);
            return OcrTestResult.Success(Localization.LocalizationService.Current["Ui.LocalOcrBackend.TestAsync.Text01"]);
        }
        finally
        {
            _inferenceGate.Release();
        }
    }

    private void EnsureInitialized()
    {
        // Called only while the gate is held, so this check and the creation below cannot race.
        if (_ocr is not null) return;
        var modelSet = RapidOcrModelSet.PPOCRv6Small with
        {
            DetModelPath = GetModelPath("PP-OCRv6_det_small.onnx"), ClsModelPath = GetClassifierPath(), RecModelPath = GetModelPath("PP-OCRv6_rec_small.onnx"),
            KeysPath = GetModelPath("ppocrv6_small_dict.txt")
        };
        var ocr = new RapidOcr();
        try
        {
            ocr.InitModels(modelSet, 0);
            // Stored only after loading succeeds; on failure the instance is disposed and a later
            // call retries.
            _ocr = ocr;
        }
        catch
        {
            ocr.Dispose();
            throw;
        }
    }

    private static OcrWord ToOcrWord(TextBlock block, int imageWidth, int imageHeight)
    {
        // Box points are floored and ceiled to whole pixels and clamped so the box stays inside
        // the image with at least one pixel of width and height; points with X from -2.3 to 50.4
        // on an image 50 wide give minX 0 and maxX 50.
        var minX = Math.Clamp((int)Math.Floor((double)block.BoxPoints.Min(point => point.X)), 0, imageWidth - 1);
        var minY = Math.Clamp((int)Math.Floor((double)block.BoxPoints.Min(point => point.Y)), 0, imageHeight - 1);
        var maxX = Math.Clamp((int)Math.Ceiling((double)block.BoxPoints.Max(point => point.X)), minX + 1, imageWidth);
        var maxY = Math.Clamp((int)Math.Ceiling((double)block.BoxPoints.Max(point => point.Y)), minY + 1, imageHeight);
        // Without character scores, the word gets a confidence of 0 and is flagged as having none.
        var hasConfidence = block.CharScores is { Length: > 0 };
        return new OcrWord
        {
            Text = block.Text.Trim(),
            BoundingBox = new Rect(minX, minY, maxX - minX, maxY - minY),
            Confidence = hasConfidence ? block.CharScores.Average(score => (double)score) : 0,
            HasConfidence = hasConfidence
        };
    }

    /// <summary>
    /// Walks down to the deepest InnerException and returns its message.
    /// </summary>
    private static string GetInnermostMessage(Exception ex)
    {
        while (ex.InnerException is not null) ex = ex.InnerException;
        return ex.Message;
    }

    public void Dispose()
    {
        // Calls after the first do nothing.
        if (_disposed) return;
        _disposed = true;
        _ocr?.Dispose();
        _lineRecognizer?.Dispose();
        _inferenceGate.Dispose();
    }
}
