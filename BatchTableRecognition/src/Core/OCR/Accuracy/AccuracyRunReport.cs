using System.Collections.Generic;
using System.Linq;

namespace BatchTableRecognition.Core.OCR.Accuracy;

/// <summary>无敏感正文的高准确率整表复审运行报告。</summary>
public sealed record AccuracyRunReport(int InitialReviewCount, int ProcessedCells, int AppliedChanges,
    int FilledBlanks, int ReviewResolved, int ReviewAdded, int RemainingReviewCount, System.TimeSpan Elapsed,
    IReadOnlyList<AccuracyUsage> Usage, IReadOnlyList<AccuracyCandidate> Candidates, string Status,
    string? SourceLabel = null, IReadOnlyList<AccuracyResourceNotice>? ResourceNotices = null)
{
    /// <summary>增强高精度识别额外发出的非本地请求数。</summary>
    public int AdditionalOnlineRequests => Usage.Count(x => !x.IsLocal);
}
