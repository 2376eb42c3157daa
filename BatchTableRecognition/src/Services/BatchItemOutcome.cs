/*
 * One item's result, which succeeds only without an error or cancellation.
 */
namespace BatchTableRecognition.Services;

public sealed record BatchItemOutcome<T>(T? Value, Exception? Error, bool Canceled)
{
    public bool Succeeded => Error is null && !Canceled;
}
