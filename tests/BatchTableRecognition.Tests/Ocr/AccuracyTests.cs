/*
 * Checks the accuracy pass that re-reads table cells with another engine, and the rules that weigh
 * an original reading against other engines' evidence. The first test fills a grid from a first
 * pass with one word dropped. It runs that grid through LocalOcrEngine inside an enabled
 * AccuracyExecutionScope and follows the report over two runs, then once outside the scope. The
 * theory feeds AccuracyAdjudicator.Decide readings under baidu and tencent keys and compares the
 * decision code, the review flag and the verification flag.
 */
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Core.OCR.Accuracy;
using BatchTableRecognition.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BatchTableRecognition.Tests.Ocr;

public class AccuracyTests
{
    [Fact]
    public async Task LocalPrimaryRunReportsItsDecisionsAndTheFailedEngineStaysOffForTheRun()
    {
        using var image = TestImages.DrawTable(DrawnTable.Rows);
        var grid = DrawnTable.Grid();
        // Dropping "Grape" leaves cell (1, 1) empty, which gives the accuracy pass a cell to
        // supplement.
        var firstPass = (await new ReaderEngine().RecognizeWithBoxAsync(image.Png())).Where(w => w.Text != "Grape").ToList();
        grid.FillCellsTextFromOcrWords(image, firstPass);
        var manager = new ServiceCollection().AddHttpClient().AddSingleton<LocalOcrComponentManager>()
            .BuildServiceProvider().GetRequiredService<LocalOcrComponentManager>();
        var engine = new LocalOcrEngine(manager);

        using (AccuracyExecutionScope.Capture(new AccuracyOptions { Enabled = true }))
        {
            // Nothing grants offline OCR, so the local re-read is refused and the original text kept.
            await grid.RunAccuracyAsync(image, engine, default);
            var report = grid.AccuracyReport!;
            Assert.Equal("supplement-failed-original-kept", report.Status);
            Assert.Contains(new AccuracyResourceNotice("local", "supplement-failed-original-kept"), report.ResourceNotices!);
            Assert.Equal(AccuracyRequestState.FailedOrUnknown, Assert.Single(report.Usage).State);
            // The failed supplement leaves the cell as the first pass left it, empty.
            Assert.Equal("", grid.GetCell(1, 1)!.Text);

            // A second run in the same scope does not call the local engine again: the report is
            // partial and records no usage.
            await grid.RunAccuracyAsync(image, engine, default);
            Assert.Equal("partial", grid.AccuracyReport!.Status);
            Assert.Contains(new AccuracyResourceNotice("local", "resource-disabled-after-failure"), grid.AccuracyReport.ResourceNotices!);
            Assert.Empty(grid.AccuracyReport.Usage);
        }

        // Outside a run the stored options apply, and they start with the checks off.
        await grid.RunAccuracyAsync(image, engine, default);
        Assert.Null(grid.AccuracyReport);
    }

    /// <summary>
    /// Identical scored readings from both engines agree, but only Apple verifies the original and
    /// 12345 does not. Without the second score the agreement is unscored. A difference only in
    /// spacing counts as format agreement. Both engines against the original is a recommendation
    /// needing review, disagreeing engines are a conflict, and a single engine is insufficient
    /// evidence.
    /// </summary>
    [Theory]
    [InlineData("Apple", "Apple", 0.99, "Apple", 0.99, "cross-engine-agreement", false, true)]
    [InlineData("Apple", "Apple", 0.99, "Apple", null, "cross-engine-agreement-unscored", false, false)]
    [InlineData("12345", "12345", 0.99, "12345", 0.99, "cross-engine-agreement", false, false)]
    [InlineData("产品名称", "产品 名称", 0.99, "产品 名称", 0.99, "cross-engine-format-agreement", false, false)]
    [InlineData("Appel", "Apple", 0.99, "Apple", 0.99, "cross-engine-recommendation", true, false)]
    [InlineData("Apple", "Apple", 0.99, "Appel", 0.99, "cross-engine-conflict", true, false)]
    [InlineData("Apple", "Apple", 0.99, null, null, "insufficient-independent-evidence", false, false)]
    public void AdjudicatorAgreementAndConflictRules(string original, string baidu, double? baiduScore,
        string? tencent, double? tencentScore, string code, bool review, bool verifies)
    {
        // Builds one reading of cell "0". The fifth argument is score.HasValue, so a null score
        // gives a reading that carries no score.
        AccuracyCandidate Reading(string text, double? score, string key) =>
            new("0", original, text, "x", score.HasValue, score, key);
        var evidence = new List<AccuracyCandidate> { Reading(baidu, baiduScore, "baidu_accurate") };
        if (tencent != null) evidence.Add(Reading(tencent, tencentScore, "tencent_accurate"));

        var decision = AccuracyAdjudicator.Decide(original, evidence, ["baidu", "tencent"]);

        Assert.Equal((code, review, verifies), (decision.Code, decision.NeedsReview, decision.CanVerifyOriginal));
    }
}
