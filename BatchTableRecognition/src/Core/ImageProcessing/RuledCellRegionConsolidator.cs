using OpenCvSharp;

namespace BatchTableRecognition.Core.ImageProcessing;

/// <summary>
/// Resolves cell regions of a ruled table whose boxes lie inside one another. A region whose
/// inner regions cover at least half of it is a frame (a double ruling or a ring around the
/// cells) and is dropped; otherwise it is the cell and the small boxes inside it (a check box, a
/// framed stamp) are its content and are dropped.
/// </summary>
public static class RuledCellRegionConsolidator
{
    private const int Slack = 2;

    /// <summary>
    /// Keeps the input order of the regions it keeps, and keeps at least one when given any: the
    /// largest region survives unless it is a frame, and a frame's inner regions are then
    /// judged the same way.
    /// </summary>
    public static List<Rect> Consolidate(List<Rect> rects)
    {
        var dropped = new bool[rects.Count];
        var bySize = Enumerable.Range(0, rects.Count)
            .OrderByDescending(i => (long)rects[i].Width * rects[i].Height)
            .ToArray();
        foreach (var outer in bySize)
        {
            if (dropped[outer]) continue;
            var inner = bySize.Where(i => i != outer && !dropped[i] && Contains(rects[outer], rects[i])).ToList();
            if (inner.Count == 0) continue;
            var innerArea = inner.Sum(i => (long)rects[i].Width * rects[i].Height);
            if (innerArea * 2 >= (long)rects[outer].Width * rects[outer].Height)
                dropped[outer] = true;
            else
                foreach (var i in inner) dropped[i] = true;
        }

        return rects.Where((_, i) => !dropped[i]).ToList();
    }

    private static bool Contains(Rect outer, Rect inner) =>
        inner.Left >= outer.Left - Slack && inner.Top >= outer.Top - Slack
        && inner.Right <= outer.Right + Slack && inner.Bottom <= outer.Bottom + Slack;
}
