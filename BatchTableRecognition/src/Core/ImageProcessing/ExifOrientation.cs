/*
 * Reads the EXIF Orientation value from a JPEG or bare TIFF file and applies the matching flip,
 * rotation or transpose to an OpenCV image. Read checks the first two bytes of the file. A JPEG is
 * walked marker by marker to its Exif APP1 segment, while a TIFF header starts at offset 0; in
 * both cases the first IFD is scanned for tag 0x0112. A missing file, unknown format, truncated
 * data, exception or out-of-range value yields Normal. TryApply turns the value into a new Mat, or
 * returns null when nothing changes.
 */
using OpenCvSharp;

namespace BatchTableRecognition.Core.ImageProcessing;

/// <summary>
/// 读取 EXIF Orientation（1-8），并提供对应 OpenCV 显示矫正。
/// </summary>
public static class ExifOrientation
{
    public const int Normal = 1;
    private const int OrientationTag = 0x0112;

    public static int Read(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return Normal;
        try
        {
            // FileShare.ReadWrite lets the file be opened even while another handle has it open
            // for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var br = new BinaryReader(fs);
            return Read(br);
        }
#pragma warning disable CA1031
        catch (Exception)
        {
            return Normal;
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// Expects the stream to be at position 0, so the first two bytes are the file signature.
    /// </summary>
    private static int Read(BinaryReader reader)
    {
        var header = reader.ReadBytes(2);
        if (header.Length < 2) return Normal;

        long tiffStart;
        if (header[0] == 0xFF && header[1] == 0xD8)
        {
            tiffStart = FindExifTiffOffset(reader);
        }
        else if (IsTiffByteOrder(header))
        {
            tiffStart = 0;
        }
        else
        {
            return Normal;
        }

        return tiffStart < 0 ? Normal : ReadOrientationFromTiff(reader, tiffStart);
    }

    private static bool IsTiffByteOrder(byte[] header)
    {
        return (header[0] == (byte)'I' && header[1] == (byte)'I') ||
               (header[0] == (byte)'M' && header[1] == (byte)'M');
    }

    /// <summary>
    /// Walks the JPEG segments after the start marker and returns the stream offset of the TIFF
    /// header inside the Exif segment. It returns -1 when no such segment appears before
    /// start-of-scan, end-of-image or a malformed length.
    /// </summary>
    private static long FindExifTiffOffset(BinaryReader reader)
    {
        var stream = reader.BaseStream;
        while (stream.Position < stream.Length)
        {
            var marker = ReadMarker(reader);
            if (marker < 0) break;
            // These markers carry no length field, so the loop moves straight on to the next
            // marker.
            if (marker == 0xD8 || marker == 0x01) continue;
            if (marker >= 0xD0 && marker <= 0xD7) continue;
            if (marker == 0xD9 || marker == 0xDA) break;

            // Segment lengths are big-endian and include their own two bytes, which is why 2 is
            // subtracted when computing the end.
            int segmentLength = ReadUInt16BigEndian(reader);
            if (segmentLength < 2) break;

            long segmentStart = stream.Position;
            long segmentEnd = segmentStart + segmentLength - 2L;
            if (segmentEnd > stream.Length) break;

            // A length of at least 8 ensures the six-byte "Exif\0\0" prefix lies within the
            // segment. The TIFF header follows right after that prefix.
            if (marker == 0xE1 && segmentLength >= 8)
            {
                var exifHeader = reader.ReadBytes(6);
                if (exifHeader.Length == 6 &&
                    exifHeader[0] == (byte)'E' &&
                    exifHeader[1] == (byte)'x' &&
                    exifHeader[2] == (byte)'i' &&
                    exifHeader[3] == (byte)'f' &&
                    exifHeader[4] == 0 &&
                    exifHeader[5] == 0)
                {
                    return segmentStart + 6L;
                }
            }

            // A segment that does not match is skipped by seeking to its end, however much of it
            // was read.
            stream.Position = segmentEnd;
        }

        return -1;
    }

    /// <summary>
    /// Returns -1 unless the next byte is 0xFF. Repeated 0xFF fill bytes are skipped, so the value
    /// returned is the marker code.
    /// </summary>
    private static int ReadMarker(BinaryReader reader)
    {
        var stream = reader.BaseStream;
        int b = stream.ReadByte();
        if (b != 0xFF) return -1;

        int marker = stream.ReadByte();
        while (marker == 0xFF && stream.Position < stream.Length)
            marker = stream.ReadByte();
        return marker;
    }

    /// <summary>
    /// All offsets inside the TIFF block are relative to tiffStart.
    /// </summary>
    private static int ReadOrientationFromTiff(BinaryReader reader, long tiffStart)
    {
        var stream = reader.BaseStream;
        stream.Position = tiffStart;

        var byteOrder = reader.ReadBytes(2);
        if (byteOrder.Length < 2) return Normal;

        bool littleEndian = byteOrder[0] == (byte)'I';
        if (!littleEndian && byteOrder[0] != (byte)'M') return Normal;

        // A TIFF header must carry the magic value 42 in the declared byte order.
        int magic = ReadUInt16(reader, littleEndian);
        if (magic != 0x2A) return Normal;

        uint ifd0Relative = ReadUInt32(reader, littleEndian);
        long ifdOffset = tiffStart + ifd0Relative;
        // A short read gives 0 here and is rejected the same way as an empty offset. The IFD must
        // also have room for its 2-byte entry count.
        if (ifd0Relative == 0 || ifdOffset + 2 > stream.Length) return Normal;

        stream.Position = ifdOffset;
        int entryCount = ReadUInt16(reader, littleEndian);
        // Each entry is 12 bytes: tag, type, count and value. Only the first IFD is searched, and
        // the first orientation tag found is returned.
        for (int i = 0; i < entryCount; i++)
        {
            if (stream.Position + 12 > stream.Length) return Normal;

            int tag = ReadUInt16(reader, littleEndian);
            _ = ReadUInt16(reader, littleEndian); // type
            _ = ReadUInt32(reader, littleEndian); // count
            uint valueOrOffset = ReadUInt32(reader, littleEndian);

            if (tag != OrientationTag) continue;

            // SHORT 单值位于 4 字节值域的前 2 字节，按字节序取对应的 16 位
            int orientation = littleEndian
                ? (int)(valueOrOffset & 0xFFFF)
                : (int)(valueOrOffset >> 16);
            // Values outside the defined range 1 to 8 are treated as Normal.
            if (orientation < 1 || orientation > 8) return Normal;
            return orientation;
        }

        return Normal;
    }

    /// <summary>
    /// A short read returns 0, which the callers reject as an invalid value.
    /// </summary>
    private static int ReadUInt16(BinaryReader reader, bool littleEndian)
    {
        var bytes = reader.ReadBytes(2);
        if (bytes.Length < 2) return 0;
        return littleEndian
            ? bytes[0] | (bytes[1] << 8)
            : (bytes[0] << 8) | bytes[1];
    }

    private static int ReadUInt16BigEndian(BinaryReader reader) => ReadUInt16(reader, false);

    private static uint ReadUInt32(BinaryReader reader, bool littleEndian)
    {
        var bytes = reader.ReadBytes(4);
        if (bytes.Length < 4) return 0;
        return littleEndian
            ? (uint)(bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24))
            : (uint)((bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3]);
    }

    /// <summary>
    /// 将 EXIF 方向施加到 IMREAD_UNCHANGED 图像上；返回 null 表示无需处理（Normal 或失败）。
    /// 支持 1 通道灰度、3 通道 BGR、4 通道 BGRA 等非连续 Mat。
    /// </summary>
    public static Mat? TryApply(Mat src, int orientation)
    {
        // A non-null result is a newly allocated Mat that the caller owns. Orientation values
        // outside 2 to 8 also give null.
        if (src == null || src.Empty()) return null;

        return orientation switch
        {
            Normal => null,
            // 2/4：水平翻转 / 垂直翻转
            2 => Flip(src, FlipMode.Y),
            4 => Flip(src, FlipMode.X),
            // 3/6/8：旋转
            3 => Rotate(src, RotateFlags.Rotate180),
            6 => Rotate(src, RotateFlags.Rotate90Clockwise),
            8 => Rotate(src, RotateFlags.Rotate90Counterclockwise),
            // 5：转置；7：转置后旋转 180 度
            5 => Transpose(src),
            7 => Rotate(Transpose(src), RotateFlags.Rotate180),
            _ => null
        };
    }

    /// <summary>
    /// Each helper writes into a fresh destination Mat, so src itself is left as it is.
    /// </summary>
    private static Mat Flip(Mat src, FlipMode mode)
    {
        var dst = new Mat();
        Cv2.Flip(src, dst, mode);
        return dst;
    }

    private static Mat Rotate(Mat src, RotateFlags flags)
    {
        var dst = new Mat();
        Cv2.Rotate(src, dst, flags);
        return dst;
    }

    private static Mat Transpose(Mat src)
    {
        var dst = new Mat();
        Cv2.Transpose(src, dst);
        return dst;
    }
}
