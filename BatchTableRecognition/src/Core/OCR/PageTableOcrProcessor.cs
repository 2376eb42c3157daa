/*
 * Runs OCR once over a whole page image and hands the recognized words to each table grid on the
 * page. The first grid that has cells runs the full-page pass. Each grid then gets the words whose
 * centers fall inside its bounds. The first grid is filled synchronously and then runs the
 * accuracy step. The other grids use the async fill, which shares the same recovery session.
 */
using OpenCvSharp;
using BatchTableRecognition.Core.OCR.Accuracy;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services;

namespace BatchTableRecognition.Core.OCR;
public sealed record PageTableOcrResult(
  IReadOnlyList<OcrWord> PageWords,
  IReadOnlyDictionary<ComplexTableGrid, IReadOnlyList<OcrWord>> TableWords,
  OcrRecoverySession Recovery);
public static class PageTableOcrProcessor
{
  public static async Task<PageTableOcrResult> RecognizeAsync(
    Mat image,
    IReadOnlyList<ComplexTableGrid> grids,
    IOcrEngine engine,
    CancellationToken token = default,
    IProgress<OcrRecognitionProgress>? progress = null,
    IAccuracyEngineAccess? accuracyAccess = null)
  {
    using var accuracyPage = AccuracyPageScope.Enter();
    using var accuracySnapshot = AccuracyExecutionScope.Capture(null);
    // The session is created before the early returns, so even an empty result carries one.
    var session = new OcrRecoverySession(engine, 1, 64);
    var results = new Dictionary<ComplexTableGrid, IReadOnlyList<OcrWord>>();
    // A null or empty image, or one under 20 pixels on either side, yields no words and no grid
    // entries.
    if (image == null || image.Empty() || image.Width < 20 || image.Height < 20)
      return new PageTableOcrResult(Array.Empty<OcrWord>(), results, session);
    // Grids without cells are dropped and get no entry in the result dictionary.
    var usable = grids.Where(g => g.Cells.Count > 0).ToArray();
    if (usable.Length == 0)
      return new PageTableOcrResult(Array.Empty<OcrWord>(), results, session);
    var first = usable[0];
    var pageWords = await first.FillCellsTextByFullOcr(
      image,
      engine,
      token,
      progress,
      session,
      true);
    foreach (var grid in usable)
    {
      token.ThrowIfCancellationRequested();
      var tableOcrWords = FilterWords(pageWords, grid);
      if (ReferenceEquals(grid, first))
      {
        grid.FillCellsTextFromOcrWords(image, tableOcrWords);
        await grid.RunAccuracyAsync(
          image,
          engine,
          token,
          accuracyAccess);
        // The first grid maps to every page word, not to its filtered subset.
        results[grid] = pageWords;
      }
      else
      {
        results[grid] = await grid.FillCellsTextFromOcrWordsAsync(
          image,
          tableOcrWords,
          engine,
          token,
          session,
          accuracyAccess);
      }
    }
    return new PageTableOcrResult(pageWords, results, session);
  }

  internal static IReadOnlyList<OcrWord> FilterWords(IEnumerable<OcrWord> words, ComplexTableGrid grid)
  {
    if (grid.Cells.Count == 0) return Array.Empty<OcrWord>();
    int minX = grid.Cells.Min(c => c.BoundingBox.Left), minY = grid.Cells.Min(c => c.BoundingBox.Top);
    int maxX = grid.Cells.Max(c => c.BoundingBox.Right), maxY = grid.Cells.Max(c => c.BoundingBox.Bottom);
    // The margin is 1% of the shorter box side, with a minimum of 4. For example, a 3000×2000 box
    // gets round(20) = 20, and a 1000×300 box gets max(4, 3) = 4.
    int margin = Math.Max(4, (int)Math.Round(Math.Min(maxX - minX, maxY - minY) * 0.01));
    var bounds = new Rect(minX - margin, minY - margin, maxX - minX + margin * 2, maxY - minY + margin * 2);
    // The centre uses integer division. A word that straddles the edge is kept or dropped by its
    // centre alone, so it can appear in two grids whose expanded boxes overlap.
    return words.Where(w => bounds.Contains(new Point(w.BoundingBox.X + w.BoundingBox.Width / 2, w.BoundingBox.Y + w.BoundingBox.Height / 2))).ToList();
  }
}
