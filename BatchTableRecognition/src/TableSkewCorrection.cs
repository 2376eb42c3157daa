/*
 * Loads an image, applies its EXIF orientation and an optional paper perspective correction, then
 * estimates skew from long, near-horizontal Hough segments. It rotates the image by their median
 * angle onto an enlarged white canvas. CorrectTableSkew owns loading and the intermediates;
 * CalculateSkewAngle reduces the segments to one angle and RotateImage applies it. The result
 * carries a new image owned by the caller, together with the angle, the perspective flag and the
 * raw segments.
 */
using BatchTableRecognition.Core.ImageProcessing;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition
{
    /// <summary>
    /// 表格区域倾斜纠偏
    /// </summary>
    public class TableSkewCorrection
    {
        /// <summary>
        /// 表格区域倾斜纠偏容器
        /// </summary>
        public class DeskewResult
        {
            public required Mat Image { get; set; }
            public double Angle { get; set; }
            public bool PerspectiveCorrected { get; set; }
            /// <summary>
            /// The segments are in the coordinates of the image before rotation, not of Image.
            /// </summary>
            public required LineSegmentPoint[] Lines { get; set; }
        }

        /// <summary>
        /// 表格区域倾斜纠偏
        /// </summary>
        /// <param name="inputPath">输入图像路径</param>
        /// <param name="debugPath">调试路径（可选）</param>
        /// <returns></returns>
        public static DeskewResult CorrectTableSkew(string inputPath, string? debugPath = null)
        {
            // Declared outside the try so the catch can dispose a rotated image created before a
            // failure.
            Mat? deskewedImage = null;
            Mat? source = null;
            try
            {
                // 1. 读取输入图片
                source = UnicodeImageFile.Read(inputPath, ImreadModes.Color | ImreadModes.IgnoreOrientation);
                // An unreadable file is reported as ArgumentException, which the catch below logs
                // and rethrows.
                if (source.Empty())
                {
                    throw new ArgumentException($"无法读取图像文件");
                }
                // The file is read with IgnoreOrientation so that rotation is applied only here. A
                // non-null result replaces the source, and the old Mat is disposed.
                var exifOriented = ExifOrientation.TryApply(
                    source, ExifOrientation.Read(inputPath));
                if (exifOriented != null) { source.Dispose(); source = exifOriented; }
                var corrected = PaperPerspectiveCorrection.TryCorrect(source);
                var perspectiveCorrected = corrected != null;
                // The flag records whether the paper step changed the image before skew detection.
                if (corrected != null) { source.Dispose(); source = corrected; }
                using var gray = new Mat();
                Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
                using var binary = new Mat();
                // This binary image is only written to the debug output; line detection works from
                // the blurred grayscale.
                Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Otsu);
                using var blur = new Mat();
                Cv2.GaussianBlur(gray, blur, new Size(3, 3), 1);
                using var edges = new Mat();
                Cv2.Canny(blur, edges, 50, 150);
                using var closed = new Mat();
                using var kernelH = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 1));
                using var kernelV = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, 5));
                Cv2.MorphologyEx(edges, closed, MorphTypes.Close, kernelH);
                // Closing along x then y joins breaks a few pixels wide in ruling lines.
                // HoughLinesP then uses 2-pixel and 1-degree steps, 50 votes, a 100-pixel minimum
                // length and a 10-pixel maximum gap.
                Cv2.MorphologyEx(closed, closed, MorphTypes.Close, kernelV);
                // 3. 使用 HoughLinesP 检测直线
                LineSegmentPoint[] lines = Cv2.HoughLinesP(closed, 2, Math.PI / 180, 50, 100, 10);
                // 5. 计算倾斜角度
                double angle = CalculateSkewAngle(lines, source.Width, source.Height);
                // 9. 旋转图像
                deskewedImage = RotateImage(source, angle);
                // 10. 保存各阶段图像
                if (!string.IsNullOrEmpty(debugPath))
                {
                    // A failed debug write is only logged and does not fail the deskew.
                    try
                    {
                        UnicodeImageFile.Write(debugPath + "_0_src.png", source);
                        UnicodeImageFile.Write(debugPath + "_1_binary.png", binary);
                        UnicodeImageFile.Write(debugPath + "_2_edges.png", closed);
                        UnicodeImageFile.Write(debugPath + "_3_deskewed.png", deskewedImage);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"保存处理过程图失败: {ex.Message}");
                    }
                }
                // deskewedImage is always a separate Mat from source, so disposing source in the
                // finally leaves the result valid.
                return new DeskewResult() { Image = deskewedImage, Angle = angle, PerspectiveCorrected = perspectiveCorrected, Lines = lines };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"纠偏过程中发生错误: {ex.Message}");
                deskewedImage?.Dispose();
                // The exception is rethrown after cleanup; the finally still disposes source.
                throw;
            }
            finally
            {
                source?.Dispose();
            }
        }

        /// <summary>
        /// 计算倾斜角度（基于 HoughLinesP 返回的线段）
        /// </summary>
        /// <param name="lines">检测到的线段数组</param>
        /// <param name="width">图像宽度</param>
        /// <param name="height">图像高度</param>
        /// <returns>倾斜角度（度）</returns>
        private static double CalculateSkewAngle(LineSegmentPoint[] lines, int width, int height)
        {
            // With no segments, the angle is 0 and RotateImage returns a plain copy.
            if (lines == null || lines.Length == 0)
                return 0;

            var angles = new List<double>();

            // 过滤掉太短的线段，只保留长线（表格边框）
            double minLineLength = Math.Min(width, height) * 0.15; // 最小线段长度：图像短边的15%

            // Only segments at least 15% of the shorter side count; for a 2000x3000 image that is
            // 300 pixels.
            foreach (var line in lines)
            {
                double dx = line.P2.X - line.P1.X;
                double dy = line.P2.Y - line.P1.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);

                // 跳过太短的线段
                if (length < minLineLength)
                    continue;

                // 计算线段角度（弧度转角度）
                double angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;

                // 调试输出
                Console.WriteLine($"线段: ({line.P1.X},{line.P1.Y})->({line.P2.X},{line.P2.Y}), " +
                                  $"dx={dx:F2}, dy={dy:F2}, 角度={angle:F2}°");

                // 角度标准化
                if (angle > 90) angle -= 180;
                // Atan2 spans -180 to 180. Folding into -90 to 90 treats a segment drawn right to
                // left the same, so 178° becomes -2°.
                if (angle < -90) angle += 180;

                // 只保留接近水平的线段（常见的表格边框）
                if (Math.Abs(angle) < 30) // 水平线
                {
                    // Only segments within 30° of horizontal vote, so vertical rulings are
                    // excluded. A positive angle means the segment descends to the right.
                    angles.Add(angle);
                }
            }

            if (angles.Count == 0)
                return 0;

            Console.WriteLine("检测到的角度列表:");
            foreach (var a in angles)
            {
                Console.WriteLine($"  {a:F2}°");
            }

            // 使用中位数或平均值
            angles.Sort();
            // For an even count this takes the upper middle; sorted [-1.0, 0.4, 0.6, 2.0] gives
            // index 2, that is 0.6. The average is only logged.
            double medianAngle = angles[angles.Count / 2];
            double averageAngle = angles.Average();

            Console.WriteLine($"角度中位数: {medianAngle:F2}°, 平均值: {averageAngle:F2}°");

            return medianAngle;
        }

        /// <summary>
        /// 图像纠偏
        /// </summary>
        /// <param name="src">输入图像</param>
        /// <param name="angle">纠偏度数，正值为逆时针，负值为顺时针</param>
        /// <returns>输出图像</returns>
        private static Mat RotateImage(Mat src, double angle)
        {
            // Skews under 0.5° are not rotated, which avoids resampling blur for negligible tilt.
            if (Math.Abs(angle) < 0.5)
            {
                return src.Clone();
            }

            try
            {
                // 获取旋转中心
                Point2f center = new Point2f(src.Width / 2f, src.Height / 2f);

                // 获取旋转矩阵
                Mat rotationMatrix = Cv2.GetRotationMatrix2D(center, angle, 1.0);

                //计算新的边界（做新画一张画布）
                double radian = angle / 180 * Math.PI;
                // Positive angles rotate counterclockwise on screen, which levels a segment that
                // descends to the right.
                double sinVal = Math.Abs(Math.Sin(radian));
                double cosVal = Math.Abs(Math.Cos(radian));
                //新的width,height
                int newWidth = (int)(src.Width * cosVal + src.Height * sinVal);
                // The canvas is the rotated image's bounding box. At 10°, 1000x800 gives
                // 1000·0.985+800·0.174 ≈ 1124 wide and 1000·0.174+800·0.985 ≈ 962 high, truncated.
                int newHeight = (int)(src.Width * sinVal + src.Height * cosVal);

                //调整旋转矩阵的平移部分
                rotationMatrix.Set<double>(0, 2, rotationMatrix.At<double>(0, 2) + (newWidth - src.Width) / 2d);
                // Shifting by half the growth recentres the rotated content on the larger canvas
                // so no corner is clipped.
                rotationMatrix.Set<double>(1, 2, rotationMatrix.At<double>(1, 2) + (newHeight - src.Height) / 2d);

                // 仿射变换
                Mat rotated = new Mat();
                // The uncovered corners of the new canvas are filled white.
                Cv2.WarpAffine(src, rotated, rotationMatrix, new Size(newWidth, newHeight),
                    InterpolationFlags.Linear, BorderTypes.Constant, Scalar.White);

                rotationMatrix.Dispose();
                return rotated;
            }
            catch (Exception ex)
            {
                // After logging, the caller gets an unrotated copy while the returned angle stays
                // unchanged.
                Console.WriteLine($"旋转图像时发生错误: {ex.Message}");
                return src.Clone();
            }
        }
    }
}
