/*
 * Records a cell crop and its placement inside a composed sheet image. The sheet owns that image
 * and releases it on Dispose.
 */
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR.Accuracy;

public sealed record AccuracyCrop(string CellId, Rect Source);

public sealed record AccuracySlot(string CellId, Rect Source, Rect Content, double ScaleX, double ScaleY);

public sealed class AccuracySheet : IDisposable
{
    public AccuracySheet(Mat image, IReadOnlyList<AccuracySlot> slots)
    {
        Image = image;
        Slots = slots;
    }

    public Mat Image { get; }

    public IReadOnlyList<AccuracySlot> Slots { get; }

    public void Dispose()
    {
        Image.Dispose();
    }
}
