/*
 * Adapts a delegate to IProgress<T>, calling it directly on the reporting thread for each Report.
 */
namespace BatchTableRecognition.Core.OCR;

internal sealed class InlineProgress<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }
