/*
 * Batch run summary: started and completed counts, cancellation flag, and any fatal exception.
 */
namespace BatchTableRecognition.Services;

public sealed class BatchExecutionResult
{
    public int Started { get; internal set; }

    public int Completed { get; internal set; }

    public bool Canceled { get; internal set; }

    public Exception? FatalError { get; internal set; }
}
