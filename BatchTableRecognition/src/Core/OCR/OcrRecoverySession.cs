/*
 * Tracks recovery OCR for one page against a single engine. Requests are deduplicated by mode and
 * a SHA-256 hash of the bytes, so identical requests share one task. Engine calls are capped, and
 * cache hits, skips and processed tables are counted. Once the cap is reached, uncached requests
 * return an empty list and their target cell is recorded as budget-limited. Every caller gets
 * freshly cloned words, so edits never reach the cached result or other callers.
 */
using System.Security.Cryptography;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.TableGrid;
using BatchTableRecognition.Services;

namespace BatchTableRecognition.Core.OCR;

public sealed class OcrRecoverySession
{
    private readonly IOcrEngine _engine;
    private readonly int _limit;
    private readonly object _gate = new();
    private readonly Dictionary<string, Task<List<OcrWord>>> _requests = [];
    private readonly HashSet<ComplexTableGrid> _processed = [];
    private readonly HashSet<TableCell> _budgetLimitedCells = [];

    public OcrRecoverySession(IOcrEngine engine, int maxOnlineRequests = 1, int maxLocalRequests = 64)
    {
        ArgumentNullException.ThrowIfNull(engine); _engine = engine;
        // An engine counts as local by type or by the key "local"; local defaults to a cap of 64
        // calls and online to 1.
        IsLocal = engine is LocalOcrEngine || engine.Key == "local";
        // A negative cap becomes 0, so every uncached request is skipped.
        _limit = Math.Max(0, IsLocal ? maxLocalRequests : maxOnlineRequests);
    }
    public bool IsLocal { get; }
    public int Requests { get; private set; }
    public int CacheHits { get; private set; }
    public int BudgetSkips { get; private set; }
    public int TablesProcessed { get; private set; }
    internal bool IsBudgetLimited(TableCell cell) { lock (_gate) return _budgetLimitedCells.Contains(cell); }
    internal void MarkBudgetLimited(IEnumerable<TableCell> cells)
    { lock (_gate) foreach (TableCell cell in cells) _budgetLimitedCells.Add(cell); }
    /// <summary>
    /// Compares by reference, so an equal but distinct engine instance is rejected.
    /// </summary>
    internal void ValidateEngine(IOcrEngine engine) { if (!ReferenceEquals(_engine, engine)) throw new ArgumentException("同一页补识会话不能切换识别通道。", nameof(engine)); }

    /// <summary>
    /// Returns true only the first time a grid is seen, and TablesProcessed counts only those first
    /// times.
    /// </summary>
    internal bool BeginTable(ComplexTableGrid grid)
    { lock (_gate) { if (!_processed.Add(grid)) return false; TablesProcessed++; return true; } }

    internal async Task<List<OcrWord>> RecognizeAsync(byte[] bytes, CancellationToken token, bool line = false, TableCell? target = null)
    {
        token.ThrowIfCancellationRequested();
        // The mode prefix keeps line and detect results for identical bytes in separate cache
        // entries.
        string key = (line ? "line:" : "detect:") + Convert.ToHexString(SHA256.HashData(bytes));
        Task<List<OcrWord>> request; lock (_gate)
        {
            if (_requests.TryGetValue(key, out var cached)) { CacheHits++; request = cached; }
            else if (Requests >= _limit) { BudgetSkips++; if (target is not null) _budgetLimitedCells.Add(target); return []; }
            else { Requests++; request = ExecuteAsync(bytes, token, line); _requests.Add(key, request); }
        }
        // WaitAsync lets this caller stop waiting on its own token while the shared task keeps
        // running for others.
        return (await request.WaitAsync(token).ConfigureAwait(false)).Select(CloneWord).ToList();
    }

    private async Task<List<OcrWord>> ExecuteAsync(byte[] bytes, CancellationToken token, bool line)
    {
        BatchExecutionScheduler.ThrowIfDispatchStopped();
        // Line mode applies only to LocalOcrEngine; any other engine ignores the flag and runs box
        // recognition.
        var words = line && _engine is LocalOcrEngine local
            ? await local.RecognizeLineAsync(bytes, token).ConfigureAwait(false)
            : await _engine.RecognizeWithBoxAsync(bytes, token).ConfigureAwait(false);
        return words.Select(CloneWord).ToList();
    }

    private static OcrWord CloneWord(OcrWord word) => new()
    {
        Text = word.Text, BoundingBox = word.BoundingBox, Confidence = word.Confidence, HasConfidence = word.HasConfidence,
        MinConfidence = word.MinConfidence, Variance = word.Variance, IsSplitChar = word.IsSplitChar
    };
}
