/*
 * Finds the table region as the largest outer contour, reduces it to four corners and warps that
 * quadrilateral onto an axis-aligned rectangle. The image passes through grayscale, an Otsu
 * threshold, Canny edges, dilation and an external contour search. The corners then come from a
 * polygon approximation or, failing that, the minimum-area rectangle, and SortCorners fixes their
 * order before the transform is built. For a nearly level table the warp is skipped unless the
 * quad is irregular enough and ImprovesConflictingRuledGrid confirms that grid detection gets
 * better. Every return path hands back a new Mat that the caller owns.
 */
using BatchTableRecognition.Core.ImageProcessing;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition
{
    class TablePerspectiveCorrection
    {
        /// <summary>
        /// 表格区域透视校正
        /// </summary>
        /// <param name="src">输入图像</param>
        /// <param name="debugPath">调试路径（可选）</param>
        /// <returns>校正后的图像</returns>
        public static Mat PerspectiveCorrection(Mat src, string? debugPath = null)
        {
            // The transform matrix is disposed at once because callers of this overload only want
            // the image; it is null when no warp was kept.
            var result = PerspectiveCorrection(src, out Mat? sourceToCorrected, debugPath);
            sourceToCorrected?.Dispose();
            return result;
        }

        /// <summary>
        /// 表格区域透视校正，同时输出原图坐标到校正图坐标的变换矩阵
        /// </summary>
        public static Mat PerspectiveCorrection(Mat src, out Mat? sourceToCorrected,
            string? debugPath = null)
        {
            // Set first so that each early return of a clone leaves the caller with null, meaning
            // no perspective transform was applied.
            sourceToCorrected = null;
            // These intermediates are declared outside the try so the outer finally can dispose
            // whichever were created before a return or an exception.
            Mat gray = null;
            Mat binary = null;
            Mat edges = null;
            Mat dilate = null;

            try
            {
                // 1. 预处理
                gray = new Mat();
                Cv2.CvtColor(src, gray, ColorConversionCodes.BGR2GRAY);

                binary = new Mat();
                // With Otsu the threshold argument 0 is ignored and the level is chosen from the
                // histogram; since Binary is the zero flag, the output holds only 0 and 255.
                Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Otsu);

                // 2. 边缘检测
                edges = new Mat();
                Cv2.Canny(binary, edges, 50, 150);

                // 3. 膨胀操作，连接断开的边缘
                dilate = new Mat();
                using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5));
                // Two passes of a 5x5 rectangle grow each edge by about 4 pixels per side,
                // bridging small breaks so the table border forms one closed outer contour.
                Cv2.Dilate(edges, dilate, kernel, iterations: 2);

                // 4. 查找轮廓
                Cv2.FindContours(dilate, out Point[][] contours, out HierarchyIndex[] _,
                    RetrievalModes.External, ContourApproximationModes.ApproxSimple);

                // No contour means there is nothing to warp, so an unchanged copy comes back and
                // sourceToCorrected stays null.
                if (contours.Length == 0)
                {
                    Console.WriteLine("未找到轮廓，返回原始图像");
                    return src.Clone();
                }

                // 5. 找最大面积的轮廓
                double maxArea = 0;
                int maxIdx = -1;
                // A strict greater-than keeps the earliest contour when two share the largest
                // area.
                for (int i = 0; i < contours.Length; i++)
                {
                    double area = Cv2.ContourArea(contours[i]);
                    if (area > maxArea)
                    {
                        maxArea = area;
                        maxIdx = i;
                    }
                }

                Point[] maxContour = contours[maxIdx];

                // 6. 计算最小外接矩形（用于角度判断）
                RotatedRect minRect = Cv2.MinAreaRect(maxContour);
                // Angles below -45 are folded by adding 90, so -89.8 becomes 0.2 and an upright
                // rectangle reads near zero under either angle convention.
                double angle = minRect.Angle;

                // 角度标准化
                if (angle < -45)
                    angle += 90;

                // 7. 多边形逼近
                double epsilon = 0.02 * Cv2.ArcLength(maxContour, true);
                // Epsilon is 2% of the perimeter. A 4000-pixel border may deviate 80 pixels, which
                // collapses a slightly ragged outline to four vertices, while a shape with cut
                // corners keeps more.
                var approx = Cv2.ApproxPolyDP(maxContour, epsilon, true);
                // Kept for after the warp, where a near-level result must still pass the grid
                // check to be used.
                var isNearLevel = Math.Abs(angle) < 0.3;

                // 8. 小角度且本来是直角矩形时，优先使用规整四边形；复杂表格不重新拟合。
                if (Math.Abs(angle) < 0.3)
                {
                    // A near-level table is left as is unless its outline is a convex quad
                    // covering at least a quarter of the image; for example, 2000x1000 needs area
                    // 500000. Complex shapes are not refitted.
                    if (approx.Length != 4 ||
                        !Cv2.IsContourConvex(approx) ||
                        maxArea < src.Width * src.Height * 0.25)
                        return src.Clone();

                    // With corners ordered top-left, top-right, bottom-right, bottom-left, drift
                    // is the largest y gap along the top or bottom edge, or x gap along the left
                    // or right edge.
                    var candidate = SortCorners(approx);
                    var maxEdgeDrift = Math.Max(
                        Math.Max(Math.Abs(candidate[0].Y - candidate[1].Y),
                            Math.Abs(candidate[3].Y - candidate[2].Y)),
                        Math.Max(Math.Abs(candidate[0].X - candidate[3].X),
                            Math.Abs(candidate[1].X - candidate[2].X)));
                    // The tolerance is max(6, 0.3% of the shorter rectangle side). A shorter side
                    // of 3000 allows 9 pixels, and a quad within that is treated as already
                    // square.
                    var shorterSide = Math.Min(minRect.Size.Width, minRect.Size.Height);
                    if (maxEdgeDrift < Math.Max(6d, shorterSide * 0.003))
                        return src.Clone();
                }

                // 9. 确保有 4 个角点。
                if (approx.Length != 4)
                {
                    Console.WriteLine($"轮廓点数: {approx.Length}，尝试其他方法获取四边形");
                    // The minimum-area rectangle always yields four corners, though it ignores any
                    // keystone shape of the contour.
                    approx = GetFourCorners(maxContour);
                }

                if (approx.Length != 4)
                {
                    Console.WriteLine("无法获取四边形轮廓，返回原始图像");
                    return src.Clone();
                }

                // 10. 角点排序
                var corners = SortCorners(approx);

                // 11. 计算目标尺寸（保持原始宽高比）
                float width1 = Distance(corners[0], corners[1]);
                // Using the longer of each pair of opposite sides avoids shrinking the far edge;
                // for example, top 1000 and bottom 990 give width 1000.
                float width2 = Distance(corners[2], corners[3]);
                float width = Math.Max(width1, width2);

                float height1 = Distance(corners[0], corners[3]);
                float height2 = Distance(corners[1], corners[2]);
                float height = Math.Max(height1, height2);

                // 12. 定义目标点
                var dstPoints = new Point2f[]
                {
                    new Point2f(0, 0),
                    new Point2f(width - 1, 0),
                    new Point2f(width - 1, height - 1),
                    new Point2f(0, height - 1)
                };

                // 13. 获取透视变换矩阵
                var transform = Cv2.GetPerspectiveTransform(corners, dstPoints);

                // The inner finally disposes the transform on every path, including the rejected
                // near-level case.
                try
                {
                    // 14. 执行透视变换
                    var dst = new Mat();
                    // The size is truncated to whole pixels; areas that map from outside the
                    // source are filled white.
                    Cv2.WarpPerspective(src, dst, transform,
                        new Size((int)width, (int)height),
                        InterpolationFlags.Linear,
                        BorderTypes.Constant,
                        Scalar.White);

                    // Only near-level images reach this check, and for them the warp is discarded
                    // unless the ruled grid measurably improves.
                    if (isNearLevel &&
                        !ImprovesConflictingRuledGrid(src, dst))
                    {
                        dst.Dispose();
                        return src.Clone();
                    }

                    // A clone is needed because the finally below disposes the transform before
                    // the caller can use it.
                    sourceToCorrected = transform.Clone();

                    // 15. 调试输出
                    if (!string.IsNullOrEmpty(debugPath))
                    {
                        // 保存轮廓图
                        var contourImg = src.Clone();
                        // The debug overlay draws the corners actually used (approximation or
                        // rectangle fallback) in red, with filled green dots, since thickness -1
                        // fills.
                        Cv2.DrawContours(contourImg, new Point[][] { approx }, -1, Scalar.Red, 3);
                        // 绘制角点
                        foreach (var corner in approx)
                            Cv2.Circle(contourImg, corner, 10, Scalar.Green, -1);
                        UnicodeImageFile.Write(debugPath + "_contours.jpg", contourImg);
                        // 保存校正后图像
                        UnicodeImageFile.Write(debugPath + "_corrected.jpg", dst);
                        contourImg.Dispose();
                    }

                    Console.WriteLine($"透视变换校正完成");
                    // Ownership of dst passes to the caller.
                    return dst;
                }
                finally
                {
                    transform.Dispose();
                }
            }
            finally
            {
                // 清理临时资源
                gray?.Dispose();
                // Runs on every path, so the temporaries never outlive the call.
                binary?.Dispose();
                edges?.Dispose();
                dilate?.Dispose();
            }
        }

        /// <summary>
        /// Returns true only if the original is not a long-column panel and yields exactly one grid
        /// of at least 20 cells with the overlapping-logical-cells warning. The corrected image
        /// must then yield one grid whose cell count is within 75–125% of the original. Its
        /// confidence must be at least 0.08 higher, with no duplicate-position or overlap warning.
        /// Example: 40 cells at 0.60 requires 30–50 cells at 0.68 or more.
        /// </summary>
        private static bool ImprovesConflictingRuledGrid(Mat original, Mat corrected)
        {
            try
            {
                if (LongColumnPanelDetector.TryDetect(original) is not null) return false;
                var source = TableStructureDetector.DetectGrids(original, repairLineGaps: false, restoreThinLines: false);
                if (source.Count != 1 || source[0].Cells.Count < 20 ||
                    !source[0].StructureWarnings.Contains("存在相互重叠的逻辑单元格")) return false;
                var target = TableStructureDetector.DetectGrids(corrected, repairLineGaps: false, restoreThinLines: false);
                if (target.Count != 1) return false;
                var after = target[0];
                var before = source[0];
                return after.Cells.Count >= before.Cells.Count * 0.75 &&
                       after.Cells.Count <= before.Cells.Count * 1.25 &&
                       after.StructureConfidence >= before.StructureConfidence + 0.08 &&
                       !after.StructureWarnings.Any(w =>
                           w == "存在重复单元格位置" || w == "存在相互重叠的逻辑单元格");
            }
            catch (Exception ex)
            {
                // Any failure in detection counts as no improvement, so the caller keeps the
                // original image.
                System.Diagnostics.Trace.TraceWarning(
                    "Optional quadrilateral validation failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 获取四边形的四个角点（基于最小外接矩形）
        /// </summary>
        private static Point[] GetFourCorners(Point[] contour)
        {
            RotatedRect box = Cv2.MinAreaRect(contour);
            // The box vertices come back in the rectangle's own order; SortCorners later fixes
            // that.
            Point2f[] pts = Cv2.BoxPoints(box);

            Point[] corners = new Point[4];
            for (int i = 0; i < 4; i++)
            {
                // The cast truncates toward zero, so a vertex at 12.9 becomes 12.
                corners[i] = new Point((int)pts[i].X, (int)pts[i].Y);
            }

            return corners;
        }

        /// <summary>
        /// 将四个角点按照左上、右上、右下、左下的顺序排序
        /// </summary>
        private static Point2f[] SortCorners(Point[] corners)
        {
            // 转换为浮点数
            var pts = new Point2f[corners.Length];
            // Works for any point count, but the top-left, top-right, bottom-right, bottom-left
            // order holds only for four corners of a convex, roughly upright quad.
            for (int i = 0; i < corners.Length; i++)
            {
                pts[i] = new Point2f(corners[i].X, corners[i].Y);
            }

            // 计算中心点
            var center = new Point2f(0, 0);
            foreach (var pt in pts)
            {
                center.X += pt.X;
                center.Y += pt.Y;
            }
            center.X /= pts.Length;
            // The centroid is the plain mean of the points and serves as the pivot for the angular
            // sort.
            center.Y /= pts.Length;

            // 按照顺时针方向排序（相对于中心点）
            Array.Sort(pts, (a, b) =>
            {
                double angleA = Math.Atan2(a.Y - center.Y, a.X - center.X);
                double angleB = Math.Atan2(b.Y - center.Y, b.X - center.X);
                // With y pointing down, increasing atan2 runs clockwise on screen. For (0,0),
                // (100,0), (100,50) and (0,50) around (50,25), the angles -2.68, -0.46, 0.46 and
                // 2.68 give TL, TR, BR, BL.
                return angleA.CompareTo(angleB);
            });

            // 找到左上角（x+y 最小的点）
            var sorted = new List<Point2f>();
            // The smallest x+y marks top-left; on a tie, the first point in angular order wins.
            int topLeftIdx = 0;
            float minSum = pts[0].X + pts[0].Y;

            for (int i = 1; i < pts.Length; i++)
            {
                float sum = pts[i].X + pts[i].Y;
                if (sum < minSum)
                {
                    minSum = sum;
                    topLeftIdx = i;
                }
            }

            // 按照 左上、右上、右下、左下 的顺序重排
            for (int i = 0; i < pts.Length; i++)
            {
                // The modulo rotates the cyclic order so it starts at top-left without changing
                // direction.
                sorted.Add(pts[(topLeftIdx + i) % pts.Length]);
            }

            return sorted.ToArray();
        }

        /// <summary>
        /// 计算两点之间的距离
        /// </summary>
        private static float Distance(Point2f p1, Point2f p2)
        {
            float dx = p1.X - p2.X;
            float dy = p1.Y - p2.Y;
            // Plain Euclidean length, used for the output width and height.
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
