/*
 * Finds blob-like regions in a binary image and returns them as bounding rectangles. Detect labels
 * connected components, drops small ones, and keeps a very elongated component only if its outline
 * fills most of its box.
 */
using OpenCvSharp;

namespace BatchTableRecognition.Core.ImageProcessing
{
    public class ConnectedComponent
    {
        public List<Rect> Detect(Mat binary)
        {
            using var labels = new Mat();
            using var stats = new Mat();
            using var centroids = new Mat();
            Cv2.ConnectedComponentsWithStats(binary, labels, stats, centroids);

            var results = new List<Rect>();
            // Label 0 is the background, so the loop starts at 1.
            for (int i = 1; i < stats.Rows; i++)
            {
                int x = stats.Get<int>(i, (int)ConnectedComponentsTypes.Left);
                int y = stats.Get<int>(i, (int)ConnectedComponentsTypes.Top);
                int w = stats.Get<int>(i, (int)ConnectedComponentsTypes.Width);
                int h = stats.Get<int>(i, (int)ConnectedComponentsTypes.Height);

                // Components smaller than 15 px in either dimension are dropped.
                if (w < 15 || h < 15) continue;

                double aspect = (double)w / h;
                // Because both sides are at least 15, only boxes such as 400×16 (aspect 25) reach
                // this test, and they must show that they fill their box.
                if (aspect > 20 || aspect < 0.05)
                {
                    var pts = new List<OpenCvSharp.Point>();
                    // The leftmost and rightmost pixels carrying this label on each row form the
                    // outline of the component.
                    for (int yy = y; yy < y + h; yy++)
                    {
                        int left = x;
                        int right = x + w - 1;
                        while (left <= right && labels.At<int>(yy, left) != i) left++;
                        while (right >= left && labels.At<int>(yy, right) != i) right--;
                        if (left <= right)
                        {
                            pts.Add(new OpenCvSharp.Point(left, yy));
                            pts.Add(new OpenCvSharp.Point(right, yy));
                        }
                    }

                    if (pts.Count < 3) continue;
                    var hull = Cv2.ConvexHull(pts);
                    double hullArea = Cv2.ContourArea(hull);
                    // The component is dropped when its hull covers less than 70% of the bounding
                    // box, as a slanted thin line does.
                    if (hullArea / ((double)w * h) < 0.7) continue;
                }

                results.Add(new Rect(x, y, w, h));
            }

            return results;
        }
    }
}
