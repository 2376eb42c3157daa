using System.Diagnostics;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using OpenCvSharp;

namespace BatchTableRecognition.Core.OCR;

/// <summary>
/// Runs the recovery steps for a table after its first word assignment, once per table and session.
/// Steps that return words add them to the page's words and reassign; the others record verified
/// results on the grid. The Local* steps run only for the local engine and the FreePool* step only for
/// the free pool; every request goes through the session, so its per-page budget holds.
/// </summary>
public static class TableOcrRecoveryPipeline
{
    /// <summary>An empty, unreviewed cell without words or a diagonal header, which recovery may fill.</summary>
    public static bool CanFillEmptyCell(TableCell cell) =>
        !cell.IsReviewed && !cell.HasDiagonalHeader && cell.Words.Count == 0 && string.IsNullOrWhiteSpace(cell.Text);

    public static async Task RecoverAsync(Mat src, ComplexTableGrid grid, IOcrEngine ocr, List<OcrWord> words,
        Action reassign, OcrRecoverySession session, CancellationToken token)
    {
        session.ValidateEngine(ocr);
        if (src is null || src.Empty() || grid.Cells.Count == 0 || !session.BeginTable(grid)) return;

        void Add(List<OcrWord> recovered)
        {
            if (recovered.Count == 0) return;
            words.AddRange(recovered);
            reassign();
        }

        Add(CrossCellNumberRecovery.Recover(src, grid.Cells, words, token));
        if (ocr.Key == OcrEngineKeys.FreePool)
            Add(await FreePoolEmptyNumberRecovery.RecoverWithSessionAsync(src, grid.Cells, ocr, token, session));
        if (session.IsLocal)
        {
            Add(await LocalEmptyCellRecovery.RecoverWithSessionAsync(src, grid.Cells, ocr, token, session));
            Add(await LocalEmptyDigitRecovery.RecoverWithSessionAsync(src, grid.Cells, ocr, token, session));
            Add(await LocalEmptyTextRecovery.RecoverWithSessionAsync(src, grid.Cells, ocr, token, session));
        }
        Add(await VerticalCellTextRecovery.RecoverWithSessionAsync(src, grid.Cells, ocr, token, session));

        await CellImageCompletionRecovery.RecoverAsync(src, grid, ocr, session, token);
        await CircledCodeRecovery.RecoverAsync(src, grid, ocr, session, token);
        await MixedWidthCrossColumnRecovery.RecoverAsync(src, grid, ocr, session, token);
        await ScientificExponentRecovery.RecoverAsync(src, grid, ocr, session, token);
        // Verified word partitions take effect only when the words are assigned again.
        reassign();
        Trace.TraceInformation($"表格补识：已处理 {session.TablesProcessed} 张表，请求 {session.Requests} 次，缓存命中 {session.CacheHits} 次");
    }
}
