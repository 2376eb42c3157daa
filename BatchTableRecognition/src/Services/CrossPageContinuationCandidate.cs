/*
 * Holds one scored pair of consecutive pages whose table may continue across the page break.
 */
using BatchTableRecognition.Models;

namespace BatchTableRecognition.Services;

public sealed record CrossPageContinuationCandidate(
    FileOcrItem PreviousPage,
    FileOcrItem NextPage,
    double Score,
    double ColumnWidthSimilarity,
    double HeaderSimilarity,
    bool SkipRepeatedHeader,
    string Explanation);
