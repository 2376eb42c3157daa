using System.Windows.Media.Imaging;
using BatchTableRecognition.Helpers;
using OpenCvSharp;

namespace BatchTableRecognition.Core.Extensions;

public static class MatExtensions
{
    /// <summary>
    /// A frozen, lossless copy of the Mat for display.
    /// </summary>
    public static BitmapImage MatToBitmapImage(this Mat mat) => BitmapHelper.MatToBitmapImage(mat);
}
