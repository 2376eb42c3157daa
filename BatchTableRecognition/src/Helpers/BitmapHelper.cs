/*
 * Loads image files into WPF bitmaps that show upright, and converts or rotates bitmaps for
 * display. LoadThumbnail and LoadImage both read the whole file up front and pass its orientation
 * code from ExifOrientation.Read to ApplyOrientation. ApplyOrientation wraps the bitmap in a
 * TransformedBitmap only when a flip or rotation is needed, and the loaders freeze the result.
 * RotateQuarterTurn applies quarter turns on request, and MatToBitmapImage turns an OpenCV Mat
 * into a frozen BitmapImage through an in-memory PNG.
 */
using System;
using System.Windows.Media.Imaging;
using BatchTableRecognition.Core.ImageProcessing;
using OpenCvSharp;

namespace BatchTableRecognition.Helpers;

internal class BitmapHelper
{
    /// <summary>
    /// 加载用于文件列表缩略图的 BitmapImage。
    /// </summary>
    internal static BitmapSource LoadThumbnail(string path)
    {
        var src = new BitmapImage();
        src.BeginInit();
        src.UriSource = new Uri(path);
        // The decode width is applied before orientation, so a 4000×3000 photo with orientation 6
        // decodes to 200×150 and the rotation then makes it 150×200.
        src.DecodePixelWidth = 200;
        src.CacheOption = BitmapCacheOption.OnLoad;
        src.EndInit();
        src.Freeze();
        var oriented = ApplyOrientation(src, ExifOrientation.Read(path));
        // src was frozen above, so only a newly created TransformedBitmap still needs freezing
        // here.
        if (!ReferenceEquals(oriented, src) && oriented is System.Windows.Freezable fr && fr.CanFreeze)
        {
            fr.Freeze();
        }
        return oriented;
    }

    private static BitmapSource ApplyOrientation(BitmapSource source, int orientation)
    {
        double w = source.PixelWidth;
        double h = source.PixelHeight;
        // Cases follow the EXIF orientation tag: 2 and 4 mirror, 3, 6 and 8 rotate, and 5 and 7
        // combine a mirror with a quarter turn; 1 and any unknown value return the source
        // unchanged.
        System.Windows.Media.Transform? t = orientation switch
        {
            2 => new System.Windows.Media.ScaleTransform(-1, 1, w / 2, h / 2),
            3 => new System.Windows.Media.RotateTransform(180, w / 2, h / 2),
            4 => new System.Windows.Media.ScaleTransform(1, -1, w / 2, h / 2),
            5 => new System.Windows.Media.MatrixTransform(0, 1, 1, 0, 0, 0),
            6 => new System.Windows.Media.RotateTransform(90, w / 2, h / 2),
            7 => new System.Windows.Media.MatrixTransform(0, -1, -1, 0, h, w),
            8 => new System.Windows.Media.RotateTransform(270, w / 2, h / 2),
            _ => null
        };
        return t is null ? source : new System.Windows.Media.Imaging.TransformedBitmap(source, t);
    }

    internal static BitmapSource LoadImage(string filePath)
    {
        var b = new BitmapImage();
        b.BeginInit();
        b.UriSource = new Uri(filePath);
        b.CacheOption = BitmapCacheOption.OnLoad;
        b.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        b.EndInit();
        var oriented = ApplyOrientation(b, ExifOrientation.Read(filePath));
        if (oriented is System.Windows.Freezable fr && fr.CanFreeze) fr.Freeze();
        return oriented;
    }

    /// <summary>
    /// 将 BitmapSource 绕中心旋转 90°×N（N 为 quarterTurns，顺时针）。返回新 Freeze 图像。
    /// N 为 4 的倍数时直接返回原图。
    /// </summary>
    internal static BitmapSource RotateQuarterTurn(BitmapSource source, int clockwiseQuarterTurns)
    {
        // Normalises any integer, negatives included, to 0–3: -1 gives 3 (270°) and 5 gives 1
        // (90°).
        int n = ((clockwiseQuarterTurns % 4) + 4) % 4;
        // The same instance comes back, in whatever frozen state it had.
        if (n == 0) return source;
        var tb = new System.Windows.Media.Imaging.TransformedBitmap(source,
            new System.Windows.Media.RotateTransform(n * 90));
        tb.Freeze();
        return tb;
    }

    internal static BitmapImage MatToBitmapImage(Mat mat)
    {
        using var ms = mat.ToMemoryStream(".png");
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the stream when the method
        // returns leaves the bitmap intact.
        bitmap.StreamSource = ms;
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
