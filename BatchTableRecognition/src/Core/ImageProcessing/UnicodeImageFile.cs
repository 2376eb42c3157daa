/*
 * Reads and writes images by moving whole files as bytes through System.IO while OpenCV only
 * decodes or encodes memory buffers.
 */
using System.IO;
using OpenCvSharp;

namespace BatchTableRecognition.Core.ImageProcessing;

/// <summary>
/// OpenCvSharp 的 imread/imwrite 底层使用 fopen，在 Windows 上不能直接
/// 处理包含中文的绝对路径。这里显式使用跨平台字节读写，并让 OpenCV 只
/// 处理内存缓冲区。
/// </summary>
public static class UnicodeImageFile
{
    public static Mat Read(string path, ImreadModes mode)
    {
        var data = File.ReadAllBytes(path);
        return Cv2.ImDecode(data, mode);
    }

    public static void Write(string path, Mat image)
    {
        // The extension, including its dot such as ".png", picks the encoder format, so a path
        // without one is rejected before encoding.
        var extension = Path.GetExtension(path);
        if (string.IsNullOrEmpty(extension))
        {
            throw new ArgumentException("An image extension is required.", nameof(path));
        }

        if (!Cv2.ImEncode(extension, image, out var data))
        {
            throw new IOException("Unable to encode the image.");
        }

        File.WriteAllBytes(path, data);
    }
}
