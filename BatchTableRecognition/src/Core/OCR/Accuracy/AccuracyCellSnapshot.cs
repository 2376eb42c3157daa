/*
 * Immutable record of one cell's id, text and review flags.
 */
namespace BatchTableRecognition.Core.OCR.Accuracy;

public sealed record AccuracyCellSnapshot(string Id, string Text, bool NeedsReview, bool IsReviewed);
