/*
 * Collects the outcome of one batch recognition run: counts, PDF page tallies, accuracy reports,
 * the save result, per-file failures and a fatal-abort flag. FailedCount and HasFailure are
 * computed from Failures rather than stored, so adding to that list is enough to update them.
 * FailureSummary turns the list into short display text.
 */
using System.Linq;
using BatchTableRecognition.Core.OCR.Accuracy;
using BatchTableRecognition.Localization;

namespace BatchTableRecognition.Models;

public class BatchOcrResult
{
    public int Total { get; set; }
    public int Succeeded { get; set; }
    public bool Canceled { get; set; }
    public int FailedCount => Failures.Count;
    public bool HasFailure => Failures.Count > 0;
    // 已被识别但所有单元格均无内容的表格数
    public int EmptyCellCount { get; set; }
    public int PdfPageCount { get; set; }
    public int PdfTablePageCount { get; set; }
    public List<AccuracyRunReport> AccuracyReports { get; } = [];
    public string OutputPath { get; set; } = string.Empty;
    /// <summary>
    /// Starts true, so a result that never records a save attempt reports success.
    /// </summary>
    public bool SaveSucceeded { get; set; } = true;
    public string SaveError { get; set; } = string.Empty;
    public List<BatchOcrFailure> Failures { get; } = [];
    // 识别完成后被判定为表格的文件
    public HashSet<string> TableDetectedFiles { get; } = new(StringComparer.OrdinalIgnoreCase);

    // 致命异常导致整个批次终止
    public bool AbortedByFatalError { get; set; }
    public string FatalErrorMessage { get; set; } = string.Empty;

    // 给 NoticeFlyout / 日志用的人类可读摘要
    public string FailureSummary
    {
        get
        {
            if (Failures.Count == 0) return string.Empty;
            // Only the first ten failures become bullet lines; with 13 failures, ten lines are
            // joined and the remaining 3 is passed as p1 to the localized suffix.
            var lines = Failures.Take(10).Select(f => "· " + f.FileName + "：" + Shorten(f.Reason));
            var summary = string.Join(Environment.NewLine, lines);
            if (Failures.Count > 10) summary += LocalizationService.Current.Format("Ui.BatchOcrResult.FailureSummary.Text01", ("p0", Environment.NewLine), ("p1", Failures.Count - 10));
            return summary;
        }
    }

    private static string Shorten(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return LocalizationService.Current["Ui.BatchOcrResult.Shorten.Text01"];
        reason = reason.Replace(Environment.NewLine, " ").Trim();
        // Newlines are flattened first so each failure stays on one summary line; e.g. a
        // 75-character reason keeps its first 60 characters plus an ellipsis.
        return reason.Length > 60 ? reason[..60] + "…" : reason;
    }
}
