/*
 * Compares before and after snapshots of one cell set, matched by ordinal Id, and turns the paired
 * states into the counts of an AccuracyRunReport; differing Id sets are rejected.
 */
using System.Collections.Generic;
using System.Linq;

namespace BatchTableRecognition.Core.OCR.Accuracy;

/// <summary>同一单元格集合前后态的验收指标计算。</summary>
public static class AccuracyMetrics
{
    /// <summary>比较优化前后表格；拓扑变化时拒绝伪造改善数。</summary>
    public static AccuracyRunReport Compare(IReadOnlyList<AccuracyCellSnapshot> before,
        IReadOnlyList<AccuracyCellSnapshot> after, int processed, System.TimeSpan elapsed,
        IReadOnlyList<AccuracyUsage> usage, IReadOnlyList<AccuracyCandidate> candidates, string status)
    {
        // ToDictionary throws on a duplicate Id, so each side must have unique Ids.
        var b = before.ToDictionary(x => x.Id, System.StringComparer.Ordinal);
        var final = after.ToDictionary(x => x.Id, System.StringComparer.Ordinal);
        // Equal counts plus every before Id present in after means both sides hold exactly the
        // same Ids; for example, {a,b} against {a,c} throws.
        if (b.Count != final.Count || b.Keys.Any(id => !final.ContainsKey(id)))
            throw new System.ArgumentException("Cell topology changed; cell-count improvement cannot be compared.");
        var pairs = b.Select(x => (Before: x.Value, After: final[x.Key])).ToArray();
        // A cell going from "" to "12" counts both as a changed text and as a filled blank.
        return new AccuracyRunReport(before.Count(x => x.NeedsReview), processed,
            pairs.Count(x => x.Before.Text != x.After.Text),
            pairs.Count(x => string.IsNullOrWhiteSpace(x.Before.Text) && !string.IsNullOrWhiteSpace(x.After.Text)),
            pairs.Count(x => x.Before.NeedsReview && !x.After.NeedsReview),
            pairs.Count(x => !x.Before.NeedsReview && x.After.NeedsReview),
            after.Count(x => x.NeedsReview), elapsed, usage.ToArray(),
            candidates.ToArray(), status);
    }
}
